// Stand-in for Microsoft.Web.WebView2.WinForms: a control that holds the CoreWebView2 stand-in and
// loads its Source through it; it draws only its background colour.
using System.Drawing;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri? _source;

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Color DefaultBackgroundColor
        {
            get => BackColor;
            set => BackColor = value;
        }

        /// <summary>Navigates to the URL: the document is fetched through the page side.</summary>
        public Uri? Source
        {
            get => _source;
            set
            {
                _source = value;
                if (CoreWebView2 == null || value == null) return;
                var response = CoreWebView2.Fetch(value.ToString());
                Console.WriteLine($"[page] loaded {value} ({response.StatusCode})");
            }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 != null) return;
            environment ??= await CoreWebView2Environment.CreateAsync(null, Path.Combine(Path.GetTempPath(), "WebView2Data"));
            CoreWebView2 = new CoreWebView2(environment);
            CoreWebView2.Current = CoreWebView2;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null && CoreWebView2.Current == CoreWebView2) CoreWebView2.Current = null;
            base.Dispose(disposing);
        }
    }
}
