// Stand-in for the TFS work item tracking client (Microsoft.TeamFoundation.WorkItemTracking.Client)
// over the state file of Client.cs. A project element holds its areas, its work item type
// definitions (WITD XML, as TFS exports them) and its work items; a work item keeps every revision
// as the full set of its field values, by reference name.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public class WorkItemStore
    {
        internal readonly XmlDocument State;
        internal readonly XmlElement Collection;

        internal WorkItemStore(XmlDocument state, XmlElement collection)
        {
            State = state;
            Collection = collection;
            Projects = new ProjectCollection(this);
        }

        public ProjectCollection Projects { get; private set; }

        internal void Save()
        {
            TfsState.Save(State);
        }

        private XmlElement Find(int id)
        {
            return (XmlElement)Collection.SelectSingleNode("project/workitem[@id='" + id + "']");
        }

        private WorkItem Load(XmlElement element)
        {
            return new WorkItem(Projects[((XmlElement)element.ParentNode).GetAttribute("name")].WorkItemTypes[element.GetAttribute("type")], element);
        }

        public WorkItem GetWorkItem(int id)
        {
            XmlElement element = Find(id);
            if (element == null)
                throw new TeamFoundationServerException("TF26198: The work item does not exist, or you do not have permission to access it.");
            return Load(element);
        }

        private static readonly Regex Condition = new Regex(@"^\s*\[([^\]]+)\]\s*=\s*(?:@(\w+)|'([^']*)')\s*$");

        // WIQL: SELECT ... FROM WorkItems WHERE c1 AND c2 ..., each condition [field] = @name or
        // [field] = 'literal'.
        public WorkItemCollection Query(string wiql, IDictionary context)
        {
            // Only the WHERE clause is read, and the selected columns and the FROM target are
            // ignored. Text after the conditions, such as ORDER BY, ends up in the last condition,
            // which then fails to match and throws. WIQL in TFS supports those clauses and
            // operators other than equality.
            Match where = Regex.Match(wiql, @"\bWHERE\b(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var conditions = new List<KeyValuePair<string, string>>();
            if (where.Success)
            {
                foreach (string text in Regex.Split(where.Groups[1].Value, @"\bAND\b", RegexOptions.IgnoreCase))
                {
                    Match condition = Condition.Match(text);
                    if (!condition.Success)
                        throw new TeamFoundationServerException("TF51005: The query references a condition that is not supported: " + text.Trim());
                    // Every @name is looked up in context only, including ones TFS defines itself
                    // such as @Me or @Today, so the caller must supply them there.
                    string value = condition.Groups[2].Success ? Convert.ToString(context[condition.Groups[2].Value]) : condition.Groups[3].Value;
                    conditions.Add(new KeyValuePair<string, string>(condition.Groups[1].Value, value));
                }
            }
            List<WorkItem> found = new List<WorkItem>();
            foreach (XmlElement element in Collection.SelectNodes("project/workitem"))
            {
                WorkItem item = Load(element);
                if (conditions.All(c => string.Equals(Convert.ToString(item.Fields[c.Key].Value), c.Value, StringComparison.OrdinalIgnoreCase)))
                    found.Add(item);
            }
            return new WorkItemCollection(found);
        }

        // Destroys the work items; the errors list the ids that could not be destroyed.
        public IEnumerable<WorkItemOperationError> DestroyWorkItems(IEnumerable<int> ids)
        {
            List<WorkItemOperationError> errors = new List<WorkItemOperationError>();
            foreach (int id in ids)
            {
                XmlElement element = Find(id);
                if (element == null)
                    errors.Add(new WorkItemOperationError { Id = id, Exception = new TeamFoundationServerException("TF237090: Work item " + id + " does not exist.") });
                else
                    element.ParentNode.RemoveChild(element);
            }
            Save();
            return errors;
        }
    }

    public class WorkItemOperationError
    {
        public int Id { get; set; }
        public Exception Exception { get; set; }
    }

    public class ProjectCollection : ReadOnlyList<Project>
    {
        internal ProjectCollection(WorkItemStore store)
            : base(store.Collection.SelectNodes("project").Cast<XmlElement>().Select(p => new Project(store, p)).ToList())
        {
        }

        public Project this[string projectName]
        {
            get
            {
                Project project = Items.FirstOrDefault(p => string.Equals(p.Name, projectName, StringComparison.OrdinalIgnoreCase));
                if (project == null)
                    throw new TeamFoundationServerException("TF26204: The project " + projectName + " does not exist.");
                return project;
            }
        }
    }

    public class Project
    {
        internal readonly WorkItemStore Store;
        internal readonly XmlElement Element;

        internal Project(WorkItemStore store, XmlElement element)
        {
            Store = store;
            Element = element;
            WorkItemTypes = new WorkItemTypeCollection(this);
        }

        public string Name
        {
            get { return Element.GetAttribute("name"); }
        }

        public WorkItemTypeCollection WorkItemTypes { get; private set; }

        // Finds a node by its path below the project's area root, such as "Hardware\Printers".
        public Node FindNodeInSubTree(string path, Node.TreeType treeType)
        {
            XmlNode node = Element.SelectSingleNode("areas/Node");
            foreach (string name in path.Split('\\'))
                node = node == null ? null : node.SelectNodes("Node").Cast<XmlElement>().FirstOrDefault(n => string.Equals(n.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase));
            // TreeType.Iteration always throws here, whereas TFS searches the project's iteration
            // tree.
            if (treeType != Node.TreeType.Area || node == null)
                throw new TeamFoundationServerException("TF26206: The path " + path + " does not exist in project " + Name + ".");
            return new Node((XmlElement)node);
        }
    }

    public class Node
    {
        public enum TreeType { Area, Iteration }

        /// <summary>
        /// Node carries only Id in this stub, while TFS's Node also has a name, a path, a URI and
        /// child nodes.
        /// </summary>
        internal Node(XmlElement element)
        {
            Id = int.Parse(element.GetAttribute("id"));
        }

        public int Id { get; private set; }
    }

    // The project's types; the same instance for a name each time, as TFS's cache gives it.
    public class WorkItemTypeCollection
    {
        private readonly Project project;
        private readonly Dictionary<string, WorkItemType> types = new Dictionary<string, WorkItemType>(StringComparer.OrdinalIgnoreCase);

        internal WorkItemTypeCollection(Project project)
        {
            this.project = project;
            foreach (XmlElement witd in project.Element.SelectNodes("types/*"))
                types[TypeName(witd)] = new WorkItemType(project, witd);
        }

        private static string TypeName(XmlElement witd)
        {
            return ((XmlElement)witd.SelectSingleNode("WORKITEMTYPE")).GetAttribute("name");
        }

        public WorkItemType this[string typeName]
        {
            get
            {
                WorkItemType type;
                if (!types.TryGetValue(typeName, out type))
                    throw new TeamFoundationServerException("TF26200: The work item type " + typeName + " does not exist in project " + project.Name + ".");
                return type;
            }
        }

        public void Import(string definition)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(definition);
            Import(doc.DocumentElement);
        }

        // Adds the type named in the definition, or replaces its definition.
        public void Import(XmlElement definition)
        {
            // The definition is stored without any schema or rule validation, whereas TFS rejects
            // an invalid type definition on import.
            XmlElement witd = (XmlElement)project.Store.State.ImportNode(definition, true);
            string name = TypeName(witd);
            XmlElement typesElement = (XmlElement)project.Element.SelectSingleNode("types");
            WorkItemType type;
            if (types.TryGetValue(name, out type))
            {
                typesElement.ReplaceChild(witd, type.Definition);
                type.Definition = witd;
            }
            else
            {
                typesElement.AppendChild(witd);
                types[name] = new WorkItemType(project, witd);
            }
            project.Store.Save();
        }
    }

    public class WorkItemType
    {
        internal XmlElement Definition;

        internal WorkItemType(Project project, XmlElement definition)
        {
            Project = project;
            Definition = definition;
        }

        public Project Project { get; private set; }

        public string Name
        {
            get { return ((XmlElement)Definition.SelectSingleNode("WORKITEMTYPE")).GetAttribute("name"); }
        }

        /// <summary>
        /// includeGlobalListsFlag is ignored, so the export is the stored definition alone. When
        /// the flag is true, TFS also adds the global lists the definition references.
        /// </summary>
        public XmlDocument Export(bool includeGlobalListsFlag)
        {
            XmlDocument doc = new XmlDocument();
            doc.AppendChild(doc.ImportNode(Definition, true));
            return doc;
        }

        // The reference name of a field given by its name or reference name.
        internal string ReferenceName(string name)
        {
            foreach (XmlElement field in Definition.SelectNodes("WORKITEMTYPE/FIELDS/FIELD"))
            {
                if (string.Equals(field.GetAttribute("name"), name, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(field.GetAttribute("refname"), name, StringComparison.OrdinalIgnoreCase))
                    return field.GetAttribute("refname");
            }
            return name;
        }
    }

    public class WorkItem
    {
        private readonly XmlElement element;
        internal Dictionary<string, string> Values;

        // A new work item takes the DEFAULT values and the initial state of its type's definition.
        public WorkItem(WorkItemType type)
        {
            Type = type;
            Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Only DEFAULT rules with from='value' are applied. TFS also applies the other default
            // sources, such as the current user, the clock or another field, along with the other
            // rule kinds.
            foreach (XmlElement rule in type.Definition.SelectNodes("WORKITEMTYPE/FIELDS/FIELD/DEFAULT[@from='value']"))
                Values[((XmlElement)rule.ParentNode).GetAttribute("refname")] = rule.GetAttribute("value");
            XmlElement first = (XmlElement)type.Definition.SelectSingleNode("WORKITEMTYPE/WORKFLOW/TRANSITIONS/TRANSITION[@from='']");
            if (first != null)
                Values["System.State"] = first.GetAttribute("to");
            Fields = new FieldCollection(this, Values, new Dictionary<string, string>());
            Revisions = new RevisionCollection(new List<Revision>());
        }

        internal WorkItem(WorkItemType type, XmlElement element)
        {
            Type = type;
            this.element = element;
            List<Revision> revisions = new List<Revision>();
            Dictionary<string, string> previous = new Dictionary<string, string>();
            foreach (XmlElement revision in element.SelectNodes("revision"))
            {
                Dictionary<string, string> values = revision.SelectNodes("field").Cast<XmlElement>()
                    .ToDictionary(f => f.GetAttribute("name"), f => f.InnerText, StringComparer.OrdinalIgnoreCase);
                revisions.Add(new Revision(new FieldCollection(this, values, previous)));
                previous = values;
            }
            Revisions = new RevisionCollection(revisions);
            // The loaded item reads as its latest revision, original values included.
            Values = new Dictionary<string, string>(revisions.Last().Fields.Values, StringComparer.OrdinalIgnoreCase);
            Fields = new FieldCollection(this, Values, revisions.Last().Fields.Originals);
        }

        public WorkItemType Type { get; private set; }

        public FieldCollection Fields { get; private set; }

        public RevisionCollection Revisions { get; private set; }

        public int Id
        {
            get { return element == null ? 0 : int.Parse(element.GetAttribute("id")); }
        }

        public string Title
        {
            get { return (string)Fields["System.Title"].Value; }
            set { Fields["System.Title"].Value = value; }
        }

        public string Description
        {
            get { return (string)Fields["System.Description"].Value; }
            set { Fields["System.Description"].Value = value; }
        }

        public string State
        {
            get { return (string)Fields["System.State"].Value; }
            set { Fields["System.State"].Value = value; }
        }

        // Saves the field values as a new revision; a new item gets the next id of the collection.
        public void Save()
        {
            // Values are written as they stand, with no rule checks and no system fields such as
            // System.Rev or System.ChangedDate. TFS validates the item on Save and throws on
            // invalid fields.
            WorkItemStore store = Type.Project.Store;
            XmlElement item = element;
            if (item == null)
            {
                int id = store.Collection.SelectNodes("project/workitem").Cast<XmlElement>().Select(w => int.Parse(w.GetAttribute("id"))).DefaultIfEmpty(0).Max() + 1;
                item = store.State.CreateElement("workitem");
                item.SetAttribute("id", id.ToString());
                item.SetAttribute("type", Type.Name);
                Type.Project.Element.AppendChild(item);
            }
            XmlElement revision = store.State.CreateElement("revision");
            foreach (KeyValuePair<string, string> value in Values)
            {
                XmlElement field = store.State.CreateElement("field");
                field.SetAttribute("name", value.Key);
                field.InnerText = value.Value;
                revision.AppendChild(field);
            }
            item.AppendChild(revision);
            store.Save();
        }
    }

    public class Revision
    {
        internal Revision(FieldCollection fields)
        {
            Fields = fields;
        }

        public FieldCollection Fields { get; private set; }
    }

    public class RevisionCollection : ReadOnlyList<Revision>
    {
        internal RevisionCollection(List<Revision> revisions) : base(revisions) { }
    }

    // A field's OriginalValue is its value in the revision before; a field with no value, such as
    // any OriginalValue in the first revision, reads null.
    public class FieldCollection
    {
        private readonly WorkItem item;
        internal readonly Dictionary<string, string> Values;
        internal readonly Dictionary<string, string> Originals;

        internal FieldCollection(WorkItem item, Dictionary<string, string> values, Dictionary<string, string> originals)
        {
            this.item = item;
            Values = values;
            Originals = originals;
        }

        public Field this[string name]
        {
            // An unknown field name is not rejected: it passes through ReferenceName unchanged and
            // reads null. TFS throws for a field that the work item type doesn't define.
            get { return new Field(this, item.Type.ReferenceName(name)); }
        }

        internal string Read(Dictionary<string, string> values, string referenceName)
        {
            if (string.Equals(referenceName, "System.Id", StringComparison.OrdinalIgnoreCase))
                return item.Id.ToString();
            if (string.Equals(referenceName, "System.TeamProject", StringComparison.OrdinalIgnoreCase))
                return item.Type.Project.Name;
            if (string.Equals(referenceName, "System.WorkItemType", StringComparison.OrdinalIgnoreCase))
                return item.Type.Name;
            string value;
            return values.TryGetValue(referenceName, out value) && value != "" ? value : null;
        }
    }

    public class Field
    {
        private readonly FieldCollection fields;

        internal Field(FieldCollection fields, string referenceName)
        {
            this.fields = fields;
            ReferenceName = referenceName;
        }

        public string ReferenceName { get; private set; }

        /// <summary>
        /// Values are kept and returned as strings, so an integer or date field reads as text,
        /// whereas TFS gives typed values. Setting a value stores its Convert.ToString form.
        /// </summary>
        public object Value
        {
            get { return fields.Read(fields.Values, ReferenceName); }
            set { fields.Values[ReferenceName] = Convert.ToString(value); }
        }

        public object OriginalValue
        {
            get { return fields.Read(fields.Originals, ReferenceName); }
        }
    }

    public class WorkItemCollection : ReadOnlyList<WorkItem>
    {
        internal WorkItemCollection(List<WorkItem> items) : base(items) { }
    }

    // The read-only lists of the object model: an index and enumeration.
    public class ReadOnlyList<T> : IEnumerable<T>
    {
        internal readonly List<T> Items;

        internal ReadOnlyList(List<T> items)
        {
            Items = items;
        }

        public T this[int index]
        {
            get { return Items[index]; }
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
