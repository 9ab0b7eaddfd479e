/*
 * Abstract base for downloaders. It holds the callbacks a caller sets for progress, start, pause,
 * finish and error, shared byte and task counters, a concurrency limit and a cancellation source.
 * It also declares the lifecycle methods that subclasses implement, and offers a helper that runs
 * an action on the UI thread.
 */
using Rennevex.Launcher.Source.Game;
using System;
using System.Threading;
using System.Windows.Forms;

namespace Rennevex.Launcher.Source.Download;

internal abstract class DownloadInterface
{
    /// <summary>
    /// Progress for the UI: bytes received, a percentage, bytes per second and an optional total
    /// size that defaults to 0.
    /// </summary>
    public delegate void ProgressPerSecondCallback(
        long bytesReceived,
        double progress,
        double speedBytesPerSecond,
        long totleSize = 0
    );

    public delegate void MultiDownloadFinishCallback();

    public delegate void MultiDownloadErrorCallback(string taskId, string msg);

    public delegate void MultiDownloadPauseCallback();
    public delegate void MultiDownloadStartCallback(long bytesReceived, double progress, double speedBytesPerSecond , long totleSize=0);
    
    public bool Is_Downloading { get; set; }
    public bool Is_ByteWriteToFile = false;

    public ProgressPerSecondCallback progressPerSecondCallback { set; get; }
    public MultiDownloadFinishCallback downloadFinishCallback { set; get; }
    public MultiDownloadErrorCallback downloadErrorCallback { set; get; }
    public MultiDownloadPauseCallback downloadPauseCallback { set; get; }

    public MultiDownloadStartCallback downloadStartCallback { set; get; }
    /// <summary>
    /// Two thirds of the logical cores, capped at 15. With 8 cores, 16/3 = 5; with 32 cores, 21 is
    /// capped to 15; with 1 core 2/3 = 0 is raised to 1, so a queue still starts its tasks.
    /// </summary>
    protected int maxConcurrency = Math.Max(1, Math.Min(15, (Environment.ProcessorCount * 2) / 3));

    protected long bytesTotal;
    protected long bytesReceived;
    protected long bytesZip;
    protected long bytesLastSecond;

    protected GameVersionInfo m_gameVersionInfo;

    protected int downloadCompleteCount;
    protected int downloadTotalCount;

    protected CancellationTokenSource _downloadCts;

    public abstract void StartDownload(GameVersionInfo gameVersionInfo);
    public abstract void Reset();
    public abstract void PreStart();
    public abstract void StopDownload();
    public abstract void CloseDownload();

    /// <summary>
    /// Control.Invoke blocks the caller until the first open form's UI thread has run the action.
    /// With no open form, the action runs on the calling thread.
    /// </summary>
    public void InvokeOnUiThread(Action action)
    {
        if (Application.OpenForms.Count > 0)
            Application.OpenForms[0].Invoke(action);
        else
            action();
    }
}
