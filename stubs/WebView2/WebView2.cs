// Stand-in for the WinForms control of the Microsoft.Web.WebView2 package, for machines without
// the WebView2 runtime: it draws nothing; its CoreWebView2 talks through standard input/output.
#nullable disable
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

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (environment == null)
            {
                await CoreWebView2Environment.CreateAsync();
            }
            CoreWebView2 ??= new CoreWebView2(this);
        }

        /// <summary>
        /// Events reach the launcher on the control's UI thread, as the real control raises them.
        /// </summary>
        internal void RunOnUiThread(Action action)
        {
            if (!IsDisposed && IsHandleCreated)
            {
                BeginInvoke(action);
            }
        }
    }
}
