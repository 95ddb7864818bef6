/*
 * Runs as a setup custom action that deploys and removes a SharePoint web application and site,
 * together with its web service, web parts, pages, document libraries, site definition and
 * workflow. The actual work is handed to helper classes from SharePointInstallerLibrary. Install
 * reads the owner login, target directory, site URL and e-mail from Context.Parameters, normalizes
 * the URL, runs the deployment steps in a fixed order and then records the values it used in
 * stateSaver. Commit runs afterwards and installs and attaches the workflow, which needs the site
 * and libraries that Install created. Uninstall reads the saved values back by the same keys and
 * tears everything down, deleting the web application last.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections;
using SharePointInstallerLibrary;

namespace MitaLin
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil and setup custom actions find
    /// and run this Installer subclass.
    /// </summary>
    [RunInstaller(true)]
    public class CustomActions : Installer
    {
        /// <summary>
        /// Releases the container created in InitializeComponent only on the Dispose() path
        /// (disposing true); on the finalizer path only the base Installer cleanup runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Constructor

        /// <summary>
        /// Holds designer components; InitializeComponent creates it empty and Dispose releases it.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        public CustomActions()
        {
            InitializeComponent();
        }
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
        }
        #endregion

        #region Install, Commit and Uninstall Methods
        /// <summary>
        /// Install method to install features
        /// </summary>
        /// <param name="stateSaver"></param>
        public override void Install(IDictionary stateSaver)
        {
            InstallSharePointFeature objInstallSharePointFeature = new InstallSharePointFeature();
            // This name is saved under "appName" and handed back to the uninstall helper, so both
            // phases use the same name; Commit sets it again on its own helper instance.
            objInstallSharePointFeature.ApplicationName = "Broker Commission Installer";

            // Names the site definition that InstallSiteDefinition deploys and that CreateSPSite
            // builds the site from; it is also saved for uninstall.
            string strSiteTemplate = "RALLAREXSite";
            
            //Web site names
            string strSiteTitle = "Broker Commission Reports";
            string strSiteDesc = "Broker Commission Reports";
            
            string strOwnerLogin = Context.Parameters["ownerlogin"];
            string userName = strOwnerLogin.Split('\\')[1];
            string strTargetDir = Context.Parameters["targetdir"];
            string strSiteUrl = Context.Parameters["siteurl"];
            string strEmailId = Context.Parameters["emailid"];


            if (strSiteUrl.ToLower().Contains("localhost"))
            {
                strSiteUrl = strSiteUrl.Replace("localhost", System.Environment.MachineName);
            }
            if (strSiteUrl.ToLower().EndsWith("/"))
            {
                strSiteUrl = strSiteUrl.Substring(0,strSiteUrl.Length-1);
            }
            
            // Takes the port from the already normalized URL; in Install it is used only as the
            // saved portNo value.
            int iportNo = objInstallSharePointFeature.GetPort(strSiteUrl);            
            // Creates the web application that hosts the site; the returned id is saved as siteId.
            int iSiteId = objInstallSharePointFeature.CreateWebApp(strSiteTitle, strSiteUrl);
            objInstallSharePointFeature.ResetIIS();
            
            //installing webservices
            System.Console.WriteLine("Web services - start");
            // Passes a fixed site id of 1 rather than iSiteId. UnInstallWebservices uses the same
            // value, so the virtual directory it deletes is the one created here.
            InstallWebservices(1);
            objInstallSharePointFeature.ResetIIS();
            System.Console.WriteLine("Web services - end");
            //installing webparts
            objInstallSharePointFeature.InstallWebParts(strTargetDir, "RALLAREX.SelroTor");
            objInstallSharePointFeature.InstallWebParts(strTargetDir, "RALLAREX.Brochures_Applications");
            

            //installing site pages
            System.Console.WriteLine("Site pages - start");
            objInstallSharePointFeature.InstallSitePages(strTargetDir);
            System.Console.WriteLine("Site pages - end");
            //installing document libraries
            System.Console.WriteLine("Dopcument Library - start");

            // LixiExcelTemplate and Brochures and Applications are filled by the
            // UpdateDocumentLibrary calls at the end of Install; Commit attaches the workflow to
            // LixiExcelTemplate.
            objInstallSharePointFeature.InstallDocumentLibrary(strTargetDir, "RALLAREX.LixiData");
            objInstallSharePointFeature.InstallDocumentLibrary(strTargetDir, "RALLAREX.LixiExcelTemplate");
            objInstallSharePointFeature.InstallDocumentLibrary(strTargetDir, "RALLAREX.Brochures and Applications");
            objInstallSharePointFeature.InstallDocumentLibrary(strTargetDir, "RALLAREX.Alerts");
            System.Console.WriteLine("Dopcument Library - endt");
            //installing site definition            
            System.Console.WriteLine("Site Defn - start");
            objInstallSharePointFeature.InstallSiteDefinition(strTargetDir);
            System.Console.WriteLine("Site Defn - end");
            //creating SPsite
            System.Console.WriteLine("create site - starts");
            
            // The site is created from the RALLAREXSite template, so this must run after
            // InstallSiteDefinition. Pages, config updates and library uploads below all need the
            // site to exist.
            objInstallSharePointFeature.CreateSPSite(strSiteUrl, strSiteTemplate, strEmailId, strOwnerLogin, userName, strSiteTitle, strSiteDesc);
            objInstallSharePointFeature.ResetIIS();
            System.Console.WriteLine("create site - ends");
            
            //updating config files
            objInstallSharePointFeature.UpdateWebConfigAppSettings(strSiteUrl, "lixiData", strOwnerLogin, "DestExcelLib","LixiData");
            // This URL must match the virtual directory name "RALLAREXWebService" created in
            // InstallWebservices.
            objInstallSharePointFeature.UpdateWebConfigAppSettings(strSiteUrl, "lixiWebService", strOwnerLogin, "RALLAREX.LixiWebService","http://localhost/RALLAREXWebService/Service.asmx");
            // The version and public key token in these assembly names are literal text. A rebuilt
            // assembly with a different version or signing key needs the matching string here
            // changed.
            objInstallSharePointFeature.UpdateWebConfigSafeControls(strSiteUrl, "SelroTor, Version=1.0.0.0, Culture=neutral, PublicKeyToken=ed04f0496d24c523", "SelroTor", strOwnerLogin);
            objInstallSharePointFeature.UpdateWebConfigSafeControls(strSiteUrl, "Brochures_Applications, Version=1.0.0.0, Culture=neutral, PublicKeyToken=8cf79a7e6914aaa0", "Brochures_Applications", strOwnerLogin);
            
            //updating pages
            System.Console.WriteLine("Rename Page - start");
            // Adds the pages to the site that now exists, reading the feature files from
            // strTargetDir.
            objInstallSharePointFeature.AddPages(strTargetDir, "RALLAREX.RALLAREXSitepage", strSiteUrl);
            System.Console.WriteLine("Rename Page - end");
           

            //updating document library content
            objInstallSharePointFeature.UpdateDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.LixiExcelTemplate", "LixiExcelTemplate", "LixiExcelTemplate", "LixiExcel.xlsx");
            // Each call passes one file name plus a "Document Type" value; for example, "Business
            // Checking.docx" goes with "Merchant Services". The template call before these passes
            // no such pair.
            objInstallSharePointFeature.UpdateDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.Brochures and Applications", "Brochures and Applications", "Brochures and Applications", "Business Checking.docx","Document Type","Merchant Services");
            objInstallSharePointFeature.UpdateDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.Brochures and Applications", "Brochures and Applications", "Brochures and Applications", "Retirement Planning.docx", "Document Type", "Other Services");
            objInstallSharePointFeature.UpdateDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.Brochures and Applications", "Brochures and Applications", "Brochures and Applications", "Payment Processing.docx", "Document Type", "Merchant Services");
            objInstallSharePointFeature.UpdateDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.Brochures and Applications", "Brochures and Applications", "Brochures and Applications", "Business Credit Cards.docx", "Document Type", "Merchant Services");
            objInstallSharePointFeature.UpdateDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.Brochures and Applications", "Brochures and Applications", "Brochures and Applications", "Business Line of Credit.docx", "Document Type", "Merchant Services");
            objInstallSharePointFeature.UpdateDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.Brochures and Applications", "Brochures and Applications", "Brochures and Applications", "Business Loans.docx", "Document Type", "Merchant Services");
            objInstallSharePointFeature.UpdateDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.Brochures and Applications", "Brochures and Applications", "Brochures and Applications", "Certificates of Deposit.docx", "Document Type", "Checkings & Savings");
            objInstallSharePointFeature.UpdateDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.Brochures and Applications", "Brochures and Applications", "Brochures and Applications", "Checking Account Choices.docx", "Document Type", "Checkings & Savings");
            objInstallSharePointFeature.UpdateDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.Brochures and Applications", "Brochures and Applications", "Brochures and Applications", "Home Equity.docx", "Document Type", "Cards");
            objInstallSharePointFeature.UpdateDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.Brochures and Applications", "Brochures and Applications", "Brochures and Applications", "Credit Card Promo.pdf", "Document Type", "Cards");
            objInstallSharePointFeature.UpdateDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.Brochures and Applications", "Brochures and Applications", "Brochures and Applications", "Credit Cards.docx", "Document Type", "Cards");
            objInstallSharePointFeature.UpdateDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.Brochures and Applications", "Brochures and Applications", "Brochures and Applications", "Mortgage.docx", "Document Type", "Loans, Lines & Leasing");

            // The base call runs only after all deployment steps have returned. An exception
            // anywhere above skips it and leaves stateSaver without the keys added below.
            base.Install(stateSaver);
            
            // Uninstall reads these keys back by name, so renaming a key means changing both
            // places. IDictionary.Add throws on a duplicate key, so each key is added once.
            stateSaver.Add("appName", objInstallSharePointFeature.ApplicationName);
            stateSaver.Add("targetDir", strTargetDir);
            stateSaver.Add("ownerLogin", strOwnerLogin);
            stateSaver.Add("userName", userName);
            stateSaver.Add("emailId", strEmailId);
            stateSaver.Add("siteTemplate", strSiteTemplate);
            stateSaver.Add("siteTitle", strSiteTitle);
            stateSaver.Add("siteDesc", strSiteDesc);
            stateSaver.Add("siteUrl", strSiteUrl);
            stateSaver.Add("siteId", iSiteId.ToString());
            stateSaver.Add("portNo", iportNo.ToString());
        }

        /// <summary>
        /// Rebuilds the site URL from Context.Parameters with the same normalization as Install
        /// instead of reading savedState. It then installs, activates and attaches the workflow, in
        /// that order.
        /// </summary>
        public override void Commit(IDictionary savedState)
        {
            // base.Commit finishes before the workflow steps start, so any failure below happens
            // after the base commit has completed.
            base.Commit(savedState);
            InstallSharePointFeature objInstallSharePointFeature = new InstallSharePointFeature();
            objInstallSharePointFeature.ApplicationName = "Broker Commission Installer";
            string strTargetDir = Context.Parameters["targetdir"];
            string strSiteUrl = Context.Parameters["siteurl"];
            

            if (strSiteUrl.ToLower().Contains("localhost"))
            {
                strSiteUrl = strSiteUrl.Replace("localhost", System.Environment.MachineName);
            }
            if (strSiteUrl.ToLower().EndsWith("/"))
            {
                strSiteUrl = strSiteUrl.Substring(0, strSiteUrl.Length - 1);
            }
            try
            {
                System.Console.WriteLine("install WorkFlow - start");
                objInstallSharePointFeature.InstallWorkFlow(strTargetDir, "RALLAREX.LixiWorkFlow");
                System.Console.WriteLine("install WorkFlow - end");
                System.Console.WriteLine("install WorkFlow - start");
                objInstallSharePointFeature.ActivateFeature(strSiteUrl, "RALLAREX.LixiWorkFlow");
                System.Console.WriteLine("install WorkFlow - end");
                System.Console.WriteLine("Attach WorkFlow - start");
                // Binds the workflow to the LixiExcelTemplate library, using the Tasks list and
                // the Lixi History list; the GUID, "LIXI" and the true flag go to the helper
                // unchanged.
                objInstallSharePointFeature.AttachWorkFlow(strSiteUrl, "LixiExcelTemplate","Tasks","Lixi History","Lixi History","ec117ba6-b732-4201-a41c-814c306d08b3","LIXI",true);
                System.Console.WriteLine("Attach WorkFlow - end");
                
            }
            catch (Exception er)
            {
                // A failure is written to the event log under the application name, and then
                // base.Rollback is called. The exception is not rethrown, so Commit returns
                // normally to its caller.
                System.Diagnostics.EventLog.WriteEntry(objInstallSharePointFeature.ApplicationName, er.ToString(), System.Diagnostics.EventLogEntryType.Error);
                base.Rollback(savedState);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            UnInstallSharePointFeature objUnInstallSharePointFeature = new UnInstallSharePointFeature();
            // Values come from the state saved in Install, not from Context.Parameters, so
            // uninstall uses the URL and directory recorded at install time. If the dictionary
            // yields null for a missing key, Convert.ToString gives an empty string and
            // Convert.ToInt32 gives 0.
            objUnInstallSharePointFeature.ApplicationName = Convert.ToString(savedState["appName"]);
            string strTargetDir = Convert.ToString(savedState["targetDir"]);
            string strOwnerLogin = Convert.ToString(savedState["ownerLogin"]);
            string strUserName = Convert.ToString(savedState["userName"]);
            string strEmailId = Convert.ToString(savedState["emailId"]);
            string strSiteTemplate = Convert.ToString(savedState["siteTemplate"]);
            string strSiteTitle = Convert.ToString(savedState["siteTitle"]);
            string strSiteDesc = Convert.ToString(savedState["siteDesc"]);
            string strSiteUrl = Convert.ToString(savedState["siteUrl"]);
            int iSiteId = Convert.ToInt32(savedState["siteId"]);
            int iPortNo = Convert.ToInt32(savedState["portNo"]);
            
            System.Console.WriteLine("UnInstalling Web services - start");
            // Removes the virtual directory created by InstallWebservices, using the same fixed id
            // of 1.
            UnInstallWebservices(1);
            objUnInstallSharePointFeature.ResetIIS();
            System.Console.WriteLine("UnInstalling Web services - end");
            System.Console.WriteLine("UnInstalling web parts - start");
            objUnInstallSharePointFeature.UnInstallWebParts(strTargetDir, strSiteUrl, "RALLAREX.SelroTor");
            objUnInstallSharePointFeature.UnInstallWebParts(strTargetDir, strSiteUrl, "RALLAREX.Brochures_Applications");
            System.Console.WriteLine("UnInstalling web parts - end");
            
            System.Console.WriteLine("UnInstalling Site pages - start");
            objUnInstallSharePointFeature.UnInstallSitePages(strTargetDir,strSiteUrl);
            System.Console.WriteLine("UnInstalling Site pages - end");
            System.Console.WriteLine("UnInstalling doc lib - start");
            objUnInstallSharePointFeature.UnInstallDocumentLibrary(strTargetDir,strSiteUrl,"RALLAREX.LixiData");
            objUnInstallSharePointFeature.UnInstallDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.LixiExcelTemplate");
            objUnInstallSharePointFeature.UnInstallDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.Brochures and Applications");
            objUnInstallSharePointFeature.UnInstallDocumentLibrary(strTargetDir, strSiteUrl, "RALLAREX.Alerts");
            System.Console.WriteLine("UnInstalling doc lib - end");
            System.Console.WriteLine("uninstalling workflow- start");
            // The workflow installed during Commit is removed after the libraries and before the
            // site definition.
            objUnInstallSharePointFeature.UnInstallWorkFlow(strTargetDir,strSiteUrl,"RALLAREX.LixiWorkFlow");
            System.Console.WriteLine("uninstalling workflow - end");
            System.Console.WriteLine("UnInstalling Site Defn - start");
            objUnInstallSharePointFeature.UnInstallSiteDefinition(strTargetDir);
            System.Console.WriteLine("UnInstalling Defn - end");
            
            // The web application is deleted after every feature it hosts has been removed; IIS is
            // then reset once more before the base uninstall.
            objUnInstallSharePointFeature.DeleteWebApp(strSiteUrl);
            objUnInstallSharePointFeature.ResetIIS();
            base.Uninstall(savedState);
        }
        #endregion 
        #region WebServices Install/ Uninstall
        /// <summary>
        /// The physical path is built by plain concatenation, so targetdir must end with a
        /// backslash. "C:\App\" gives "C:\App\LOB Web Services\RALLAREX.LixiWebService".
        /// </summary>
        public void InstallWebservices(int iSiteId)
        {
            InstallWebService objInstallWebService = new InstallWebService();
            objInstallWebService.ApplicationName = "RALLAREX Installer";
            // The virtual directory name "RALLAREXWebService" must match the one deleted in
            // UnInstallWebservices and the Service.asmx URL written into web.config.
            objInstallWebService.CreateVDir(iSiteId, "RALLAREXWebService", Context.Parameters["targetdir"] + "LOB Web Services\\RALLAREX.LixiWebService");
        }
        public void UnInstallWebservices(int iSiteId)
        {            
            UnInstallWebService objUnInstallWebService = new UnInstallWebService();
            objUnInstallWebService.DeleteVDir(iSiteId, "RALLAREXWebService");
        }
        #endregion WebServices Install/ Uninstall
        /// <summary>
        /// Starts Internet Explorer with the given URL as a separate process and returns without
        /// waiting for it.
        /// </summary>
        public void startSite(string strSiteUrl)
        {
            System.Diagnostics.ProcessStartInfo pInfo = new System.Diagnostics.ProcessStartInfo("IExplore.exe", strSiteUrl);
            System.Diagnostics.Process.Start(pInfo);
        }
    }
}
