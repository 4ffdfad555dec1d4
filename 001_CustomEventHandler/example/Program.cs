// Example host: does TFS's part after a work item is saved. It loads the ISubscriber from the
// installed TicketNotification.dll and hands it a WorkItemChangedEvent for the given work item.
// Usage: TfsEventHost.exe <work item id> <project>
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.TeamFoundation.Common;
using Microsoft.TeamFoundation.Framework.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Server;

class TfsEventHost
{
    static void Main(string[] args)
    {
        string plugin = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory + Path.DirectorySeparatorChar), "Program Files",
            "Microsoft Team Foundation Server 11.0", "Application Tier", "Web Services", "bin", "Plugins", "TicketNotification.dll");
        Type type = Assembly.LoadFrom(plugin).GetTypes().First(t => typeof(ISubscriber).IsAssignableFrom(t));
        ISubscriber subscriber = (ISubscriber)Activator.CreateInstance(type);
        int id = int.Parse(args[0]);
        WorkItemChangedEvent changed = new WorkItemChangedEvent
        {
            PortfolioProject = args[1],
            CoreFields = new CoreFieldsType { IntegerFields = new[] { new IntegerField { NewValue = id } } },
        };
        int statusCode;
        string statusMessage;
        ExceptionPropertyCollection properties;
        EventNotificationStatus status = subscriber.ProcessEvent(new TeamFoundationRequestContext(), NotificationType.Notification,
            changed, out statusCode, out statusMessage, out properties);
        Console.WriteLine(subscriber.Name + " of work item " + id + ": " + status);
    }
}
