using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using AutoUpdate;
using AutoUpdate.Enumerations;
using AutoUpdate.Msi;
using Xunit;

namespace Tests.AutoUpdate
{
    public class AutoUpdateTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "autoupdate-" + Guid.NewGuid().ToString("N"));
        private readonly string log;
        private readonly List<string> events = new List<string>();
        private readonly ManualResetEvent downloaded = new ManualResetEvent(false);

        public AutoUpdateTests()
        {
            Directory.CreateDirectory(folder);
            log = Path.Combine(folder, "msiexec.log");
            // the msiexec.exe stand-in is copied beside the tests
            string path = Environment.GetEnvironmentVariable("PATH");
            if (!path.StartsWith(AppDomain.CurrentDomain.BaseDirectory))
                Environment.SetEnvironmentVariable("PATH", AppDomain.CurrentDomain.BaseDirectory + Path.PathSeparator + path);
            Environment.SetEnvironmentVariable("MSIEXEC_LOG", log);
            Environment.SetEnvironmentVariable("MSIEXEC_EXITCODE", "0");
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        [Fact]
        public void DownloadReportsSuccessOrFailure()
        {
            using (var server = new LocalServer())
            {
                string file = Path.Combine(folder, "agent.zip");
                Start(new AutoUpdateConfig(server.Url + "agent.zip", "2.0", file) { IsDebugEnvironment = true }).DownloadNewVersion();
                Assert.True(downloaded.WaitOne(30000));
                Assert.Equal("DownloadSuccess", events.Last());
                Assert.Equal(LocalServer.Package, File.ReadAllBytes(file));
                // the debug environment's certificate check stays with the update's own requests
                Assert.Null(ServicePointManager.ServerCertificateValidationCallback);

                events.Clear();
                downloaded.Reset();
                Start(new AutoUpdateConfig(server.Url + "missing.zip", "2.0", file)).DownloadNewVersion();
                Assert.True(downloaded.WaitOne(30000));
                Assert.Equal("DownloadFailed", events.Last());
                Assert.DoesNotContain("DownloadSuccess", events);
            }
        }

        [Fact]
        public void MsiDownloadPostsDataAndFallsBackToSecondaryUri()
        {
            using (var server = new LocalServer())
            {
                string file = Path.Combine(folder, "agent.msi");
                var config = new MsiAutoUpdateConfig(server.Url + "missing.msi", "2.0", file, "", "", server.Url + "agent.msi");
                config.Method = "POST";
                config.Data = "{\"version\":\"2.0\"}";
                config.IsDebugEnvironment = true;
                Start(config).DownloadNewVersion();

                Assert.Equal(new[] { "DownloadSuccess" }, events);
                Assert.Null(ServicePointManager.ServerCertificateValidationCallback);
                Assert.Equal(LocalServer.Package, File.ReadAllBytes(file));
                Assert.Equal(new[] { "POST /missing.msi application/json {\"version\":\"2.0\"}", "POST /agent.msi application/json {\"version\":\"2.0\"}" }, server.Requests);
            }
        }

        [Fact]
        public void MsiDownloadFailsWhenNoUriServesIt()
        {
            using (var server = new LocalServer())
            {
                string file = Path.Combine(folder, "agent.msi");
                var noFallback = new MsiAutoUpdateConfig(server.Url + "missing.msi", "2.0", file, "") { Method = "GET" };
                var badFallback = new MsiAutoUpdateConfig(server.Url + "missing.msi", "2.0", file, "", "", server.Url + "gone.msi") { Method = "GET" };
                Start(noFallback).DownloadNewVersion();
                Start(badFallback).DownloadNewVersion();

                Assert.Equal(new[] { "DownloadFailed", "DownloadFailed" }, events);
                Assert.False(File.Exists(file));
            }
        }

        [Fact]
        public void InstallRunsMsiexecOnTheDownloadedPackage()
        {
            string file = Path.Combine(folder, "agent.msi");
            File.WriteAllBytes(file, LocalServer.Package);
            Start(new MsiAutoUpdateConfig("http://127.0.0.1/agent.msi", "2.0", file, "", "ALLUSERS=1", "", InstallTypeEnum.Install)).UninstallAndInstall();

            Assert.Equal(new[] { "UpdateSuccess" }, events);
            Assert.Equal(new[] { $"/i {file} /qn ALLUSERS=1" }, File.ReadAllLines(log));
        }

        [Fact]
        public void FailedInstallReportsFailureAndNoSuccess()
        {
            string file = Path.Combine(folder, "agent.msi");
            File.WriteAllBytes(file, LocalServer.Package);
            Environment.SetEnvironmentVariable("MSIEXEC_EXITCODE", "5");
            Start(new MsiAutoUpdateConfig("http://127.0.0.1/agent.msi", "2.0", file, "", "", "", InstallTypeEnum.Install)).UninstallAndInstall();

            Assert.Equal("UpdateFailed: Updating version 2.0 failed with error code 5", string.Join("|", events));
        }

        [Fact]
        public void UpdateThatCannotReachWindowsInstallerFailsBeforeUninstalling()
        {
            // Mono has no ProgID activation: the update (uninstall, install, rollback) stops at
            // Type.GetTypeFromProgID, which must end in UpdateFailed with nothing removed or installed.
            string file = Path.Combine(folder, "agent.msi");
            File.WriteAllBytes(file, LocalServer.Package);
            Start(new MsiAutoUpdateConfig("http://127.0.0.1/agent.msi", "2.0", file, "{6F1C2D3E-0000-4A5B-8C9D-112233445566}")).UninstallAndInstall();

            Assert.Single(events);
            Assert.StartsWith("UpdateFailed", events[0]);
            Assert.False(File.Exists(log));
        }

        private UpdateApplicationController Start(AutoUpdateConfig config)
        {
            var controller = UpdateApplicationController.CreateController(new View(config));
            controller.DownloadSuccess += (s, e) => { events.Add("DownloadSuccess"); downloaded.Set(); };
            controller.DownloadFailed += (s, e) => { events.Add("DownloadFailed"); downloaded.Set(); };
            controller.UpdateSuccess += (s, e) => events.Add("UpdateSuccess");
            controller.UpdateFailed += (s, e) => events.Add("UpdateFailed: " + e.EventMessage);
            controller.RollbackSuccess += (s, e) => events.Add("RollbackSuccess");
            controller.RollbackFailed += (s, e) => events.Add("RollbackFailed: " + e.EventMessage);
            return controller;
        }

        private class View : IAutoUpdateView
        {
            public View(AutoUpdateConfig config)
            {
                Config = config;
            }

            public AutoUpdateConfig Config { get; private set; }

            public void DownloadNew()
            {
            }

            public void UninstallAndInstall()
            {
            }

            public event EventHandler UpdateCompleted { add { } remove { } }

            public event EventHandler<LogEventArgs> LogEvent { add { } remove { } }
        }

        /// <summary>Serves /agent.zip and /agent.msi on 127.0.0.1 at a free port, 404 for the rest.</summary>
        private class LocalServer : IDisposable
        {
            public static readonly byte[] Package = Encoding.ASCII.GetBytes(new string('p', 25000));
            private readonly HttpListener listener = new HttpListener();
            public readonly List<string> Requests = new List<string>();
            public readonly string Url;

            public LocalServer()
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
                probe.Stop();
                listener.Prefixes.Add(Url);
                listener.Start();
                new Thread(Serve) { IsBackground = true }.Start();
            }

            private void Serve()
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    string path = context.Request.Url.AbsolutePath;
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    lock (Requests)
                        Requests.Add($"{context.Request.HttpMethod} {path} {context.Request.ContentType} {body}");
                    if (path == "/agent.zip" || path == "/agent.msi")
                        context.Response.OutputStream.Write(Package, 0, Package.Length);
                    else
                        context.Response.StatusCode = 404;
                    context.Response.Close();
                }
            }

            public void Dispose()
            {
                listener.Close();
            }
        }
    }
}
