/*
 * Hosts the ExtendedWebControls example folder as an ASP.NET application under /demo, then checks
 * the rendered image button and a postback click.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Web.Hosting;
using HoverButtonExample;
using Xunit;

namespace Tests
{
    public class HoverButtonTests
    {
        /// <summary>
        /// CallerFilePath fills file at compile time, so the example folder is found relative to
        /// this source file.
        /// </summary>
        static string SourceDir([CallerFilePath] string file = "") { return Path.GetDirectoryName(file); }

        // The example's page served as /demo by System.Web: ~/ URLs resolved, a posted click reaches its handler.
        [Fact]
        public void HostedPageResolvesImageUrlsAndPostsClickToHandler()
        {
            string dir = Path.GetFullPath(Path.Combine(SourceDir(), "../ExtendedWebControls/example"));
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/demo", dir);
            string html = host.Get("Default.aspx");
            Assert.Contains("src=\"/demo/img/base.png\"", html);
            Assert.Contains("onmouseover=\"this.src=&#39;/demo/img/hover.png&#39;;\"", html);
            Assert.Contains("onmouseout=\"this.src=&#39;/demo/img/base.png&#39;;\"", html);
            Assert.Contains("<span id=\"Message\"></span>", html);
            // Posting the page's own hidden fields with Button.x and Button.y imitates an image
            // click at 3,4.
            html = host.Post("Default.aspx", Host.HiddenFields(html) + "Button.x=3&Button.y=4");
            Assert.Contains("<span id=\"Message\">Clicked at 3,4</span>", html);
        }
    }
}
