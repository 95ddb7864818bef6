// The example host's zone: holds web parts as SharePoint's zones do and renders each part's child controls,
// since a web part's own frame can't render under Mono (its WebPart.Direction throws).
using System.Web.UI;

namespace Example
{
    public class PartZone : Control
    {
        protected override void Render(HtmlTextWriter writer)
        {
            foreach (Control part in Controls)
                foreach (Control child in part.Controls)
                    child.RenderControl(writer);
        }
    }
}
