/*
 * An image button that swaps its picture on mouse hover. Two URLs are kept in view state so they
 * persist across postbacks. Just before rendering, the base URL becomes the displayed image, and
 * both URLs are written into inline mouseover and mouseout scripts that rewrite the element's src.
 */
using System;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.ComponentModel;

namespace ExtendedWebControls
{
    [
        DefaultProperty("Text"),
        ToolboxData("<{0}:HoverButton runat=server></{0}:HoverButton>")
    ]
    public class HoverButton : ImageButton
    {
        [
            Bindable(true),
            Category("Appearance"),
            DefaultValue(""),
            Browsable(true)
        ]
        public string BaseImgURL
        {
            get
            {
                // An unset entry yields an empty string rather than null, matching the
                // DefaultValue("") attribute.
                if (this.ViewState["BaseImgURL"] != null)
                    return this.ViewState["BaseImgURL"].ToString();
                else
                    return "";
            }
            set
            {
                this.ViewState["BaseImgURL"]=value;
            }
        }

        [
            Bindable(true),
            Category("Appearance"),
            DefaultValue(""),
            Browsable(true)
        ]
        public string HoverImgURL
        {
            get
            {
                if (this.ViewState["HoverImgURL"] != null)
                    return this.ViewState["HoverImgURL"].ToString();
                else
                    return "";
            }
            set
            {
                this.ViewState["HoverImgURL"]=value;
            }
        }
        protected override void OnPreRender(EventArgs e)
        {
            // Assigning ImageUrl here replaces any ImageUrl set earlier, so BaseImgURL is what
            // renders.
            this.ImageUrl = this.ResolveUrl(BaseImgURL);
            // ResolveUrl turns an application-relative path such as "~/img/a.gif" into a path the
            // browser can request.
            this.Attributes["onmouseover"]= "this.src='"+this.ResolveUrl(HoverImgURL)+"';";
            this.Attributes["onmouseout"]="this.src='"+this.ResolveUrl(BaseImgURL)+"';";
            base.OnPreRender (e);
        }
    }
}
