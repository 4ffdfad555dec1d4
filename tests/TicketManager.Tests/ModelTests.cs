/*
 * Checks the site's Tickets model against the stubbed server state. Each test calls a model method
 * through SiteHost and compares the result, or the tfs.xml and App_Data files it changed, with the
 * installed sample data. xUnit builds a new instance for each test, so the constructor reinstalls
 * and starts a fresh host every time, and no test sees another's changes.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using System.Xml;
using Xunit;

namespace TicketManager.Tests
{
    public class ModelTests
    {
        private readonly SiteHost site;

        public ModelTests()
        {
            Installed.Install();
            site = SiteHost.Start();
        }

        [Fact]
        public void TicketDetailsAndEfforts()
        {
            // A ticket row holds id, state, assignee and description, in that order.
            DataRow ticket = ((DataTable)site.Call("GetTicket", 1, "Support")).Rows[0];
            Assert.Equal(new object[] { 1, "Active", "Bob Jones", "Paper jams on every print job." }, ticket.ItemArray);

            // Each efforts row holds a member and their effort; ticket 3 has two rows, in the
            // order asserted.
            DataTable efforts = (DataTable)site.Call("GetEfforts", 3, "Support");
            Assert.Equal(2, efforts.Rows.Count);
            Assert.Equal(new object[] { "Alice Smith", 6 }, efforts.Rows[0].ItemArray);
            Assert.Equal(new object[] { "Bob Jones", 1 }, efforts.Rows[1].ItemArray);
        }
    
        private XmlDocument TicketType(string project)
        {
            XmlDocument state = Installed.State("tfs.xml");
            XmlDocument type = new XmlDocument();
            // Copies the project's first work item type definition out of tfs.xml into a document
            // of its own, so that an XPath starting with // searches only that definition. The
            // project name goes into the XPath as it is.
            type.LoadXml(state.SelectSingleNode("//project[@name='" + project + "']/types/*").OuterXml);
            return type;
        }

        [Fact]
        public void AreasAndTheirIds()
        {
            Assert.Equal("<?xml version=\"1.0\"?><Project Name=\"Support\"><SubArea Name=\"Hardware\" /><SubArea Name=\"Hardware\\Printers\" />"
                + "<SubArea Name=\"Software\" /></Project>", site.Call("GetAreasStructure", "Support"));
            // Area paths use backslashes within the project. An unknown path throws inside the
            // model, and SiteHost turns that into an InvalidOperationException whose message
            // carries the inner type and message.
            Assert.Equal(3, site.Call("GetAreaId", "Hardware\\Printers", "Support"));
            Exception unknown = Assert.Throws<InvalidOperationException>(() => site.Call("GetAreaId", "Hardware\\Scanners", "Support"));
            Assert.Contains("TF26206", unknown.Message);
        }

        [Fact]
        public void ProductsAreListedAndAddedOnce()
        {
            Assert.Equal(new ArrayList { "Laser Printer", "Office Suite" }, site.Call("GetProductsList", "Support"));
            // A second add of the same name is refused through the returned message, so the list,
            // and the type definition's allowed values, each grow by one only.
            Assert.Equal("Product Added", site.Call("SetProductsList", "Scanner", "Support"));
            Assert.Equal("Same named product found", site.Call("SetProductsList", "Scanner", "Support"));
            Assert.Equal(new ArrayList { "Laser Printer", "Office Suite", "Scanner" }, site.Call("GetProductsList", "Support"));
            Assert.Equal(3, TicketType("Support").SelectNodes("//FIELD[@name='Product']/ALLOWEDVALUES/LISTITEM").Count);
        }

        [Fact]
        public void RoutingIsReadSavedAndWrittenBack()
        {
            // GetRoutingConditions gets the areas structure as XML before routing is read. Rows
            // are shown as AreaPath:AssignedTo, so an area with no assignee ends in a bare colon.
            site.Call("GetRoutingConditions", site.Call("GetAreasStructure", "Support"), "Support");
            DataTable routing = (DataTable)site.Call("ReadRoutingFromTFS", "Support");
            Assert.Equal(new[] { "Hardware:", "Hardware\\Printers:Bob Jones", "Software:" },
                Array.ConvertAll(routing.Select(), r => r["AreaPath"] + ":" + r["AssignedTo"]));

            // Printers goes to another assignee, Software gets its first.
            string areas = SiteHost.Site + "App_Data/AreasStruct.xml";
            XmlDocument routingFile = new XmlDocument();
            routingFile.Load(areas);
            routingFile.SelectSingleNode("//SubArea[@Name='Hardware\\Printers']/Assignee").InnerText = "Carol White";
            // Software's whole content is replaced, which gives it an Assignee element.
            routingFile.SelectSingleNode("//SubArea[@Name='Software']").InnerXml = "<Assignee>Alice Smith</Assignee>";
            routingFile.Save(areas);

            // UpdateRouting writes the edited file back as WHEN rules on the Assigned To field,
            // keyed by System.AreaId: 3 for Hardware\Printers and 4 for Software.
            Assert.Equal(true, site.Call("UpdateRouting", "Support"));
            XmlNode assignedTo = TicketType("Support").SelectSingleNode("//FIELD[@name='Assigned To']");
            Assert.Equal("Carol White", assignedTo.SelectSingleNode("WHEN[@field='System.AreaId' and @value='3']/ALLOWEDVALUES/LISTITEM/@value").Value);
            Assert.Equal("Alice Smith", assignedTo.SelectSingleNode("WHEN[@field='System.AreaId' and @value='4']/ALLOWEDVALUES/LISTITEM/@value").Value);
        }

        [Fact]
        public void TeamMembersAndTheirAddresses()
        {
            // Members include the group entry "[project]\Support Team", which has no address, so
            // there are three emails for four members.
            Assert.Equal(new ArrayList { "Alice Smith", "Bob Jones", "[project]\\Support Team", "Carol White" }, site.Call("GetTeamMembers", "Support"));
            Assert.Equal(new ArrayList { "alice@tickets.local", "bob@tickets.local", "carol@tickets.local" }, site.Call("GetTeamMembersEmails", "Support"));
        }

        [Fact]
        public void TicketingIsEnabledAndEscalationsSynced()
        {
            const string escalations = "/TicketM/App_Data/Escalation.xml";
            // Enabling ticketing on Research adds a work item type named Ticket and lists Research
            // after Support.
            Assert.Equal(true, site.Call("AddTicketWIT2Project", "Research", "/TicketM/App_Data/Projects.xml", escalations));
            Assert.Equal("Ticket", TicketType("Research").SelectSingleNode("//WORKITEMTYPE/@name").Value);
            Assert.Equal(new ArrayList { "Support", "Research" }, site.Call("ProjectsWithTicketing"));

            // Each Escalation.xml entry is shown as Project/Name/Days/Email. One entry per
            // ticketing project comes first, then one per Support area, all with 2 days and an
            // empty email.
            site.Call("SyncEscalationStructure", site.Call("GetAreasStructure", "Support"), "Support", escalations);
            XmlDocument file = new XmlDocument();
            file.Load(SiteHost.Site + "App_Data/Escalation.xml");
            Assert.Equal(new[] { "Support/Support/2/", "Research/Research/2/", "Support/Hardware/2/", "Support/Hardware\\Printers/2/", "Support/Software/2/" },
                Array.ConvertAll(file.SelectNodes("/Area_Email_Days/Area").Cast<XmlElement>().ToArray(),
                    a => a.GetAttribute("Project") + "/" + a.GetAttribute("Name") + "/" + a.GetAttribute("Days") + "/" + a.GetAttribute("Email")));
        }

        [Fact]
        public void TicketsAreDeletedAndCopied()
        {
            Assert.Equal(true, site.Call("DeleteTicket", 2, "Support"));
            // Deleting a ticket that is already gone returns false rather than throwing.
            Assert.Equal(false, site.Call("DeleteTicket", 2, "Support"));
            // Copies ticket 4 of Operations into Support. The original stays where it is, and the
            // copy gets id 5, keeps the title and description, and has state New.
            site.Call("CopyTicket", 4, "Operations", "Support");

            XmlDocument state = Installed.State("tfs.xml");
            Assert.Null(state.SelectSingleNode("//workitem[@id='2']"));
            Assert.NotNull(state.SelectSingleNode("//project[@name='Operations']/workitem[@id='4']"));
            XmlNode copy = state.SelectSingleNode("//project[@name='Support']/workitem[@id='5']/revision");
            Assert.Equal("Switch in room 4 is down", copy.SelectSingleNode("field[@name='System.Title']").InnerText);
            Assert.Equal("No link on ports 1 to 8.", copy.SelectSingleNode("field[@name='System.Description']").InnerText);
            Assert.Equal("New", copy.SelectSingleNode("field[@name='System.State']").InnerText);
            // The copy has no assignee yet.
            Assert.Equal(new object[] { 5, "New", "", "No link on ports 1 to 8." }, ((DataTable)site.Call("GetTicket", 5, "Support")).Rows[0].ItemArray);
        }
    }
}
