/*
 * Uninstalls the ticket system in a fixed order, logging after each step: it stops and uninstalls
 * the Windows service, removes the IIS site and then its application pool, deletes the install
 * folder, and deletes the plugin DLL and its config. Any exception skips every later step, and the
 * catch logs only the messages. The closing console prompt appears only on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceProcess;
using System.IO;
using System.Configuration.Install;
using Microsoft.Web.Administration;

namespace UnInstallTicketM
{
    class Program
    {
        static void Main(string[] args)
        {
            try
            {
                // The root is taken from the system directory, so "C:\Windows\system32" gives
                // "C:\".
                string TicketManagerPath = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) +  @"Program Files\BRIREVEX\TicketManager";
                ServiceController sc = new ServiceController("TicketProcessingService");
                // The service is stopped before its executable is uninstalled.
                sc.Stop();
                Logger.CreateLogEntry("Service stopped");
                string ServicePath = TicketManagerPath + @"\TicketM\Configuration\TicketProcessingService.exe";
                ManagedInstallerClass.InstallHelper(new string[] { "/u", ServicePath });
                Logger.CreateLogEntry("Service uninstalled");
                ServerManager iisManager = new ServerManager();
                Site site = iisManager.Sites["TicketManager"];
                iisManager.Sites.Remove(site);
                // Each removal is committed on its own, so the site is gone before its pool is
                // removed.
                iisManager.CommitChanges();
                Logger.CreateLogEntry("Site removed");
                ApplicationPool apppool = iisManager.ApplicationPools["TicketPool"];
                iisManager.ApplicationPools.Remove(apppool);
                iisManager.CommitChanges();
                Logger.CreateLogEntry("App pool removed");
                string BRIREVEXPath = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) +   @"Program Files\BRIREVEX";
                // The recursive delete also removes the Logs folder, which the next log call
                // recreates.
                Directory.Delete(BRIREVEXPath, true);
                Logger.CreateLogEntry("folder BRIREVEX under program files deleted");
                string TicketNotificationDLL = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) + @"Program Files\Microsoft Team Foundation Server 11.0\Application Tier\Web Services\bin\Plugins\TicketNotification.dll";
                string TicketNotificationConfig = Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) + @"Program Files\Microsoft Team Foundation Server 11.0\Application Tier\Web Services\bin\Plugins\TicketNotification.dll.config";
                File.Delete(TicketNotificationDLL);
                File.Delete(TicketNotificationConfig);
                Logger.CreateLogEntry("Files from plugins deleted. Event handlers");
                Console.WriteLine("Ticket Manager System uninstalled now... Press any key");
                Console.ReadLine();
            }
            catch (Exception ex)
            {
                // Only one level of inner exception is added to the logged text, and nothing is
                // shown on the console.
                string Message = ex.Message;
                if (ex.InnerException != null)
                {
                    Message += " " + ex.InnerException.Message;
                }
                Logger.CreateLogEntry(Message);
            }
            }
    }
}
