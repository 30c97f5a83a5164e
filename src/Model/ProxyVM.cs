namespace Scheduler.Model
{
    /// <summary>
    /// The proxy settings kept as JSON in the control panel's ProxyServerSettings config key.
    /// </summary>
    public class ProxyVM
    {
        public bool ProxyEnabled { get; set; }
        public string ProxyAddress { get; set; }
        public int ProxyPort { get; set; }
        public string ProxyUsername { get; set; }
        public string ProxyPassword { get; set; }
    }
}
