// Stand-in for IIS's configuration API (Microsoft.Web.Administration), which needs IIS. It reads and
// writes IIS's own applicationHost.config form, kept in $STUBS_DATA/applicationHost.config.
using System;
using System.IO;
using System.Xml;

namespace Microsoft.Web.Administration
{
    public class ServerManager
    {
        private readonly XmlDocument config = new XmlDocument();

        public ServerManager()
        {
            config.Load(ConfigPath);
            XmlNode host = config.DocumentElement.SelectSingleNode("system.applicationHost");
            Sites = new SiteCollection((XmlElement)host.SelectSingleNode("sites"));
            ApplicationPools = new ApplicationPoolCollection((XmlElement)host.SelectSingleNode("applicationPools"));
        }

        private static string ConfigPath
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA") ?? ".", "applicationHost.config"); }
        }

        public SiteCollection Sites { get; private set; }

        public ApplicationPoolCollection ApplicationPools { get; private set; }

        public void CommitChanges()
        {
            config.Save(ConfigPath);
        }
    }

    /// <summary>
    /// Here an element exposes only Name, read from its XML. The library's ConfigurationElement
    /// also offers GetAttributeValue, its attributes and its child elements.
    /// </summary>
    public class ConfigurationElement
    {
        internal XmlElement Element;

        public string Name
        {
            get { return Element.GetAttribute("name"); }
        }
    }

    /// <summary>
    /// Site and ApplicationPool carry only Name in this stub. IIS's Site also has bindings,
    /// applications, and Start and Stop.
    /// </summary>
    public class Site : ConfigurationElement
    {
    }

    public class ApplicationPool : ConfigurationElement
    {
    }

    public class ConfigurationElementCollectionBase<T> where T : ConfigurationElement, new()
    {
        private readonly XmlElement parent;
        private readonly string tag;

        internal ConfigurationElementCollectionBase(XmlElement parent, string tag)
        {
            this.parent = parent;
            this.tag = tag;
        }

        public T this[string name]
        {
            get
            {
                foreach (XmlElement element in parent.SelectNodes(tag))
                {
                    if (element.GetAttribute("name") == name)
                        return new T { Element = element };
                }
                return null;
            }
        }

        public void Remove(T element)
        {
            if (element == null)
                throw new ArgumentNullException("element");
            parent.RemoveChild(element.Element);
        }
    }

    public class SiteCollection : ConfigurationElementCollectionBase<Site>
    {
        internal SiteCollection(XmlElement sites) : base(sites, "site") { }
    }

    public class ApplicationPoolCollection : ConfigurationElementCollectionBase<ApplicationPool>
    {
        internal ApplicationPoolCollection(XmlElement pools) : base(pools, "add") { }
    }
}
