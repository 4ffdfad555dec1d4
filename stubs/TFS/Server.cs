// Stand-in for TFS's server plug-in API (Microsoft.TeamFoundation.Framework.Server) and its
// work item changed event: the types that the TFS host hands to a subscriber. TFS itself, the host
// program, is not rebuilt.
using System;

namespace Microsoft.TeamFoundation.Common
{
    public class ExceptionPropertyCollection
    {
    }
}

namespace Microsoft.TeamFoundation.Framework.Server
{
    using Microsoft.TeamFoundation.Common;

    public enum SubscriberPriority { Low, Normal, High }

    public enum EventNotificationStatus { ActionDenied, ActionPermitted, ActionApproved }

    public enum NotificationType { DecisionPoint, Notification }

    public class TeamFoundationRequestContext
    {
    }

    public interface ISubscriber
    {
        string Name { get; }
        SubscriberPriority Priority { get; }
        Type[] SubscribedTypes();
        EventNotificationStatus ProcessEvent(TeamFoundationRequestContext requestContext, NotificationType notificationType,
            object notificationEventArgs, out int statusCode, out string statusMessage, out ExceptionPropertyCollection properties);
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.Server
{
    public class IntegerField
    {
        public int NewValue { get; set; }
    }

    public class CoreFieldsType
    {
        public IntegerField[] IntegerFields { get; set; }
    }

    public class WorkItemChangedEvent
    {
        public string PortfolioProject { get; set; }
        public CoreFieldsType CoreFields { get; set; }
    }
}
