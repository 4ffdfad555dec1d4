// Stand-in for the TFS client object model's connection and server services: registry, identities,
// group security and the classification (area) structure. The TFS server behind them is one state
// file, $STUBS_DATA/tfs.xml (registry values, identities, and per collection its projects, each
// with its areas, work item type definitions and work items with their revisions).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation
{
    public class TeamFoundationServerException : Exception
    {
        public TeamFoundationServerException(string message) : base(message) { }
    }

    // The server's state file. Each connection loads it once; every write saves it whole, so that
    // other processes see the change.
    internal static class TfsState
    {
        private static string FilePath
        {
            get { return Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA") ?? ".", "tfs.xml"); }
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
    }
}

namespace Microsoft.TeamFoundation.Client
{
    public abstract class TfsConnection : IServiceProvider
    {
        internal readonly XmlDocument State = TfsState.Load();

        public T GetService<T>()
        {
            return (T)GetService(typeof(T));
        }

        public abstract object GetService(Type serviceType);
    }

    // A project collection: http://host:8080/tfs/<collection name>.
    public class TfsTeamProjectCollection : TfsConnection
    {
        private readonly XmlElement collection;

        /// <summary>
        /// The credentials are ignored and no server is contacted. Only the last segment of the
        /// path is used, naming a collection in the state file, whereas the TFS client connects and
        /// authenticates to the server at that address.
        /// </summary>
        public TfsTeamProjectCollection(Uri uri, ICredentials credentials)
        {
            string name = Uri.UnescapeDataString(uri.AbsolutePath.TrimEnd('/').Split('/').Last());
            collection = (XmlElement)State.DocumentElement.SelectSingleNode("collection[@name=" + TfsXml.Literal(name) + "]");
            if (collection == null)
                throw new TeamFoundationServerException("TF30063: The project collection " + name + " does not exist on " + uri.Host + ".");
        }

        public override object GetService(Type serviceType)
        {
            if (serviceType == typeof(WorkItemStore))
                return new WorkItemStore(State, collection);
            if (serviceType == typeof(IIdentityManagementService) || serviceType == typeof(IGroupSecurityService)
                || serviceType == typeof(ICommonStructureService))
                return new TfsServices(State, collection);
            return null;
        }
    }

    // The configuration server: http://host:8080/tfs.
    public class TfsConfigurationServer : TfsConnection
    {
        /// <summary>
        /// Neither the address nor the credentials are used, so the registry service reads the one
        /// state file whatever server is named.
        /// </summary>
        public TfsConfigurationServer(Uri uri, ICredentials credentials) { }

        public override object GetService(Type serviceType)
        {
            return serviceType == typeof(ITeamFoundationRegistry) ? new TfsServices(State, null) : null;
        }
    }

    internal static class TfsXml
    {
        // An XPath string literal for a value that holds no single quote, else a double-quoted one.
        internal static string Literal(string value)
        {
            return value.Contains("'") ? "\"" + value + "\"" : "'" + value + "'";
        }
    }

    internal class TfsServices : ITeamFoundationRegistry, IIdentityManagementService, IGroupSecurityService, ICommonStructureService
    {
        private readonly XmlDocument state;
        private readonly XmlElement collection;

        internal TfsServices(XmlDocument state, XmlElement collection)
        {
            this.state = state;
            this.collection = collection;
        }

        public string GetValue(string path)
        {
            XmlNode value = state.SelectSingleNode("/tfs/registry/value[@path=" + TfsXml.Literal(path) + "]");
            return value == null ? null : value.InnerText;
        }

        private XmlElement FindIdentity(string attribute, string value)
        {
            return (XmlElement)state.SelectSingleNode("/tfs/identities/identity[@" + attribute + "=" + TfsXml.Literal(value) + "]");
        }

        /// <summary>
        /// Only the descriptor's SID is filled in, and queryMembership and readOptions are ignored.
        /// TFS returns the identity with its display name, membership and other properties.
        /// </summary>
        public TeamFoundationIdentity ReadIdentity(IdentitySearchFactor factor, string value, MembershipQuery queryMembership, ReadIdentityOptions readOptions)
        {
            XmlElement identity = FindIdentity(factor == IdentitySearchFactor.DisplayName ? "name" : "account", value);
            if (identity == null)
                return null;
            return new TeamFoundationIdentity { Descriptor = new IdentityDescriptor { Identifier = identity.GetAttribute("sid") } };
        }

        public Identity ReadIdentity(SearchFactor factor, string factorValue, QueryMembership queryMembership)
        {
            XmlElement identity = FindIdentity(factor == SearchFactor.Sid ? "sid" : "account", factorValue);
            if (identity == null)
                return null;
            List<string> members = new List<string>();
            if (queryMembership != QueryMembership.None)
                AddMembers(identity, queryMembership == QueryMembership.Expanded, members);
            return new Identity
            {
                DisplayName = identity.GetAttribute("name"),
                MailAddress = identity.GetAttribute("mail"),
                SecurityGroup = identity.GetAttribute("group") == "true",
                Members = members.ToArray(),
            };
        }

        // Expanded membership takes in the members of nested groups too, each once.
        private void AddMembers(XmlElement group, bool expanded, List<string> members)
        {
            foreach (XmlElement member in group.SelectNodes("member"))
            {
                string sid = member.GetAttribute("sid");
                if (members.Contains(sid))
                    continue;
                members.Add(sid);
                XmlElement nested = FindIdentity("sid", sid);
                if (expanded && nested != null)
                    AddMembers(nested, true, members);
            }
        }

        public Identity[] ReadIdentities(SearchFactor factor, string[] factorValues, QueryMembership queryMembership)
        {
            return factorValues.Select(value => ReadIdentity(factor, value, queryMembership)).ToArray();
        }

        private XmlElement FindProject(string attribute, string value)
        {
            XmlElement project = (XmlElement)collection.SelectSingleNode("project[@" + attribute + "=" + TfsXml.Literal(value) + "]");
            if (project == null)
                throw new TeamFoundationServerException("TF200016: The following project does not exist: " + value + ".");
            return project;
        }

        public ProjectInfo GetProjectFromName(string projectName)
        {
            XmlElement project = FindProject("name", projectName);
            // Only Uri is set, while TFS's ProjectInfo also carries the project's name and status.
            return new ProjectInfo { Uri = project.GetAttribute("uri") };
        }

        // The project's structures: its area root (the only one kept here).
        public NodeInfo[] ListStructures(string projectUri)
        {
            XmlElement root = (XmlElement)FindProject("uri", projectUri).SelectSingleNode("areas/Node");
            return new[] { new NodeInfo { Uri = Area.NodeUri(root) } };
        }

        // The nodes with their subtrees, in TFS's form: Node elements with Path "\Project\Area\...",
        // children inside Children elements.
        public XmlElement GetNodesXml(string[] nodeUris, bool childNodes)
        {
            XmlDocument doc = new XmlDocument();
            XmlElement nodes = doc.CreateElement("Nodes");
            foreach (string uri in nodeUris)
            {
                // The node is found in any project of the collection by the id at the end of its
                // URI. The rest of the URI is not checked, whereas TFS resolves the full URI.
                XmlElement node = (XmlElement)collection.SelectSingleNode("project/areas//Node[@id=" + TfsXml.Literal(uri.Split('/').Last()) + "]");
                if (node == null)
                    throw new TeamFoundationServerException("TF200014: The node " + uri + " does not exist.");
                nodes.AppendChild(Area.ToXml(doc, node, childNodes));
            }
            doc.AppendChild(nodes);
            return nodes;
        }
    }

    // The area tree as kept in the state: areas/Node elements (id, name), nested; the first is the
    // area root, named after the project.
    internal static class Area
    {
        internal static string NodeUri(XmlElement node)
        {
            return "vstfs:///Classification/Node/" + node.GetAttribute("id");
        }

        internal static string PathOf(XmlElement node)
        {
            string path = "";
            for (XmlElement at = node; at.Name == "Node"; at = (XmlElement)at.ParentNode)
                path = "\\" + (at.ParentNode.Name == "areas" ? at.GetAttribute("name") + "\\Area" : at.GetAttribute("name")) + path;
            return path;
        }

        internal static XmlElement ToXml(XmlDocument doc, XmlElement node, bool childNodes)
        {
            XmlElement result = doc.CreateElement("Node");
            result.SetAttribute("NodeID", NodeUri(node));
            result.SetAttribute("Name", node.GetAttribute("name"));
            result.SetAttribute("Path", PathOf(node));
            result.SetAttribute("StructureType", "ProjectModelHierarchy");
            XmlNodeList children = node.SelectNodes("Node");
            if (childNodes && children.Count > 0)
            {
                XmlElement wrapper = doc.CreateElement("Children");
                foreach (XmlElement child in children)
                    wrapper.AppendChild(ToXml(doc, child, true));
                result.AppendChild(wrapper);
            }
            return result;
        }
    }
}

namespace Microsoft.TeamFoundation.Framework.Common
{
    public enum IdentitySearchFactor { AccountName, DisplayName }

    public enum MembershipQuery { None, Direct, Expanded }

    public enum ReadIdentityOptions { None, IncludeReadFromSource }

    public class IdentityDescriptor
    {
        public string Identifier { get; set; }
    }
}

namespace Microsoft.TeamFoundation.Framework.Client
{
    using Microsoft.TeamFoundation.Framework.Common;

    public interface ITeamFoundationRegistry
    {
        string GetValue(string path);
    }

    /// <summary>
    /// This interface declares only ReadIdentity in this stub. TFS's identity management service
    /// has many more members, such as ReadIdentities.
    /// </summary>
    public interface IIdentityManagementService
    {
        TeamFoundationIdentity ReadIdentity(IdentitySearchFactor factor, string factorValue, MembershipQuery queryMembership, ReadIdentityOptions readOptions);
    }

    public class TeamFoundationIdentity
    {
        public IdentityDescriptor Descriptor { get; set; }
    }
}

namespace Microsoft.TeamFoundation.Server
{
    public enum SearchFactor { Sid, AccountName }

    public enum QueryMembership { None, Direct, Expanded }

    public class Identity
    {
        public string DisplayName { get; set; }
        public string MailAddress { get; set; }
        public bool SecurityGroup { get; set; }
        public string[] Members { get; set; }
    }

    public interface IGroupSecurityService
    {
        Identity ReadIdentity(SearchFactor factor, string factorValue, QueryMembership queryMembership);
        Identity[] ReadIdentities(SearchFactor factor, string[] factorValues, QueryMembership queryMembership);
    }

    public class ProjectInfo
    {
        public string Uri { get; set; }
    }

    public class NodeInfo
    {
        public string Uri { get; set; }
    }

    public interface ICommonStructureService
    {
        ProjectInfo GetProjectFromName(string projectName);
        NodeInfo[] ListStructures(string projectUri);
        XmlElement GetNodesXml(string[] nodeUris, bool childNodes);
    }
}
