/*
 * A SharePoint web part that sorts the files of the "Brochures and applications" library into five
 * groups by the text of their "Document Type" field, then shows them as a two-row table. The first
 * row has one heading cell per item of the "Document Types" list. The second row has five cells,
 * each holding a nested table of links. The table is built in CreateChildControls while the web is
 * open and is written out in Render, so Render depends on CreateChildControls having run first.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
namespace Brochures_Applications
{
    public class Brochures_Applications : System.Web.UI.WebControls.WebParts.WebPart
    {
        SPSite _LOSSiteCollection;
        SPWeb _LOSWeb;
        SPList _docTypesList;
        SPDocumentLibrary _brocAppLibrary;
        HtmlTable _categoryTable;
        List<SPListItem> _checkSaveList;
        List<SPListItem> _loanLineLeaseList;
        List<SPListItem> _merchantServiceList;
        List<SPListItem> _cardsList;
        List<SPListItem> _otherServicesList;



        protected override void CreateChildControls()
        {
            
             _LOSSiteCollection = SPContext.Current.Site;
             // A separate SPWeb is opened here rather than using the context's web, so this code
             // owns it and must dispose it in the finally block below.
             _LOSWeb = _LOSSiteCollection.OpenWeb();
             try
             {
                _docTypesList = _LOSWeb.Lists["Document Types"];
                _brocAppLibrary = (SPDocumentLibrary)_LOSWeb.Lists["Brochures and applications"];
                _checkSaveList = new List<SPListItem>();
                _loanLineLeaseList = new List<SPListItem>();
                _merchantServiceList = new List<SPListItem>();
                _cardsList = new List<SPListItem>();
                _otherServicesList = new List<SPListItem>();             



                // Each item lands in exactly one group. The trimmed field text is compared exactly
                // and case-sensitively, so " Cards " goes to the cards group, while "cards" or an
                // empty type falls through to the other-services group.
                foreach (SPListItem item in _brocAppLibrary.Items)
                {
                    if (item.Fields["Document Type"].GetFieldValueAsText(item["Document Type"]).Trim() == "Checkings & Savings")
                        _checkSaveList.Add(item);
                    else if (item.Fields["Document Type"].GetFieldValueAsText(item["Document Type"]).Trim() == "Loans, Lines & Leasing")
                        _loanLineLeaseList.Add(item);
                    else if (item.Fields["Document Type"].GetFieldValueAsText(item["Document Type"]).Trim() == "Merchant Services")
                        _merchantServiceList.Add(item);
                    else if (item.Fields["Document Type"].GetFieldValueAsText(item["Document Type"]).Trim() == "Cards")
                        _cardsList.Add(item);
                    else
                        _otherServicesList.Add(item);
                }



                _categoryTable = new HtmlTable();
                HtmlTableRow headerRow = new HtmlTableRow();
                headerRow.Height = "0px";
                // One heading cell is made per item, in the list's own order. The column row below
                // always has five cells in a fixed order, so the headings line up only if this
                // list holds those five types in that order.
                foreach (SPListItem item in _docTypesList.Items)
                {
                    HtmlTableCell headerCell = new HtmlTableCell();
                    headerCell.VAlign = "Top";
                    headerCell.InnerText = item.DisplayName;
                    headerRow.Cells.Add(headerCell);
                }

                _categoryTable.Rows.Add(headerRow);

                HtmlTableRow childRow = new HtmlTableRow();

                // The order of these five calls sets the left-to-right column order.
                childRow.Cells.Add(DesignChildTable(_checkSaveList));
                childRow.Cells.Add(DesignChildTable(_loanLineLeaseList));
                childRow.Cells.Add(DesignChildTable(_merchantServiceList));
                childRow.Cells.Add(DesignChildTable(_cardsList));
                childRow.Cells.Add(DesignChildTable(_otherServicesList));

                _categoryTable.Rows.Add(childRow);

                this.Controls.Add(_categoryTable);
             }
             finally
             {
                // The table holds only text and links read from the web, so the web is closed once
                // they are read.
                _LOSWeb.Dispose();
             }
        }


        protected override void Render(HtmlTextWriter writer)
        {



            // Only the prebuilt table is written, so _categoryTable must already have been set by
            // CreateChildControls.
            _categoryTable.RenderControl(writer);

        }

        /// <summary>
        /// Builds one column: a top-aligned cell wrapping a nested table with one 25px link row per
        /// item. An empty group gives a cell holding an empty table.
        /// </summary>
        private HtmlTableCell DesignChildTable(List<SPListItem> listUnderProcess)
        {
            HtmlTableCell childCategory = new HtmlTableCell();
            childCategory.VAlign = "Top";
            HtmlTable category = new HtmlTable();
          

            foreach (SPListItem item in listUnderProcess)
            {
                // Create row
                HtmlTableRow newRow = new HtmlTableRow();
                newRow.Height = "25px";
                // Create cell
                HtmlTableCell linkCell = new HtmlTableCell();
                linkCell.VAlign = "Top";

                HtmlAnchor link = new HtmlAnchor();
                link.HRef = item.File.ServerRelativeUrl;
                link.InnerText = item.DisplayName;

                // This overwrites the DisplayName set just above, so the visible link text is the
                // item's Title.
                link.InnerText = item.Title;
                // Add content to cells

                linkCell.Controls.Add(link);

                // Add cells to row
                newRow.Cells.Add(linkCell);

                // Add row to table
                category.Rows.Add(newRow);

            }

            // Add table to control collection
            childCategory.Controls.Add(category);
            
            return childCategory;

        }
    }
}
