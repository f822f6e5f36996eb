/*
 * Base event payload carrying one message string, which is empty when no message is given.
 */
using System;

namespace AutoUpdate
{
    public class InfoEventArgs : EventArgs
    {
        public string EventMessage { get; private set; }

        public InfoEventArgs(string message = "")
        {
            EventMessage = message;
        }
    }
}
