/*
 * Failure payload that keeps the exception and uses its Message as the event text, so a null
 * exception throws during construction.
 */
using System;

namespace AutoUpdate
{

    public class UpdateApplicationErrorEventArgs : InfoEventArgs
    {
        public UpdateApplicationErrorEventArgs(Exception e) : base(e.Message)
        {
            Error = e;
        }

        public Exception Error { get; private set; }
    }
}
