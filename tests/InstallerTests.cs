/*
 * Drives the installer's custom actions end to end against a farm kept as files under
 * SHAREPOINT_ROOT, then reads back what they produced: list contents, web.config entries, the
 * virtual directory file, farm.xml and the saved state. Each test first calls Site.Installer,
 * which points SHAREPOINT_ROOT at a fresh directory. Install, Commit and Uninstall must therefore
 * run on the installer that call returned, and any path built from Root is only valid after it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using MitaLin;
using SharePointInstallerLibrary;
using Xunit;

public class InstallerTests
{
    /// <summary>
    /// Base ID of the LIXI workflow, used to look up the association that Commit puts on
    /// LixiExcelTemplate.
    /// </summary>
    static readonly Guid Lixi = new Guid("ec117ba6-b732-4201-a41c-814c306d08b3");
    /// <summary>
    /// Computed on each read because Root changes with every Site.Installer call; the file's text
    /// is the physical path the virtual directory maps to.
    /// </summary>
    static string VirtualDirectory => Path.Combine(Site.Root, "IIS", "W3SVC", "1", "RALLAREXWebService");

    [Fact]
    public void Install_builds_the_site_its_documents_and_its_settings()
    {
        CustomActions installer = Site.Installer();
        Hashtable state = new Hashtable();
        installer.Install(state);

        using (SPSite site = new SPSite(Site.Url))
        using (SPWeb web = site.OpenWeb())
        {
            // Compared in order, so an extra list or a change in creation order fails the test.
            Assert.Equal(new[] { "Document Types", "Brochures and Applications", "LixiExcelTemplate", "LixiData", "Alerts", "Tasks" },
                web.Lists.Cast<SPList>().Select(l => l.Title));
            SPListItem mortgage = web.Lists["Brochures and Applications"].Items.Cast<SPListItem>().Single(i => i.Title == "Mortgage");
            Assert.Equal("Loans, Lines & Leasing", mortgage["Document Type"]);
            Assert.Equal("/Brochures and Applications/Mortgage.docx", mortgage.File.ServerRelativeUrl);
            // Twelve brochures in all; the web part test's five columns add up to the same count.
            Assert.Equal(12, web.Lists["Brochures and Applications"].Items.Count);
            Assert.Equal("LixiExcel", web.Lists["LixiExcelTemplate"].Items[0].Title);
        }
        XElement config = XElement.Load(Path.Combine(Site.Root, "WebApps", "8080", "web.config"));
        Assert.Equal("LixiData", config.Descendants("add").Single(a => (string)a.Attribute("key") == "DestExcelLib").Attribute("value").Value);
        Assert.Equal(new[] { "SelroTor", "Brochures_Applications" }, config.Descendants("SafeControl").Select(c => (string)c.Attribute("Namespace")));
        Assert.Equal(Site.Payload + @"LOB Web Services\RALLAREX.LixiWebService", File.ReadAllText(VirtualDirectory).Trim());
        // The saved URL uses the machine name and has no trailing slash, unlike the localhost
        // value given as the siteurl parameter.
        Assert.Equal(Site.Url, state["siteUrl"]);
        Assert.Equal("2", state["siteId"]);
        Assert.Equal("8080", state["portNo"]);
        Assert.Equal("admin", state["userName"]);
    }

    [Fact]
    public void Web_config_entries_stay_single_when_written_again()
    {
        Site.Installer().Install(new Hashtable());

        // Writing the DestExcelLib key a second time must replace the existing entry rather than
        // add another.
        new InstallSharePointFeature().UpdateWebConfigAppSettings(Site.Url, "lixiData", @"CORP\admin", "DestExcelLib", "LixiData");

        XElement config = XElement.Load(Path.Combine(Site.Root, "WebApps", "8080", "web.config"));
        Assert.Single(config.Descendants("add").Where(a => (string)a.Attribute("key") == "DestExcelLib"));
    }

    [Fact]
    public void Commit_attaches_the_LIXI_workflow_to_LixiExcelTemplate()
    {
        Site.Install(Site.Installer());

        using (SPSite site = new SPSite(Site.Url))
            Assert.True(site.OpenWeb().Lists["LixiExcelTemplate"].WorkflowAssociations.GetAssociationByBaseID(Lixi).Enabled);
    }

    [Fact]
    public void Commit_returns_without_an_association_when_the_workflow_feature_is_missing()
    {
        CustomActions installer = Site.Installer();
        Hashtable state = new Hashtable();
        installer.Install(state);
        // Points Commit at a directory without the installer's payload, so there is no workflow
        // feature to install; Commit must still return without throwing and leave the list
        // unassociated.
        installer.Context.Parameters["targetdir"] = Path.GetTempPath();

        installer.Commit(state);

        using (SPSite site = new SPSite(Site.Url))
            Assert.Equal(0, site.OpenWeb().Lists["LixiExcelTemplate"].WorkflowAssociations.Count);
    }

    [Fact]
    public void Uninstall_removes_the_web_application_features_templates_and_virtual_directory()
    {
        CustomActions installer = Site.Installer();
        Hashtable state = Site.Install(installer);

        installer.Uninstall(state);

        // Lookup throws FileNotFoundException once the web application is gone.
        Assert.Throws<FileNotFoundException>(() => SPWebApplication.Lookup(new Uri(Site.Url)));
        Assert.Empty(Directory.GetDirectories(Path.Combine(Site.Root, "TEMPLATE", "FEATURES")));
        Assert.Empty(Directory.GetDirectories(Path.Combine(Site.Root, "TEMPLATE", "SiteTemplates")));
        // farm.xml must be left with no child elements at all.
        Assert.Empty(Site.Farm.Elements());
        Assert.False(File.Exists(VirtualDirectory));
    }

    [Fact]
    public void StartSite_opens_the_site_in_the_browser()
    {
        Site.Installer().startSite(Site.Url);

        string log = Path.Combine(Site.Root, "IExplore.log");
        // The browser is started without waiting on it, so its log may appear late. Polling stops
        // after 100 tries of 50 ms, about five seconds, and if the file is still missing the read
        // below fails.
        for (int i = 0; i < 100 && !File.Exists(log); i++)
            Thread.Sleep(50);
        Assert.Equal(Site.Url, File.ReadAllText(log).Trim());
    }
}
