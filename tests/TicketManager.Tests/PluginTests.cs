/*
 * Runs the TFS event handler in this process on a simulated work item save, then checks what it
 * leaves behind: mail files in the stub outbox, revisions in tfs.xml and log lines. Each test
 * reinstalls first, since the handler changes the shared state.
 */
using System.IO;
using System.Xml;
using CustomEventHandler;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Server;
using Xunit;

namespace TicketManager.Tests
{
    public class PluginTests
    {
        // What TFS does after work item id of the project is saved.
        private static void Saved(int id, string project)
        {
            // The event carries only the project and the saved id, as its single integer field.
            // Whatever else happens, the handler must approve the event.
            WorkItemChangedEvent changed = new WorkItemChangedEvent
            {
                PortfolioProject = project,
                CoreFields = new CoreFieldsType { IntegerFields = new[] { new IntegerField { NewValue = id } } },
            };
            Assert.Equal(EventNotificationStatus.ActionApproved, new EventNotification().ProcessEvent(new TeamFoundationRequestContext(),
                NotificationType.Notification, changed, out int code, out string message, out ExceptionPropertyCollection properties));
        }

        private static string[] Outbox()
        {
            string outbox = Path.Combine(Installed.StubsData, "outbox");
            // A missing outbox folder counts as no mail sent.
            return Directory.Exists(outbox) ? Directory.GetFiles(outbox) : new string[0];
        }

        private static XmlNodeList Revisions(int id)
        {
            return Installed.State("tfs.xml").SelectNodes("//workitem[@id='" + id + "']/revision");
        }

        private static string LastEfforts(int id)
        {
            XmlNodeList revisions = Revisions(id);
            // Reads the efforts field of the latest revision, which is where the reset is checked.
            return revisions[revisions.Count - 1].SelectSingleNode("field[@name='BRIREVEX.MyEfforts']").InnerText;
        }

        [Fact]
        public void ReassignedTicketMailsTheAssigneeAndResetsEfforts()
        {
            Installed.Install();

            Saved(1, "Support");

            string mail = File.ReadAllText(Assert.Single(Outbox()));
            Assert.Contains("From: tfs@tickets.local\nTo: bob@tickets.local\nSubject: Ticket Assignment. ID:1\n", mail);
            Assert.Contains("<a href=\"http://localhost:8080/tfs/DefaultCollection/Support/_workitems#id=1&_a=edit\">Open Ticket</a>", mail);
            // Mailing and resetting efforts added one revision to ticket 1.
            Assert.Equal(3, Revisions(1).Count);
            Assert.Equal("0", LastEfforts(1));
            Assert.Contains("Mail Sent to user", Installed.Log());

            // Saved again with no efforts and no new assignee: no mail, no new revision.
            Saved(1, "Support");
            Assert.Single(Outbox());
            Assert.Equal(3, Revisions(1).Count);

            // Just created, assigned from the start, mail on "Create Only": mailed, efforts reset.
            Saved(4, "Operations");
            Assert.Equal(2, Outbox().Length);
            Assert.Equal(2, Revisions(4).Count);
            Assert.Equal("0", LastEfforts(4));
        }

        [Fact]
        public void NoMailWhenNotificationsAreOffOrOnlyOnCreateButEffortsAreReset()
        {
            Installed.Install();

            // Ticket 2 has notifications off; neither ticket is mailed, but both have their
            // efforts reset to 0.
            Saved(2, "Support");
            // "Create Only", saved long after it was created.
            Saved(3, "Support");

            Assert.Empty(Outbox());
            Assert.Equal("0", LastEfforts(2));
            Assert.Equal("0", LastEfforts(3));
        }

        [Fact]
        public void FailureIsLoggedAndTheEventApproved()
        {
            Installed.Install();

            // Id 99 is not in the sample state. The handler logs the error, sends nothing and
            // still approves the event, which Saved asserts.
            Saved(99, "Support");

            Assert.Contains("!!EERROR while sending Ticket state change notifications: TF26198", Installed.Log());
            Assert.Empty(Outbox());
        }
    }
}
