/*
 * Holds a read-only snapshot of one application pool's settings. Values are set once through the
 * constructor, and every property has a private setter, so they cannot change afterwards.
 */
using WebServerManager.Interface;

namespace WebServerManager.Model
{
    internal class ApplicationPoolModel : IApplicationPool
    {
        public bool Is32Bit { get; private set; }

        public bool AutoStart { get; private set; }

        public string ManagedRuntimeVersion { get; private set; }

        public string Name { get; private set; }

        public long IdleTimeout { get; private set; }

        public bool LoadUserProfile { get; private set; }

        public long MaxProcesses { get; private set; }

        public bool PingingEnabled { get; private set; }

        /// <summary>
        /// State is kept as a raw integer; this class gives no meaning to its values.
        /// </summary>
        public int State { get; private set; }

        /// <summary>
        /// Each argument is stored unchanged in its matching property. Nothing is validated, so
        /// null names or negative counts pass through exactly as given.
        /// </summary>
        public ApplicationPoolModel(string name,
                                    bool autoStart,
                                    bool is32Bit,
                                    string runtimeVersion,
                                    long idleTimeOut,
                                    bool loadsUserprofile,
                                    long maxProcess,
                                    bool pingEnabled,
                                    int state)
        {
            this.Name = name;
            this.AutoStart = autoStart;
            this.Is32Bit = is32Bit;
            this.ManagedRuntimeVersion = runtimeVersion;
            this.IdleTimeout = idleTimeOut;
            this.LoadUserProfile = loadsUserprofile;
            this.MaxProcesses = maxProcess;
            this.PingingEnabled = pingEnabled;
            this.State = state;
        }
    }
}
