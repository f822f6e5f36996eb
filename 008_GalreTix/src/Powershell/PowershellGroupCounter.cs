/*
 * Holds one counter's name, display name and toReplace flag, all set by the constructor and
 * changeable through public setters.
 */
using System;

namespace GalreTix.Powershell
{
    class PowershellGroupCounter
    {
        public String name { get; set; }
        public String dispName { get; set; }
        public bool toReplace { get; set; }
        public PowershellGroupCounter(String name, String dispName, bool toReplace = false, bool unique = false)
        {
            this.name = name;
            this.dispName = dispName;
            this.toReplace = toReplace;
        }
    }
}
