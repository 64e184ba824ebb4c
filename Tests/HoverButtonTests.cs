using System;
using System.IO;
using System.Web.UI;
using ExtendedWebControls;
using Xunit;

namespace Tests
{
    public class HoverButtonTests
    {
        class RenderedHoverButton : HoverButton
        {
            public string Render()
            {
                OnPreRender(EventArgs.Empty);
                StringWriter text = new StringWriter();
                RenderControl(new HtmlTextWriter(text));
                return text.ToString();
            }
        }

        [Fact]
        public void PreRenderSetsBaseImageAndHoverSwap()
        {
            RenderedHoverButton button = new RenderedHoverButton { BaseImgURL = "/img/base.png", HoverImgURL = "/img/hover.png" };
            string html = button.Render();
            Assert.Contains("src=\"/img/base.png\"", html);
            Assert.Contains("onmouseover=\"this.src=&#39;/img/hover.png&#39;;\"", html);
            Assert.Contains("onmouseout=\"this.src=&#39;/img/base.png&#39;;\"", html);
        }
    }
}
