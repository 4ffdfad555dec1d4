// Stand-in for the Windows service control manager (System.ServiceProcess.ServiceController and
// System.Configuration.Install.ManagedInstallerClass), which Mono does not implement. The services
// that the manager knows are kept in $STUBS_DATA/services.xml:
// <services><service name="..." path="...exe" status="Running|Stopped"/></services>
using System;
using System.IO;
using System.Xml;

namespace System.ServiceProcess
{
    public class ServiceController
    {
        private readonly string name;

        public ServiceController(string name)
        {
            this.name = name;
        }

        public void Stop()
        {
            XmlDocument doc = ServiceStore.Load();
            XmlElement service = ServiceStore.Find(doc, "name", name);
            if (service == null)
                throw new InvalidOperationException("Cannot open " + name + " service on computer '.'.");
            // Unlike the real Stop, which asks the service control manager, also stops services
            // that depend on this one and finishes asynchronously, this stub only marks the entry
            // Stopped at once.
            service.SetAttribute("status", "Stopped");
            ServiceStore.Save(doc);
        }
    }

    internal static class ServiceStore
    {
        internal static string FilePath
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA") ?? ".", "services.xml"); }
        }

        internal static XmlDocument Load()
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(FilePath);
            return doc;
        }

        internal static void Save(XmlDocument doc)
        {
            doc.Save(FilePath);
        }

        // Paths are compared with either separator, as Windows does.
        internal static XmlElement Find(XmlDocument doc, string attribute, string value)
        {
            foreach (XmlElement service in doc.DocumentElement.SelectNodes("service"))
            {
                if (attribute == "path" ? service.GetAttribute("path").Replace('\\', '/') == value.Replace('\\', '/')
                                        : service.GetAttribute(attribute) == value)
                    return service;
            }
            return null;
        }
    }
}

namespace System.Configuration.Install
{
    using System.ServiceProcess;

    public static class ManagedInstallerClass
    {
        // Only the uninstall form, { "/u", exePath }, is used: it removes the service installed
        // from that executable.
        public static void InstallHelper(string[] args)
        {
            // The real InstallHelper also installs when given no /u; this stub rejects every form
            // except uninstall.
            if (args.Length != 2 || args[0] != "/u")
                throw new ArgumentException("Only /u <assembly path> is supported.");
            XmlDocument doc = ServiceStore.Load();
            XmlElement service = ServiceStore.Find(doc, "path", args[1]);
            if (service == null)
                throw new InvalidOperationException("Installation failed, and the rollback has been performed.",
                    new InvalidOperationException("No service is installed from " + args[1] + "."));
            service.ParentNode.RemoveChild(service);
            ServiceStore.Save(doc);
        }
    }
}
