namespace GalreTix.APPInterfaces
{
    /// <summary>
    /// One monitored kind of server. DataCollection creates one per NAME of the app details file,
    /// calls Init once, then CollectData and UpdateAppConfig on every due poll.
    /// </summary>
    interface IAPPMonitor
    {
        string monitorType { get; set; }
        bool Init();
        void CollectData();
        void UpdateAppConfig();
    }
}
