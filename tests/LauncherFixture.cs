using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Rennevex.Launcher.App;
using Rennevex.Launcher.Config;
using Rennevex.Launcher.Source.Game;
using Rennevex.Stubs;

namespace Rennevex.Launcher.Tests
{
    /// <summary>
    /// Starts the launcher as Program does (LauncherApplication.Init, then MainForm on its own UI
    /// thread) against the stub server's sample data. The page is played through the WebView2
    /// stand-in: what a test sends is a line on standard input, what the launcher posts is a line on
    /// standard output.
    /// </summary>
    public sealed class LauncherFixture : IDisposable
    {
        public const int Port = 38787;
        public static readonly string RepoDir = Path.GetFullPath(Path.Combine(Application.StartupPath, "..", "..", "..", ".."));

        public string DataDir { get; }
        public TestMainForm Form { get; private set; }
        private readonly StubServer server;
        private readonly PageInput input = new PageInput();
        private readonly PageOutput output;

        public LauncherFixture()
        {
            DataDir = Path.Combine(Path.GetTempPath(), "rennevex-tests-" + Guid.NewGuid().ToString("N"));
            MakeSample("--package", "zip");
            server = new StubServer(DataDir);
            server.Start(Port);
            // A video left by an earlier run would count as already downloaded.
            string videos = Path.Combine(Application.StartupPath, "runtimes", "web", "assets", "videos");
            if (Directory.Exists(videos))
            {
                Directory.Delete(videos, true);
            }

            output = new PageOutput(Console.Out);
            Console.SetIn(input);
            Console.SetOut(output);
            LauncherApplication.GetInstance().Init();
            AppSettings.Instance.NotityTimerInterval = 1000;

            var thread = new Thread(() =>
            {
                Form = new TestMainForm();
                Application.Run(Form);
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
            WaitForNavigation();
            // The start's own checks (launcher update, then game state) end before any test runs.
            WaitFor("gameStatus");
        }

        /// <summary>
        /// Writes the sample data again with other options (make_sample.py).
        /// </summary>
        public void MakeSample(params string[] options)
        {
            string script = Path.Combine(RepoDir, "stubs", "sample", "make_sample.py");
            var startInfo = new ProcessStartInfo("python3", $"\"{script}\" \"{DataDir}\" --host http://127.0.0.1:{Port} " + string.Join(" ", options))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (var process = Process.Start(startInfo))
            {
                string log = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, log);
            }
        }

        /// <summary>
        /// One page message, as the page posts it.
        /// </summary>
        public void Send(string actionName, object actionData = null)
        {
            input.Add(JsonConvert.SerializeObject(new { actionName, actionData }));
        }

        /// <summary>
        /// Forgets what the launcher posted so far.
        /// </summary>
        public void ClearMessages()
        {
            output.Clear();
        }

        /// <summary>
        /// Every message the launcher posted since the start, the ones already waited for too.
        /// </summary>
        public List<JObject> History => output.History().Where(l => l.StartsWith("{")).Select(JObject.Parse).ToList();

        /// <summary>
        /// The next posted message named actionName that passes the filter; fails after the timeout.
        /// </summary>
        public JObject WaitFor(string actionName, Func<JObject, bool> filter = null, int timeoutSeconds = 60)
        {
            string line = WaitForLine(l =>
            {
                if (!l.StartsWith("{"))
                {
                    return false;
                }
                var message = JObject.Parse(l);
                return (string)message["actionName"] == actionName && (filter == null || filter(message));
            }, timeoutSeconds);
            return JObject.Parse(line);
        }

        public JObject WaitForGameStatus(int installStatus, int timeoutSeconds = 60)
        {
            return WaitFor("gameStatus", m => (int)m["actionData"]["installStatus"] == installStatus, timeoutSeconds);
        }

        /// <summary>
        /// The next "navigate: uri" line of the WebView2 stand-in (the page loaded again).
        /// </summary>
        public string WaitForNavigation(int timeoutSeconds = 60)
        {
            return WaitForLine(line => line.StartsWith("navigate: "), timeoutSeconds);
        }

        /// <summary>
        /// Polls the condition every 100 ms; false when it still fails after the timeout.
        /// </summary>
        public static bool WaitUntil(Func<bool> condition, int timeoutSeconds = 10)
        {
            var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        private string WaitForLine(Func<string, bool> match, int timeoutSeconds = 60)
        {
            var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
            while (DateTime.Now < deadline)
            {
                if (output.TryTake(match, deadline - DateTime.Now, out string line))
                {
                    return line;
                }
            }
            throw new TimeoutException("no matching launcher message; seen: " + output.Seen());
        }

        /// <summary>
        /// Puts the game back to "never installed": settings, registry values, folders and records.
        /// </summary>
        public void ResetGameState()
        {
            Form.Invoke(new Action(() =>
            {
                GameCommon.ClearDownloadGameSettingCache();
                GameCommon.UpdateGameDirPathInCache("");
                GameCommon.RecordInstallVersion("");
                GameCommon.RecordInstallPath("");
            }));
            foreach (string dir in new[] { GameCommon.GetGameExeDefaultInstallDir(), Constants.AppDir.GetAppCacheDir() })
            {
                if (Directory.Exists(dir))
                {
                    Directory.Delete(dir, true);
                }
                Directory.CreateDirectory(dir);
            }
            ClearMessages();
        }

        public void Dispose()
        {
            server.Stop();
            Console.SetOut(output.Original);
            try
            {
                Directory.Delete(DataDir, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Standard input of the WebView2 stand-in: a line at a time, blocking until one is added.
        /// </summary>
        private sealed class PageInput : TextReader
        {
            private readonly BlockingCollection<string> lines = new BlockingCollection<string>();

            public void Add(string line)
            {
                lines.Add(line);
            }

            public override string ReadLine()
            {
                return lines.Take();
            }
        }

        /// <summary>
        /// Standard output: launcher messages are kept for the tests; other lines (the test runner's)
        /// go on to the real output.
        /// </summary>
        private sealed class PageOutput : TextWriter
        {
            private readonly List<string> lines = new List<string>();
            private readonly List<string> history = new List<string>();
            private readonly StringBuilder current = new StringBuilder();
            public TextWriter Original { get; }

            public PageOutput(TextWriter original)
            {
                Original = original;
            }

            public override Encoding Encoding => Encoding.UTF8;

            public override void Write(char value)
            {
                lock (lines)
                {
                    if (value == '\n')
                    {
                        string line = current.ToString().TrimEnd('\r');
                        current.Clear();
                        if (line.StartsWith("{") || line.StartsWith("navigate: "))
                        {
                            lines.Add(line);
                            history.Add(line);
                            Monitor.PulseAll(lines);
                        }
                        else
                        {
                            Original.WriteLine(line);
                        }
                    }
                    else
                    {
                        current.Append(value);
                    }
                }
            }

            public override void Write(string value)
            {
                foreach (char c in value ?? "")
                {
                    Write(c);
                }
            }

            public override void WriteLine(string value)
            {
                Write(value + "\n");
            }

            public bool TryTake(Func<string, bool> match, TimeSpan wait, out string found)
            {
                lock (lines)
                {
                    int index = lines.FindIndex(l => match(l));
                    if (index < 0 && wait > TimeSpan.Zero)
                    {
                        Monitor.Wait(lines, wait < TimeSpan.FromSeconds(1) ? wait : TimeSpan.FromSeconds(1));
                        index = lines.FindIndex(l => match(l));
                    }
                    found = index >= 0 ? lines[index] : null;
                    if (index >= 0)
                    {
                        lines.RemoveRange(0, index + 1);
                    }
                    return found != null;
                }
            }

            public void Clear()
            {
                lock (lines)
                {
                    lines.Clear();
                }
            }

            public List<string> History()
            {
                lock (lines)
                {
                    return history.ToList();
                }
            }

            public string Seen()
            {
                lock (lines)
                {
                    return string.Join("\n", lines.Skip(Math.Max(0, lines.Count - 10)));
                }
            }
        }
    }

    [CollectionDefinition("Launcher")]
    public class LauncherCollection : ICollectionFixture<LauncherFixture>
    {
    }

    /// <summary>
    /// MainForm with the folder dialog answered by the test.
    /// </summary>
    public class TestMainForm : MainForm
    {
        public string FolderToChoose;

        protected override string ChooseFolder(string currentDir)
        {
            return FolderToChoose;
        }
    }
}
