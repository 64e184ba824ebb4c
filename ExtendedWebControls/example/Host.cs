using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;

namespace HoverButtonExample
{
    // Serves the pages of one folder through System.Web in this process: a GET, and a POST of form fields.
    public class Host : MarshalByRefObject
    {
        /// <summary>
        /// SimpleWorkerRequest sends a GET without a body. This overrides the verb, the body and
        /// the content headers so System.Web parses the form fields.
        /// </summary>
        class PostRequest : SimpleWorkerRequest
        {
            byte[] body;

            public PostRequest(string page, string form, TextWriter output) : base(page, "", output)
            {
                // The form must already be URL-encoded; ASCII turns any other character into '?'.
                body = Encoding.ASCII.GetBytes(form);
            }

            public override string GetHttpVerbName() { return "POST"; }
            public override byte[] GetPreloadedEntityBody() { return body; }
            public override bool IsEntireEntityBodyIsPreloaded() { return true; }

            public override string GetKnownRequestHeader(int index)
            {
                if (index == HeaderContentType) return "application/x-www-form-urlencoded";
                // The body length in bytes, e.g. "a=1&b=2" gives "7".
                if (index == HeaderContentLength) return body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }
        }

        public string Get(string page)
        {
            StringWriter output = new StringWriter();
            HttpRuntime.ProcessRequest(new SimpleWorkerRequest(page, "", output));
            return output.ToString();
        }

        public string Post(string page, string form)
        {
            StringWriter output = new StringWriter();
            HttpRuntime.ProcessRequest(new PostRequest(page, form, output));
            return output.ToString();
        }

        // The page's hidden fields (__VIEWSTATE, __EVENTVALIDATION, ...) as a form body, as a browser posts them back.
        public static string HiddenFields(string html)
        {
            StringBuilder form = new StringBuilder();
            // Matches only inputs whose attributes come in exactly this order and quoting, as
            // ASP.NET renders its hidden fields. Each value is HTML-decoded as rendered, then
            // URL-encoded for the body. The trailing '&' lets the caller append further fields
            // directly.
            foreach (Match m in Regex.Matches(html, "<input type=\"hidden\" name=\"([^\"]*)\" id=\"[^\"]*\" value=\"([^\"]*)\""))
                form.Append(m.Groups[1].Value).Append('=').Append(HttpUtility.UrlEncode(HttpUtility.HtmlDecode(m.Groups[2].Value))).Append('&');
            return form.ToString();
        }

        // Serves the folder above bin/ (or the one given) as /demo: shows the page, then clicks its HoverButton.
        static void Main(string[] args)
        {
            // BaseDirectory ends with a separator. Trimming it first makes GetDirectoryName return
            // the parent of bin rather than bin itself.
            string dir = args.Length > 0 ? args[0] : Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            // The host lives in a new application domain, which is why Host derives from
            // MarshalByRefObject and calls reach it through a proxy.
            Host host = (Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/demo", Path.GetFullPath(dir));
            string page = host.Get("Default.aspx");
            Console.WriteLine(page);
            // Button.x and Button.y are the click coordinates a browser sends for an image input
            // named Button.
            Console.WriteLine(host.Post("Default.aspx", HiddenFields(page) + "Button.x=3&Button.y=4"));
        }
    }
}
