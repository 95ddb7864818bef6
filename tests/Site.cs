using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Xml.Linq;
using MitaLin;
using Xunit;

// The tests share the process-wide SHAREPOINT_ROOT and HttpContext.Current.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class Site
{
    internal static readonly string Repo = FindRepo(AppDomain.CurrentDomain.BaseDirectory);
    internal static readonly string Payload = Path.Combine(Repo, "001_MitaLin", "payload") + "/";
    internal static readonly string Url = "http://" + Environment.MachineName + ":8080";

    static string FindRepo(string dir) => Directory.Exists(Path.Combine(dir, "stubs")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/')));

    internal static string Root => Environment.GetEnvironmentVariable("SHAREPOINT_ROOT");
    internal static XElement Farm => XElement.Load(Path.Combine(Root, "farm.xml"));

    /// <summary>The installer as its host hands it over, on a new farm, with IIS's stand-in tools on PATH.</summary>
    internal static CustomActions Installer()
    {
        Environment.SetEnvironmentVariable("SHAREPOINT_ROOT", Path.Combine(Path.GetTempPath(), "SharePointTests", Guid.NewGuid().ToString()));
        string bin = Path.Combine(Repo, "stubs", "bin");
        if (!Environment.GetEnvironmentVariable("PATH").StartsWith(bin))
            Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        CustomActions installer = new CustomActions { Context = new InstallContext() };
        installer.Context.Parameters["ownerlogin"] = @"CORP\admin";
        installer.Context.Parameters["targetdir"] = Payload;
        installer.Context.Parameters["siteurl"] = "http://localhost:8080/";
        installer.Context.Parameters["emailid"] = "admin@corp.example";
        return installer;
    }

    internal static Hashtable Install(CustomActions installer)
    {
        Hashtable state = new Hashtable();
        installer.Install(state);
        installer.Commit(state);
        return state;
    }

    /// <summary>A page holding the part, requested at the installed site's URL.</summary>
    internal static Page Request(Control part)
    {
        // The click is raised directly, not posted back, so there is no event validation data to check it against.
        Page page = new Page { EnableEventValidation = false };
        HttpContext.Current = new HttpContext(new HttpRequest("", Url + "/default.aspx", ""), new HttpResponse(new StringWriter()));
        page.Controls.Add(part);
        return page;
    }
}
