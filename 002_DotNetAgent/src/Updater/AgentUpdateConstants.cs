/*
 * Defines the updater's string constants: the scheduler batch file name, names of the status,
 * configuration and log files, and the keys for updater arguments such as uri, filename, version
 * and service name. It also defines a download address and file name for a .NET Core agent zip.
 */
using System;
using DotNetAgent.Util;

namespace DotNetAgent.Updater
{
public class AgentUpdateConstants
{
    public const String UPDATE_SCHEDULER = "autoUpdaterTask.bat";
    public const String DOTNETAGENT = "DotNetAgent";
    public const String AUTOCOPY_ARGS = "autocopy";
    public const String CLEANUP_ARGS = "cleanup";
    public const String URI_ARGS = "uri";
    public const String SEC_URI_ARGS = "secondaryUri";
    public const String FILENAME_ARGS = "filename";
    public const String INSTALLER_ARGS = "params";
    public const String URI_METHOD_ARGS = "method";
    public const String UPDATE_DATA_ARGS = "uridata";
    public const String SERVICE_NAME_ARGS = "servicename";
    public const String VERSION_ARGS = "version";
    public const String PCODE_ARGS = "pcode";
    /// <summary>
    /// These are bare file names with no directory part.
    /// </summary>
    public const String UPDATE_STATUS = "update.status";
    public const String DEBUG_INFO = "debug.enabled";
    public const String INSTALLER_UPDATE = "installerupdate";
    public const String UPDATE_CONF = "update.conf";
    public const String TEMP_LOG = "temp.log";
    public const String UPDATER_LOG = "Updater.log";

    // .Net Core Download Link
    public const String DOTNET_CORE_URI = "https://downloads.example/apminsight/agents/apminsight-dotnetcoreagent.zip";
    /// <summary>
    /// Equals the last path segment of DOTNET_CORE_URI.
    /// </summary>
    public const String DOTNET_CORE_FILENAME = "apminsight-dotnetcoreagent.zip";
}
}
