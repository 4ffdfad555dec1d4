/*
 * Sends an HTML assignment mail for changed Ticket work items, then clears an effort field when
 * the assignee changed. ProcessEvent reads the sign-in account, collection name, link host and
 * mail server version from an XML config file through ReadSetting. It reads the SMTP host and
 * sender address from the server registry. It builds the mail from the work item and finds the
 * recipient in the directory through the assignee's identity SID, then sends the mail through
 * Exchange Web Services. Every exception is caught and logged through Logger, and the event is
 * always approved, so a failure here never vetoes the change.
 */
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Server;
using System;
using System.DirectoryServices.AccountManagement;
using System.Net;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using Microsoft.Exchange.WebServices.Data;
using System.IO;

namespace CustomEventHandler
{
    public class EventNotification : ISubscriber
    {


        public Microsoft.TeamFoundation.Framework.Server.SubscriberPriority Priority
        {
            get
            {
                return SubscriberPriority.High;
            }
        }


        public string Name
        {
            get
            {
                return "WorkItemChangedEvent";
            }
        }
        /// <summary>
        /// Loads the config file from Program Files on the system drive on every call and returns
        /// the value attribute of the appSettings entry with the matching key. GetPathRoot of the
        /// system directory gives the drive root, for example C:\ for C:\Windows\system32. A
        /// missing key makes SelectSingleNode return null, so the member access throws into the
        /// caller's catch.
        /// </summary>
        private string ReadSetting(string key)
        {
            XmlDocument doc = new XmlDocument();
            // With no resolver, loading does not fetch external resources such as a DTD named in
            // the file.
            doc.XmlResolver = null;
            doc.Load(Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar) + @"Program Files\BRIREVEX\TicketManager\TicketM\Configuration\TicketProcessingService.exe.config");

            return doc.SelectSingleNode("/configuration/appSettings/add[@key='" + key + "']").Attributes["value"].Value;
        }
        public EventNotificationStatus ProcessEvent(TeamFoundationRequestContext requestContext, NotificationType notificationType, object notificationEventArgs, out int statusCode, out string statusMessage, out ExceptionPropertyCollection properties)
        {
            statusCode = 0;
            statusMessage = string.Empty;
            properties = null;
            try
            {
                // Other notification types and other event argument types skip all work and fall
                // through to the approval at the end.
                if (notificationType == NotificationType.Notification && notificationEventArgs is WorkItemChangedEvent)
                {

                    string machine = System.Environment.MachineName;
                    string tfsUser = ReadSetting("UserName");
                    string tfsPassword = ReadSetting("Password");
                    string tfsUserDomain = ReadSetting("Domain");

                    System.Net.NetworkCredential myTFSCred = new NetworkCredential(tfsUser, tfsPassword, tfsUserDomain);

                    // Both server objects are addressed by the local machine name on port 8080
                    // with the config account, while the link in the mail uses the Tfs setting as
                    // host.
                    TfsTeamProjectCollection tfs = new TfsTeamProjectCollection(new Uri("http://" + machine + ":8080/tfs/" + ReadSetting("Collection")), myTFSCred);

                    TfsConfigurationServer confS = new TfsConfigurationServer(new Uri("http://" + machine + ":8080/tfs"), myTFSCred);
                    ITeamFoundationRegistry registry = confS.GetService<ITeamFoundationRegistry>();
                    string oSMTPServer = registry.GetValue("/Service/Integration/Settings/SmtpServer");
                    string oEmailNotificationFromAddress = registry.GetValue("/Service/Integration/Settings/EmailNotificationFromAddress");

                    string emailDomain = "";

                    WorkItemChangedEvent evArgs = notificationEventArgs as WorkItemChangedEvent;

                    WorkItemStore wistore = tfs.GetService<WorkItemStore>();

                    // The first core integer field's new value is taken as the work item id.
                    WorkItem wi = wistore.GetWorkItem(evArgs.CoreFields.IntegerFields[0].NewValue);
                    Project teamProject = wistore.Projects[evArgs.PortfolioProject];

                    // Mail goes only to Ticket items with a non-zero effort value whose
                    // AllowNotification is All, or is Create Only while State has no original
                    // value. For example, a Create Only item edited from Active has original State
                    // Active, so no mail is sent. An empty or non-numeric effort value makes
                    // int.Parse throw.
                    if (wi.Type == teamProject.WorkItemTypes["Ticket"] && (wi.Fields["BRIREVEX.AllowNotification"].Value.ToString() == "All" || (wi.Fields["BRIREVEX.AllowNotification"].Value.ToString() == "Create Only" && Convert.ToString(wi.Fields["State"].OriginalValue) == ""))
                        && int.Parse(wi.Fields["BRIREVEX.MyEfforts"].Value.ToString()) != 0)
                    {
                        Logger.CreateLogEntry("message creation started");
                        string mailsubject = wi.Type.Name + " Assignment. ID:" + wi.Id;
                        string mailbody = "<P>A Ticket has been assigned to you with following details</P>" + System.Environment.NewLine;
                        // The assignee is held as a display name, which is resolved below by a
                        // DisplayName identity search.
                        string assignto = wi.Fields["System.AssignedTo"].Value.ToString();

                        mailbody += "<BR/>Reference #:" + wi.Id;

                        mailbody += System.Environment.NewLine;

                        mailbody += "<BR/>Title: " + System.Environment.NewLine;
                        mailbody += wi.Title + System.Environment.NewLine;

                        mailbody += System.Environment.NewLine;
                        mailbody += "<BR/>Description" + System.Environment.NewLine;
                        mailbody += wi.Description + System.Environment.NewLine;


                        mailbody += "<BR/>State: " + wi.State + System.Environment.NewLine;

                        // The string already ends with the closing quote, the tag end and the link
                        // text. Placing it after href=\" and before </a> therefore yields a full
                        // anchor reading Open Ticket.
                        string url = "http://" + ReadSetting("Tfs") + ":8080/tfs/" + ReadSetting("Collection") + "/" + teamProject.Name + "/_workitems#id=" + wi.Id + "&_a=edit\">Open Ticket";

                        mailbody += "<BR><a href=\"" + url + "</a>";

                        Logger.CreateLogEntry("Message created");
                        IIdentityManagementService oIdentityManagementService = tfs.GetService<IIdentityManagementService>();
                        // The identity's descriptor identifier is later used as a SID to look up
                        // the directory user and their email address.
                        Microsoft.TeamFoundation.Framework.Client.TeamFoundationIdentity oTeamFoundationIdentity = oIdentityManagementService.ReadIdentity(IdentitySearchFactor.DisplayName, assignto, MembershipQuery.Expanded, ReadIdentityOptions.IncludeReadFromSource);

                        // The directory domain is the text after the last @ of the sender address.
                        // With no @, LastIndexOf returns -1 and the whole address is used.
                        emailDomain = oEmailNotificationFromAddress.Substring(oEmailNotificationFromAddress.LastIndexOf("@") + 1);
                        string exVer = ReadSetting("ExVer");

                        // The context is created before the try and disposed in its finally, so it
                        // is released whether sending succeeds or throws.
                        PrincipalContext pc = new PrincipalContext(ContextType.Domain, emailDomain);
                        try
                        {
                            ExchangeService service = null;
                            // An ExVer value that matches no case leaves service null, so setting
                            // Url throws and the error is logged.
                            switch (exVer)
                            {
                                case "Exchange 2007 SP1":
                                    service = new ExchangeService(ExchangeVersion.Exchange2007_SP1);
                                    break;
                                case "Exchange 2010":
                                    service = new ExchangeService(ExchangeVersion.Exchange2010);
                                    break;
                                case "Exchange 2010 SP1":
                                    service = new ExchangeService(ExchangeVersion.Exchange2010_SP1);
                                    break;
                                case "Exchange 2010 SP2":
                                    service = new ExchangeService(ExchangeVersion.Exchange2010_SP2);
                                    break;
                                case "Exchange 2013":
                                    service = new ExchangeService(ExchangeVersion.Exchange2013);
                                    break;
                            }
                            Logger.CreateLogEntry("exchange server selected");
                            // Exchange Web Services is reached over HTTPS at its standard asmx
                            // path on the host the registry names as SMTP server.
                            string exchangeServerUrl = @"https://" + oSMTPServer + "/EWS/Exchange.asmx";
                            Logger.CreateLogEntry(exchangeServerUrl);
                            service.Url = new Uri(exchangeServerUrl);
              
                            service.Credentials = new NetworkCredential(tfsUser, tfsPassword, tfsUserDomain);
                            // ServicePointManager is process-wide, so this callback also governs
                            // every later HTTPS request made in the process.
                            ServicePointManager.ServerCertificateValidationCallback = CertificateValidationCallBack;

                            // If no directory user has this SID, logonUser is null and adding the
                            // recipient throws.
                            UserPrincipal logonUser = UserPrincipal.FindByIdentity(pc, IdentityType.Sid, oTeamFoundationIdentity.Descriptor.Identifier);
                            EmailMessage email = new EmailMessage(service);
                            email.From = oEmailNotificationFromAddress;
                            email.ToRecipients.Add(logonUser.EmailAddress);
                            email.Subject = mailsubject;
                            email.Body = mailbody;
                            email.Send();
                            Logger.CreateLogEntry("Mail Sent to user " + tfsUser);
                        }
                        finally
                        {
                            if (pc != null)
                                pc.Dispose();
                        }
                    }

                    //Update My Efforts Field
                    var Revisions = wi.Revisions;
                    // After the loop, previousRevision holds the last revision in the collection;
                    // with no revisions it stays null and the next condition throws.
                    Revision previousRevision=null;
                    foreach (Revision revision in Revisions)
                    {
                        previousRevision = revision;
                    }
                    // This check runs whether or not mail was sent. Once the effort field is saved
                    // as 0, the mail condition above fails for this item until the field is set
                    // again.
                    if (wi.Type == teamProject.WorkItemTypes["Ticket"] && Convert.ToString(previousRevision.Fields["System.AssignedTo"].Value) != Convert.ToString(previousRevision.Fields["System.AssignedTo"].OriginalValue))
                    {
                        wi.Fields["BRIREVEX.MyEfforts"].Value = 0;
                        wi.Save();
                        Logger.CreateLogEntry("work item saved " + wi.Title);
                    }
                }

            }
            catch (Exception ex)
            {
                // Only the first inner exception's message is appended. The exception is swallowed
                // so the method still approves the event.
                string msg = "!!EERROR while sending Ticket state change notifications: " + ex.Message + ex.StackTrace;
                if (ex.InnerException != null)
                {
                    msg = msg + ex.InnerException.Message;
                }
                Logger.CreateLogEntry(msg);
              
            }

            return EventNotificationStatus.ActionApproved;
        }

        /// <summary>
        /// Limits the events delivered to ProcessEvent to WorkItemChangedEvent.
        /// </summary>
        public Type[] SubscribedTypes()
        {
            Type[] objList = new Type[1];
            objList[0] = typeof(WorkItemChangedEvent);
            return objList;
        }

        /// <summary>
        /// Accepts certificates with no policy errors. When chain errors are present, it accepts
        /// only if every chain status is NoError, or is UntrustedRoot on a certificate whose
        /// subject equals its issuer.
        /// </summary>
        private static bool CertificateValidationCallBack(object sender, X509Certificate certificate,
            X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            if (sslPolicyErrors == SslPolicyErrors.None)
                return true;
            // If there are errors in the certificate chain, look at each error to determine the cause.
            if ((sslPolicyErrors &
                 SslPolicyErrors.RemoteCertificateChainErrors) != 0 )
            {
                // With no chain or no status entries, the loop is skipped and the method returns
                // true.
                if (chain != null && chain.ChainStatus != null)
                {
                    foreach (var chainStatus in chain.ChainStatus)
                    {
                        if ((certificate.Subject == certificate.Issuer) &&
                            (chainStatus.Status == X509ChainStatusFlags.UntrustedRoot))
                        {
                            // Self-signed certificates with an untrusted root are valid. 
                            continue;
                        }
                        else
                        {
                            if (chainStatus.Status != X509ChainStatusFlags.NoError)
                            {
                                // If there are any other errors in the certificate chain, the certificate is invalid,
                                // so the method returns false.
                                return false;
                            }
                        }
                    }
                }

                // When processing reaches this line, the only errors in the certificate chain are 
                // untrusted root errors for self-signed certificates. These certificates are valid
                // for default Exchange server installations, so return true.
                return true;
            }
            else
            {
                // In all other cases, return false.
                return false;
            }
        }
    }
}
