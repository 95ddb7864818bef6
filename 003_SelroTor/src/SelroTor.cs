/*
 * Renders one "Generate Commissions" button that, when clicked, starts a fixed workflow on the
 * first item of a document library chosen by its title. The title comes from a tool-pane property.
 * A click runs WorkFlowStarter, which opens the current web, finds the first list whose title
 * matches, and checks that the workflow association is present and enabled. It then starts that
 * workflow on item 0, or shows one browser alert that names the step that failed.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.SharePoint.Workflow;
using System.Web;
using System.Web.UI.WebControls;


namespace SelroTor
{
    [Guid("7f8a4c1b-b398-4658-9b1a-64afdf1eb086")]
    public class SelroTor : System.Web.UI.WebControls.WebParts.WebPart
    {
        #region Declaration

        SPSite spsite = null;
        SPWeb spweb = null;
        SPList splist = null;
        SPListItem splistitem = null;
        SPUser spuser = null;

        private string excelTemplateLibraryName = string.Empty;

        /// <summary>
        /// Personalizable and WebBrowsable make this value editable in the tool pane and store it
        /// with the part; although it is described as a url, WorkFlowStarter compares it to a list
        /// Title, not a url.
        /// </summary>
        [Category("Document configuration")]
        [Description("Enter the url of the Document library.")]
        [DefaultValue("")]
        [FriendlyName("Document library url")]
        [Personalizable(true)]
        [UrlProperty()]
        [WebBrowsable(true)]
        [Themeable(false)]
        public string ExcelTemplateLibraryName
        {

            get { return excelTemplateLibraryName; }

            set { excelTemplateLibraryName = value; }

        }
        #endregion

        //Constructor
        public SelroTor()
        {
            // With All, exporting the part writes out every property value, including
            // ExcelTemplateLibraryName.
            this.ExportMode = WebPartExportMode.All;
        }

        /// <summary>
        /// Starts the workflow when the button is clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btn_Click(object sender, EventArgs e)
        {
            WorkFlowStarter();
        }  

        /// <summary>
        /// To start the associated workflow
        /// </summary>
        public void WorkFlowStarter()
        {
            // The context site belongs to the request, while OpenWeb returns a new SPWeb, the only
            // object the finally block disposes.
            spsite = SPContext.Current.Site;
            spsite.AllowUnsafeUpdates =true;
            spweb=spsite.OpenWeb();
            spuser = spweb.CurrentUser;

            try
            {             
                // An empty name stops here with the tool-pane prompt; any other value, even one
                // that matches no list, goes to the search below.
                if (excelTemplateLibraryName != "")
                {
                    int exists = 0;

                    
                    foreach (SPList splist in spweb.Lists)
                    {
                        // The title test is an exact, case-sensitive comparison, so "Sales" does
                        // not match "sales".
                        if (splist.Title == excelTemplateLibraryName)
                        {
                            exists++;
                            // A list whose other workflows do not include this one gets the
                            // not-attached message.
                            if (splist.WorkflowAssociations.Count > 0 && splist.WorkflowAssociations.GetAssociationByBaseID(new Guid("EC117BA6-B732-4201-A41C-814C306D08B3"))?.Enabled == true)
                            {
                                // The workflow is started on only the first item; items after
                                // index 0 are ignored.
                                if (splist.Items.Count>0)
                                {
                                    splistitem = splist.Items[0];
                                    string options = string.Empty;
                                    SPWorkflowAssociation assoc = splist.WorkflowAssociations.GetAssociationByBaseID(new Guid("EC117BA6-B732-4201-A41C-814C306D08B3"));
                                    // A start failure surfaces only through the catch.
                                    spsite.WorkflowManager.StartWorkflow(splistitem, assoc, options);

                                   
                                }
                                else
                                {
                                    // Every branch registers its alert under the same type and
                                    // key; only one branch runs per click, so only one alert
                                    // reaches the page.
                                    string message = "<script language=javascript>alert('There are no items in Document Library');</script>";

                                    //Adding JavaScript code for Alert
                                    this.Page.ClientScript.RegisterStartupScript(typeof(Page), "scriptkey1", message);
                                }
                               

                            }

                            else
                            {
                                string message = "<script language=javascript>alert('Workflow is not attached');</script>";

                                //Adding JavaScript code for Alert
                                this.Page.ClientScript.RegisterStartupScript(typeof(Page), "scriptkey1", message);
                            }
                            // Leaving the loop after the first match keeps exists at 0 or 1, so a
                            // later list with the same title is never checked.
                            break;
                        }
                    }
                   
                    // A zero count means no list title matched, for example a misspelled name in
                    // the tool pane.
                    if (exists == 0)
                    {
                        string message = "<script language=javascript>alert('Document Library does not exists');</script>";

                        //Adding JavaScript code for Alert
                        this.Page.ClientScript.RegisterStartupScript(typeof(Page), "scriptkey1", message);
                    }
                }
                else
                {
                    string message = "<script language=javascript>alert('Enter the form library name in Toolpane');</script>";

                    //Adding JavaScript code for Alert
                    this.Page.ClientScript.RegisterStartupScript(typeof(Page), "scriptkey1", message);
                }
            }
            catch (Exception)
            {
               // This alert is written straight to the response, not registered as a startup
               // script like the other messages.
               Page.Response.Write("<script>alert('Error');</script>");
            }
            finally
            {
                // The web was opened above for this click alone; the context's site stays open.
                spweb.Dispose();
            }
        }

        /// <summary>
        /// To create the button
        /// </summary>
        protected override void CreateChildControls()
        {
            // The button is rebuilt on every request, so on postback it exists again to raise
            // Click; its fixed ID "Excel" lets ASP.NET match the postback to it.
            System.Web.UI.WebControls.Button button = new System.Web.UI.WebControls.Button();
            button.ID = "Excel";
            button.Text = "Generate Commissions";
            button.BackColor = System.Drawing.Color.DarkGray;
            button.BorderColor = System.Drawing.Color.Gray;
            this.Controls.Add(button);
            button.Click += new EventHandler(btn_Click);
        }
    }
}
