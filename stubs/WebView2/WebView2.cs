// Stand-in for the WebView2 runtime (a renderer this machine lacks): the namespaces the launcher
// uses, with only the members it calls. No script runs here.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : System.Windows.Forms.Control
    {
    }
}
