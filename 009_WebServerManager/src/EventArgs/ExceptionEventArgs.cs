/*
 * Wraps an exception as event arguments, with null-safe shortcuts to its type and message. It
 * converts implicitly in both directions, so handlers can pass or receive either a plain Exception
 * or this wrapper.
 */
using System;

namespace WebServerManager.EventArgs
{
    public class ExceptionEventArgs : System.EventArgs
    {
        public Exception Error { get; private set; }

        public Type ErrorType
        {
            get { return Error == null ? null : Error.GetType(); }
        }

        public string ErrorMessage
        {
            get { return Error == null ? string.Empty : Error.Message; }
        }

        public ExceptionEventArgs(Exception ex)
        {
            this.Error = ex;
        }

        public override int GetHashCode()
        {
            if (this.Error == null) return base.GetHashCode();
            else return Error.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            ExceptionEventArgs exc = obj as ExceptionEventArgs;
            // Two wrappers are equal when they hold the same exception reference; Exception
            // defines no == operator, so equal messages alone do not count.
            if (exc != null) return (this.Error == exc.Error);
            else return base.Equals(obj);
        }

        public override string ToString()
        {
            if (this.Error != null)
                return string.Format("{1};{2}{0}{3}", Environment.NewLine, this.ErrorType.Name, this.ErrorMessage, this.Error.StackTrace);
            else
                return base.ToString();
        }

        public static implicit operator Exception(ExceptionEventArgs e)
        {
            // A null wrapper converts to a null exception instead of throwing.
            if (e == null)
                return null;
            else
                return e.Error;
        }

        public static implicit operator ExceptionEventArgs(Exception e)
        {
            // Always builds a new wrapper, even for a null exception, so the result is never null.
            return new ExceptionEventArgs(e);
        }
    }
}
