/*
 * Stands in for the WebView2 control of the WebView2 runtime, which these machines lack. It paints
 * DefaultBackgroundColor and draws nothing of the page; its CoreWebView2 is the stand-in of
 * Microsoft.Web.WebView2.Core.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(a => BeginInvoke(a));
            return Task.FromResult(0);
        }
    }
}
