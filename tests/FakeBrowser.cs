/*
 * The constructor writes the script, makes it executable, and then puts its folder first in PATH.
 * WaitForUrl polls for the output file, and Dispose restores PATH and deletes the folder. This
 * only affects URL opens that look up xdg-open after construction.
 */
using System.Diagnostics;

namespace Rennevex.Launcher.Tests
{
    /// <summary>
    /// Test-only stand-in for the desktop's browser opener: an xdg-open script first in PATH
    /// that writes the URL it is given into a file.
    /// </summary>
    internal sealed class FakeBrowser : IDisposable
    {
        private readonly string dir = Path.Combine(Path.GetTempPath(), "fake-browser-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This is PATH as it was before the change, and Dispose writes it back.
        /// </summary>
        private readonly string path = Environment.GetEnvironmentVariable("PATH");

        private string Opened => Path.Combine(dir, "opened.txt");

        public FakeBrowser()
        {
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "xdg-open");
            // Each call adds one line. printf '%s' prints the URL as it is, so "%" characters in
            // it are not read as format codes.
            File.WriteAllText(script, $"#!/bin/sh\nprintf '%s\\n' \"$1\" >> '{Opened}'\n");
            // A new file has no execute bit, so chmod must finish before PATH points at the
            // script.
            using (var chmod = Process.Start(new ProcessStartInfo("chmod", $"+x \"{script}\"") { UseShellExecute = false }))
            {
                chmod.WaitForExit();
            }
            Environment.SetEnvironmentVariable("PATH", dir + Path.PathSeparator + path);
        }

        public string WaitForUrl()
        {
            // This waits for WaitUntil's default of 10 seconds.
            Assert.True(LauncherFixture.WaitUntil(() => File.Exists(Opened)), "nothing was opened");
            return File.ReadAllText(Opened).Trim();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Directory.Delete(dir, true);
        }
    }
}
