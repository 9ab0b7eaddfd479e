/*
 * Tests FileDownloader against a local HTTP server that serves server.Content and records the
 * Range header it received. The Download helper starts one download of file.bin and gathers what
 * its callbacks report into an Outcome, so each test can check which end callback fired, how many
 * bytes were reported and what ended up on disk. Resume tests first write a partial or unrelated
 * file at the target path with PartialFile. xUnit builds a new instance for each test, so each
 * test has its own server and temporary folder, both removed in Dispose.
 */
using Rennevex.Common.Download;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Rennevex.Launcher.Tests.Common
{
    public class FileDownloaderTests : IDisposable
    {
        private readonly LocalHttpServer server = new LocalHttpServer();
        /// <summary>
        /// A fresh folder per instance keeps the files of different tests apart.
        /// </summary>
        private readonly string dir = Path.Combine(Path.GetTempPath(), "fd-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// What the callbacks reported for one download.
        /// </summary>
        private class Outcome
        {
            /// <summary>
            /// Names of the end callbacks in the order they fired; each test expects exactly one.
            /// </summary>
            public List<string> Ends = new List<string>();
            /// <summary>
            /// Sum of the progress deltas, i.e. bytes received in this run: resuming a 300 000-byte
            /// file after 1 000 bytes must add up to 299 000.
            /// </summary>
            public long DeltaSum;
            /// <summary>
            /// Stays -1 when no progress report arrives.
            /// </summary>
            public int LastPercent = -1;
            public Exception Error;
        }

        private async Task<Outcome> Download(string path, long limit = 0, bool resume = true, CancellationTokenSource cts = null)
        {
            Outcome outcome = new Outcome();
            // The limit is passed to the constructor; the cancel and speed tests give one to slow
            // the transfer.
            FileDownloader downloader = new FileDownloader(server.Url + "file.bin", limit);
            await downloader.DownloadFileAsync(path, null,
                id => outcome.Ends.Add("stop"),
                null,
                (id, percent, delta) =>
                {
                    outcome.DeltaSum += delta;
                    outcome.LastPercent = percent;
                    // When a token source is given, the first progress report cancels the
                    // download.
                    cts?.Cancel();
                },
                (id, savePath) => outcome.Ends.Add("complete"),
                (id, ex) => { outcome.Ends.Add("fail"); outcome.Error = ex; },
                cts?.Token ?? default,
                resume);
            return outcome;
        }

        private string PartialFile(byte[] bytes)
        {
            string path = Path.Combine(dir, "sub", "file.bin");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            return path;
        }

        [Fact]
        public async Task Resume_SendsRangeAndAppendsRest()
        {
            server.Content = LocalHttpServer.MakeContent(300_000);
            // The first 1 000 bytes are already present, so the request must carry "bytes=1000-"
            // and the rest must be appended.
            string path = PartialFile(server.Content.Take(1000).ToArray());

            Outcome outcome = await Download(path);

            Assert.Equal(new[] { "complete" }, outcome.Ends);
            Assert.Equal("bytes=1000-", server.LastRange);
            Assert.Equal(server.Content, File.ReadAllBytes(path));
            Assert.Equal(299_000, outcome.DeltaSum);
            Assert.Equal(100, outcome.LastPercent);
        }

        [Fact]
        public async Task Resume_FullReplyRewritesFile()
        {
            server.Content = LocalHttpServer.MakeContent(50_000);
            // The server ignores the Range and sends the whole body, so the 500 filler bytes must
            // be replaced rather than appended, and all 50 000 bytes count as progress.
            server.HonorRange = false;
            string path = PartialFile(Enumerable.Repeat((byte)0xEE, 500).ToArray());

            Outcome outcome = await Download(path);

            Assert.Equal(new[] { "complete" }, outcome.Ends);
            Assert.Equal("bytes=500-", server.LastRange);
            Assert.Equal(server.Content, File.ReadAllBytes(path));
            Assert.Equal(50_000, outcome.DeltaSum);
        }

        [Fact]
        public async Task Resume_WholeFileCompletesUnchanged()
        {
            server.Content = LocalHttpServer.MakeContent(2000);
            // The file is already complete; the download must still end with complete and leave
            // the bytes as they are.
            string path = PartialFile(server.Content);

            Outcome outcome = await Download(path);

            Assert.Equal(new[] { "complete" }, outcome.Ends);
            Assert.Equal(server.Content, File.ReadAllBytes(path));
        }

        [Fact]
        public async Task NoResume_OverwritesWithoutRange()
        {
            server.Content = LocalHttpServer.MakeContent(20_000);
            // The old file is longer than the new content, so an equal result also shows the
            // leftover tail was cut off.
            string path = PartialFile(Enumerable.Repeat((byte)0xEE, 30_000).ToArray());

            Outcome outcome = await Download(path, resume: false);

            Assert.Equal(new[] { "complete" }, outcome.Ends);
            Assert.Null(server.LastRange);
            Assert.Equal(server.Content, File.ReadAllBytes(path));
        }

        [Fact]
        public async Task Cancel_StopsAndKeepsPartialFile()
        {
            server.Content = LocalHttpServer.MakeContent(512 * 1024);
            string path = Path.Combine(dir, "cancel.bin");

            // The first progress report cancels; the limit keeps the download from finishing first.
            Outcome outcome = await Download(path, limit: 64 * 1024, cts: new CancellationTokenSource());

            Assert.Equal(new[] { "stop" }, outcome.Ends);
            long length = new FileInfo(path).Length;
            // At least one byte and not the whole file; the kept part must be an exact prefix of
            // the content.
            Assert.InRange(length, 1, server.Content.Length - 1);
            Assert.Equal(server.Content.Take((int)length), File.ReadAllBytes(path));
        }

        [Fact]
        public async Task ErrorStatus_ReportsFailWithWebException()
        {
            server.Status = 404;

            Outcome outcome = await Download(Path.Combine(dir, "missing.bin"));

            Assert.Equal(new[] { "fail" }, outcome.Ends);
            WebException ex = Assert.IsType<WebException>(outcome.Error);
            // The 404 response stays reachable through the exception.
            Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)ex.Response).StatusCode);
        }

        [Fact]
        public async Task SpeedLimit_IsKept()
        {
            server.Content = LocalHttpServer.MakeContent(64 * 1024);
            string path = Path.Combine(dir, "limited.bin");

            Stopwatch clock = Stopwatch.StartNew();
            Outcome outcome = await Download(path, limit: 32 * 1024);

            Assert.Equal(new[] { "complete" }, outcome.Ends);
            // 64 KiB at 32 KiB per second takes about 2 s; 1 500 ms leaves room for timing slack.
            Assert.True(clock.ElapsedMilliseconds >= 1500, $"took {clock.ElapsedMilliseconds} ms");
            Assert.Equal(64 * 1024, outcome.DeltaSum);
        }

        public void Dispose()
        {
            server.Dispose();
            // A test may end without the folder having been created.
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }
    }
}
