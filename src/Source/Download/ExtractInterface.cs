/*
 * Abstract base for extractors, parallel to DownloadInterface. It holds the callbacks a caller
 * sets for extraction progress, start, pause, finish and error, along with a concurrency limit and
 * an IsWorking flag. It declares start and stop methods for subclasses to implement.
 */
using Rennevex.Launcher.Source.Game;
using System;

namespace Rennevex.Launcher.Source.Download;

internal abstract class ExtractInterface
{
    /// <summary>
    /// Progress is a single value, with no byte counts, unlike the download progress callback.
    /// </summary>
    public delegate void MultiUnZipProgressCallback(double progress);

    public delegate void MultiUnZipFinishCallback();

    public delegate void MultiUnzipErrorCallback(string taskId, string msg);

    public delegate void MultiUnzipPauseCallback();

    public delegate void MultiUnzipStartCallback();

    /// <summary>
    /// Same rule as DownloadInterface: two thirds of the cores, at most 15, and at least 1 on a
    /// single-core machine.
    /// </summary>
    protected int maxConcurrency = Math.Max(1, Math.Min(15, (Environment.ProcessorCount * 2) / 3));
    public MultiUnZipProgressCallback multiUnZipProgressCallback { set; get; }
    public MultiUnZipFinishCallback multiUnZipFinishCallback { set; get; }
    public MultiUnzipErrorCallback multiUnzipErrorCallback { set; get; }
    public MultiUnzipPauseCallback multiUnzipPauseCallback { set; get; }
    public MultiUnzipStartCallback multiUnzipStartCallback { set; get; }

    public bool IsWorking { set; get; }

    public abstract void StartExtract(GameVersionInfo gameVersionInfo);
    public abstract void StopExtract();
}
