using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System.Xml;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Web;
using TicketM.ReportService;
using UnInstallTicketM;

namespace TicketM.Models
{
    public class Tickets
    {
        private ArrayList assigneeList;
        private ArrayList efforts;
        private int ctr;

        /// <summary>
        /// This field is static, so each new instance sets it again for every user of the class.
        /// The static SetGenVarValues relies on a constructor having run first.
        /// </summary>
        private static string ProcessConfigPath;

        private string RoutingConfigPath;       // Path of the areas structure used for Auto Assignment
        private string TicketDefPath;
        private string ProjectsPath;

        public Tickets()
        {
            // Under IIS Express the site runs at the root. Otherwise it is hosted under the
            // /TicketM virtual directory, and every path gets that prefix.
            if (Process.GetCurrentProcess().ProcessName.ToLower().Contains("iisexpress"))
            {
                ProcessConfigPath = "/Configuration/TicketProcessingService.exe.config";
                RoutingConfigPath = "/App_Data/AreasStruct.xml";
                TicketDefPath = "/App_Data/Ticket.xml";
                ProjectsPath = "/App_Data/Projects.xml";
            }
            else
            {
                ProcessConfigPath = "/TicketM/Configuration/TicketProcessingService.exe.config";
                RoutingConfigPath = "/TicketM/App_Data/AreasStruct.xml";
                TicketDefPath = "/TicketM/App_Data/Ticket.xml";
                ProjectsPath = "/TicketM/App_Data/Projects.xml";
            }
        }

        /// <summary>
        /// This method returns the list of tickets as Datatable
        /// </summary>
        /// <returns></returns>
        public DataTable GetTickets(string sProject)
        {
            DataTable dtReturn = new DataTable();
            dtReturn.Columns.Add("TicketId", typeof(Int32));
            dtReturn.Columns.Add("TicketTitle", typeof(string));
            try
            {
                string uName, passwd, domain, tfs, collection, project;
                SetGenVarValues(sProject, out uName, out passwd, out domain, out tfs, out collection, out project);

                TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
                WorkItemStore wis = tpc.GetService<WorkItemStore>();             // To get the workitem store

                // Logs the name of the first project in the store. This throws when the store has
                // no projects, and the empty catch then returns an empty table.
                Logger.CreateLogEntry(wis.Projects[0].Name);

                // The project goes in through the @project query parameter, not by string
                // concatenation.
                string sQuery = "SELECT [System.Id], [System.Title] FROM WorkItems WHERE [System.TeamProject] = @project  AND  [System.WorkItemType] = 'Ticket'";
                Hashtable queryContext = new Hashtable();
                queryContext.Add("project", project);
                WorkItemCollection wiCol = wis.Query(sQuery, queryContext);               // Use a filtered condition in the where clause

                foreach (WorkItem wi in wiCol)
                {
                    DataRow dr = dtReturn.NewRow();
                    dr["TicketId"] = wi.Id;
                    dr["TicketTitle"] = wi.Title;
                    dtReturn.Rows.Add(dr);
                }           // Close foreach
            }
            catch
            {
            }

            // Any failure above is swallowed, so callers get an empty or partly filled table with
            // no error.
            return dtReturn;
        }           // Close GetTickets

        public static TfsTeamProjectCollection Connect2Tfs(string uName, string passwd, string domain, string tfs, string collection)
        {
            NetworkCredential networkCredential = new NetworkCredential(uName, passwd, domain);
            TfsTeamProjectCollection tpc;
            string sTFSUrl = string.Format("http://{0}:8080/tfs/{1}", tfs, collection);
            try
            {
                tpc = new TfsTeamProjectCollection(new Uri(sTFSUrl), networkCredential);
            }
            catch
            {
                throw;
            }
            return tpc;
        }


        /// <summary>
        /// This function returns the data based on the ID as a DataTable
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public DataTable GetTicket(int id, string sProject)
        {
            DataTable dtReturn = new DataTable();
            dtReturn.Columns.Add("ID", typeof(int));
            dtReturn.Columns.Add("State", typeof(string));
            dtReturn.Columns.Add("Assigned To", typeof(string));
            dtReturn.Columns.Add("Description", typeof(string));

            try
            {
                string uName, passwd, domain, tfs, collection, project;
                SetGenVarValues(sProject, out uName, out passwd, out domain, out tfs, out collection, out project);

                TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
                WorkItemStore wis = tpc.GetService<WorkItemStore>();             // workitem store to get the particular item
                WorkItem wi = wis.GetWorkItem(id);

                DataRow dr = dtReturn.NewRow();
                dr["ID"] = wi.Id;
                dr["State"] = wi.State;
                // A work item with no assignee shows an empty one.
                dr["Assigned To"] = Convert.ToString(wi.Fields["System.AssignedTo"].Value);

                dr["Description"] = wi.Description;
                dtReturn.Rows.Add(dr);


            }


            catch
            {
            }

            return dtReturn;
        }           // Close GetTicket


        /// <summary>
        /// This method will return to you the user and their respective efforts as datatable
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public DataTable GetEfforts(int id, string sProject)
        {

            DataTable dtReturn = new DataTable();
            dtReturn.Columns.Add("Name", typeof(string));
            dtReturn.Columns.Add("Efforts", typeof(int));

            try
            {
                string uName, passwd, domain, tfs, collection, project;
                SetGenVarValues(sProject, out uName, out passwd, out domain, out tfs, out collection, out project);

                TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
                WorkItemStore wis = tpc.GetService<WorkItemStore>();             // workitem store to get the particular item
                WorkItem wi = wis.GetWorkItem(id);

                RevisionCollection rc = wi.Revisions;
                Revision rEnd = null;
                // Walks the revisions to the last one, so rEnd ends up as the latest revision, or
                // null when there are none.
                foreach (Revision r in rc)          // Get the latest revision
                {
                    rEnd = r;
                }

                assigneeList = new ArrayList();
                efforts = new ArrayList();
                foreach (Revision r in rc)
                {
                    // A revision counts only when it changed the assignee away from a non-empty
                    // previous one. Its effort value goes to the previous assignee, who is the one
                    // who just handed the ticket on.
                    if ((Convert.ToString(r.Fields["System.AssignedTo"].Value) != Convert.ToString(r.Fields["System.AssignedTo"].OriginalValue))
                        && (Convert.ToString(r.Fields["System.AssignedTo"].OriginalValue) != ""))
                    {
                        // Effort is keyed by the outgoing assignee. For example, if A hands over
                        // with 3 and later A hands over again with 2, A gets one row with 5.
                        if (IsAssigneePresent(r.Fields["System.AssignedTo"].OriginalValue.ToString()))
                        {
                            int effort = 0;
                            // ctr holds the index IsAssigneePresent left on the matching entry, so
                            // this adds to that assignee's running total; the call above must come
                            // first.
                            effort = int.Parse(efforts[ctr].ToString());
                            effort += int.Parse(r.Fields["BRIREVEX.MyEfforts"].Value.ToString());
                            efforts[ctr] = effort;
                        }
                        else
                        {
                            assigneeList.Add(r.Fields["System.AssignedTo"].OriginalValue.ToString());
                            efforts.Add(int.Parse(r.Fields["BRIREVEX.MyEfforts"].Value.ToString()));
                        }       // Close else - IsAssigneePresent
                    }       // Close if - r.Fields["System.AssignedTo"].Value

                }       // close foreach


                for (int i = 0; i < assigneeList.Count; i++)
                {
                    DataRow dr = dtReturn.NewRow();
                    dr["Name"] = assigneeList[i].ToString();
                    // The value is stored as a string and converted to the int column when set.
                    dr["Efforts"] = efforts[i].ToString();
                    dtReturn.Rows.Add(dr);
                }       // Close for

            }           // Close try
            catch
            {
            }

            return dtReturn;

        }           // Close GetEfforts


        /// <summary>
        /// This method checks whether the assignee of the ticket is completed the effort and adds to the efforts column
        /// </summary>
        /// <param name="assignee"></param>
        /// <returns></returns>
        private bool IsAssigneePresent(string assignee)
        {
            // Sets the ctr field as a side effect. GetEfforts reads ctr right after a true result,
            // so no other call may touch ctr in between.
            bool bReturn = false;
            // Reset on every call, so ctr ends as the position of the match. With no match it ends
            // at the list count, and the caller then appends instead of indexing.
            ctr = 0;
            if (assigneeList != null)
            {
                foreach (string s in assigneeList)
                {
                    if (s == assignee)
                    {
                        bReturn = true;
                        break;
                    }
                    ctr++;
                }

            }           // Close if
            return bReturn;

        }           // Close IsAssigneePresent

        /// <summary>
        /// This method will fetch you a list of areas and infinite subareas present in the project as XML
        /// </summary>
        /// <returns></returns>
        public XmlDocument GetAreasStructure(string sProject)
        {
            string uName, passwd, domain, tfs, collection, project;
            SetGenVarValues(sProject, out uName, out passwd, out domain, out tfs, out collection, out project);
            try
            {
                TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);

                ICommonStructureService iCSS = (ICommonStructureService)tpc.GetService(typeof(ICommonStructureService));

                ProjectInfo projinfo = iCSS.GetProjectFromName(project);

                NodeInfo[] ni = iCSS.ListStructures(projinfo.Uri);

                XmlDocument xmlDoc = new XmlDocument();
                // ni[0] is taken as the area structure of the project. Passing true asks for the
                // nodes together with their children, so the whole subtree comes back in one XML.
                xmlDoc.LoadXml(iCSS.GetNodesXml(new[] { ni[0].Uri }, true).InnerXml);
                XmlNodeList allNodes = xmlDoc.FirstChild.SelectNodes("//*");
                return ProcessNode(allNodes, sProject);
            }           // Close try
            catch
            {
                throw;
            }

        }           // Close GetAreasStructure


        /// <summary>
        /// This method processes the XML from TFS and gives you a new XML of the areas starting from the Project as root node
        /// </summary>
        /// <param name="allNodes"></param>
        /// <param name="sProject"></param>
        /// <returns></returns>
        private XmlDocument ProcessNode(XmlNodeList allNodes, string sProject)
        {
            XmlDocument xmlReturn = new XmlDocument();
            XmlDeclaration xDecl = xmlReturn.CreateXmlDeclaration("1.0", null, null);
            xmlReturn.AppendChild(xDecl);
            XmlElement xElem = xmlReturn.CreateElement("Project");
            XmlAttribute xAttribute = xmlReturn.CreateAttribute("Name");
            xAttribute.Value = sProject;
            xElem.Attributes.Append(xAttribute);
            xmlReturn.AppendChild(xElem);

            try
            {
                // Starts at 1 to skip the first matched element, the root of the area tree.
                // "Children" wrappers are skipped too, so every real node becomes a flat SubArea
                // under Project.
                for (int i = 1; i < allNodes.Count; i++)
                {
                    if (allNodes[i].Name != "Children")
                    {
                        XmlNode xn = xmlReturn.CreateNode(XmlNodeType.Element, "SubArea", null);
                        xAttribute = xmlReturn.CreateAttribute("Name");
                        // The Path attribute is split on backslashes into at most 4 parts, and the
                        // fourth part is kept whole. For example, "\P\Area\A\B" gives ["", "P",
                        // "Area", "A\B"], which yields "A\B", the path below the area root. A path
                        // with fewer than four parts makes GetValue(3) throw.
                        xAttribute.Value = allNodes[i].Attributes["Path"].Value.Split(new char[] { '\\' }, 4).GetValue(3).ToString();
                        xn.Attributes.Append(xAttribute);
                        xElem.AppendChild(xn);
                    }           // Close if


                }           // Close for
            }           // Close try
            catch
            {
                throw;
            }       // Close catch

            return xmlReturn;
        }           // Close ProcessNode



        /// <summary>
        /// This method supplies a list of products available in the Product dropdown, to the client
        /// </summary>
        /// <returns></returns>
        public ArrayList GetProductsList(string sProject)
        {
            ArrayList alReturn = new ArrayList();
            try
            {
                string uName, passwd, domain, tfs, collection, project;
                SetGenVarValues(sProject, out uName, out passwd, out domain, out tfs, out collection, out project);

                TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
                WorkItemStore wis = tpc.GetService<WorkItemStore>();             // To get the workitem store
                Microsoft.TeamFoundation.WorkItemTracking.Client.Project proj = wis.Projects[project];
                WorkItemType wit = proj.WorkItemTypes["Ticket"];
                XmlDocument docOrig = wit.Export(true);
                XmlNode rootNode = docOrig.DocumentElement;         // Get the root node of the document
                XmlNodeList xnlAllowedValues = rootNode.SelectNodes("//FIELDS/FIELD[@name='Product']/ALLOWEDVALUES/LISTITEM");         // Get all the allowed values of the XML document

                foreach (XmlNode xn in xnlAllowedValues)
                    alReturn.Add(xn.Attributes["value"].Value);         // Add the product names to the Array List which is returned


            }           // Close try
            catch
            {
                throw;
            }           // Close catch

            return alReturn;

        }           // Close GetProductsList


        /// <summary>
        /// This method edits the products list and updates the new product to the Product dropdown
        /// </summary>
        /// <param name="newProduct"></param>
        public string SetProductsList(string newProduct, string sProject)
        {
            string uName, passwd, domain, tfs, collection, project;
            SetGenVarValues(sProject, out uName, out passwd, out domain, out tfs, out collection, out project);
            try
            {
                TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
                WorkItemStore wis = tpc.GetService<WorkItemStore>();             // To get the workitem store
                Microsoft.TeamFoundation.WorkItemTracking.Client.Project proj = wis.Projects[project];
                WorkItemType wit = proj.WorkItemTypes["Ticket"];

                XmlDocument docOrig = wit.Export(true);
                XmlNode rootNode = docOrig.DocumentElement;         // Get the root node of the document
                // XPathLiteral quotes the product name so that names with quotes match exactly.
                // The match is case-sensitive.
                XmlNode xmlSearch = rootNode.SelectSingleNode("//FIELDS/FIELD[@name='Product']/ALLOWEDVALUES/LISTITEM[@value=" + XPathLiteral(newProduct) + "]");
                if (xmlSearch == null)
                {
                    XmlNode parentNode = rootNode.SelectSingleNode("//FIELDS/FIELD[@name='Product']/ALLOWEDVALUES");
                    // When the Product field has no ALLOWEDVALUES list, one is created so that the
                    // first product can be added.
                    if (parentNode == null)
                    {
                        XmlNode ndFPNode = rootNode.SelectSingleNode("//FIELDS/FIELD[@name='Product']");       // Get the field node
                        XmlNode ndNew = docOrig.CreateNode(XmlNodeType.Element, "ALLOWEDVALUES", null);
                        ndFPNode.AppendChild(ndNew);                // Create the ALLOWEDVALUES node if it doesn't exist
                        parentNode = ndNew;
                    }       // Close if - Null Check of parentNode (ALLOWEDVALUES)
                    XmlNode xmlChild = docOrig.CreateNode(XmlNodeType.Element, "LISTITEM", null);
                    XmlAttribute xmlAtt = docOrig.CreateAttribute("value");
                    xmlAtt.Value = newProduct;
                    xmlChild.Attributes.Append(xmlAtt);
                    parentNode.AppendChild(xmlChild);
                    // Nothing changes on the server until this import; all the edits above are
                    // made only in the local XML document.
                    proj.WorkItemTypes.Import(docOrig.DocumentElement);
                    return "Product Added";
                }       // Close if - xmlSearch != null
                else
                {
                    return "Same named product found";
                }

            }           // Close try
            catch
            {
                throw;
            }           // Close catch

        }           // Close SetProductsList


        /// <summary>
        /// This function sets the values (General) from the config file for the Form
        /// </summary>
        /// <param name="uName"></param>
        /// <param name="passwd"></param>
        /// <param name="domain"></param>
        /// <param name="tfs"></param>
        /// <param name="collection"></param>
        /// <param name="_project"></param>
        /// <returns></returns>
        public static void SetGenVarValues(string sProject, out string uName, out string passwd, out string domain, out string tfs, out string collection, out string _project)
        {
            try
            {
                XmlDocument xDoc = new XmlDocument();
                // Connection settings come from the service config's appSettings. A key that is
                // missing makes SelectSingleNode return null, and the access throws.
                xDoc.Load(HttpContext.Current.Server.MapPath(ProcessConfigPath));
                uName = xDoc.DocumentElement.SelectSingleNode("/configuration/appSettings/add[@key='UserName']").Attributes["value"].Value;
                passwd = xDoc.DocumentElement.SelectSingleNode("/configuration/appSettings/add[@key='Password']").Attributes["value"].Value;
                domain = xDoc.DocumentElement.SelectSingleNode("/configuration/appSettings/add[@key='Domain']").Attributes["value"].Value;
                tfs = xDoc.DocumentElement.SelectSingleNode("/configuration/appSettings/add[@key='Tfs']").Attributes["value"].Value;
                collection = xDoc.DocumentElement.SelectSingleNode("/configuration/appSettings/add[@key='Collection']").Attributes["value"].Value;
                // The project is passed straight through, not read from the config.
                _project = sProject;
            }
            catch 
            {
                
                throw;
            }
        }           // Close SetGenVarValues


        /// <summary>
        /// This function reads the routing conditions from the TFS, adds the assignees to the given areas XML and saves it
        /// </summary>
        public void GetRoutingConditions(XmlDocument docParam, string sProject)
        {
            /* Expected XML
             * <Project>
             * <SubArea/>
             * INFO:            This conatins the areas and subareas
             * 
             * <SubArea>
             * <Assignee/>
             * INFO:            This contains the assignee for the area and subarea
             * 
             * </Project>
             * 
             */
            try
            {
                string uName, passwd, domain, tfs, collection, project;
                SetGenVarValues(sProject, out uName, out passwd, out domain, out tfs, out collection, out project);

                TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
                WorkItemStore wis = tpc.GetService<WorkItemStore>();             // To get the workitem store
                Microsoft.TeamFoundation.WorkItemTracking.Client.Project proj = wis.Projects[project];
                WorkItemType wit = proj.WorkItemTypes["Ticket"];
                XmlDocument docOrig = wit.Export(true);
                XmlNode rootNode = docOrig.DocumentElement;         // Get the root node of the document
                XmlNode xmlSearch = rootNode.SelectSingleNode("//FIELDS/FIELD[@name='Assigned To']");         // Get the Assigned To field of the XML document
                int ctr = 0;
                XmlNodeList xmlNdLst = docParam.FirstChild.NextSibling.SelectNodes("/*/*");        // To get the path of the project
                while (ctr < xmlNdLst.Count)
                {
                    string sAreaPath = xmlNdLst[ctr].Attributes["Name"].Value.ToString();       // The name of the area path
                    int iAreaId = GetAreaId(sAreaPath, project);
                    XmlNode xmlChild = docParam.CreateNode(XmlNodeType.Element, "Assignee", null);           // Create a node for the assignee under the current SubArea node
                    if (xmlSearch.SelectSingleNode("WHEN[@value='" + iAreaId + "']/*/*") != null)
                    {
                        xmlChild.InnerText = xmlSearch.SelectSingleNode("WHEN[@value='" + iAreaId + "']/*/*").Attributes["value"].Value.ToString();
                        XmlNode ndChild = docParam.DocumentElement;
                        // The SubArea is located by name through XPathLiteral, so names that
                        // contain quotes still match.
                        XmlNode ndMNode = ndChild.SelectSingleNode("/Project/SubArea[@Name=" + XPathLiteral(sAreaPath) + "]");
                        ndMNode.AppendChild(xmlChild);
                    }
                    ctr++;
                }       // Close while
                // Overwrites the routing file with the given document. That includes the Assignee
                // nodes added here and any Assignee nodes the input already had.
                docParam.Save(HttpContext.Current.Server.MapPath(RoutingConfigPath));   // Save the amended XML

            }           // Close try
            catch
            {
                throw;
            }           // Close catch

        }           // Close GetRoutingConditions



        /// <summary>
        /// This function reads the routing from the TFS
        /// </summary>
        /// <param name="sProject"></param>
        /// <returns></returns>
        public DataTable ReadRoutingFromTFS(string sProject)
        {
            DataTable dtRoutingTable = new DataTable("RoutingTable");
            dtRoutingTable.Columns.Add("AreaPath", typeof(string));
            dtRoutingTable.Columns.Add("AssignedTo", typeof(string));
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(HttpContext.Current.Server.MapPath(RoutingConfigPath));
                XmlNode xnRRoot = doc.DocumentElement.SelectSingleNode("/Project[@Name=" + XPathLiteral(sProject) + "]");
                // Throws when no Project node matches the name. The exception is rethrown to the
                // caller.
                if (xnRRoot.HasChildNodes)
                {
                    XmlNodeList allNodes = xnRRoot.ChildNodes;
                    foreach (XmlNode nd in allNodes)
                    {
                        DataRow dataRow = dtRoutingTable.NewRow();
                        dataRow["AreaPath"] = nd.Attributes["Name"].Value.ToString();
                        if (nd.HasChildNodes)
                            dataRow["AssignedTo"] = nd.FirstChild.InnerText;
                        else
                            dataRow["AssignedTo"] = "";
                        dtRoutingTable.Rows.Add(dataRow);
                    }       // Close foreach
                }       // Close if - nd.HasChildNodes
            }           // Close try
            catch
            {
                throw;
            }           // Close catch
            return dtRoutingTable;
        }           // Close ReadRoutingFromTFS

        /// <summary>
        /// Builds an XPath string literal for the given value
        /// </summary>
        private static string XPathLiteral(string value)
        {
            // A null value is treated as empty, which gives the literal ''.
            value = value ?? string.Empty;
            if (!value.Contains("'"))
                return "'" + value + "'";
            if (!value.Contains("\""))
                return "\"" + value + "\"";
            // When the value holds both quote kinds, it is split on single quotes and joined with
            // concat. For example, a'b"c becomes concat('a',"'",'b"c').
            return "concat('" + value.Replace("'", "',\"'\",'") + "')";
        }           // Close XPathLiteral


        /// <summary>
        /// This function returns the Team Members of the required team project
        /// </summary>
        /// <param name="sProject"></param>
        /// <returns></returns>
        public ArrayList GetTeamMembers(string sProject)
        {
            ArrayList alReturn = new ArrayList();
            try
            {
                string uName, passwd, domain, tfs, collection, project;
                SetGenVarValues(sProject, out uName, out passwd, out domain, out tfs, out collection, out project);

                TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
                WorkItemStore wis = tpc.GetService<WorkItemStore>();             // To get the workitem store
                Microsoft.TeamFoundation.WorkItemTracking.Client.Project tfsProject = wis.Projects[project];
                IGroupSecurityService igss = tpc.GetService<IGroupSecurityService>();

                // Reads the project's Contributors group with expanded membership, then resolves
                // each member SID directly.
                Identity idProject = igss.ReadIdentity(SearchFactor.AccountName, "[" + tfsProject.Name + "]\\Contributors", QueryMembership.Expanded);
                Identity[] idsMember = igss.ReadIdentities(SearchFactor.Sid, idProject.Members, QueryMembership.Direct);

                foreach (var idMember in idsMember)
                {
                    if (idMember.SecurityGroup)             // To check whether each member is a group instead of a user
                    {
                        // Groups are listed with a "[project]\" prefix so they can be told apart
                        // from individual users.
                        alReturn.Add("[project]\\" + idMember.DisplayName);
                    }
                    else
                    {
                        alReturn.Add(idMember.DisplayName);
                    }
                }           // Close foreach



            }
            catch
            {
                throw;
            }

            return alReturn;
        }           // Close GetTeamMembers

        /// <summary>
        /// This function gets the email IDs of the team members
        /// </summary>
        /// <param name="sProject"></param>
        /// <returns></returns>
        public ArrayList GetTeamMembersEmails(string sProject)
        {
            ArrayList alReturn = new ArrayList();
            try
            {
                string uName, passwd, domain, tfs, collection, project;
                SetGenVarValues(sProject, out uName, out passwd, out domain, out tfs, out collection, out project);

                TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
                WorkItemStore wis = tpc.GetService<WorkItemStore>();             // To get the workitem store
                Microsoft.TeamFoundation.WorkItemTracking.Client.Project tfsProject = wis.Projects[project];
                IGroupSecurityService igss = tpc.GetService<IGroupSecurityService>();

                Identity idProject = igss.ReadIdentity(SearchFactor.AccountName, "[" + tfsProject.Name + "]\\Contributors", QueryMembership.Expanded);
                Identity[] idsMember = igss.ReadIdentities(SearchFactor.Sid, idProject.Members, QueryMembership.Direct);

                foreach (var idMember in idsMember)
                {
                    // Only users are included, since groups have no single mail address.
                    if (!idMember.SecurityGroup)             // To check whether each member is not a group instead of a user
                    {
                        alReturn.Add(idMember.MailAddress);             // To get the email ID
                    }
                }           // Close foreach
            }
            catch
            {
                throw;
            }

            return alReturn;
        }           // Close GetTeamMembersEmails


        /// <summary>
        /// This method returns back the id of an area path
        /// </summary>
        /// <param name="AreaPath"></param>
        /// <param name="sProject"></param>
        /// <returns></returns>
        public int GetAreaId(string AreaPath, string sProject)
        {
            try
            {
                string uName, passwd, domain, tfs, collection, project;
                SetGenVarValues(sProject, out uName, out passwd, out domain, out tfs, out collection, out project);

                TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
                WorkItemStore wis = tpc.GetService<WorkItemStore>();             // To get the workitem store
                Microsoft.TeamFoundation.WorkItemTracking.Client.Project tfsProject = wis.Projects[project];
                // Throws when the area path is not found, and the exception reaches the caller.
                Node retNode = tfsProject.FindNodeInSubTree(AreaPath, Node.TreeType.Area);
                return retNode.Id;
            }
            catch
            {
                throw;
            }           // Close catch
        }           // Close GetAreaId


        public void SyncEscalationStructure(XmlDocument doc, string sProject, string EscalationConfigPath)
        {
            try
            {
                XmlDocument docEsc = new XmlDocument();
                docEsc.Load(HttpContext.Current.Server.MapPath(EscalationConfigPath));
                XmlNodeList xmlND = doc.DocumentElement.SelectNodes("//SubArea");
                foreach (XmlNode nd in xmlND)
                {
                    
                    // An Area entry is identified by its project and name together. Only pairs
                    // that are missing get added, so existing Email and Days settings are kept.
                    if (docEsc.SelectSingleNode("/Area_Email_Days/Area[@Project=" + XPathLiteral(sProject) + " and @Name=" + XPathLiteral(nd.Attributes["Name"].Value) + "]") == null)
                    {
                        XmlNode xmlRoot = docEsc.DocumentElement;
                        XmlNode AreaChild = docEsc.CreateNode(XmlNodeType.Element, "Area", null);
                        XmlAttribute xmlAtt_Name = docEsc.CreateAttribute("Name");
                        XmlAttribute xmlAtt_Email = docEsc.CreateAttribute("Email");
                        XmlAttribute xmlAtt_Days = docEsc.CreateAttribute("Days");
                        XmlAttribute xmlAtt_Project = docEsc.CreateAttribute("Project");
                        xmlAtt_Email.Value = "";
                        // New areas get a default escalation of 2 days and an empty email.
                        xmlAtt_Days.Value = "2";
                        xmlAtt_Name.Value = nd.Attributes["Name"].Value;
                        xmlAtt_Project.Value = sProject;
                        AreaChild.Attributes.Append(xmlAtt_Name);
                        AreaChild.Attributes.Append(xmlAtt_Days);
                        AreaChild.Attributes.Append(xmlAtt_Email);
                        AreaChild.Attributes.Append(xmlAtt_Project);
                        xmlRoot.AppendChild(AreaChild);
                        // Saved after each added area, so areas added before a failure stay in the
                        // file.
                        docEsc.Save(HttpContext.Current.Server.MapPath(EscalationConfigPath));
                    }

                }           // Close foreach
            }           // Close try
            catch
            {
                throw;
            }       // Close catch
        }           // Close SyncEscalationStructure

        public ArrayList GetProjects()
        {
            ArrayList alReturn = new ArrayList();
            try
            {
                string uName, passwd, domain, tfs, collection, project;                // For the project at the end is never used
                // An empty project name is enough here, because only the connection settings are
                // used.
                SetGenVarValues("", out uName, out passwd, out domain, out tfs, out collection, out project);

                TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
                WorkItemStore wis = (WorkItemStore)tpc.GetService(typeof(WorkItemStore));
                foreach (Microsoft.TeamFoundation.WorkItemTracking.Client.Project tfsProject in wis.Projects)
                {
                    alReturn.Add(tfsProject.Name);
                }
            }           // Close try
            catch
            {
                throw;
            }           // Close catch
            return alReturn;
        }           // Close GetProjects
        public bool AddTicketWIT2Project(string sProject, string ProjectsFilePath, string EscalationsFilePath)
        {
            bool bReturn = false;
            string uName, passwd, domain, tfs, collection, project;
            SetGenVarValues(sProject, out uName, out passwd, out domain, out tfs, out collection, out project);
            try
            {
                TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
                WorkItemStore wis = tpc.GetService<WorkItemStore>();
                Microsoft.TeamFoundation.WorkItemTracking.Client.Project proj = wis.Projects[project];
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(HttpContext.Current.Server.MapPath(TicketDefPath));
                // Imports the Ticket type definition from the app's Ticket.xml into the project
                // before the local files are updated. If the import throws, neither file is
                // changed.
                proj.WorkItemTypes.Import(xDoc.DocumentElement);

                // Update Projects.xml for Ticketing configuration
                XmlDocument xDocPro = new XmlDocument();
                xDocPro.Load(HttpContext.Current.Server.MapPath(ProjectsFilePath));
                XmlNode xnRoot = xDocPro.DocumentElement;
                XmlNode xnPJ = xnRoot.SelectSingleNode("//projects");
                // Appended with no duplicate check. Enabling the same project twice gives two
                // entries.
                XmlNode xnProj = xDocPro.CreateNode(XmlNodeType.Element, "project", null);
                XmlAttribute xmlAtt_Name = xDocPro.CreateAttribute("name");
                xmlAtt_Name.Value = project;
                xnProj.Attributes.Append(xmlAtt_Name);      // Appending the project name as attribute to the "project" element
                xnPJ.AppendChild(xnProj);
                xDocPro.Save(HttpContext.Current.Server.MapPath(ProjectsFilePath));

                // Update Escalation.xml for Ticketing configuration
                XmlDocument xDocEsc = new XmlDocument();
                xDocEsc.Load(HttpContext.Current.Server.MapPath(EscalationsFilePath));
                XmlNode xnRootEsc = xDocEsc.DocumentElement;
                // The escalation entry for the project itself uses the project name as its area
                // name, with the same defaults as SyncEscalationStructure.
                XmlNode xnAE = xnRootEsc.SelectSingleNode("//Area_Email_Days");
                XmlNode xnCAE = xDocEsc.CreateNode(XmlNodeType.Element, "Area", null);
                XmlAttribute xmlAtt_NameAE = xDocEsc.CreateAttribute("Name");
                xmlAtt_NameAE.Value = project;
                XmlAttribute xmlAtt_DaysAE = xDocEsc.CreateAttribute("Days");
                xmlAtt_DaysAE.Value = "2";
                XmlAttribute xmlAtt_EmailAE = xDocEsc.CreateAttribute("Email");
                xmlAtt_EmailAE.Value = "";
                XmlAttribute xmlAtt_ProjectAE = xDocEsc.CreateAttribute("Project");
                xmlAtt_ProjectAE.Value = project;
                xnCAE.Attributes.Append(xmlAtt_NameAE);
                xnCAE.Attributes.Append(xmlAtt_DaysAE);
                xnCAE.Attributes.Append(xmlAtt_EmailAE);
                xnCAE.Attributes.Append(xmlAtt_ProjectAE);
                xnAE.AppendChild(xnCAE);
                xDocEsc.Save(HttpContext.Current.Server.MapPath(EscalationsFilePath));
                bReturn = true;

            }
            catch
            {
                throw;
            }           // Close catch
            return bReturn;
        }           // Close AddTicketWIT2Project


        /// <summary>
        /// This function will return back the projects that have ticketing added
        /// </summary>
        /// <returns></returns>
        public ArrayList ProjectsWithTicketing()
        {
            ArrayList alReturn = new ArrayList();
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.Load(HttpContext.Current.Server.MapPath(ProjectsPath));
                XmlNodeList ndList = doc.DocumentElement.SelectNodes("/projects/project");
                foreach (XmlNode nd in ndList)
                {
                    alReturn.Add(nd.Attributes["name"].Value);
                }           // Close foreach

            }           // Close try
            catch
            {
                throw;
            }           // Close catch
            return alReturn;
        }           // Close ProjectsWithTicketing


        public bool DeleteTicket(int id, string sProject)
        {
            string uName, passwd, domain, tfs, collection, project;
            SetGenVarValues(sProject, out uName, out passwd, out domain, out tfs, out collection, out project);

            TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
            WorkItemStore wis = tpc.GetService<WorkItemStore>();             // To get the workitem store
            int[] ids = new int[] { id };
            // Destroys the work item permanently. An empty error list means success.
            var result = wis.DestroyWorkItems(ids);
            var lResult = new List<WorkItemOperationError>(result);
            if (lResult.Count > 0)
                return false;
            else
                return true;
        }           // Close DeleteTicket

        public void CopyTicket(int id, string sProject, string dProject)
        {
            string uName, passwd, domain, tfs, collection, project;
            SetGenVarValues(sProject, out uName, out passwd, out domain, out tfs, out collection, out project);

            TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
            WorkItemStore wis = tpc.GetService<WorkItemStore>();             // To get the workitem store
            WorkItem wi = wis.GetWorkItem(id);
            Microsoft.TeamFoundation.WorkItemTracking.Client.Project pDest = wis.Projects[dProject];
            // Only the title and description are copied to a new Ticket in the destination
            // project. The source ticket stays as it is.
            WorkItem witNew = new WorkItem(pDest.WorkItemTypes["Ticket"]);     // Get the Ticket WorkItemType of the destination project
            witNew.Title = wi.Title;
            witNew.Description = wi.Description;
            witNew.Save();
        }           // Close CopyTicket


        /// <summary>
        /// This function uploads the reports to reporting services
        /// </summary>
        /// <param name="teamproject"></param>
        public void UploadReports(string teamproject)
        {
            // Upload the Reports
            XmlDocument doc = new XmlDocument();
            doc.Load(HttpContext.Current.Server.MapPath(ProcessConfigPath));
            XmlNode xnRoot = doc.DocumentElement;
            string reportserver = xnRoot.SelectSingleNode("/configuration/appSettings/add[@key='ReportServerName']").Attributes["value"].Value;
            string collectionname = xnRoot.SelectSingleNode("/configuration/appSettings/add[@key='Collection']").Attributes["value"].Value;
            string path = HttpContext.Current.Server.MapPath("~/Reports");
            string tfsusername = xnRoot.SelectSingleNode("/configuration/appSettings/add[@key='UserName']").Attributes["value"].Value;
            string tfspassword = xnRoot.SelectSingleNode("/configuration/appSettings/add[@key='Password']").Attributes["value"].Value;
            string tfsdomain = xnRoot.SelectSingleNode("/configuration/appSettings/add[@key='Domain']").Attributes["value"].Value;
            string[] files = Directory.GetFiles(path);
            foreach (string file in files)
            {
                string reportXml = File.ReadAllText(file);
                string project = "[" + teamproject + "]";
                // The report files refer to a fixed placeholder project name. It is swapped for
                // the bracketed team project before upload and swapped back after, so the files on
                // disk stay reusable for the next project.
                reportXml = reportXml.Replace("[BRIREVEX EMS]", project);
                File.WriteAllText(file, reportXml);
                try
                {
                    string[] reportFiles = file.Split(new string[] { "\\", "/" }, StringSplitOptions.None);
                    // Removes the last 4 characters of the file name, which are taken to be the
                    // extension. For example, "Tickets.rdl" becomes "Tickets".
                    string reportName = reportFiles[reportFiles.Length - 1].Substring(0, reportFiles[reportFiles.Length - 1].Length - 4);
                    //Create report services instance
                    ReportingService2010 svc = new ReportingService2010();
                    NetworkCredential netCredential = new NetworkCredential(tfsusername, tfspassword, tfsdomain);
                    svc.Credentials = netCredential;
                    svc.Url = @"http://" + reportserver + "/reportserver/ReportService2010.asmx";
                    CatalogItem[] children = svc.ListChildren(@"/TfsReports/" + collectionname + "/" + teamproject, true);
                    CatalogItem reportsFolder = null;
                    bool reportsFound = false;

                    // Check Reports folder exists
                    foreach (CatalogItem item in children)
                    {
                        if (item.Name == "TicketM")
                        {
                            reportsFound = true;
                        }
                    }
                    if (!reportsFound)
                    {
                        // The TicketM folder is created only when the listing of the project folder
                        // shows no item with that name, and the listing is recursive.
                        reportsFolder = svc.CreateFolder("TicketM", @"/TfsReports/" + collectionname + "/" + teamproject, null);
                    }

                    // Upload the reports
                    byte[] definition = null;
                    Warning[] warnings = null;
                    FileStream stream = File.OpenRead(file);
                    definition = new byte[stream.Length];
                    // The whole file is read in one call, which limits the size to int range.
                    stream.Read(definition, 0, (int)stream.Length);
                    stream.Close();
                    // true overwrites an existing report of the same name, so running the upload again
                    // replaces the reports.
                    svc.CreateCatalogItem("Report", reportName, @"/TfsReports/" + collectionname + "/" + teamproject + "/" + "TicketM", true, definition, null, out warnings);
                }
                finally
                {
                    reportXml = File.ReadAllText(file);
                    // Restores the placeholder in the file, also when the upload above throws.
                    reportXml = reportXml.Replace(project, "[BRIREVEX EMS]");
                    File.WriteAllText(file, reportXml);
                }

            }
        }           // Close UploadReports

        /// <summary>
        /// This function updates the assignee routing of the Ticket work item type from the routing configuration
        /// </summary>
        /// <returns>True once the work item type is imported</returns>
        public bool UpdateRouting(string sProject)
        {
            string uName, passwd, domain, tfs, collection, project;
            SetGenVarValues(sProject, out uName, out passwd, out domain, out tfs, out collection, out project);

            TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
            WorkItemStore wis = tpc.GetService<WorkItemStore>();             // To get the workitem store
            Microsoft.TeamFoundation.WorkItemTracking.Client.Project tfsProject = wis.Projects[project];
            WorkItemType witAdd = tfsProject.WorkItemTypes["Ticket"];
            XmlDocument xmlConfig = new XmlDocument();
            xmlConfig.Load(HttpContext.Current.Server.MapPath(RoutingConfigPath));      // Load the configuration XML for finding the assignees
            XmlNode xmlNdConfig = xmlConfig.DocumentElement.SelectSingleNode("/Project[@Name=" + XPathLiteral(project) + "]");
            XmlNodeList xnlSubAreaList = xmlNdConfig.ChildNodes;      // Get the list of assignees and the related areas, subareas
            // List all areaId's in a collection so that the indexing is trivial and easier
            Tickets tkt = new Tickets();
            List<int> lstAreaId = new List<int>();

            foreach (XmlNode nd in xnlSubAreaList)
            {
                lstAreaId.Add(tkt.GetAreaId(nd.Attributes["Name"].Value.ToString(), sProject));
            }       // Close foreach
            XmlDocument docOrig = witAdd.Export(true);
            XmlNode rootNode = docOrig.DocumentElement;         // Get the root node of the document
            XmlNode xmlSearch = rootNode.SelectSingleNode("//FIELDS/FIELD[@name='Assigned To']");         // Get the Assigned To field of the XML document
            for (int i = 0; i < lstAreaId.Count; i++)
            {
                // lstAreaId[i] and xnlSubAreaList[i] must line up. Both come from the same child
                // order of the Project node, so reordering either list breaks the mapping.
                if ((xmlSearch.SelectSingleNode("WHEN[@value='" + lstAreaId[i] + "']/*/*")) != null)
                {
                    // Changes the WHEN[@value=areaID]/*/* value attribut from from X                 -->                to Y
                    xmlSearch.SelectSingleNode("WHEN[@value='" + lstAreaId[i] + "']/*/*").Attributes["value"].Value = xnlSubAreaList[i].FirstChild.InnerText;
                }
                else
                {
                    // Empty inner XML means no Assignee child, so no new WHEN rule is added for
                    // that area.
                    if (xnlSubAreaList[i].InnerXml != "")
                    {
                        // There is no existing assignee. Need to create a list item with the required assignee value                 -->             and append to xmlSearch under field name="Assigned To"
                        XmlNode xmlNdNewWhen = docOrig.CreateNode(XmlNodeType.Element, "WHEN", null);
                        XmlAttribute xmlAtt_NewWhen_Field = docOrig.CreateAttribute("field");
                        // The rule is keyed on System.AreaId with the numeric area id, the same
                        // form the lookup above searches for.
                        xmlAtt_NewWhen_Field.Value = "System.AreaId";
                        XmlAttribute xmlAtt_NewWhen_Value = docOrig.CreateAttribute("value");
                        xmlAtt_NewWhen_Value.Value = lstAreaId[i].ToString();
                        xmlNdNewWhen.Attributes.Append(xmlAtt_NewWhen_Field);
                        xmlNdNewWhen.Attributes.Append(xmlAtt_NewWhen_Value);
                        XmlNode xmlNdAllowedValues = docOrig.CreateNode(XmlNodeType.Element, "ALLOWEDVALUES", null);
                        XmlAttribute xmlAtt_AllowedValues_Expand = docOrig.CreateAttribute("expanditems");
                        xmlAtt_AllowedValues_Expand.Value = "true";
                        xmlNdAllowedValues.Attributes.Append(xmlAtt_AllowedValues_Expand);
                        XmlNode xmlNdListItem = docOrig.CreateNode(XmlNodeType.Element, "LISTITEM", null);
                        XmlAttribute xmlAtt_ListItem_Attr = docOrig.CreateAttribute("value");
                        // FirstChild is the Assignee element written by GetRoutingConditions.
                        xmlAtt_ListItem_Attr.Value = xnlSubAreaList[i].FirstChild.InnerText;
                        xmlNdListItem.Attributes.Append(xmlAtt_ListItem_Attr);
                        xmlNdAllowedValues.AppendChild(xmlNdListItem);
                        xmlNdNewWhen.AppendChild(xmlNdAllowedValues);
                        xmlSearch.AppendChild(xmlNdNewWhen);
                    }           // Close if - xnlSubAreaList[i] Inner text is empty
                }       // Close else - (xmlSearch.SelectSingleNode("WHEN[@value='" + lstAreaId[i] + "']/*/*")) != null
            }       // Close for loop

            // The whole Ticket type definition is re-imported, so every edit made to docOrig takes
            // effect together.
            tfsProject.WorkItemTypes.Import(docOrig.InnerXml);
            return true;
        }           // Close UpdateRouting


        internal void MoveTicket(string project, string ticketId)
        {
            try
            {
                string uName, passwd, domain, tfs, collection, sProject;
                SetGenVarValues(project, out uName, out passwd, out domain, out tfs, out collection, out sProject);

                TfsTeamProjectCollection tpc = Connect2Tfs(uName, passwd, domain, tfs, collection);
                WorkItemStore wis = tpc.GetService<WorkItemStore>();             // To get the workitem store
                WorkItem wi = wis.GetWorkItem(Convert.ToInt32(ticketId));
                // The new ticket is created in the same project. The source is destroyed only
                // after the save succeeds.
                WorkItem witNew = new WorkItem(wis.Projects[project].WorkItemTypes["Ticket"]);     // Get the Ticket WorkItemType of the project
                witNew.Title = wi.Title;
                witNew.Description = wi.Description;
                witNew.Save();

                List<int> witId = new List<int>();
                witId.Add(wi.Id);
                foreach (WorkItemOperationError error in wis.DestroyWorkItems(witId))
                    throw error.Exception;
            }
            catch
            {
                // Any failure is logged and rethrown, so the caller learns the move did not complete.
                Logger.CreateLogEntry("Failed to move work item " + ticketId);
                throw;
            }
        }
    }           // Close Class Tickets
}           // Close Namespace
