namespace WebServerManager.Interface
{
    /// <summary>
    /// The settings and state of one application pool.
    /// </summary>
    public interface IApplicationPool
    {
        string Name { get; }

        /// <summary>
        /// The pool's ObjectState as a number: 0 starting, 1 started, 2 stopping, 3 stopped, 4 unknown.
        /// </summary>
        int State { get; }

        bool Is32Bit { get; }

        bool AutoStart { get; }

        string ManagedRuntimeVersion { get; }

        long MaxProcesses { get; }

        /// <summary>
        /// In minutes.
        /// </summary>
        long IdleTimeout { get; }

        bool LoadUserProfile { get; }

        bool PingingEnabled { get; }
    }
}
