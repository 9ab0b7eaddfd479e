/*
 * Downloads files over HTTP(S) through libcurl's multi interface, running many transfers on one
 * background thread. A caller adds a task, which only records URL, path and resume offset under a
 * GUID id, attaches callbacks, then starts it. Starting builds an easy handle, opens the target
 * file, pins the task with a GCHandle whose pointer libcurl hands back to the write and progress
 * callbacks, adds the handle to the shared multi handle and launches the worker thread if none is
 * running. The worker drives curl_multi_perform every 100 ms under curlLock, releases finished
 * transfers, reports their results and exits once nothing is left to run. Pausing flags the task
 * so its next write aborts the transfer; stopping releases it at once.
 */
using Rennevex.Common.Util;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Rennevex.Launcher.Source.Download;

internal class CurlMultiDownloader
{
    /// <summary>
    /// Progress is a percentage from 0 to 100 and speed is bytes per second averaged since the task
    /// started. Total and downloaded sizes are in bytes, and both include ResumeOffset.
    /// </summary>
    public delegate void DownloadProgressCallback(string taskId, double progress, double speed, double totalSize, double downloadedSize);

    /// <summary>
    /// success is true only for curl result 0, and errorMessage is then empty; otherwise it reads
    /// "curl error" followed by the numeric code.
    /// </summary>
    public delegate void DownloadCompleteCallback(string taskId, bool success, string errorMessage);

    /// <summary>
    /// Raised by StartDownloadTask once the easy handle is in the multi handle.
    /// </summary>
    public delegate void DownloadStartCallback(string taskId);

    /// <summary>
    /// Raised by both PauseDownloadTask and StopDownloadTask.
    /// </summary>
    public delegate void DownloadStopCallback(string taskId);

    /// <summary>
    /// libcurl's write function returns the number of bytes it took; any value other than size *
    /// nmemb makes libcurl abort the transfer with a write error.
    /// </summary>
    private delegate int WriteCallback(IntPtr ptr, uint size, uint nmemb, IntPtr userData);

    /// <summary>
    /// libcurl's progress function receives byte counts for this transfer only; returning non-zero
    /// aborts the transfer, and 0 lets it go on.
    /// </summary>
    private delegate int ProgressCallback(
        IntPtr clientp,
        double dltotal,
        double dlnow,
        double ultotal,
        double ulnow
    );

    /// <summary>
    /// Option numbers are libcurl's type base plus an index: 10000 for pointer or string values,
    /// 20000 for function pointers, 30000 for 64-bit curl_off_t values, and none for long values.
    /// A C long has 32 bits on Windows, so a resume offset goes as a curl_off_t.
    /// </summary>
    private enum CURLoption
    {
        CURLOPT_URL = 10000 + 2, // 输入网址
        CURLOPT_WRITEFUNCTION = 20000 + 11, // 输出（数据写入）的回调函数
        CURLOPT_WRITEDATA = 10000 + 1, // 应用程序可设置这个选项以指定 write 回调函数的第四个参数值
        CURLOPT_PROGRESSFUNCTION = 20000 + 56, // 进度条的回调函数
        CURLOPT_PROGRESSDATA = 10000 + 57, // 设置进度的数据
        CURLOPT_NOPROGRESS = 43, // 为 0 表示开启进度表，为 1 表示屏蔽进度表
        CURLOPT_FOLLOWLOCATION = 52, // 设置重定位URL
        CURLOPT_MAXREDIRS = 68, // 最大重定向次数
        CURLOPT_SSL_VERIFYPEER = 64, // 设置为 1 检查证书的真实性
        CURLOPT_SSL_VERIFYHOST = 81, // 设置为 1，检查服务器SSL证书中是否存在一个公用名(common name)
        CURLOPT_TIMEOUT = 13,
        CURLOPT_CONNECTTIMEOUT = 78,
        CURLOPT_LOW_SPEED_LIMIT = 19,
        CURLOPT_LOW_SPEED_TIME = 20,
        CURLOPT_USERAGENT = 10018,
        CURLOPT_RANGE = 10007,
        CURLOPT_RESUME_FROM_LARGE = 30000 + 116,
        CURLOPT_FAILONERROR = 45
    }

    /// <summary>
    /// Info ids are a type base plus an index: 0x200000 (2097152) for long results and 0x100000
    /// (1048576) for double results, so 2097152 + 2 gives 2097154.
    /// </summary>
    private enum CURLINFO
    {
        CURLINFO_RESPONSE_CODE = 2097154,
        CURLINFO_TOTAL_TIME = 1048590,
        CURLINFO_SPEED_DOWNLOAD = 1048593
    }

    /// <summary>
    /// These are values from libcurl's CURLMSG and CURLMcode: DONE marks a finished transfer, and
    /// CALL_MULTI_PERFORM asks the caller to call curl_multi_perform again at once.
    /// </summary>
    private const int CURLMSG_DONE = 1;
    private const int CURLM_OK = 0;
    private const int CURLM_CALL_MULTI_PERFORM = -1;

    /// <summary>
    /// One multi handle serves every task of this instance; it is made in the constructor and
    /// cleaned up at process exit.
    /// </summary>
    private IntPtr multiHandle;
    // The multi handle and the task map are not thread-safe: every use takes this lock.
    private readonly object curlLock = new object();
    /// <summary>
    /// Keyed by the GUID string from AddDownloadTask. This class never removes entries, so an ended
    /// task can still be found and started again.
    /// </summary>
    private Dictionary<string, DownloadTask> tasks;
    /// <summary>
    /// Set when the worker thread is launched. The loop clears it when nothing is left to run, and
    /// StopAllDownloads clears it to make the loop exit.
    /// </summary>
    private bool isRunning;
    private Thread workerThread;

    /// <summary>
    /// Sums the bytes written by every task of this instance, across all write callbacks.
    /// </summary>
    private long fileSizeTotal = 0;

    /// <summary>
    /// Every import binds to libcurl-x64.dll with the C calling convention.
    /// </summary>
    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi,
        EntryPoint = "curl_global_init")]
    private static extern IntPtr curl_global_init(int flags);

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_global_cleanup")]
    private static extern void curl_global_cleanup();

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_multi_init")]
    private static extern IntPtr curl_multi_init();

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_multi_cleanup")]
    private static extern int curl_multi_cleanup(IntPtr multiHandle);

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_multi_add_handle")]
    private static extern int curl_multi_add_handle(IntPtr multiHandle, IntPtr easyHandle);

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_multi_remove_handle")]
    private static extern int curl_multi_remove_handle(IntPtr multiHandle, IntPtr easyHandle);

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_multi_perform")]
    private static extern int curl_multi_perform(IntPtr multiHandle, out int runningHandles);

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_multi_info_read")]
    private static extern IntPtr curl_multi_info_read(IntPtr multiHandle, out int messagesInQueue);

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_easy_init")]
    private static extern IntPtr curl_easy_init();

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_easy_cleanup")]
    private static extern void curl_easy_cleanup(IntPtr easyHandle);

    /// <summary>
    /// curl_easy_setopt is variadic in C, so each overload passes one kind of value. Strings go as
    /// ANSI char pointers, and the delegate overloads go as native function pointers.
    /// </summary>
    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_easy_setopt",
        CharSet = CharSet.Ansi)]
    private static extern int curl_easy_setopt(IntPtr easyHandle, CURLoption option, string value);

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_easy_setopt")]
    private static extern int curl_easy_setopt(IntPtr easyHandle, CURLoption option, long value);

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_easy_setopt")]
    private static extern int curl_easy_setopt(IntPtr easyHandle, CURLoption option, IntPtr value);

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_easy_setopt")]
    private static extern int curl_easy_setopt(IntPtr easyHandle, CURLoption option, WriteCallback callback);

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_easy_setopt")]
    private static extern int curl_easy_setopt(IntPtr easyHandle, CURLoption option, ProgressCallback callback);

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_easy_getinfo")]
    private static extern int curl_easy_getinfo(IntPtr easyHandle, CURLINFO info, out double value);

    [DllImport("libcurl-x64.dll", CallingConvention = CallingConvention.Cdecl, EntryPoint = "curl_easy_getinfo_string")]
    private static extern int curl_easy_getinfo_string(IntPtr easyHandle, CURLINFO info, out string value);

    /// <summary>
    /// Compared with fileSizeTotal only to write a log line.
    /// </summary>
    private long fileSizeTotal_real = 3127536424;

    /// <summary>
    /// Global libcurl setup runs before the multi handle is made. At process exit all tasks are
    /// stopped first, so their easy handles leave the multi handle before it and the global state
    /// are cleaned up.
    /// </summary>
    public CurlMultiDownloader()
    {
        curl_global_init(0);
        multiHandle = curl_multi_init();
        tasks = new Dictionary<string, DownloadTask>();
        isRunning = false;

        AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
        {
            StopAllDownloads();
            curl_multi_cleanup(multiHandle);
            curl_global_cleanup();
        };
    }

    /// <summary>
    /// Only records the task: no handle, file or network work happens until StartDownloadTask. The
    /// returned GUID string is the id that every other method takes.
    /// </summary>
    public string AddDownloadTask(string url, string filePath, long resumeOffset = 0)
    {
        var taskId = Guid.NewGuid().ToString();
        var task = new DownloadTask
        {
            TaskId = taskId,
            Url = url,
            FilePath = filePath,
            ResumeOffset = resumeOffset,
            IsPaused = false
        };
        lock (curlLock)
        {
            tasks[taskId] = task;
        }
        return taskId;
    }


    /// <summary>
    /// Unknown ids are ignored. Call this before StartDownloadTask, because starting invokes
    /// StartCallback at once.
    /// </summary>
    public void SetTaskCallbacks(string taskId, DownloadProgressCallback progressCallback,
        DownloadCompleteCallback completeCallback, DownloadStartCallback startCallback,
        DownloadStopCallback stopCallback)
    {
        if (tasks.TryGetValue(taskId, out var task))
        {
            task.ProgressCallback = progressCallback;
            task.CompleteCallback = completeCallback;
            task.StartCallback = startCallback;
            task.StopCallback = stopCallback;
        }
    }

    /// <summary>
    /// Returns false for an unknown id or any failure during setup. Returns true when the transfer
    /// was queued or is already running.
    /// </summary>
    public bool StartDownloadTask(string taskId)
    {
        if (!tasks.TryGetValue(taskId, out var task)) return false;

        // A non-zero handle means the task is already started, so a second call changes nothing.
        if (task.EasyHandle != IntPtr.Zero) return true;

        try
        {
            task.EasyHandle = curl_easy_init();
            if (task.EasyHandle == IntPtr.Zero) return false;

            curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_URL, task.Url);

            var directory = Path.GetDirectoryName(task.FilePath);
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);

            // With an offset, libcurl asks the server for bytes from that position and the file is
            // opened for appending. Otherwise the file is created, or truncated if it exists.
            if (task.ResumeOffset > 0)
            {
                curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_RESUME_FROM_LARGE, task.ResumeOffset);
                task.FileStream = new FileStream(task.FilePath, FileMode.Append, FileAccess.Write, FileShare.None);
            }
            else
            {
                task.FileStream = new FileStream(task.FilePath, FileMode.Create, FileAccess.Write, FileShare.None);
            }

            // Runs on the worker thread inside curl_multi_perform, so it executes while curlLock
            // is held.
            WriteCallback writeFunction = (ptr, size, nmemb, userData) =>
            {
                if (userData == IntPtr.Zero) return 0;

                // userData is the GCHandle pointer set through CURLOPT_WRITEDATA below, turned
                // back into the task.
                var handle = GCHandle.FromIntPtr(userData);
                var task = (DownloadTask)handle.Target;
                if (task.IsPaused) return 0; // 停止写入，终止传输

                uint totalSize = size * nmemb;
                if (totalSize == 0) return 0;


                try
                {
                    if (task.FileStream != null)
                    {
                        // The native buffer is copied into a managed array before writing, and
                        // each chunk is flushed so the file on disk matches what was received.
                        var data = new byte[totalSize];
                        Marshal.Copy(ptr, data, 0, (int)totalSize);
                        RennevexLogger.InfoLog($"写入文件: {task.FilePath}, 字节数: {totalSize}", "");
                        fileSizeTotal += totalSize;
                        task.FileStream.Write(data, 0, Convert.ToInt32(totalSize));
                        task.FileStream.Flush();
                        
                    }

                    if (fileSizeTotal == fileSizeTotal_real)
                    {
                        RennevexLogger.InfoLog("下载完成----------》", "");
                    }
                    // Returning the full chunk size keeps the transfer going; the catch returns 0,
                    // which aborts it.
                    return Convert.ToInt32(totalSize);
                }
                catch (Exception ex)
                {
                    RennevexLogger.ErrorLog($"写入文件时出错: {ex.Message}", "");
                    return 0;
                }
            };

            // Also runs on the worker thread during curl_multi_perform, with clientp set through
            // CURLOPT_PROGRESSDATA.
            ProgressCallback progress = (clientp, dltotal, dlnow, ultotal, ulnow) =>
            {
                if (clientp == IntPtr.Zero) return 0;

                var handle = GCHandle.FromIntPtr(clientp);
                var task = (DownloadTask)handle.Target;
                // Returning 0 here does not stop a paused transfer; that happens in the write
                // callback.
                if (task.IsPaused) return 0;

                if (task.ProgressCallback != null)
                {
                    // dltotal and dlnow count this transfer only, so the offset is added to both.
                    // Example: offset 100, dltotal 900 and dlnow 450 give 550 / 1000 * 100 = 55.
                    // Before the size is known, dltotal is 0 and percent stays 0.
                    double percent = dltotal > 0 ? (dlnow + task.ResumeOffset) / (dltotal + task.ResumeOffset) * 100 : 0;
                    double total = dltotal + task.ResumeOffset;
                    double now = dlnow + task.ResumeOffset;
                    double elapsed = (DateTime.Now - task.StartTime).TotalSeconds;
                    // This is an average: bytes including the offset, divided by seconds since
                    // StartTime. For example, 550 bytes after 2 seconds gives 275.
                    double speed = elapsed > 0 ? now / elapsed : 0;
                    
                    RennevexLogger.ErrorLog($"下载百分比: {percent}", "");
                    RennevexLogger.ErrorLog($"下载大小: {now}", "");
                    RennevexLogger.ErrorLog($"下载总大小: {total}", "");
                    RennevexLogger.ErrorLog($"下载剩余时间: {elapsed}", "");
                    RennevexLogger.ErrorLog($"下载速度: {speed}", "");
                    task.ProgressCallback(task.TaskId, percent, speed, total, now);
                }

                return 0;
            };

            // Pins the task so the callbacks can reach it; ReleaseTask frees this handle.
            var handle = GCHandle.Alloc(task);
            task.Handle = handle;
            var clientData = GCHandle.ToIntPtr(handle);
            // libcurl keeps only the native entry points: the task holds both delegates so they
            // are not collected while the transfer runs.
            task.WriteFunction = writeFunction;
            task.ProgressFunction = progress;

            curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_WRITEFUNCTION, writeFunction);
            curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_WRITEDATA, clientData);
            // 0 turns the progress function on; libcurl does not call it otherwise.
            curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_NOPROGRESS, 0);
            curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_PROGRESSFUNCTION, progress);
            curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_PROGRESSDATA, clientData);
            curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_FOLLOWLOCATION, 1);
            // An HTTP error reply fails the transfer instead of being saved as the file.
            curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_FAILONERROR, 1);
            curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_MAXREDIRS, 5);
            curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_SSL_VERIFYPEER, 1);
            // 2 makes libcurl check that the certificate matches the host name.
            curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_SSL_VERIFYHOST, 2);
            // A stalled transfer, below 1 byte per second for 300 seconds, is aborted. There is no
            // whole-transfer limit, so a large package that is still arriving is not cut off.
            curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_LOW_SPEED_LIMIT, 1);
            curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_LOW_SPEED_TIME, 300);
            curl_easy_setopt(task.EasyHandle, CURLoption.CURLOPT_USERAGENT, "Mozilla/5.0");

            // The worker may be inside curl_multi_perform, so adding the handle waits for
            // curlLock.
            lock (curlLock)
            {
                curl_multi_add_handle(multiHandle, task.EasyHandle);
            }
            // Set after the handle is queued; the progress callback measures speed from this time.
            task.StartTime = DateTime.Now;
            task.StartCallback?.Invoke(task.TaskId);

            // One worker thread runs at a time. After the loop exits on its own, the next start
            // launches a new one.
            if (!isRunning)
            {
                isRunning = true;
                workerThread = new Thread(RunDownloadLoop);
                workerThread.IsBackground = true;
                workerThread.Start();
            }

            return true;
        }
        catch (Exception)
        {
            // Undoes the partial setup so EasyHandle is zero again and a later start retries from
            // scratch.
            if (task.EasyHandle != IntPtr.Zero)
            {
                curl_easy_cleanup(task.EasyHandle);
                task.EasyHandle = IntPtr.Zero;
            }

            task.FileStream?.Close();
            task.FileStream = null;
            return false;
        }
    }

    /// <summary>
    /// Only sets the flag. The transfer then ends on its next callback, and the worker releases its
    /// handle and file.
    /// </summary>
    public void PauseDownloadTask(string taskId)
    {
        if (tasks.TryGetValue(taskId, out var task))
        {
            task.IsPaused = true;
            // Raised at once, before libcurl has actually ended the transfer.
            task.StopCallback?.Invoke(task.TaskId);
        }
    }

    /// <summary>
    /// Releases the task at once under the lock. EasyHandle is zero afterwards, so any later DONE
    /// message matches no task and CompleteCallback is not raised.
    /// </summary>
    public void StopDownloadTask(string taskId)
    {
        if (tasks.TryGetValue(taskId, out var task))
        {
            lock (curlLock)
            {
                ReleaseTask(task);
            }
            task.StopCallback?.Invoke(task.TaskId);
        }
    }

    /// <summary>
    /// Takes the task's easy handle out of the multi handle and frees it, unpins the task and
    /// closes its file. Callers hold curlLock.
    /// </summary>
    private void ReleaseTask(DownloadTask task)
    {
        if (task.EasyHandle != IntPtr.Zero)
        {
            curl_multi_remove_handle(multiHandle, task.EasyHandle);
            curl_easy_cleanup(task.EasyHandle);
            task.EasyHandle = IntPtr.Zero;
        }
        // IsAllocated keeps a repeated release, such as a second stop, from freeing the handle
        // twice.
        if (task.Handle.IsAllocated) task.Handle.Free();

        task.FileStream?.Close();
        task.FileStream = null;
    }

    /// <summary>
    /// isRunning is cleared first so the worker leaves its loop after the current pass. Ids are
    /// copied under the lock so the loop does not enumerate the dictionary while other threads add
    /// tasks. The wait for the worker lasts at most one second.
    /// </summary>
    public void StopAllDownloads()
    {
        isRunning = false;
        List<string> taskIds;
        lock (curlLock) taskIds = new List<string>(tasks.Keys);
        foreach (var taskId in taskIds)
            StopDownloadTask(taskId);
        workerThread?.Join(1000);
    }

    /// <summary>
    /// Each pass holds curlLock while it drives all transfers and gathers finished ones. It then
    /// sleeps 100 ms outside the lock so other threads can add, start or stop tasks.
    /// </summary>
    private void RunDownloadLoop()
    {
        while (isRunning)
        {
            int runningHandles;
            int mc;
            lock (curlLock)
            {
                do
                {
                    mc = curl_multi_perform(multiHandle, out runningHandles);
                } while (mc == CURLM_CALL_MULTI_PERFORM);

                CheckCompletedTasks();

                // The loop exits when libcurl has no running transfers and no task still holds an
                // unpaused handle. Clearing isRunning lets the next start launch a new thread.
                if (runningHandles == 0 && !CheckAnyTaskActive())
                {
                    isRunning = false;
                    break;
                }
            }

            Thread.Sleep(100);
        }
    }

    /// <summary>
    /// Called under curlLock from the loop. A paused task does not count, even while its handle is
    /// still queued.
    /// </summary>
    private bool CheckAnyTaskActive()
    {
        foreach (var task in tasks.Values)
            if (task.EasyHandle != IntPtr.Zero && !task.IsPaused)
                return true;
        return false;
    }

    /// <summary>
    /// Reads messages until the queue is empty. A finished transfer (CURLMsg: msg, easy handle,
    /// then its CURLcode) leaves the multi handle, closes its file and reports its result.
    /// </summary>
    private void CheckCompletedTasks()
    {
        int msgCount;
        IntPtr msgPtr;

        do
        {
            msgPtr = curl_multi_info_read(multiHandle, out msgCount);
            // continue in a do-while jumps to the condition, so messages other than DONE are
            // skipped and reading goes on until the queue returns zero.
            if (msgPtr == IntPtr.Zero || Marshal.ReadInt32(msgPtr) != CURLMSG_DONE) continue;
            // CURLMsg starts with an int message kind padded to pointer size, then the easy
            // handle, then the result. On 64-bit, the handle sits at offset 8 and the result at
            // offset 16.
            IntPtr easyHandle = Marshal.ReadIntPtr(msgPtr, IntPtr.Size);
            int result = Marshal.ReadInt32(msgPtr, IntPtr.Size * 2);
            // Tasks are matched by easy handle; a released or stopped task has a zero handle and
            // never matches.
            foreach (var task in tasks.Values)
            {
                if (task.EasyHandle != easyHandle) continue;
                ReleaseTask(task);
                // A paused task ends here too, through its write callback, but is not reported.
                if (!task.IsPaused) task.CompleteCallback?.Invoke(task.TaskId, result == 0, result == 0 ? "" : $"curl error {result}");
                break;
            }
        } while (msgPtr != IntPtr.Zero);
    }

    /// <summary>
    /// Holds per-task state. EasyHandle is non-zero exactly while the task is started and not yet
    /// stopped or finished.
    /// </summary>
    private class DownloadTask
    {
        public string TaskId { get; set; }
        public string Url { get; set; }
        public string FilePath { get; set; }
        public IntPtr EasyHandle { get; set; }
        // A field, not a property: Free() must clear the stored handle itself, so that a second
        // release does not free it again.
        public GCHandle Handle;
        public FileStream FileStream { get; set; }
        public WriteCallback WriteFunction { get; set; }
        public ProgressCallback ProgressFunction { get; set; }
        /// <summary>
        /// Counts bytes already on disk. Progress and sizes add it, and a non-zero value makes the
        /// start open the file for appending.
        /// </summary>
        public long ResumeOffset { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Read by both callbacks on the worker thread and set by PauseDownloadTask on the caller's
        /// thread.
        /// </summary>
        public bool IsPaused { get; set; }
        public DownloadProgressCallback ProgressCallback { get; set; }
        public DownloadCompleteCallback CompleteCallback { get; set; }
        public DownloadStartCallback StartCallback { get; set; }
        public DownloadStopCallback StopCallback { get; set; }
    }
}
