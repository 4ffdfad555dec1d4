/*
 * Uploads the site's report definitions to the stubbed report server started by host.sh. It checks
 * the copy stored under the project's TicketM folder, and that the site's own file stays as it
 * was.
 */
using System;
using System.IO;
using Xunit;

namespace TicketManager.Tests
{
    public class ReportTests
    {
        [Fact]
        public void ReportsAreUploadedIntoTheProjectsTicketMFolder()
        {
            Installed.Install();
            SiteHost site = SiteHost.Start();
            Assert.Equal(0, Installed.Run("bash", "003_TicketM/host.sh start", "", out string started));
            try
            {
                string project = Path.Combine(Installed.StubsData, "reports/TfsReports/DefaultCollection/Support/");
                string report = project + "TicketM/Open Tickets";
                string file = SiteHost.Site + "Reports/Open Tickets.rdl";

                site.Call("UploadReports", "Support");
                // The uploaded copy names the project in place of BRIREVEX EMS, while the site's
                // .rdl keeps its own text.
                Assert.Contains("[Team Project Hierarchy].[Support]", File.ReadAllText(report));
                Assert.DoesNotContain("[BRIREVEX EMS]", File.ReadAllText(report));
                Assert.Contains("[Team Project Hierarchy].[BRIREVEX EMS]", File.ReadAllText(file));

                File.AppendAllText(file, "<!-- changed -->");
                // A second upload replaces the stored report with the current file and reuses the
                // one TicketM folder.
                site.Call("UploadReports", "Support");
                Assert.EndsWith("<!-- changed -->", File.ReadAllText(report));
                Assert.Equal(new[] { project + "TicketM" }, Directory.GetDirectories(project));

                // A project that the report server has no folder for: its fault reaches the caller.
                Exception missing = Assert.Throws<InvalidOperationException>(() => site.Call("UploadReports", "Nowhere"));
                Assert.Contains("cannot be found", missing.Message);
                // A failed upload also leaves the site's file unchanged.
                Assert.Contains("[Team Project Hierarchy].[BRIREVEX EMS]", File.ReadAllText(file));
            }
            finally
            {
                Installed.Run("bash", "003_TicketM/host.sh stop", "", out string stopped);
            }
        }
    }
}
