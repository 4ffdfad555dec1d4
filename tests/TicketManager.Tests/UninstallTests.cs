/*
 * Tests an uninstaller executable run under mono against stubbed state. Each test first calls
 * Installed.Install, may edit a stub file, runs the executable with a newline passed as input and
 * expects exit code 0. It then inspects the XML state files, folders and log exposed by Installed.
 */
using System.IO;
using System.Xml;
using Xunit;

namespace TicketManager.Tests
{
    public class UninstallTests
    {
        private const string Plugins = Installed.Root + "Microsoft Team Foundation Server 11.0/Application Tier/Web Services/bin/Plugins/";
        private const string Exe = "002_UnInstallTicketM/bin/Debug/net48/UnInstallTicketM.exe";

        [Fact]
        public void UninstallRemovesServiceSitePoolFoldersAndPlugin()
        {
            Installed.Install();
            // An empty config file is placed beside the plugin so the test can check that the
            // uninstaller deletes it along with the DLL.
            File.WriteAllText(Plugins + "TicketNotification.dll.config", "");

            Assert.Equal(0, Installed.Run("mono", Exe, "\n", out string output));

            Assert.Contains("Ticket Manager System uninstalled now", output);
            Assert.Null(Installed.State("services.xml").SelectSingleNode("//service[@name='TicketProcessingService']"));
            XmlDocument host = Installed.State("applicationHost.config");
            Assert.Null(host.SelectSingleNode("//sites/site[@name='TicketManager']"));
            Assert.Null(host.SelectSingleNode("//applicationPools/add[@name='TicketPool']"));
            // Only the TicketManager site and its pool may go, so an unrelated site must still be
            // present afterwards.
            Assert.NotNull(host.SelectSingleNode("//sites/site[@name='Default Web Site']"));
            Assert.False(Directory.Exists(Installed.Root + "BRIREVEX/TicketManager"));
            Assert.False(File.Exists(Plugins + "TicketNotification.dll"));
            Assert.False(File.Exists(Plugins + "TicketNotification.dll.config"));
            // The folder delete takes the log with it, so only the later steps are in the new file.
            Assert.Equal("folder BRIREVEX under program files deleted\nFiles from plugins deleted. Event handlers\n", Installed.Log());
        }

        [Fact]
        public void UnknownServiceIsLoggedAndNothingElseIsDone()
        {
            Installed.Install();
            XmlDocument services = Installed.State("services.xml");
            XmlNode service = services.SelectSingleNode("//service[@name='TicketProcessingService']");
            // The service entry is removed and the result is saved back into the stubs folder.
            // This makes the service lookup fail, so the test can check that the site and folders
            // are left in place.
            service.ParentNode.RemoveChild(service);
            services.Save(Path.Combine(Installed.StubsData, "services.xml"));

            Assert.Equal(0, Installed.Run("mono", Exe, "\n", out string output));

            Assert.DoesNotContain("uninstalled now", output);
            Assert.Equal("Cannot open TicketProcessingService service on computer '.'.\n", Installed.Log());
            Assert.NotNull(Installed.State("applicationHost.config").SelectSingleNode("//sites/site[@name='TicketManager']"));
            Assert.True(Directory.Exists(Installed.Root + "BRIREVEX/TicketManager/TicketM"));
        }
    }
}
