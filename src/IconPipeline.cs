/*
 * Loads icon textures from disk for hot reload without blocking the main thread. Tick is called
 * per key on the main thread. It drains finished jobs and, when no job is in flight and the key's
 * cool-down has passed, queues a probe of the file on the job runner. A probe that the reload
 * state judges as Reload starts a background read. A later Tick turns the bytes into a texture
 * through the sink, installs it and releases the previous texture. Results whose generation or
 * path no longer match are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SelroTra.GTFOKillFeed;

/// <summary>
/// Default runner that queues each job on the .NET thread pool and swallows any exception that
/// escapes the job.
/// </summary>
internal sealed class ThreadPoolIconJobRunner : IIconJobRunner
{
    internal static readonly ThreadPoolIconJobRunner Instance = new ThreadPoolIconJobRunner();

    public void Run(Action job)
    {
        if (job == null) return;
        System.Threading.ThreadPool.QueueUserWorkItem(_ =>
        {
            try { job(); }
            catch { /* the pipeline traps its own exceptions; this guards a broken sink */ }
        });
    }
}

/// <summary>
/// Async icon hot reload. The main thread calls <see cref="Tick"/> and never
/// blocks on file I/O: the probe and the read (up to 8 MiB) run on the job
/// runner, and decoding through the sink runs on the main thread later. One job
/// per pipeline is in flight at a time; results are applied only when their
/// generation and path still match. Textures are kept as opaque objects.
/// </summary>
internal sealed class IconPipeline
{
    internal const long MaxIconBytes = 8L * 1024L * 1024L;
    /// <summary>
    /// Caps how many finished jobs one Tick applies, which bounds the decode work done per call.
    /// </summary>
    private const int MaxResultsPerTick = 4;

    private readonly IIconIo _io;
    private readonly IIconSink _sink;
    private readonly IIconJobRunner _runner;
    private readonly Action<string> _warn;
    /// <summary>
    /// Only the main thread reads or writes this map; the job lambdas never touch it, so it has no
    /// lock.
    /// </summary>
    private readonly Dictionary<string, Slot> _slots = new Dictionary<string, Slot>();
    /// <summary>
    /// Worker threads enqueue results under _gate and the main thread dequeues them under the same
    /// lock.
    /// </summary>
    private readonly Queue<Job> _done = new Queue<Job>();
    private readonly object _gate = new object();
    private bool _inFlight;
    /// <summary>
    /// All keys share this counter. A path change for any key bumps it, so a job in flight for
    /// another key is dropped too, and that key probes again once its cool-down ends.
    /// </summary>
    private int _generation;

    internal IconPipeline(IIconIo io, IIconSink sink, IIconJobRunner runner, Action<string> warn)
    {
        _io = io;
        _sink = sink;
        _runner = runner ?? ThreadPoolIconJobRunner.Instance;
        _warn = warn;
    }

    internal bool InFlight
    {
        get { lock (_gate) return _inFlight; }
    }

    internal object Texture(string key)
    {
        return key != null && _slots.TryGetValue(key, out var slot) ? slot.Texture : null;
    }

    internal string LoadedPath(string key)
    {
        return key != null && _slots.TryGetValue(key, out var slot) ? slot.LoadedPath : null;
    }

    internal int FailureCount(string key)
    {
        return key != null && _slots.TryGetValue(key, out var slot) ? slot.State.Failures : 0;
    }

    internal int SlotCount => _slots.Count;

    /// <summary>Main thread only. Never blocks.</summary>
    internal void Tick(string key, string path, float now)
    {
        if (string.IsNullOrWhiteSpace(key)) return;
        var slot = SlotFor(key);
        // Draining comes before the in-flight check, so a job that finished since the last tick
        // frees the pipeline, or starts its read, within this same call.
        DrainResults(now);
        if (string.IsNullOrWhiteSpace(path)) return;
        // A changed path starts a new generation so results for the old path are dropped.
        if (!string.Equals(slot.State.Path, path, StringComparison.Ordinal))
            GenerationFor(key, path);
        // Only one probe or read runs at a time across every key, so the other keys wait their
        // turn.
        if (_inFlight) return;

        if (!HotReloadPolicy.ShouldProbe(now, slot.NextProbeAt)) return;
        if (TeammateMarkPolicy.IsNetworkPath(path))
        {
            // The refusal is logged at most once until a load succeeds, and the path is checked
            // again every five seconds.
            WarnOnce(slot, "network icon path refused: " + HotReloadPolicy.SafeFileName(path));
            slot.NextProbeAt = now + 5f;
            return;
        }
        // Cool-down is at least half a second so polling never spins on a
        // missing file; the retry delay takes over after repeated failures.
        slot.NextProbeAt = now + ProbeInterval(slot.State);
        StartProbe(key, path);
    }

    private static float ProbeInterval(AssetReloadState state)
    {
        // Takes the larger of the retry delay and the fixed probe period; there is no retry delay
        // while the failure count is zero.
        float retry = state.Failures <= 0 ? 0f : AssetReloadState.RetryDelay(state.Failures);
        return retry > HotReloadPolicy.FileProbeSeconds ? retry : HotReloadPolicy.FileProbeSeconds;
    }

    private Slot SlotFor(string key)
    {
        if (!_slots.TryGetValue(key, out var slot))
        {
            slot = new Slot();
            _slots[key] = slot;
        }

        return slot;
    }

    private void StartProbe(string key, string path)
    {
        int generation = GenerationFor(key, path);
        // Set on the main thread before the job is queued, so the next Tick cannot start a second
        // job even if the runner has not yet picked this one up.
        lock (_gate) _inFlight = true;
        _runner.Run(() =>
        {
            var job = new Job { Key = key, Path = path, Generation = generation };
            try
            {
                job.Ok = _io.TryProbe(path, out var writeUtc, out var length, out var error);
                job.WriteUtc = writeUtc;
                job.Length = length;
                job.Error = error;
            }
            catch (Exception ex)
            {
                job.Ok = false;
                job.Error = ex.GetType().Name;
            }

            Complete(job);
        });
    }

    private void StartRead(string key, string path, DateTime writeUtc, long length)
    {
        int generation = GenerationFor(key, path);
        var slot = SlotFor(key);
        slot.PendingWriteUtc = writeUtc;
        slot.PendingLength = length;
        lock (_gate) _inFlight = true;
        _runner.Run(() =>
        {
            var job = new Job { Key = key, Path = path, ReadPhase = true, Generation = generation };
            try
            {
                job.Bytes = _io.TryRead(path, MaxIconBytes, out var error);
                job.Error = error;
                // A null or empty read counts as a failure even when the IO reported no error
                // text.
                job.Ok = job.Bytes != null && job.Bytes.Length > 0;
            }
            catch (Exception ex)
            {
                job.Ok = false;
                job.Error = ex.GetType().Name;
            }

            Complete(job);
        });
    }

    private void Complete(Job job)
    {
        lock (_gate)
        {
            _inFlight = false;
            // At most 32 results wait here. A result beyond that is discarded, but the in-flight
            // flag is still cleared, so probing resumes.
            if (_done.Count < 32) _done.Enqueue(job);
        }
    }

    /// <summary>Main thread only.</summary>
    private int GenerationFor(string key, string path)
    {
        var slot = SlotFor(key);
        if (!string.Equals(slot.State.Path, path, StringComparison.Ordinal))
        {
            _generation++;
            // A new path resets the slot's reload state and records the path that later results
            // are matched against.
            slot.State.Reset();
            slot.State.Path = path;
        }

        return _generation;
    }

    private void DrainResults(float now)
    {
        for (int i = 0; i < MaxResultsPerTick; i++)
        {
            Job job;
            lock (_gate)
            {
                if (_done.Count == 0) break;
                job = _done.Dequeue();
            }

            if (job == null || job.Key == null) continue;
            var slot = SlotFor(job.Key);
            // A stale result, from an older generation or from a path this key has since left, is
            // skipped and the slot is not touched.
            if (job.Generation != _generation || !string.Equals(slot.State.Path, job.Path, StringComparison.Ordinal))
                continue;
            if (job.ReadPhase) ApplyRead(slot, job, now);
            else ApplyProbe(job, now);
        }
    }

    private void ApplyProbe(Job job, float now)
    {
        var slot = SlotFor(job.Key);
        if (!job.Ok)
        {
            MarkFailure(slot, now, string.IsNullOrEmpty(job.Error) ? "probe failed" : job.Error);
            return;
        }

        var action = slot.State.Evaluate(job.Path, job.WriteUtc, job.Length, now);
        // Any action other than Reload keeps the current texture and starts no read.
        if (action != AssetReloadAction.Reload) return;
        slot.State.MarkAttempt(now);
        StartRead(job.Key, job.Path, job.WriteUtc, job.Length);
    }

    private void ApplyRead(Slot slot, Job job, float now)
    {
        if (!job.Ok)
        {
            MarkFailure(slot, now, string.IsNullOrEmpty(job.Error) ? "read failed" : job.Error);
            return;
        }

        object created = null;
        try { created = _sink.Create(job.Bytes); }
        catch (Exception ex) { MarkFailure(slot, now, "decode threw " + ex.GetType().Name); return; }
        if (created == null)
        {
            MarkFailure(slot, now, "not a decodable PNG");
            return;
        }

        var previous = slot.Texture;
        slot.Texture = created;
        slot.LoadedPath = job.Path;
        // The write time and length come from the probe that started this read, which StartRead
        // saved on the slot, and not from the read job.
        slot.State.MarkLoaded(job.Path, slot.PendingWriteUtc, slot.PendingLength, now);
        if (previous != null)
        {
            // The old texture is released only after the new one is in place, so a failed decode
            // above leaves the previous icon showing.
            try { _sink.Release(previous); } catch { /* best effort */ }
        }

        // A success re-arms WarnOnce, so the next failure for this key is logged again.
        slot.Warned = false;
    }

    private void MarkFailure(Slot slot, float now, string reason)
    {
        slot.State.MarkFailed(now);
        // Each failure pushes the next probe out by a cool-down computed from the updated failure
        // count.
        slot.NextProbeAt = now + ProbeInterval(slot.State);
        WarnOnce(slot, "icon reload failed: " + reason);
    }

    private void WarnOnce(Slot slot, string message)
    {
        if (slot.Warned) return;
        slot.Warned = true;
        try { _warn?.Invoke(message); } catch { /* logging must never break a tick */ }
    }

    private sealed class Slot
    {
        internal readonly AssetReloadState State = new AssetReloadState();
        internal object Texture;
        internal string LoadedPath;
        internal float NextProbeAt;
        internal bool Warned;
        internal DateTime PendingWriteUtc;
        internal long PendingLength = -1L;
    }

    private sealed class Job
    {
        internal string Key;
        internal string Path;
        internal bool ReadPhase;
        internal DateTime WriteUtc;
        internal long Length;
        internal bool Ok;
        internal byte[] Bytes;
        internal string Error;
        internal int Generation;
    }
}

internal interface IIconJobRunner
{
    void Run(Action job);
}
