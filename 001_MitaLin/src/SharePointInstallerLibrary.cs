/*
 * Sets up and tears down a SharePoint solution on the server. InstallSharePointFeature copies
 * feature folders, site templates and pages into the hive, registers and activates features,
 * creates the web application and its site collection, edits web.config, uploads files and
 * attaches workflows; UnInstallSharePointFeature reverses these steps. The static Server class
 * does the file and process work for both. No state is kept between calls, and each call that
 * touches a site opens and disposes its own SPSite and SPWeb. The order of calls matters: a
 * feature must be installed before ActivateFeature, and a web application must exist before
 * CreateSPSite or any page, file or web.config step on its URL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace SharePointInstallerLibrary
{
    /// <summary>
    /// Installs the solution's parts through the SharePoint object model and IIS's tools.
    /// </summary>
    public class InstallSharePointFeature
    {
        public string ApplicationName { get; set; }

        /// <summary>
        /// The call goes through Server.Run, so it blocks until iisreset finishes and throws if the
        /// tool exits with a nonzero code.
        /// </summary>
        public void ResetIIS() => Server.Run("iisreset", "");

        public int GetPort(string url) => new Uri(url).Port;

        /// <summary>
        /// Creates and provisions a web application on the URL's port and returns its IIS site id.
        /// </summary>
        public int CreateWebApp(string title, string url)
        {
            // The builder gets only the URL's port, so the URL's host and path play no part here.
            // The title becomes the IIS site's comment, and the returned id is the number that
            // CreateVDir puts after W3SVC/.
            SPWebApplication webApp = new SPWebApplicationBuilder(SPFarm.Local) { Port = GetPort(url), ServerComment = title }.Create();
            webApp.Provision();
            return webApp.IisSiteId;
        }

        /// <summary>
        /// The three public methods differ only in name: each one copies the named feature folder
        /// into the hive and registers it with the farm.
        /// </summary>
        public void InstallWebParts(string targetDir, string featureName) => InstallFeature(targetDir, featureName);
        public void InstallDocumentLibrary(string targetDir, string featureName) => InstallFeature(targetDir, featureName);
        public void InstallWorkFlow(string targetDir, string featureName) => InstallFeature(targetDir, featureName);

        static void InstallFeature(string targetDir, string featureName)
        {
            // The copy must come first, because FeatureDefinitions.Add reads feature.xml from the
            // hive by a path relative to the FEATURES folder, such as "Sales\feature.xml". Passing
            // true for force lets a repeated install replace a definition that is already
            // registered.
            Server.Copy(Path.Combine(targetDir, featureName), Server.Hive("FEATURES", featureName));
            SPFarm.Local.FeatureDefinitions.Add(Path.Combine(featureName, "feature.xml"), Guid.Empty, true);
        }

        /// <summary>
        /// Every template folder under targetDir\SiteTemplates is merged into the hive's
        /// SiteTemplates: files with the same name are overwritten and other files are kept.
        /// </summary>
        public void InstallSiteDefinition(string targetDir) => Server.Copy(Path.Combine(targetDir, "SiteTemplates"), Server.Hive("SiteTemplates"));

        /// <summary>
        /// The contents of SitePages go straight into LAYOUTS, not into a subfolder. For this
        /// reason UnInstallSitePages deletes them from LAYOUTS one file name at a time.
        /// </summary>
        public void InstallSitePages(string targetDir) => Server.Copy(Path.Combine(targetDir, "SitePages"), Server.Hive("LAYOUTS"));

        public void CreateSPSite(string url, string template, string email, string ownerLogin, string userName, string title, string description)
        {
            // The web application that serves the URL must already exist, for example one made by
            // CreateWebApp. 1033 is the locale id for English (United States).
            SPWebApplication.Lookup(new Uri(url)).Sites.Add(url, title, description, 1033, template, ownerLogin, userName, email);
        }

        public void UpdateWebConfigAppSettings(string url, string name, string owner, string key, string value)
        {
            // The modification's name is an XPath relative to configuration/appSettings. For
            // example, key "Timeout" with value "30" gives the name add[@key='Timeout'] and the
            // node <add key="Timeout" value="30" />.
            ModifyWebConfig(url, owner, "configuration/appSettings", "add[@key='" + key + "']",
                new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
        }

        public void UpdateWebConfigSafeControls(string url, string assembly, string nameSpace, string owner)
        {
            // TypeName "*" marks every type in that assembly and namespace as safe. The name
            // matches on both the assembly and the namespace, so an entry for the same pair is
            // found by it.
            ModifyWebConfig(url, owner, "configuration/SharePoint/SafeControls", "SafeControl[@Assembly='" + assembly + "'][@Namespace='" + nameSpace + "']",
                new XElement("SafeControl", new XAttribute("Assembly", assembly), new XAttribute("Namespace", nameSpace), new XAttribute("TypeName", "*"), new XAttribute("Safe", "True")));
        }

        static void ModifyWebConfig(string url, string owner, string path, string name, XElement value)
        {
            SPWebApplication webApp = SPWebApplication.Lookup(new Uri(url));
            // Owner tags the modification so it can later be found among the web application's
            // modifications.
            webApp.WebConfigModifications.Add(new SPWebConfigModification(name, path) { Owner = owner, Value = value.ToString() });
            // Update stores the added modification with the web application, and
            // ApplyWebConfigModifications then writes the stored modifications into web.config.
            // Without the Update first, the new entry would be missing from what gets applied.
            webApp.Update();
            webApp.WebService.ApplyWebConfigModifications();
        }

        /// <summary>
        /// Puts the feature folder's pages into the site's root folder, replacing pages of the same name.
        /// </summary>
        public void AddPages(string targetDir, string featureName, string url)
        {
            // Only .aspx files sitting directly in targetDir\featureName are taken, so pages in
            // subfolders are skipped. Each page is stored under its bare file name, and overwrite
            // is true, so a page with the same name is replaced.
            using (SPSite site = new SPSite(url))
            using (SPWeb web = site.OpenWeb())
                foreach (string page in Directory.GetFiles(Path.Combine(targetDir, featureName), "*.aspx"))
                    web.RootFolder.Files.Add(Path.GetFileName(page), File.ReadAllBytes(page), true);
        }

        public void UpdateDocumentLibrary(string targetDir, string url, string featureName, string listName, string folder, string fileName)
        {
            // Does the same upload as the overload below but leaves the item's fields as they are.
            Upload(targetDir, url, featureName, folder, fileName);
        }

        public void UpdateDocumentLibrary(string targetDir, string url, string featureName, string listName, string folder, string fileName, string fieldName, string fieldValue)
        {
            // Item is the list item of the file just uploaded. The new field value stays in memory
            // until Update saves it.
            SPListItem item = Upload(targetDir, url, featureName, folder, fileName).Item;
            item[fieldName] = fieldValue;
            item.Update();
        }

        static SPFile Upload(string targetDir, string url, string featureName, string folder, string fileName)
        {
            // The file is read from targetDir\featureName\fileName and added under the same name
            // to the folder at the given URL. Overwrite is true, so an existing file with that
            // name is replaced.
            using (SPSite site = new SPSite(url))
            using (SPWeb web = site.OpenWeb())
                return web.GetFolder(folder).Files.Add(fileName, File.ReadAllBytes(Path.Combine(targetDir, featureName, fileName)), true);
        }

        public void ActivateFeature(string url, string featureName)
        {
            // The definition is looked up by the feature's folder name, so InstallFeature must
            // have registered it first. The feature is activated on the web that the URL opens.
            using (SPSite site = new SPSite(url))
            using (SPWeb web = site.OpenWeb())
                web.Features.Add(SPFarm.Local.FeatureDefinitions[featureName].Id);
        }

        /// <summary>
        /// Associates the workflow template with the list; the history list is created when the site lacks it.
        /// </summary>
        public void AttachWorkFlow(string url, string listName, string taskList, string historyList, string historyDescription, string baseTemplateId, string workflowName, bool allowManual)
        {
            using (SPSite site = new SPSite(url))
            using (SPWeb web = site.OpenWeb())
            {
                // The history list has to exist before CreateListAssociation runs, because that
                // call takes the list as an argument. The task list and the list named by listName
                // are never created here, so they must already exist.
                if (web.Lists.TryGetList(historyList) == null)
                    web.Lists.Add(historyList, historyDescription, SPListTemplateType.WorkflowHistory);
                // baseTemplateId must be GUID text, otherwise new Guid throws FormatException. The
                // template is looked up among the web's workflow templates, so the feature that
                // supplies it must already be active there.
                SPWorkflowAssociation association = SPWorkflowAssociation.CreateListAssociation(
                    web.WorkflowTemplates.GetTemplateByBaseID(new Guid(baseTemplateId)), workflowName, web.Lists[taskList], web.Lists[historyList]);
                association.AllowManual = allowManual;
                web.Lists[listName].WorkflowAssociations.Add(association);
            }
        }
    }

    /// <summary>
    /// Removes what InstallSharePointFeature installed.
    /// </summary>
    public class UnInstallSharePointFeature
    {
        public string ApplicationName { get; set; }

        public void ResetIIS() => Server.Run("iisreset", "");

        public void UnInstallWebParts(string targetDir, string url, string featureName) => UnInstallFeature(url, featureName);
        public void UnInstallDocumentLibrary(string targetDir, string url, string featureName) => UnInstallFeature(url, featureName);
        public void UnInstallWorkFlow(string targetDir, string url, string featureName) => UnInstallFeature(url, featureName);

        /// <summary>
        /// Deactivates the feature where it is active, then removes it from the farm and the hive.
        /// </summary>
        static void UnInstallFeature(string url, string featureName)
        {
            // A null definition means the feature was never registered with the farm; the hive
            // folder is still deleted below.
            SPFeatureDefinition definition = SPFarm.Local.FeatureDefinitions[featureName];
            if (definition != null)
            {
                // Deactivation comes before the definition is removed, and it happens only when
                // the web has the feature active.
                using (SPSite site = new SPSite(url))
                using (SPWeb web = site.OpenWeb())
                    if (web.Features[definition.Id] != null)
                        web.Features.Remove(definition.Id);
                SPFarm.Local.FeatureDefinitions.Remove(definition.Id, true);
            }
            // This runs whether or not the feature was registered, so it also removes a feature
            // folder left by an install that failed before registration.
            Server.Delete(Server.Hive("FEATURES", featureName));
        }

        public void UnInstallSitePages(string targetDir, string url)
        {
            using (SPSite site = new SPSite(url))
            using (SPWeb web = site.OpenWeb())
                foreach (string page in Directory.GetFiles(Path.Combine(targetDir, "SitePages")).Select(Path.GetFileName))
                {
                    File.Delete(Server.Hive("LAYOUTS", page));
                    web.RootFolder.Files.Delete(page);
                }
        }

        public void UnInstallSiteDefinition(string targetDir)
        {
            // Each template folder found in targetDir\SiteTemplates is deleted from the hive by
            // name, together with everything in it. Hive templates that are not among these
            // folders stay.
            foreach (string template in Directory.GetDirectories(Path.Combine(targetDir, "SiteTemplates")))
                Server.Delete(Server.Hive("SiteTemplates", Path.GetFileName(template)));
        }

        public void DeleteWebApp(string url) => SPWebApplication.Lookup(new Uri(url)).Delete();
    }

    public class InstallWebService
    {
        public string ApplicationName { get; set; }

        /// <summary>
        /// For example, siteId 2, name "Svc" and path C:\Web Svc give the arguments /create W3SVC/2
        /// Svc "C:\Web Svc". The path is quoted so that spaces in it survive; the name is not
        /// quoted.
        /// </summary>
        public void CreateVDir(int siteId, string name, string path) => Server.Run("iisvdir", "/create W3SVC/" + siteId + " " + name + " \"" + path + "\"");
    }

    public class UnInstallWebService
    {
        /// <summary>
        /// For example, siteId 2 and name "Svc" give /delete W3SVC/2/Svc, the same virtual
        /// directory that CreateVDir made.
        /// </summary>
        public void DeleteVDir(int siteId, string name) => Server.Run("iisvdir", "/delete W3SVC/" + siteId + "/" + name);
    }

    /// <summary>
    /// The server's hive folders and command-line tools.
    /// </summary>
    static class Server
    {
        /// <summary>
        /// Joins the setup TEMPLATE folder with the given names: Hive("FEATURES", "Sales") gives
        /// TEMPLATE\FEATURES\Sales, and Hive() with no names gives TEMPLATE itself.
        /// </summary>
        internal static string Hive(params string[] names) => Path.Combine(new[] { SPUtility.GetGenericSetupPath("TEMPLATE") }.Concat(names).ToArray());

        /// <summary>
        /// Copies recursively, creating the target folder and any subfolders. Files with the same
        /// name are overwritten, and files that exist only in the target are kept.
        /// </summary>
        internal static void Copy(string source, string target)
        {
            Directory.CreateDirectory(target);
            foreach (string file in Directory.GetFiles(source))
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
            foreach (string folder in Directory.GetDirectories(source))
                Copy(folder, Path.Combine(target, Path.GetFileName(folder)));
        }

        internal static void Delete(string folder)
        {
            // A folder that is missing is skipped, so running an uninstall twice does not fail
            // here.
            if (Directory.Exists(folder))
                Directory.Delete(folder, true);
        }

        /// <summary>
        /// Runs the tool and waits for it; a failing exit fails the call.
        /// </summary>
        internal static void Run(string fileName, string arguments)
        {
            // UseShellExecute false starts the tool directly as a process. WaitForExit has no
            // timeout, so a tool that hangs blocks the caller.
            using (Process process = Process.Start(new ProcessStartInfo(fileName, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException(fileName + " " + arguments + " exited with code " + process.ExitCode);
            }
        }
    }
}
