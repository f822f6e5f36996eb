/*
 * Names a service class so the factory can register it under that name. A class can carry only
 * one, and subclasses do not inherit it.
 */
using System;

namespace PerfMonitor.Services
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class PerfMonServiceAttribute : Attribute, IAttribute
    {
        #region Fields

        private readonly string name;

        #endregion

        #region Constructor

        public PerfMonServiceAttribute(string name)
        {
            this.name = name;
        }

        #endregion

        #region Properties

        public string Name
        {
            get { return name; }
        }

        #endregion
    }
}
