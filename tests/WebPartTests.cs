/*
 * Renders the two web parts in a page built by Site.Request against a freshly installed site, then
 * checks their output and side effects. For Brochures_Applications the test checks the table of
 * brochure links grouped by document type. For SelroTor it checks, through farm.xml, which
 * template a postback of its Excel control starts the LIXI workflow on, or whether an alert script
 * is registered instead. Passing cases repeat the request on a separate thread to check that no
 * web is left open.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Xml.Linq;
using SharePointInstallerLibrary;
using Xunit;

public class WebPartTests
{
    [Fact]
    public void Brochures_are_listed_under_their_document_type()
    {
        Site.Install(Site.Installer());
        // Retags Mortgage.docx as Insurance; afterwards the Loans column is empty and Mortgage is
        // listed under Other Services.
        new InstallSharePointFeature().UpdateDocumentLibrary(Site.Payload, Site.Url, "RALLAREX.Brochures and Applications", "Brochures and Applications",
            "Brochures and Applications", "Mortgage.docx", "Document Type", "Insurance");
        Brochures_Applications.Brochures_Applications part = new Brochures_Applications.Brochures_Applications();
        Site.Request(part);
        part.FindControl("none"); // builds the part's child controls

        // Row 0 holds one header cell per document type; each cell of row 1 holds a nested table
        // whose rows each carry one link.
        HtmlTable table = (HtmlTable)part.Controls[0];
        Assert.Equal(new[] { "Checkings & Savings", "Loans, Lines & Leasing", "Merchant Services", "Cards", "Other Services" },
            table.Rows[0].Cells.Cast<HtmlTableCell>().Select(c => c.InnerText));
        HtmlAnchor[][] columns = table.Rows[1].Cells.Cast<HtmlTableCell>()
            .Select(c => ((HtmlTable)c.Controls[0]).Rows.Cast<HtmlTableRow>().Select(r => (HtmlAnchor)r.Cells[0].Controls[0]).ToArray()).ToArray();
        Assert.Equal(new[] { "Certificates of Deposit", "Checking Account Choices" }, columns[0].Select(a => a.InnerText));
        Assert.Equal("/Brochures and Applications/Certificates of Deposit.docx", columns[0][0].HRef);
        Assert.Empty(columns[1]);
        // Five here, plus 2 + 0 + 3 + 2 from the other columns, accounts for all twelve uploaded
        // brochures.
        Assert.Equal(5, columns[2].Length);
        Assert.Equal(new[] { "Home Equity", "Credit Card Promo", "Credit Cards" }, columns[3].Select(a => a.InnerText));
        Assert.Equal(new[] { "Retirement Planning", "Mortgage" }, columns[4].Select(a => a.InnerText));
        AssertNoWebLeftOpen(() =>
        {
            Brochures_Applications.Brochures_Applications again = new Brochures_Applications.Brochures_Applications();
            Site.Request(again);
            again.FindControl("none");
        });
    }

    // The request runs on a thread of its own, so its part is garbage once the thread ends and a web it left open is reported.
    static void AssertNoWebLeftOpen(ThreadStart request)
    {
        Thread thread = new Thread(request);
        thread.Start();
        thread.Join();
        // Waiting for pending finalizers lets objects dropped by the request be finalized before
        // the check, so a report written during finalization is not missed.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.False(File.Exists(Path.Combine(Site.Root, "LOGS", "SPRequest.log")));
    }

    static Page Click(string libraryName)
    {
        SelroTor.SelroTor part = new SelroTor.SelroTor { ExcelTemplateLibraryName = libraryName };
        Page page = Site.Request(part);
        ((IPostBackEventHandler)part.FindControl("Excel")).RaisePostBackEvent("");
        return page;
    }

    /// <summary>
    /// Each farm element with a Workflow child contributes its parent's FileRef, giving the files a
    /// workflow was started on.
    /// </summary>
    static string[] Started => Site.Farm.Descendants("Workflow").Select(w => (string)w.Parent.Attribute("FileRef")).ToArray();

    [Fact]
    public void Generate_Commissions_starts_LIXI_on_the_first_template_only()
    {
        Site.Install(Site.Installer());
        // Adds a second file to LixiExcelTemplate, so the click can be seen to start the workflow
        // on LixiExcel.xlsx alone.
        new InstallSharePointFeature().UpdateDocumentLibrary(Site.Payload, Site.Url, "RALLAREX.Brochures and Applications", "LixiExcelTemplate", "LixiExcelTemplate", "Mortgage.docx");

        Page page = Click("LixiExcelTemplate");

        Assert.Equal(new[] { "/LixiExcelTemplate/LixiExcel.xlsx" }, Started);
        // A click that starts the workflow registers no alert script.
        Assert.False(page.ClientScript.IsStartupScriptRegistered(typeof(Page), "scriptkey1"));
        AssertNoWebLeftOpen(() => Click("LixiExcelTemplate"));
    }

    [Theory]
    [InlineData("")]
    [InlineData("No Such Library")]
    [InlineData("LixiData")]
    [InlineData("Alerts")]
    public void Generate_Commissions_alerts_and_starts_nothing(string libraryName)
    {
        Site.Install(Site.Installer());
        // Gives Alerts the same LIXI association, so having the workflow attached does not by
        // itself make a library qualify.
        new InstallSharePointFeature().AttachWorkFlow(Site.Url, "Alerts", "Tasks", "Lixi History", "Lixi History", "ec117ba6-b732-4201-a41c-814c306d08b3", "LIXI", true);

        Page page = Click(libraryName);

        // Each of the four names must register the alert script under scriptkey1.
        Assert.True(page.ClientScript.IsStartupScriptRegistered(typeof(Page), "scriptkey1"));
        Assert.Empty(Started);
    }
}
