/*
 * Tests HttpManager.PostAsync against a local HTTP server that records the body, content type and
 * headers it received. The Post helper turns the result callback into an awaited tuple of body,
 * status and exception, with a 10 s cap so a missing callback fails the test. The cases cover a
 * success, an error status, no response at all, and a callback that throws.
 */
using Rennevex.Common.Http;
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Rennevex.Launcher.Tests.Common
{
    public class HttpManagerTests : IDisposable
    {
        private readonly LocalHttpServer server = new LocalHttpServer();

        /// <summary>
        /// Posts like the launcher does and returns what the callback got.
        /// </summary>
        private static async Task<(string body, int status, WebException ex)> Post(string url)
        {
            // TrySetResult keeps a second callback call from throwing.
            var done = new TaskCompletionSource<(string, int, WebException)>();
            var headers = new Dictionary<string, string> { { "lang", "en" } };
            // The returned task is discarded; the result is read only from the callback.
            _ = new HttpManager().PostAsync(url, "{\"id\":1}", (state, respStr, statusCode, ex) =>
            {
                done.TrySetResult((respStr, statusCode, ex));
            }, "application/json", null, 5000, headers, true);

            // Without this cap a callback that never runs would hang the test.
            Task finished = await Task.WhenAny(done.Task, Task.Delay(10000));
            Assert.True(finished == done.Task, "callback not called");
            return done.Task.Result;
        }

        [Fact]
        public async Task Success_ReturnsBodyAndStatus()
        {
            server.Content = Encoding.UTF8.GetBytes("{\"code\":0}");

            var (body, status, ex) = await Post(server.Url + "api");

            Assert.Null(ex);
            Assert.Equal(200, status);
            Assert.Equal("{\"code\":0}", body);
            Assert.Equal("{\"id\":1}", server.LastBody);
            Assert.StartsWith("application/json", server.LastContentType);
            Assert.Equal("en", server.LastHeaders["lang"]);
        }

        [Fact]
        public async Task ErrorStatus_ReturnsErrorBodyStatusAndException()
        {
            server.Status = 500;
            server.Content = Encoding.UTF8.GetBytes("boom");

            var (body, status, ex) = await Post(server.Url + "api");

            Assert.NotNull(ex);
            Assert.Equal(500, status);
            Assert.Equal("boom", body);
        }

        [Theory]
        [InlineData("refused")]
        [InlineData("not a url")]
        public async Task NoResponse_ReturnsZeroAndException(string kind)
        {
            // "refused" posts to a free port with nothing listening; the other case is not a valid
            // URL. Both must give status 0, an empty body and an exception.
            string url = kind == "refused" ? $"http://127.0.0.1:{LocalHttpServer.GetFreePort()}/api" : kind;

            var (body, status, ex) = await Post(url);

            Assert.NotNull(ex);
            Assert.Equal(0, status);
            Assert.Equal("", body);
        }

        [Fact]
        public async Task ThrowingCallback_DoesNotFaultTask()
        {
            // The task is awaited directly, so the test fails if the callback's exception faults
            // it.
            await new HttpManager().PostAsync(server.Url + "api", "{}", (state, respStr, statusCode, ex) =>
            {
                throw new InvalidOperationException("callback failed");
            });
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
