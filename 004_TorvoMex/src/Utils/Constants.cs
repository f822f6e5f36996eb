/*
 * Holds integer and string constants, grouped into nested classes by topic: hash algorithm names,
 * SQL Server instance labels, authentication choices, view names and monitor type keys.
 */
namespace TorvoMex.Utils
{
    internal static class Constants
    {
        public const int debuglevel = 3;

        public class cryptographicHash
        {
            public const string md5 = "MD5";
            public const string sha256 = "SHA256";
            public const string sha1 = "SHA1";

        }

        public class MSSQL
        {
            /// <summary>
            /// SQLServerType compares a name against this value to decide whether all three of its
            /// authentication flags are turned on.
            /// </summary>
            public const string defaultinstanceName = "SQLSERVER";
            public const string ADDINSTANCENAME = "Add New Application Monitor";

        }
        public class AuthenticationTypes
        {
            public const string CONNECTION_STRING = "Connection String";
            public const string USERNAME_PASSWORD = "User Name and Password";
            public const string WINDOWS_AUTHENTICATION = "Windows Authentication";
            public const string SQLSERVER_AUTHENTICATION = "SQL Server Authentication";
        }

        public class ViewNames
        {
            public const string INSTANCEVIEW = "InstanceView";
            public const string MSSQLVIEW = "MSSQLView";
            public const string MYSQLVIEW = "MySQLView";
        }
        public class MonitorTypes
        {
            /// <summary>
            /// This key matches the NAME of the entry that Global.Init seeds into a new config
            /// file.
            /// </summary>
            public const string MSSQL = "SQLINSIGHT";
             public const string MYSQL = "MYSQL";
      }
 }
}
