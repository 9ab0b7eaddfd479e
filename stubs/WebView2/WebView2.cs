// Stand-in for the WinForms control of the Microsoft.Web.WebView2 package, for machines without
// the WebView2 runtime: it draws nothing; its CoreWebView2 talks through standard input/output.
#nullable disable
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        private CoreWebView2 coreWebView2;
        private SynchronizationContext uiContext;

        /// <summary>
        /// Null until EnsureCoreWebView2Async has finished.
        /// </summary>
        public CoreWebView2 CoreWebView2
        {
            get { return coreWebView2; }
        }

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        /// <summary>
        /// Creates the default environment when none is given. A missing runtime raises
        /// CoreWebView2InitializationCompleted with the exception and then faults the task.
        /// </summary>
        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (coreWebView2 != null)
            {
                return;
            }
            uiContext = SynchronizationContext.Current;
            try
            {
                if (environment == null)
                {
                    environment = await CoreWebView2Environment.CreateAsync();
                }
                coreWebView2 = new CoreWebView2(this);
            }
            catch (Exception ex)
            {
                CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(ex));
                throw;
            }
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs(null));
        }

        /// <summary>
        /// Runs the action later on this control's thread: through the window handle once it
        /// exists, else through the context EnsureCoreWebView2Async was called on.
        /// </summary>
        internal void RunOnUiThread(Action action)
        {
            if (IsDisposed)
            {
                return;
            }
            if (IsHandleCreated)
            {
                try
                {
                    BeginInvoke(action);
                }
                catch (InvalidOperationException)
                {
                    // The window went away in between; there is no one left to tell.
                }
            }
            else if (uiContext != null)
            {
                uiContext.Post(_ => action(), null);
            }
            else
            {
                ThreadPool.QueueUserWorkItem(_ => action());
            }
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }
}
