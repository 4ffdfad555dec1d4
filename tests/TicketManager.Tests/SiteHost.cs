using System;
using System.IO;
using System.Reflection;
using System.Web;
using System.Web.Hosting;
using System.Xml;
using TicketM.Models;

namespace TicketManager.Tests
{
    // Runs calls of the site's Tickets model inside an ASP.NET host of the installed site, with a
    // request under way, so that MapPath resolves as it does in the site.
    public class SiteHost : MarshalByRefObject
    {
        public const string Site = Installed.Root + "BRIREVEX/TicketManager/TicketM/";

        public static SiteHost Start()
        {
            File.Copy(typeof(SiteHost).Assembly.Location, Site + "bin/TicketManager.Tests.dll", true);
            return (SiteHost)ApplicationHost.CreateApplicationHost(typeof(SiteHost), "/TicketM", Site);
        }

        // Calls Tickets.method with the arguments, an XmlDocument given as its XML; an XmlDocument
        // comes back as its XML, an exception as one that crosses the domain.
        public object Call(string method, params object[] args)
        {
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("TicketRouting.aspx", "", new StringWriter()));
            MethodInfo info = typeof(Tickets).GetMethod(method);
            ParameterInfo[] parameters = info.GetParameters();
            for (int i = 0; i < args.Length; i++)
            {
                if (parameters[i].ParameterType == typeof(XmlDocument))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml((string)args[i]);
                    args[i] = doc;
                }
            }
            try
            {
                object result = info.Invoke(new Tickets(), args);
                return result is XmlDocument ? ((XmlDocument)result).OuterXml : result;
            }
            catch (TargetInvocationException e)
            {
                throw new InvalidOperationException(e.InnerException.GetType().Name + ": " + e.InnerException.Message);
            }
        }
    }
}
