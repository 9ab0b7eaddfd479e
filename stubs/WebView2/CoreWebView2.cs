// Stand-in for the Core types of the Microsoft.Web.WebView2 package, for machines without the
// WebView2 runtime: each line typed on standard input is one page message, each message posted
// to the page is printed as one line on standard output, and navigations are printed and checked.
#nullable disable
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private static readonly object consoleLock = new object();
        private readonly WinForms.WebView2 control;
        private Thread inputReader;
        private string source = "about:blank";

        internal CoreWebView2(WinForms.WebView2 control)
        {
            this.control = control;
        }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Prints the navigation and completes it: a file must exist; nothing else is loaded here.
        /// From the first navigation on, standard input is read as the page's messages.
        /// </summary>
        public void Navigate(string uri)
        {
            source = uri;
            WriteLine("navigate: " + uri);
            var target = new Uri(uri);
            bool success = target.IsFile && File.Exists(target.LocalPath);
            var args = new CoreWebView2NavigationCompletedEventArgs(success, success ? CoreWebView2WebErrorStatus.Unknown : CoreWebView2WebErrorStatus.CannotConnect);
            control.RunOnUiThread(() => NavigationCompleted?.Invoke(this, args));
            if (inputReader == null)
            {
                TextReader input = Console.In;
                inputReader = new Thread(() => ReadMessages(input)) { IsBackground = true };
                inputReader.Start();
            }
        }

        public void Reload()
        {
            Navigate(source);
        }

        /// <summary>
        /// The message as one line of JSON.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            WriteLine(JToken.Parse(webMessageAsJson).ToString(Formatting.None));
        }

        private void ReadMessages(TextReader input)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                if (line.Trim().Length > 0)
                {
                    var args = new CoreWebView2WebMessageReceivedEventArgs(line);
                    control.RunOnUiThread(() => WebMessageReceived?.Invoke(this, args));
                }
            }
        }

        private static void WriteLine(string line)
        {
            lock (consoleLock)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
            }
        }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// The runtime counts as installed unless WEBVIEW2_BROWSER_EXECUTABLE_FOLDER (or the folder
        /// given) names a folder that does not exist, as with a missing fixed-version runtime.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            string folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER") ?? browserExecutableFolder;
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                throw new WebView2RuntimeNotFoundException("Couldn't find a compatible WebView2 Runtime installation in " + folder);
            }
            return Environment.Version.ToString();
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            GetAvailableBrowserVersionString(browserExecutableFolder);
            if (!string.IsNullOrEmpty(userDataFolder))
            {
                Directory.CreateDirectory(userDataFolder);
            }
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string message)
            : base(message)
        {
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message)
        {
            this.message = message;
        }

        public string TryGetWebMessageAsString()
        {
            return message;
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
        }

        public bool IsSuccess { get; }

        public CoreWebView2WebErrorStatus WebErrorStatus { get; }
    }

    /// <summary>
    /// The real enum's values, for the two the stand-in reports.
    /// </summary>
    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        CannotConnect = 12
    }
}
