using System.Collections;
using System.IO;
using System.Text;
using GalreTix;
using GalreTix.Apps;
using Xunit;

namespace Tests.GalreTix
{
    /// <summary>
    /// G8: WinBackup runs GetWindowsBackup.ps1 through the powershell.exe stand-in, adds the
    /// services' states and the ids of its ID info file and writes its data file.
    /// </summary>
    public class WinBackupTests
    {
        static string SetupWinBackup(string version)
        {
            return AppAgent.Setup("[" + AppAgent.App("WINBACKUP", "WINBACKUP", ",\"VERSION\":\"" + version + "\"") + "]", "{}") + "Monitoring/";
        }

        [Fact]
        public void BackupScriptDataAndServiceStatesAreWritten()
        {
            string mon = SetupWinBackup("windowsBackup");
            File.WriteAllText(mon + "bin/AppBin/WINBACKUP_ID.info", "{\"mid\":\"server-id\"}", Encoding.Unicode);
            WinBackup winBackup = new WinBackup();
            Assert.True(winBackup.Init());
            winBackup.CollectData();

            Hashtable data = AppAgent.DataFiles(mon + "bin/AppData/", "WINBACKUP_")[0];
            Assert.True((data["DISKS"] as Hashtable).ContainsKey("/"));
            Assert.True(data.ContainsKey("VERSIONS"));
            Assert.True(data.ContainsKey("ST") && data.ContainsKey("VSSSt"));
            Assert.Equal("server-id", data["mid"]);
        }

        [Fact]
        public void FullDataOnlyWhenTheScriptOutputChanged()
        {
            string mon = SetupWinBackup("windowsServerBackup");
            string script = mon + "conf/scripts/GetWindowsBackup.ps1";
            File.WriteAllText(script, "'{\"DISKS\":{\"C:\":{\"FS\":1}},\"VERSIONS\":[{\"BaT\":\"1\"}]}'");
            WinBackup winBackup = new WinBackup();
            winBackup.Init();
            winBackup.CollectData();
            winBackup.CollectData();
            File.WriteAllText(script, "'{\"DISKS\":{\"C:\":{\"FS\":2}},\"VERSIONS\":[]}'");
            winBackup.CollectData();

            Hashtable[] files = AppAgent.DataFiles(mon + "bin/AppData/", "WINBACKUP_");
            Assert.Equal(3, files.Length);
            Assert.True(files[0].ContainsKey("VERSIONS"));
            Assert.False(files[1].ContainsKey("VERSIONS"));
            Assert.Equal(1.0, ((files[1]["DISKS"] as Hashtable)["C:"] as Hashtable)["FS"]);
            Assert.True(files[2].ContainsKey("VERSIONS"));
            Assert.False(files[1].ContainsKey("ST"));
            Assert.Equal("-", files[1]["EC"]);
        }
    }
}
