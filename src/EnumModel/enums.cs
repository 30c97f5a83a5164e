namespace Scheduler.EnumModel
{
    /// <summary>
    /// Holds nested enums only; members are reached as enums.IxroLinModuleConfig.
    /// </summary>
    internal class enums
    {
        public enum IxroLinModuleConfig
        {
            IxroLinModuleURL,
            DBConnectionString,
            ProxyServerSettings
        }
    }
}
