// Stand-in for the SharePoint server object model (Microsoft.SharePoint.dll), a host program that can't be had
// here: only the members this project calls. The farm lives in the folder named by SHAREPOINT_ROOT (default: the
// temp folder's SharePoint): farm.xml holds its state, TEMPLATE is the hive, WebApps/<port> holds each web
// application's web.config and the bytes of its uploaded files, and LOGS/SPRequest.log reports each web not disposed.
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Web;
using System.Xml.Linq;
using System.Xml.XPath;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Workflow;

namespace Microsoft.SharePoint
{
    static class Farm
    {
        static XDocument doc;
        static string path;
        static DateTime stamp;

        internal static string Root
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("SHAREPOINT_ROOT");
                return string.IsNullOrEmpty(root) ? Path.Combine(Path.GetTempPath(), "SharePoint") : root;
            }
        }

        // The farm's state, read again whenever another process has written it.
        internal static XElement State
        {
            get
            {
                string file = Path.Combine(Root, "farm.xml");
                if (file != path || File.Exists(file) && File.GetLastWriteTimeUtc(file) != stamp)
                {
                    doc = File.Exists(file) ? XDocument.Load(file) : new XDocument(new XElement("Farm"));
                    path = file;
                    stamp = File.GetLastWriteTimeUtc(file);
                }
                return doc.Root;
            }
        }

        internal static void Save()
        {
            Directory.CreateDirectory(Root);
            doc.Save(path);
            stamp = File.GetLastWriteTimeUtc(path);
        }

        // A web application is found by the port it listens on.
        internal static XElement WebApp(Uri uri)
        {
            return State.Elements("WebApp").FirstOrDefault(w => (int)w.Attribute("Port") == uri.Port)
                ?? throw new FileNotFoundException("No web application listens on port " + uri.Port);
        }

        internal static string Folder(XElement webApp) => Path.Combine(Root, "WebApps", (string)webApp.Attribute("Port"));

        internal static XElement Feature(string name) =>
            XElement.Load(Path.Combine(SPUtility.GetGenericSetupPath("TEMPLATE"), "FEATURES", name));
    }

    public class SPContext
    {
        public static SPContext Current =>
            HttpContext.Current == null ? null : new SPContext { Site = SPControl.GetContextSite(HttpContext.Current) };

        public SPSite Site { get; private set; }
    }

    public class SPSite : IDisposable
    {
        internal readonly XElement Element;

        /// <summary>
        /// The site collection is found by the URL's port alone, and any path after it is ignored.
        /// In SharePoint, the URL's path also picks which site collection is opened.
        /// </summary>
        public SPSite(string url)
        {
            Element = Farm.WebApp(new Uri(url)).Element("Site") ?? throw new FileNotFoundException("No site collection at " + url);
        }

        public bool AllowUnsafeUpdates { get; set; }
        public SPWorkflowManager WorkflowManager => new SPWorkflowManager();
        public SPWeb OpenWeb() => new SPWeb(Element);
        /// <summary>
        /// Dispose does nothing in this stub, unlike SharePoint, where it releases the site's
        /// unmanaged resources.
        /// </summary>
        public void Dispose() { }
    }

    public class SPWeb : IDisposable
    {
        readonly XElement site;
        // As SharePoint logs it, a web that is left to the garbage collector and not disposed is reported, in its farm's LOGS.
        readonly string leaks = Path.Combine(Farm.Root, "LOGS", "SPRequest.log");

        internal SPWeb(XElement site) { this.site = site; }

        public SPListCollection Lists => new SPListCollection(site);
        public SPFeatureCollection Features => new SPFeatureCollection(site);
        public SPWorkflowTemplateCollection WorkflowTemplates => new SPWorkflowTemplateCollection(site);
        public SPFolder RootFolder => new SPFolder(site, null);

        public SPUser CurrentUser =>
            HttpContext.Current?.User == null ? null : new SPUser { LoginName = HttpContext.Current.User.Identity.Name };

        // A library's folder, by the library's URL.
        public SPFolder GetFolder(string url)
        {
            return new SPFolder(site, site.Elements("List").FirstOrDefault(l => string.Equals((string)l.Attribute("Url"), url.Trim('/'), StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException("No folder " + url));
        }

        ~SPWeb()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(leaks));
            File.AppendAllText(leaks, "An SPWeb was reclaimed by the garbage collector instead of being disposed" + Environment.NewLine);
        }

        public void Dispose() => GC.SuppressFinalize(this);
    }

    public class SPUser
    {
        public string LoginName { get; internal set; }
    }

    public enum SPListTemplateType { DocumentLibrary = 101, WorkflowHistory = 140 }

    public class SPListCollection : IEnumerable
    {
        readonly XElement site;

        internal SPListCollection(XElement site) { this.site = site; }

        // Lists are found by title regardless of case, as SharePoint finds them.
        public SPList this[string title] => TryGetList(title) ?? throw new ArgumentException("List does not exist: " + title);

        public SPList TryGetList(string title)
        {
            XElement list = site.Elements("List").FirstOrDefault(l => string.Equals((string)l.Attribute("Title"), title, StringComparison.OrdinalIgnoreCase));
            return list == null ? null : SPList.Of(list);
        }

        public void Add(string title, string description, SPListTemplateType type)
        {
            site.Add(new XElement("List", new XAttribute("Title", title), new XAttribute("Url", "Lists/" + title),
                new XAttribute("Type", (int)type), new XAttribute("Description", description)));
            Farm.Save();
        }

        public IEnumerator GetEnumerator() => site.Elements("List").Select(SPList.Of).GetEnumerator();
    }

    public class SPList
    {
        internal readonly XElement Element;

        internal SPList(XElement element) { Element = element; }

        internal static SPList Of(XElement list) =>
            (int)list.Attribute("Type") == (int)SPListTemplateType.DocumentLibrary ? new SPDocumentLibrary(list) : new SPList(list);

        public string Title => (string)Element.Attribute("Title");
        public SPListItemCollection Items => new SPListItemCollection(Element);
        public SPWorkflowAssociationCollection WorkflowAssociations => new SPWorkflowAssociationCollection(Element);
    }

    public class SPDocumentLibrary : SPList
    {
        internal SPDocumentLibrary(XElement element) : base(element) { }
    }

    public class SPListItemCollection : IEnumerable
    {
        readonly XElement list;

        internal SPListItemCollection(XElement list) { this.list = list; }

        public int Count => list.Elements("Item").Count();
        public SPListItem this[int index] => new SPListItem(list.Elements("Item").ElementAt(index));
        public IEnumerator GetEnumerator() => list.Elements("Item").Select(i => new SPListItem(i)).GetEnumerator();
    }

    // An item keeps each field as an attribute under the field's encoded name; FileRef is its file's URL.
    public class SPListItem
    {
        internal readonly XElement Element;

        internal SPListItem(XElement element) { Element = element; }

        public object this[string field]
        {
            get => (string)Element.Attribute(System.Xml.XmlConvert.EncodeName(field));
            set => Element.SetAttributeValue(System.Xml.XmlConvert.EncodeName(field), value);
        }

        public string Title => (string)this["Title"];
        public string DisplayName => Title;
        public SPFieldCollection Fields => new SPFieldCollection();
        public SPFile File => this["FileRef"] == null ? null : new SPFile((string)this["FileRef"], this);
        public void Update() => Farm.Save();
    }

    public class SPFieldCollection
    {
        /// <summary>
        /// Any name gives a new field in this stub. SharePoint throws ArgumentException for a field
        /// the item does not have.
        /// </summary>
        public SPField this[string name] => new SPField();
    }

    public class SPField
    {
        /// <summary>
        /// The value is only converted with Convert.ToString. SharePoint formats the value
        /// according to the field's type.
        /// </summary>
        public string GetFieldValueAsText(object value) => Convert.ToString(value);
    }

    public class SPFolder
    {
        readonly XElement site, list;

        internal SPFolder(XElement site, XElement list)
        {
            this.site = site;
            this.list = list;
        }

        public SPFileCollection Files => new SPFileCollection(site, list);
    }

    public class SPFileCollection
    {
        readonly XElement site, list;

        internal SPFileCollection(XElement site, XElement list)
        {
            this.site = site;
            this.list = list;
        }

        string Url(string name) => "/" + (list == null ? "" : (string)list.Attribute("Url") + "/") + name;
        string Disk(string url) => Path.Combine(Farm.Folder(site.Parent), url.TrimStart('/'));

        // A file put into a library gets an item titled with its name, or keeps the item it had.
        public SPFile Add(string name, byte[] data, bool overwrite)
        {
            string url = Url(name), disk = Disk(url);
            if (File.Exists(disk) && !overwrite)
                throw new IOException(url + " already exists");
            Directory.CreateDirectory(Path.GetDirectoryName(disk));
            File.WriteAllBytes(disk, data);
            if (list == null)
                return new SPFile(url, null);
            XElement item = list.Elements("Item").FirstOrDefault(i => (string)i.Attribute("FileRef") == url);
            if (item == null)
                list.Add(item = new XElement("Item", new XAttribute("FileRef", url), new XAttribute("Title", Path.GetFileNameWithoutExtension(name))));
            Farm.Save();
            return new SPFile(url, new SPListItem(item));
        }

        /// <summary>
        /// Only the file's bytes are deleted, and any item the library holds for the file stays. In
        /// SharePoint, deleting a file also removes its list item.
        /// </summary>
        public void Delete(string name) => File.Delete(Disk(Url(name)));
    }

    public class SPFile
    {
        internal SPFile(string url, SPListItem item)
        {
            ServerRelativeUrl = url;
            Item = item;
        }

        public string ServerRelativeUrl { get; }
        public SPListItem Item { get; }
    }

    public class SPFeatureCollection
    {
        readonly XElement site;

        internal SPFeatureCollection(XElement site) { this.site = site; }

        XElement Active(Guid id) => site.Elements("Feature").FirstOrDefault(f => (Guid)f.Attribute("Id") == id);

        public SPFeature this[Guid id] => Active(id) == null ? null : new SPFeature();

        // Only a feature installed in the farm can be activated.
        public void Add(Guid id)
        {
            XElement definition = Farm.State.Elements("Feature").FirstOrDefault(f => (Guid)f.Attribute("Id") == id)
                ?? throw new InvalidOperationException("Feature " + id + " is not installed in the farm");
            // Activating a feature that is already active is quietly ignored in this stub, whereas
            // SharePoint throws for a feature already activated at that scope.
            if (Active(id) == null)
                site.Add(new XElement(definition));
            Farm.Save();
        }

        public void Remove(Guid id)
        {
            Active(id)?.Remove();
            Farm.Save();
        }
    }

    public class SPFeature { }
}

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        public static string GetGenericSetupPath(string folder) => Path.Combine(Farm.Root, folder);
    }
}

namespace Microsoft.SharePoint.WebControls
{
    public static class SPControl
    {
        // The site of the web application that listens on the request's port.
        public static SPSite GetContextSite(HttpContext context) => new SPSite(context.Request.Url.ToString());
    }
}

namespace Microsoft.SharePoint.WebPartPages
{
    [AttributeUsage(AttributeTargets.Property)]
    public class FriendlyNameAttribute : Attribute
    {
        public FriendlyNameAttribute(string name) { }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public class SPFarm
    {
        public static SPFarm Local => new SPFarm();
        public SPFeatureDefinitionCollection FeatureDefinitions => new SPFeatureDefinitionCollection();
    }

    public class SPFeatureDefinition
    {
        public Guid Id { get; internal set; }
    }

    public class SPFeatureDefinitionCollection
    {
        public SPFeatureDefinition this[string name]
        {
            get
            {
                XElement feature = Farm.State.Elements("Feature").FirstOrDefault(f => (string)f.Attribute("Name") == name);
                return feature == null ? null : new SPFeatureDefinition { Id = (Guid)feature.Attribute("Id") };
            }
        }

        // Installs the feature whose feature.xml is at relativePath under the hive's FEATURES folder.
        public void Add(string relativePath, Guid solutionId, bool force)
        {
            Guid id = (Guid)Farm.Feature(relativePath).Attribute("Id");
            Remove(id, force);
            Farm.State.Add(new XElement("Feature", new XAttribute("Id", id), new XAttribute("Name", Path.GetDirectoryName(relativePath))));
            Farm.Save();
        }

        public void Remove(Guid id, bool force)
        {
            Farm.State.Elements("Feature").Where(f => (Guid)f.Attribute("Id") == id).Remove();
            Farm.Save();
        }
    }

    public class SPWebApplicationBuilder
    {
        public SPWebApplicationBuilder(SPFarm farm) { }

        public int Port { get; set; }
        public string ServerComment { get; set; }

        // IIS site 1 is the default web site; each new web application gets the next id.
        public SPWebApplication Create()
        {
            XElement[] apps = Farm.State.Elements("WebApp").ToArray();
            if (apps.Any(a => (int)a.Attribute("Port") == Port))
                throw new InvalidOperationException("Port " + Port + " is already in use");
            XElement app = new XElement("WebApp", new XAttribute("Name", ServerComment), new XAttribute("Port", Port),
                new XAttribute("IisSiteId", apps.Select(a => (int)a.Attribute("IisSiteId")).DefaultIfEmpty(1).Max() + 1));
            Farm.State.Add(app);
            Farm.Save();
            return new SPWebApplication(app);
        }
    }

    public class SPWebApplication
    {
        readonly XElement element;

        internal SPWebApplication(XElement element)
        {
            this.element = element;
            WebConfigModifications = new Collection<SPWebConfigModification>(element.Elements("Modification").Select(m =>
                new SPWebConfigModification((string)m.Attribute("Name"), (string)m.Attribute("Path")) { Owner = (string)m.Attribute("Owner"), Value = (string)m.Attribute("Value") }).ToList());
        }

        public static SPWebApplication Lookup(Uri uri) => new SPWebApplication(Farm.WebApp(uri));

        public int IisSiteId => (int)element.Attribute("IisSiteId");
        public SPSiteCollection Sites => new SPSiteCollection(element);
        public Collection<SPWebConfigModification> WebConfigModifications { get; }
        public SPWebService WebService => new SPWebService(element);

        /// <summary>
        /// Provision only writes an empty web.config skeleton here and creates no IIS site.
        /// SharePoint's Provision sets up the web application's IIS site on the server.
        /// </summary>
        public void Provision()
        {
            Directory.CreateDirectory(Farm.Folder(element));
            new XElement("configuration", new XElement("SharePoint", new XElement("SafeControls")), new XElement("appSettings"))
                .Save(Path.Combine(Farm.Folder(element), "web.config"));
        }

        public void Update()
        {
            element.Elements("Modification").Remove();
            element.Add(WebConfigModifications.Select(m => new XElement("Modification", new XAttribute("Name", m.Name),
                new XAttribute("Path", m.Path), new XAttribute("Owner", m.Owner), new XAttribute("Value", m.Value))));
            Farm.Save();
        }

        public void Delete()
        {
            element.Remove();
            Farm.Save();
            if (Directory.Exists(Farm.Folder(element)))
                Directory.Delete(Farm.Folder(element), true);
        }
    }

    public class SPSiteCollection
    {
        readonly XElement app;

        internal SPSiteCollection(XElement app) { this.app = app; }

        // The site gets one list per List element of its template's onet.xml, with an item per Row.
        public void Add(string url, string title, string description, uint lcid, string template, string ownerLogin, string ownerName, string ownerEmail)
        {
            if (app.Element("Site") != null)
                throw new InvalidOperationException("A site collection already exists at " + url);
            XElement onet = XElement.Load(Path.Combine(SPUtility.GetGenericSetupPath("TEMPLATE"), "SiteTemplates", template, "xml", "onet.xml"));
            app.Add(new XElement("Site", new XAttribute("Url", url), new XAttribute("Title", title), new XAttribute("Description", description),
                new XAttribute("Template", template), new XAttribute("Owner", ownerLogin), new XAttribute("OwnerName", ownerName), new XAttribute("OwnerEmail", ownerEmail),
                onet.Descendants("List").Select(l => new XElement("List", l.Attributes(), l.Elements("Row").Select(r => new XElement("Item", r.Attributes()))))));
            Farm.Save();
        }
    }

    public class SPWebConfigModification
    {
        public SPWebConfigModification(string name, string path)
        {
            Name = name;
            Path = path;
        }

        public string Name { get; }
        public string Path { get; }
        public string Owner { get; set; }
        public string Value { get; set; }
    }

    public class SPWebService
    {
        readonly XElement app;

        internal SPWebService(XElement app) { this.app = app; }

        // Each modification's node, found by its Name under its Path, is put in once, replacing the one there.
        public void ApplyWebConfigModifications()
        {
            string file = Path.Combine(Farm.Folder(app), "web.config");
            XDocument config = XDocument.Load(file);
            foreach (XElement m in app.Elements("Modification"))
            {
                XElement parent = config.XPathSelectElement((string)m.Attribute("Path"));
                parent.XPathSelectElement((string)m.Attribute("Name"))?.Remove();
                parent.Add(XElement.Parse((string)m.Attribute("Value")));
            }
            config.Save(file);
        }
    }
}

namespace Microsoft.SharePoint.Workflow
{
    // Workflow templates are the Workflow elements of the feature.xml of each feature active on the site.
    public class SPWorkflowTemplateCollection
    {
        readonly XElement site;

        internal SPWorkflowTemplateCollection(XElement site) { this.site = site; }

        public SPWorkflowTemplate GetTemplateByBaseID(Guid id)
        {
            XElement workflow = site.Elements("Feature").SelectMany(f => Farm.Feature(Path.Combine((string)f.Attribute("Name"), "feature.xml")).Descendants("Workflow"))
                .FirstOrDefault(w => (Guid)w.Attribute("Id") == id);
            return workflow == null ? null : new SPWorkflowTemplate { Id = id };
        }
    }

    public class SPWorkflowTemplate
    {
        public Guid Id { get; internal set; }
    }

    public class SPWorkflowAssociation
    {
        internal readonly XElement Element;

        internal SPWorkflowAssociation(XElement element) { Element = element; }

        public static SPWorkflowAssociation CreateListAssociation(SPWorkflowTemplate template, string name, SPList taskList, SPList historyList)
        {
            return new SPWorkflowAssociation(new XElement("Association", new XAttribute("BaseId", template.Id), new XAttribute("Name", name),
                new XAttribute("TaskList", taskList.Title), new XAttribute("HistoryList", historyList.Title), new XAttribute("Enabled", true)));
        }

        public bool AllowManual { set => Element.SetAttributeValue("AllowManual", value); }
        public bool Enabled => (bool)Element.Attribute("Enabled");
    }

    public class SPWorkflowAssociationCollection
    {
        readonly XElement list;

        internal SPWorkflowAssociationCollection(XElement list) { this.list = list; }

        public int Count => list.Elements("Association").Count();

        public SPWorkflowAssociation GetAssociationByBaseID(Guid id)
        {
            XElement association = list.Elements("Association").FirstOrDefault(a => (Guid)a.Attribute("BaseId") == id);
            return association == null ? null : new SPWorkflowAssociation(association);
        }

        public void Add(SPWorkflowAssociation association)
        {
            list.Add(association.Element);
            Farm.Save();
        }
    }

    // A started workflow is recorded on its item in the farm's state.
    public class SPWorkflowManager
    {
        /// <summary>
        /// The workflow is only recorded on the item with the status Running; nothing runs.
        /// SharePoint starts the workflow instance and returns it.
        /// </summary>
        public SPWorkflow StartWorkflow(SPListItem item, SPWorkflowAssociation association, string eventData)
        {
            item.Element.Add(new XElement("Workflow", new XAttribute("Association", (string)association.Element.Attribute("Name")),
                new XAttribute("BaseId", (string)association.Element.Attribute("BaseId")), new XAttribute("Status", "Running"), eventData));
            Farm.Save();
            return new SPWorkflow();
        }
    }

    public class SPWorkflow { }
}
