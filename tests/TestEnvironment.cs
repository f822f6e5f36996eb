using System;
using System.IO;
using System.Reflection;
using System.Threading;
using Xunit.Sdk;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Tests
{
    /// <summary>
    /// What the service tests share: the checkout's root (for the stand-ins), fresh folders, and a
    /// private Mono registry.
    /// </summary>
    static class TestEnvironment
    {
        /// <summary>
        /// Mono reads MONO_REGISTRY_PATH once, at the first registry use of the process: every
        /// test run gets a registry of its own, unless one is given.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void PrivateRegistry()
        {
            if (Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") == null)
            {
                Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", NewFolder("registry"));
            }
        }

        internal static string RepoDir
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs", "Commands")))
                {
                    dir = Path.GetDirectoryName(dir.TrimEnd('/'));
                }
                return dir;
            }
        }

        internal static string NewFolder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agent-test-" + name + "-" + Guid.NewGuid().ToString("N"))).FullName + "/";
        }
    }

    /// <summary>
    /// Puts the thread-pool limit back after each test: 008's SQL collection sets it for its own
    /// process, and only this test host runs the other parts beside it.
    /// </summary>
    sealed class RestoresThreadPoolLimitAttribute : BeforeAfterTestAttribute
    {
        int workerThreads, completionPortThreads;

        public override void Before(MethodInfo methodUnderTest)
        {
            ThreadPool.GetMaxThreads(out workerThreads, out completionPortThreads);
        }

        public override void After(MethodInfo methodUnderTest)
        {
            ThreadPool.SetMaxThreads(workerThreads, completionPortThreads);
        }
    }
}
