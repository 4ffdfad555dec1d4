// Stand-in for Exchange Web Services (Microsoft.Exchange.WebServices.Data) and the Exchange server
// behind it: Send delivers each message as one file into $STUBS_DATA/outbox.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace Microsoft.Exchange.WebServices.Data
{
    public enum ExchangeVersion { Exchange2007_SP1, Exchange2010, Exchange2010_SP1, Exchange2010_SP2, Exchange2013 }

    public class ExchangeService
    {
        /// <summary>
        /// The requested version is ignored in this stub, unlike EWS, which keeps it as
        /// RequestedServerVersion.
        /// </summary>
        public ExchangeService(ExchangeVersion requestedServerVersion)
        {
        }

        public Uri Url { get; set; }

        /// <summary>
        /// This stub stores Credentials but never reads them, while EWS authenticates its requests
        /// with them.
        /// </summary>
        public ICredentials Credentials { get; set; }
    }

    public class EmailMessage
    {
        private readonly ExchangeService service;

        public EmailMessage(ExchangeService service)
        {
            this.service = service;
            ToRecipients = new List<string>();
        }

        public string From { get; set; }

        public List<string> ToRecipients { get; private set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public void Send()
        {
            if (service.Url == null)
                throw new InvalidOperationException("The Url property on the ExchangeService object must be set.");
            if (ToRecipients.Count == 0 || ToRecipients.Exists(string.IsNullOrEmpty))
                throw new InvalidOperationException("At least one recipient isn't valid.");
            string outbox = Path.Combine(Environment.GetEnvironmentVariable("STUBS_DATA") ?? ".", "outbox");
            Directory.CreateDirectory(outbox);
            File.WriteAllText(Path.Combine(outbox, DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "-" + Guid.NewGuid().ToString("N") + ".eml"),
                "Url: " + service.Url + "\nFrom: " + From
                + "\nTo: " + string.Join(", ", ToRecipients) + "\nSubject: " + Subject + "\n\n" + Body + "\n");
        }
    }
}
