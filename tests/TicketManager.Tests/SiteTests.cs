/*
 * Drives the ticket routing page over HTTP, as a browser does, against the site started by
 * host.sh. It lists projects and tickets, selects a ticket through a grid postback, and stores
 * that ticket in another project.
 */
using System.Collections.Specialized;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace TicketManager.Tests
{
    public class SiteTests
    {
        private const string Page = "http://127.0.0.1:8090/TicketM/TicketRouting.aspx";

        // The page's form as a browser posts it: its hidden fields and the given values.
        private static string Post(string page, params string[] values)
        {
            NameValueCollection form = new NameValueCollection();
            // Carries every hidden field over, so the page's postback state goes back with each
            // post.
            foreach (Match input in Regex.Matches(page, "<input type=\"hidden\"[^>]*>"))
                form[Regex.Match(input.Value, "name=\"([^\"]*)\"").Groups[1].Value] = Regex.Match(input.Value, "value=\"([^\"]*)\"").Groups[1].Value;
            // Values come as name and value pairs: index i is a field name and i + 1 is its value,
            // which adds or overrides that field.
            for (int i = 0; i < values.Length; i += 2)
                form[values[i]] = values[i + 1];
            using (WebClient client = new WebClient())
                return Encoding.UTF8.GetString(client.UploadValues(Page, form));
        }

        [Fact]
        public void PageListsProjectsAndTicketsAndMovesTheSelectedTicket()
        {
            Installed.Install();
            Assert.Equal(0, Installed.Run("bash", "003_TicketM/host.sh start", "", out string started));
            try
            {
                string page = new WebClient().DownloadString(Page);
                Assert.Contains("<option value=\"Support\">Support</option>", page);
                Assert.Contains("<option value=\"Operations\">Operations</option>", page);
                Assert.Contains("<td>1</td><td>Printer on floor 2 jams</td>", page);
                // Before a project is chosen, the page shows Support's tickets and not Operations'
                // ticket 4.
                Assert.DoesNotContain("Switch in room 4 is down", page);

                // Selecting row 0 is the postback GridView1 raises with the argument Select$0.
                page = Post(page, "__EVENTTARGET", "GridView1", "__EVENTARGUMENT", "Select$0", "PrjLst", "Support");
                Assert.Contains("<span id=\"TicketTitle\">Printer on floor 2 jams</span>", page);

                // Storing moves the ticket: id 1 is deleted, and a ticket with its title appears
                // in Operations only.
                Post(page, "PrjLst", "Operations", "StoreButton", "Store");
                var state = Installed.State("tfs.xml");
                Assert.Null(state.SelectSingleNode("//workitem[@id='1']"));
                Assert.NotNull(state.SelectSingleNode("//project[@name='Operations']/workitem/revision/field[@name='System.Title' and .='Printer on floor 2 jams']"));
                Assert.Null(state.SelectSingleNode("//project[@name='Support']/workitem/revision/field[.='Printer on floor 2 jams']"));

                // Stored again from the same page: the ticket is gone, and the page says it failed.
                WebException failed = Assert.Throws<WebException>(() => Post(page, "PrjLst", "Operations", "StoreButton", "Store"));
                Assert.Equal(HttpStatusCode.InternalServerError, ((HttpWebResponse)failed.Response).StatusCode);
            }
            finally
            {
                Installed.Run("bash", "003_TicketM/host.sh stop", "", out string stopped);
            }
        }
    }
}
