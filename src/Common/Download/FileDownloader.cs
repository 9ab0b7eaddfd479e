using Rennevex.Common.Util;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Rennevex.Common.Download
{
    /// <summary>
    /// Downloads one URL to a file, resuming a partial file and keeping to an optional speed limit.
    /// </summary>
    public class FileDownloader
    {
        public delegate void DownloadStartCallback(string downloadTaskId);

        public delegate void DownloadStopCallback(string downloadTaskId);

        public delegate void DownloadPauseCallback(string downloadTaskId);

        /// <summary>
        /// progress is the whole-file percent (0 when the size is unknown); downloadedBytes is the
        /// number of bytes written since the previous call.
        /// </summary>
        public delegate void DownloadProgressCallback(string downloadTaskId, int progress, long downloadedBytes);

        public delegate void DownloadCompleteCallback(string downloadTaskId, string savePath);

        public delegate void DownloadFailedCallback(string downloadTaskId, Exception ex);

        private const int BufferSize = 81920;
        private const int ProgressIntervalMs = 100;

        private readonly string url;
        private readonly long bytesPerSecondLimit;

        public string DownloadTaskId { get; } = Guid.NewGuid().ToString();

        public FileDownloader(string url) : this(url, 0)
        {
        }

        /// <summary>
        /// A limit of 0 or less means no limit.
        /// </summary>
        public FileDownloader(string url, long bytesPerSecondLimit)
        {
            this.url = url;
            this.bytesPerSecondLimit = bytesPerSecondLimit;
        }

        /// <summary>
        /// Never throws for a failed or cancelled download: it ends with exactly one of onComplete,
        /// onStop or onFail. onPause is not called; a pause is a cancel, reported by onStop, and
        /// the partial file is kept for the next resume.
        /// </summary>
        public async Task DownloadFileAsync(string savePath, DownloadStartCallback onStart, DownloadStopCallback onStop, DownloadPauseCallback onPause, DownloadProgressCallback onProgress, DownloadCompleteCallback onComplete, DownloadFailedCallback onFail, CancellationToken cancellationToken = default, bool resume = true)
        {
            Exception failure = null;
            bool stopped = false;
            try
            {
                await DownloadAsync(savePath, onStart, onProgress, cancellationToken, resume);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                stopped = true;
            }
            catch (Exception ex)
            {
                failure = ex;
            }

            // The final callback runs outside the try, so its own exception is not taken for a
            // download failure.
            if (stopped)
            {
                RennevexLogger.InfoLog($"Download stopped {DownloadTaskId} : {url}", "FileDownloader");
                onStop?.Invoke(DownloadTaskId);
            }
            else if (failure != null)
            {
                RennevexLogger.ErrorLog($"Download failed {DownloadTaskId} : {url} - {failure.Message}", "FileDownloader");
                onFail?.Invoke(DownloadTaskId, failure);
            }
            else
            {
                RennevexLogger.DebugLog($"Download complete {DownloadTaskId} : {savePath}", "FileDownloader");
                onComplete?.Invoke(DownloadTaskId, savePath);
            }
        }

        private async Task DownloadAsync(string savePath, DownloadStartCallback onStart, DownloadProgressCallback onProgress, CancellationToken cancellationToken, bool resume)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(savePath)));

            long existingBytes = resume && File.Exists(savePath) ? new FileInfo(savePath).Length : 0;
            cancellationToken.ThrowIfCancellationRequested();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (existingBytes > 0)
            {
                // Sends "Range: bytes=n-".
                request.AddRange(existingBytes);
            }

            // Aborting the request ends a pending connect or read when the token fires.
            using (cancellationToken.Register(() => request.Abort()))
            using (HttpWebResponse response = await GetResponseAsync(request, existingBytes))
            {
                onStart?.Invoke(DownloadTaskId);
                if (response == null)
                {
                    RennevexLogger.DebugLog($"File already whole : {savePath}", "FileDownloader");
                    return;
                }

                // 206 continues the partial file; any other success starts it over.
                bool append = response.StatusCode == HttpStatusCode.PartialContent;
                long fileBytes = append ? existingBytes : 0;
                long totalBytes = response.ContentLength >= 0 ? fileBytes + response.ContentLength : -1;

                using (Stream responseStream = response.GetResponseStream())
                using (FileStream fileStream = new FileStream(savePath, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, BufferSize, true))
                {
                    byte[] buffer = new byte[BufferSize];
                    Stopwatch clock = Stopwatch.StartNew();
                    long receivedBytes = 0;
                    long unreportedBytes = 0;
                    long lastReportMs = 0;
                    int read;
                    while ((read = await responseStream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                    {
                        await fileStream.WriteAsync(buffer, 0, read, cancellationToken);
                        fileBytes += read;
                        receivedBytes += read;
                        unreportedBytes += read;

                        if (clock.ElapsedMilliseconds - lastReportMs >= ProgressIntervalMs)
                        {
                            onProgress?.Invoke(DownloadTaskId, GetPercent(fileBytes, totalBytes), unreportedBytes);
                            unreportedBytes = 0;
                            lastReportMs = clock.ElapsedMilliseconds;
                        }

                        if (bytesPerSecondLimit > 0)
                        {
                            // Wait until the average speed of this call is back under the limit.
                            long aheadMs = receivedBytes * 1000 / bytesPerSecondLimit - clock.ElapsedMilliseconds;
                            if (aheadMs > 0)
                            {
                                await Task.Delay(TimeSpan.FromMilliseconds(aheadMs), cancellationToken);
                            }
                        }
                    }

                    await fileStream.FlushAsync(cancellationToken);
                    if (unreportedBytes > 0)
                    {
                        onProgress?.Invoke(DownloadTaskId, GetPercent(fileBytes, totalBytes), unreportedBytes);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for a 416 reply to a range request, which means the file is already whole.
        /// Any other error status throws its WebException.
        /// </summary>
        private static async Task<HttpWebResponse> GetResponseAsync(HttpWebRequest request, long existingBytes)
        {
            try
            {
                return (HttpWebResponse)await request.GetResponseAsync();
            }
            catch (WebException ex) when (existingBytes > 0 && ex.Response is HttpWebResponse errorResponse && errorResponse.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable)
            {
                errorResponse.Dispose();
                return null;
            }
        }

        private static int GetPercent(long fileBytes, long totalBytes)
        {
            return totalBytes > 0 ? (int)(fileBytes * 100 / totalBytes) : 0;
        }
    }
}
