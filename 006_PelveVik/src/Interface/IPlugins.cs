/*
 * Contract for a plugin type: Init with file path and timeout, then RunPlugin, then Export to a
 * string.
 */
using System;

namespace PelveVik.Interface
{
    interface IPlugins
    {
        bool Init(string pluginFilePath, int timeout, string instanceName = null, string arguments = null, bool register = false);

        void RunPlugin(bool register = false);

        String Export();

    }
}
