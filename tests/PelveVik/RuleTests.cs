using System.Collections;
using System.IO;
using Microsoft.Win32;
using PelveVik;
using PelveVik.Utils;
using Xunit;

namespace Tests.PelveVik
{
    /// <summary>
    /// The rules the plugin jobs rest on: config encryption, arguments per plugin kind, and the
    /// scheduler's step and cycle.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void ReadConfFileEncryptsTheCfgInPlaceAndKeepsPlainValuesInMemory()
        {
            PluginAgent.Setup();
            PluginAgent.AddPlugin("db", ".py", "", "[global_configurations]\nkeys_to_encrypt=password\n\n[main]\nuser=sa\npassword=s3cret\n");
            string cfg = Global.pluginfileDir + "db/db.cfg";

            Util.ReadConfFile("db", Global.pluginfileDir + "db\\db");

            string written = File.ReadAllText(cfg);
            Assert.Contains("user=sa", written);
            Assert.DoesNotContain("s3cret", written);
            string encrypted = ConfigParser.ConfigToHashTable(cfg)["main"] is System.Collections.Generic.Dictionary<string, object> main ? main["encrypted.password"] as string : null;
            Assert.Equal("s3cret", AES.Decrypt(encrypted, Global.seckey, "SHA256"));
            Hashtable instance = (Global.pluginConfig["db"] as Hashtable)["main"] as Hashtable;
            Assert.Equal("s3cret", instance["password"]);
            Assert.Equal("sa", instance["user"]);
        }

        [Fact]
        public void OldLayoutEntryNamedLikeItsPluginKeepsItsKey()
        {
            PluginAgent.Setup();
            Directory.CreateDirectory(Path.GetDirectoryName(Global.pluginDetailsPath));
            File.WriteAllText(Global.pluginDetailsPath, "{\"shplug\":{\"pluginName\":\"shplug\",\"pluginkey\":\"key7\",\"status\":\"0\"}}", System.Text.Encoding.Unicode);

            Util.ReadPluginDetails();

            Assert.Equal("key7", Util.GetPlugiDetailsElement("shplug", "pluginkey"));
            Assert.Equal("shplug", Util.GetPlugiDetailsElement("shplug", "plugin_name"));
        }

        [Fact]
        public void PythonInstallPathComesFromTheHighestVersionKeyAsNamed()
        {
            PluginAgent.Setup();
            using (RegistryKey python = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Python\PythonCore\3.10\InstallPath"))
            {
                python.SetValue("", "/opt/python310/");
            }

            Assert.Equal("/opt/python310/", RegistryUtil.ReadRegwithDoubleCheck(@"SOFTWARE\Python\PythonCore", "InstallPath", ""));
        }

        [Fact]
        public void ArgumentStringFollowsThePluginKind()
        {
            PluginAgent.Setup();
            Hashtable args = new Hashtable { { "host", "db 1" } };
            Assert.Equal(" \"host=db 1\"", Util.CreateArgStr(args, ".bat", false));
            Assert.Equal(" -host 'db 1'", Util.CreateArgStr(args, ".ps1", false));
            Assert.Equal(" \"host\":\"db 1\",", Util.CreateArgStr(args, ".dll", false));
            Assert.Equal(" /host:\"db 1\"", Util.CreateArgStr(args, ".vbs", false));
            Assert.Equal(" --host=\"db 1\"", Util.CreateArgStr(args, ".py", false));
            Assert.Equal("{\"host\":\"db 1\"}", Util.CreateArgStr(args, ".py", true));
        }

        [Fact]
        public void SchedulerStepIsTheGcdAndCycleTheLcmOfTheIntervals()
        {
            PluginAgent.Setup();
            Scheduler scheduler = new Scheduler();
            scheduler.CreateAndAddJob("a", 300);
            scheduler.CreateAndAddJob("b", 120);
            scheduler.CreateAndAddJob("c", 300);

            Assert.Equal(60, scheduler.timeSleep);
            Assert.Equal(600, scheduler.resetTime);
            Assert.Equal(2, scheduler.queue.Count);
            Assert.Equal(2, scheduler.GetScheduleQueue("300").queue.Count);
        }
    }
}
