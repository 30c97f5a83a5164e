// Stand-in for IIS's Microsoft.Web.Administration (not served by any registry): only the members
// that SchedulerService.CheckIIS calls. The application pools and their states are read from
// ApplicationPools.xml in the control panel root (the folder above the one named Fensatix),
// e.g. <applicationPools><add name="Ixrolin" state="Started" /></applicationPools>.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.Web.Administration
{
    public enum ObjectState
    {
        Starting,
        Started,
        Stopping,
        Stopped,
        Unknown
    }

    public class ApplicationPool
    {
        public string Name { get; internal set; }
        public ObjectState State { get; internal set; }
    }

    public class ApplicationPoolCollection : List<ApplicationPool>
    {
    }

    public class ServerManager
    {
        public ApplicationPoolCollection ApplicationPools { get; } = new ApplicationPoolCollection();

        public ServerManager()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            int index = baseDir.ToLower().LastIndexOf("fensatix");
            string file = Path.Combine(baseDir.Substring(0, index), "ApplicationPools.xml");
            if (!File.Exists(file))
                return;
            ApplicationPools.AddRange(XDocument.Load(file).Descendants("add").Select(pool => new ApplicationPool
            {
                Name = (string)pool.Attribute("name"),
                State = (ObjectState)Enum.Parse(typeof(ObjectState), (string)pool.Attribute("state") ?? "Unknown", true)
            }));
        }
    }
}
