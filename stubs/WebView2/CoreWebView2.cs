// Stand-in for the Core types of the Microsoft.Web.WebView2 package, for machines without the
// WebView2 runtime: each line typed on standard input is one page message, each message posted
// to the page is printed as one line on standard output, and navigations are printed and checked.
#nullable disable
using System;
using System.IO;
using System.Net;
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
        private readonly object stateLock = new object();
        private Thread inputReader;
        private ulong lastNavigationId;

        internal CoreWebView2(WinForms.WebView2 control)
        {
            this.control = control;
            Settings = new CoreWebView2Settings();
            Source = "about:blank";
        }

        public CoreWebView2Settings Settings { get; }

        public string Source { get; private set; }

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>
        /// Prints "navigate: uri", checks the target in the background and raises
        /// NavigationCompleted on the UI thread. The first call starts the standard input reader.
        /// </summary>
        public void Navigate(string uri)
        {
            if (!Uri.TryCreate(uri, UriKind.Absolute, out Uri target))
            {
                throw new ArgumentException("Value does not fall within the expected range.", nameof(uri));
            }
            Source = uri;
            StartNavigation(target);
            StartInputReader();
        }

        /// <summary>
        /// Navigates to Source again.
        /// </summary>
        public void Reload()
        {
            StartNavigation(new Uri(Source));
        }

        /// <summary>
        /// Prints the JSON as one line; text that is not one JSON value throws ArgumentException.
        /// </summary>
        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            JToken token;
            try
            {
                using var reader = new JsonTextReader(new StringReader(webMessageAsJson ?? ""))
                {
                    DateParseHandling = DateParseHandling.None,
                };
                token = JToken.ReadFrom(reader);
                if (reader.Read())
                {
                    throw new JsonReaderException("Additional text after the JSON value.");
                }
            }
            catch (JsonReaderException ex)
            {
                throw new ArgumentException("The message is not valid JSON: " + ex.Message, nameof(webMessageAsJson), ex);
            }
            WriteLine(token.ToString(Formatting.None));
        }

        /// <summary>
        /// Prints the string as a JSON string literal, one line.
        /// </summary>
        public void PostWebMessageAsString(string webMessageAsString)
        {
            WriteLine(JsonConvert.ToString(webMessageAsString ?? ""));
        }

        private void StartNavigation(Uri target)
        {
            ulong navigationId;
            lock (stateLock)
            {
                navigationId = ++lastNavigationId;
            }
            WriteLine("navigate: " + target.OriginalString);
            Task.Run(() =>
            {
                bool success = CheckTarget(target, out CoreWebView2WebErrorStatus status);
                control.RunOnUiThread(() =>
                {
                    lock (stateLock)
                    {
                        if (navigationId != lastNavigationId)
                        {
                            success = false;
                            status = CoreWebView2WebErrorStatus.OperationCanceled;
                        }
                    }
                    NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success, status, navigationId));
                });
            });
        }

        /// <summary>
        /// file: the file must exist; http(s) on 127.0.0.1/localhost: a GET must answer below 400;
        /// other hosts are never contacted from here (CannotConnect); about: and data: succeed.
        /// </summary>
        private static bool CheckTarget(Uri target, out CoreWebView2WebErrorStatus status)
        {
            status = CoreWebView2WebErrorStatus.Unknown;
            if (target.IsFile)
            {
                return File.Exists(target.LocalPath);
            }
            if (target.Scheme == "about" || target.Scheme == "data")
            {
                return true;
            }
            if ((target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps) && target.IsLoopback)
            {
                return CheckLoopback(target, out status);
            }
            status = CoreWebView2WebErrorStatus.CannotConnect;
            return false;
        }

        private static bool CheckLoopback(Uri target, out CoreWebView2WebErrorStatus status)
        {
            status = CoreWebView2WebErrorStatus.Unknown;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(target);
                request.Timeout = 10000;
                using var response = (HttpWebResponse)request.GetResponse();
                return (int)response.StatusCode < 400;
            }
            catch (WebException ex)
            {
                status = ex.Status switch
                {
                    WebExceptionStatus.ProtocolError => CoreWebView2WebErrorStatus.Unknown,
                    WebExceptionStatus.Timeout => CoreWebView2WebErrorStatus.Timeout,
                    WebExceptionStatus.ConnectFailure => CoreWebView2WebErrorStatus.CannotConnect,
                    WebExceptionStatus.ReceiveFailure => CoreWebView2WebErrorStatus.ConnectionAborted,
                    WebExceptionStatus.ConnectionClosed => CoreWebView2WebErrorStatus.ConnectionAborted,
                    _ => CoreWebView2WebErrorStatus.UnexpectedError,
                };
                return false;
            }
        }

        /// <summary>
        /// Reads Console.In (as it is when the reader starts) on a background thread; each
        /// non-blank line is raised as WebMessageReceived on the UI thread. Stops at end of input.
        /// </summary>
        private void StartInputReader()
        {
            lock (stateLock)
            {
                if (inputReader != null)
                {
                    return;
                }
                TextReader input = Console.In;
                inputReader = new Thread(() => ReadMessages(input))
                {
                    IsBackground = true,
                    Name = "WebView2 stand-in input",
                };
                inputReader.Start();
            }
        }

        private void ReadMessages(TextReader input)
        {
            string line;
            while ((line = ReadLineOrNull(input)) != null)
            {
                if (line.Trim().Length == 0)
                {
                    continue;
                }
                var args = new CoreWebView2WebMessageReceivedEventArgs(Source, line);
                control.RunOnUiThread(() => WebMessageReceived?.Invoke(this, args));
            }
        }

        private static string ReadLineOrNull(TextReader input)
        {
            try
            {
                return input.ReadLine();
            }
            catch (IOException)
            {
                return null;
            }
            catch (ObjectDisposedException)
            {
                return null;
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

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;

        public bool AreDefaultContextMenusEnabled { get; set; } = true;

        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2Environment
    {
        private CoreWebView2Environment(string browserVersionString)
        {
            BrowserVersionString = browserVersionString;
        }

        public string BrowserVersionString { get; }

        /// <summary>
        /// The stand-in "runtime" is this process's .NET runtime, so its version is returned.
        /// Throws WebView2RuntimeNotFoundException when the browser folder (the environment
        /// variable WEBVIEW2_BROWSER_EXECUTABLE_FOLDER, else the argument) names a missing folder.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            string folder = Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (string.IsNullOrEmpty(folder))
            {
                folder = browserExecutableFolder;
            }
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
            {
                throw new WebView2RuntimeNotFoundException("Couldn't find a compatible Webview2 Runtime installation to host WebViews. Missing folder: " + folder);
            }
            return Environment.Version.ToString();
        }

        /// <summary>
        /// Checks the runtime as GetAvailableBrowserVersionString does and creates the user data
        /// folder when one is given.
        /// </summary>
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, CoreWebView2EnvironmentOptions options = null)
        {
            return Task.Run(() =>
            {
                string version = GetAvailableBrowserVersionString(browserExecutableFolder);
                if (!string.IsNullOrEmpty(userDataFolder))
                {
                    Directory.CreateDirectory(userDataFolder);
                }
                return new CoreWebView2Environment(version);
            });
        }
    }

    public class CoreWebView2EnvironmentOptions
    {
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException()
        {
        }

        public WebView2RuntimeNotFoundException(string message)
            : base(message)
        {
        }

        public WebView2RuntimeNotFoundException(Exception inner)
            : base(inner?.Message, inner)
        {
        }

        public WebView2RuntimeNotFoundException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string message;

        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message)
        {
            Source = source;
            this.message = message;
        }

        public string Source { get; }

        /// <summary>
        /// The typed line as a JSON string literal, as the real control gives for a string
        /// posted by the page.
        /// </summary>
        public string WebMessageAsJson
        {
            get { return JsonConvert.ToString(message); }
        }

        public string TryGetWebMessageAsString()
        {
            return message;
        }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess, CoreWebView2WebErrorStatus webErrorStatus, ulong navigationId)
        {
            IsSuccess = isSuccess;
            WebErrorStatus = webErrorStatus;
            NavigationId = navigationId;
        }

        public bool IsSuccess { get; }

        public CoreWebView2WebErrorStatus WebErrorStatus { get; }

        public ulong NavigationId { get; }
    }

    public enum CoreWebView2WebErrorStatus
    {
        Unknown = 0,
        CertificateCommonNameIsIncorrect = 1,
        CertificateExpired = 2,
        ClientCertificateContainsErrors = 3,
        CertificateRevoked = 4,
        CertificateIsInvalid = 5,
        ServerUnreachable = 6,
        Timeout = 7,
        ErrorHttpInvalidServerResponse = 8,
        ConnectionAborted = 9,
        ConnectionReset = 10,
        Disconnected = 11,
        CannotConnect = 12,
        HostNameNotResolved = 13,
        OperationCanceled = 14,
        RedirectFailed = 15,
        UnexpectedError = 16,
        ValidAuthenticationCredentialsRequired = 17,
        ValidProxyAuthenticationRequired = 18,
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public CoreWebView2InitializationCompletedEventArgs(Exception ex)
        {
            InitializationException = ex;
        }

        public bool IsSuccess
        {
            get { return InitializationException == null; }
        }

        public Exception InitializationException { get; }
    }
}
