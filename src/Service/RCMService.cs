using System.Net;
using Scheduler.EnumModel;
using Scheduler.Helper;
using Scheduler.Model;

namespace Scheduler.Service
{
    public class RCMService
    {
        /// <summary>
        /// Reads the proxy settings from the control panel's config. No settings means no proxy.
        /// </summary>
        public static ProxyVM GetProxyServerDetails()
        {
            return Utility.GetRCCPConfig<ProxyVM>(enums.IxroLinModuleConfig.ProxyServerSettings.ToString()) ?? new ProxyVM();
        }

        /// <summary>
        /// Gives the proxy to hand to a web client, or null when the proxy is not enabled.
        /// </summary>
        public static IWebProxy GetProxyServer(ProxyVM proxy = null)
        {
            proxy = proxy ?? GetProxyServerDetails();
            if (!proxy.ProxyEnabled)
                return null;

            var webProxy = new WebProxy(proxy.ProxyAddress, proxy.ProxyPort);
            if (proxy.ProxyUsername.IsNotNullOrWhiteSpace())
                webProxy.Credentials = new NetworkCredential(proxy.ProxyUsername, proxy.ProxyPassword);
            return webProxy;
        }
    }
}
