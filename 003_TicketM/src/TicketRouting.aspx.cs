/*
 * Web page for routing tickets between projects. On every request it reads the current project
 * from a service configuration XML file into session state. On the first request it fills the
 * project drop-down. The ticket data source filters by that session project. Selecting a grid row
 * records the ticket id and title, and the store button passes the chosen project and that id to
 * Tickets.MoveTicket.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.TeamFoundation;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using System.Diagnostics;
using System.Xml;
using System.Collections;
using TicketM.Models;
using UnInstallTicketM;

namespace TicketM
{
    public class TicketRouting : System.Web.UI.Page
    {
        private string ProcessConfigPath;

        protected Label lblProject;
        protected Label TicketTitle;
        protected Label lblPrmpt;
        protected Button StoreButton;
        protected HiddenField SelectedTicketId;
        protected GridView GridView1;
        protected ObjectDataSource ProjectsDS;
        protected DropDownList PrjLst;
        protected ObjectDataSource TicketsDS;

        protected void Page_Load(object sender, EventArgs e)
        {
            // The process name is lower-cased before the test, so any process whose name contains
            // "iisexpress" in any casing counts as not hosted.
            bool IsHosted = !Process.GetCurrentProcess().ProcessName.ToLower().Contains("iisexpress");

            if (!IsHosted)
            {
                // Under IIS Express the site runs at the root, so the config path has no virtual
                // directory prefix.
                ProcessConfigPath = "/Configuration/TicketProcessingService.exe.config";
            }
            else
            {
                ProcessConfigPath = "/TicketM/Configuration/TicketProcessingService.exe.config";
            }

            try
            {
                // Any failure here is swallowed, so HProject keeps its value from an earlier
                // request or the empty one that Session_Start seeds.
                XmlDocument doc = new XmlDocument();
                doc.Load(HttpContext.Current.Server.MapPath(ProcessConfigPath));
                // If no appSettings entry has key 'Project', the node is null and the call throws,
                // which the empty catch absorbs.
                string sCurrentProject = doc.DocumentElement.SelectSingleNode("/configuration/appSettings/add[@key='Project']").Attributes["value"].Value;
                // Add on an existing session key replaces its value, so each load overwrites the
                // previous project.
                Session.Add("HProject",sCurrentProject);
            }
            catch
            {
            }

            // The list is filled only on the first request, because on postback the drop-down
            // keeps its items through view state.
            if (!Page.IsPostBack)
            {
                // Collect the projects
                Tickets tickets = new Tickets();
                try
                {
                    ArrayList alProjectList = tickets.GetProjects();
                    foreach (string sProject in alProjectList)
                    {
                        PrjLst.Items.Add(sProject);
                    }
                }
                catch (Exception exProjects)
                {
                    Logger.CreateLogEntry("!!ERROR in TicketRouting.aspx.cs while getting project list: " + exProjects.Message);
                    // The error is logged and then rethrown, so the page fails instead of showing
                    // an empty list.
                    throw;
                }
            }
        }

        protected void GridView1_SelectedIndexChanged(object sender, EventArgs e)
        {
            GridViewRow row = GridView1.SelectedRow;
            // This relies on the grid's column order, with the id in cell 0 and the title in cell
            // 1.
            TicketTitle.Text = row.Cells[1].Text;
            SelectedTicketId.Value = row.Cells[0].Text;
            // need to use a hidden field because id won't persist after
            // a post-back, because TicketsDS() will no longer be called.
        }

        protected void TicketsDS_Selecting(object sender, ObjectDataSourceSelectingEventArgs e)
        {
            // If HProject were ever absent, ToString would throw here, so the data source depends
            // on the value seeded at session start.
            e.InputParameters["sProject"] = Session["HProject"].ToString();
        }

        protected void StoreButton_Click(object sender, EventArgs e)
        {
            Tickets ticket = new Tickets();
            // If no row has been selected, the hidden field's empty value is passed as the ticket
            // id.
            ticket.MoveTicket(PrjLst.SelectedValue,SelectedTicketId.Value);

        }
    }
}
