// Stand-in for IIS's configuration API (Microsoft.Web.Administration), not IIS: it holds only the
// members that the jobs call. It reads the application pools from inetsrv/config/applicationHost.config
// under the system folder, where IIS keeps them, and CommitChanges writes them back there.
// A pool is Started when opened; Stop() and Start() switch it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public enum ProcessModelIdentityType { LocalSystem, LocalService, NetworkService, SpecificUser, ApplicationPoolIdentity }

    public enum ObjectState { Starting, Started, Stopping, Stopped, Unknown }

    public sealed class ServerManager
    {
        private readonly string configPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "config", "applicationHost.config");
        private readonly XmlDocument config = new XmlDocument();

        private ServerManager()
        {
            config.Load(configPath);
            ApplicationPools = new List<ApplicationPool>();
            foreach (XmlElement pool in config.SelectNodes("configuration/system.applicationHost/applicationPools/add[@name]"))
                ApplicationPools.Add(new ApplicationPool(pool));
        }

        /// <summary>
        /// serverName is ignored and the local applicationHost.config is opened, unlike the
        /// library's OpenRemote, which connects to the named server.
        /// </summary>
        public static ServerManager OpenRemote(string serverName)
        {
            return new ServerManager();
        }

        public List<ApplicationPool> ApplicationPools { get; private set; }

        public void CommitChanges()
        {
            config.Save(configPath);
        }
    }

    public sealed class ApplicationPool
    {
        private readonly XmlElement pool;

        internal ApplicationPool(XmlElement pool)
        {
            this.pool = pool;
            // Every pool reads as Started when loaded, whatever state IIS would report.
            State = ObjectState.Started;
        }

        public string Name { get { return pool.GetAttribute("name"); } }

        public ApplicationPoolProcessModel ProcessModel
        {
            get { return new ApplicationPoolProcessModel(pool["processModel"] ?? (XmlElement)pool.AppendChild(pool.OwnerDocument.CreateElement("processModel"))); }
        }

        public ObjectState State { get; private set; }

        /// <summary>
        /// Stop and Start only set State here, whereas IIS's ApplicationPool actually stops and
        /// starts the pool.
        /// </summary>
        public ObjectState Stop()
        {
            return State = ObjectState.Stopped;
        }

        public ObjectState Start()
        {
            return State = ObjectState.Started;
        }
    }

    public sealed class ApplicationPoolProcessModel
    {
        private readonly XmlElement processModel;

        internal ApplicationPoolProcessModel(XmlElement processModel)
        {
            this.processModel = processModel;
        }

        public ProcessModelIdentityType IdentityType
        {
            get
            {
                string value = processModel.GetAttribute("identityType");
                return value.Length == 0 ? ProcessModelIdentityType.ApplicationPoolIdentity : (ProcessModelIdentityType)Enum.Parse(typeof(ProcessModelIdentityType), value);
            }
            set { processModel.SetAttribute("identityType", value.ToString()); }
        }

        public string UserName
        {
            get { return processModel.GetAttribute("userName"); }
            set { processModel.SetAttribute("userName", value); }
        }

        public string Password
        {
            get { return processModel.GetAttribute("password"); }
            set { processModel.SetAttribute("password", value); }
        }

        public bool LoadUserProfile
        {
            get { return processModel.GetAttribute("loadUserProfile") == "true"; }
            set { processModel.SetAttribute("loadUserProfile", value ? "true" : "false"); }
        }
    }
}
