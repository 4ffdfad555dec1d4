/*
 * Handles application and session lifecycle events. Only session start does any work, placing an
 * empty project value in session state before any page of that session can read it.
 */
using System;
using System.Web;
using System.Web.UI;
using TicketM.Models;

namespace TicketM
{
    public class Global : System.Web.HttpApplication
    {
        private void Application_Start(Object sender, EventArgs e)
        {
        }
        private void Application_End(Object sender, EventArgs e)
        {
        }
        private void Application_Error(Object sender, EventArgs e)
        {

        }
        private void Session_Start(Object sender, EventArgs e)
        {
            // Seeds HProject, the key that the routing page reads and writes.
            Session.Add("HProject", "");
        }
    }
}
