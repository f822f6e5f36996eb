using System;

namespace PerfMonitor.Model
{
    /// <summary>
    /// Class for holding exception specific details
    /// </summary>
    internal class ExceptionModel
    {
        /// <summary>
        /// Gets or sets the error message of the exception
        /// </summary>
        public string ExceptionMessage
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the error code of the exception
        /// </summary>
        public int ExceptionCode
        {
            get;
            set;
        }
        
        /// <summary>
        /// Initializes a new instance of the ExceptionModel class
        /// </summary>
        /// <param name="exCode">Error code of the exception</param>
        /// <param name="exMsg">Error message of the exception</param>
        public ExceptionModel(int exCode, string exMsg)
        {
            this.ExceptionCode = exCode;
            this.ExceptionMessage = exMsg;
        }

        /// <summary>
        /// Returns the exception object's hashcode
        /// </summary>
        /// <returns>HashCode of the ExceptionMessage (error message)</returns>
        public override int GetHashCode()
        {
            // Throws NullReferenceException when ExceptionMessage is null; Equals also compares
            // the code, which the hash ignores, and that is still consistent.
            return ExceptionMessage.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            ExceptionModel exm = obj as ExceptionModel;

            if(exm == null)
            {
                return false;
            }

            // Equal models always share a message, and therefore a hash code.
            return this.ExceptionCode == exm.ExceptionCode && this.ExceptionMessage == exm.ExceptionMessage;
        }
    }
}
