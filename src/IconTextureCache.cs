/*
 * Turns icon image files on disk into Unity textures for the HUD. IconTextureCache wraps one
 * IconPipeline and gives it three seams: FileIconIo probes and reads files, UnityIconSink decodes
 * bytes into a Texture2D and destroys it, and a job runner. Callers pass a key, a path and the
 * current time to Tick, then read the result back with Texture(key). Pipeline warnings get a
 * "[HUD]" prefix and are logged only while the diagnostic budget allows.
 */
using System;
using System.IO;

namespace SelroTra.GTFOKillFeed;

/// Main-thread-facing texture cache. Only genuine misses reach the shared <see cref="IconPipeline"/>.
internal sealed class IconTextureCache {
    private readonly IconPipeline _pipeline;
    /// <summary>
    /// Each warning message first calls TryUse(8) on this budget and is dropped when that returns
    /// false.
    /// </summary>
    private readonly DiagnosticBudget _warnings = new();

    /// <summary>
    /// Production wiring uses real files, real Unity textures and the shared thread-pool runner.
    /// The other constructor lets tests or callers replace all three.
    /// </summary>
    internal IconTextureCache() : this(new FileIconIo(), new UnityIconSink(), ThreadPoolIconJobRunner.Instance) {
    }

    internal IconTextureCache(IIconIo io, IIconSink sink, IIconJobRunner runner) {
        _pipeline = new IconPipeline(
            io,
            sink,
            runner,
            message => { if (_warnings.TryUse(8)) Plugin.Instance?.Log.LogWarning($"[HUD] {message}"); });
    }

    internal IconPipeline Pipeline => _pipeline;

    internal void Tick(string key, string path, float now) => _pipeline.Tick(key, path, now);

    /// <summary>
    /// Returns null when the pipeline holds nothing for the key, and also when what it holds is not
    /// a Texture2D.
    /// </summary>
    internal UnityEngine.Texture2D? Texture(string key) => _pipeline.Texture(key) as UnityEngine.Texture2D;

    /// Best-effort directory holding the bundled icon PNGs for shipped catalog entries.
    internal static string IconRoot() {
        try {
            string assemblyDirectory = Path.GetDirectoryName(typeof(Plugin).Assembly.Location)!;
            // An empty assembly directory combines to a relative Assets/icons path, like the value
            // the catch returns.
            return Path.Combine(string.IsNullOrEmpty(assemblyDirectory) ? "" : assemblyDirectory, "Assets", "icons");
        } catch { return "Assets/icons"; }
    }

    /// <summary>
    /// On success, reports the file's UTC write time and length. A blank path, a missing file or
    /// any exception gives false, MinValue and -1. Unlike FileIconIo.TryProbe, it accepts empty or
    /// oversized files.
    /// </summary>
    internal static bool TryStamp(string path, out DateTime stamp, out long length) {
        stamp = DateTime.MinValue;
        length = -1;
        if (string.IsNullOrWhiteSpace(path)) return false;
        try {
            FileInfo info = new(path);
            if (!info.Exists) return false;
            stamp = info.LastWriteTimeUtc;
            length = info.Length;
            return true;
        } catch { return false; }
    }
}

/// The only place the pipeline's interfaces meet the .NET file system.
///
/// Probe opens no stream: it is a single stat. Read keeps a shared-read, shared-write,
/// shared-delete stream open for the length of the read; the up-front length check bounds
/// memory before anything is allocated.
internal sealed class FileIconIo : IIconIo {
    private readonly long _fallbackMaximum;

    // Used when no positive maximum is supplied.
    internal FileIconIo() : this(IconPipeline.MaxIconBytes) {
    }

    internal FileIconIo(long fallbackMaximum) {
        // A zero or negative limit falls back to IconPipeline.MaxIconBytes, so the bound is always
        // positive.
        _fallbackMaximum = fallbackMaximum > 0 ? fallbackMaximum : IconPipeline.MaxIconBytes;
    }

    public bool TryProbe(string path, out DateTime writeUtc, out long length, out string error) {
        writeUtc = DateTime.MinValue;
        length = -1;
        error = null;
        if (string.IsNullOrWhiteSpace(path)) {
            error = "empty path";
            return false;
        }
        try {
            FileInfo info = new(path);
            if (!info.Exists) {
                error = "missing";
                return false;
            }
            writeUtc = info.LastWriteTimeUtc;
            length = info.Length;
            // Size limits are checked on the stat alone, so a bad file is refused before any read.
            if (length <= 0) {
                error = "empty file";
                return false;
            }
            if (length > _fallbackMaximum) {
                error = "file too large";
                return false;
            }
            return true;
        } catch (Exception ex) {
            error = ex.GetType().Name;
            return false;
        }
    }

    public byte[] TryRead(string path, long maximumBytes, out string error) {
        error = null;
        if (string.IsNullOrWhiteSpace(path)) {
            error = "empty path";
            return null;
        }
        long bound = maximumBytes > 0 ? maximumBytes : _fallbackMaximum;
        try {
            using FileStream stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (!stream.CanRead) {
                error = "unreadable";
                return null;
            }
            if (stream.Length <= 0) {
                error = "empty file";
                return null;
            }
            if (stream.Length > bound) {
                error = "file too large";
                return null;
            }
            // Exactly Length bytes, not bound.
            byte[] bytes = new byte[stream.Length];
            int offset = 0;
            // Stream.Read may return fewer bytes than asked, so this loops. A return of 0 means
            // the stream ended before Length bytes arrived.
            while (offset < bytes.Length) {
                int read = stream.Read(bytes, offset, bytes.Length - offset);
                if (read <= 0) break;
                offset += read;
            }
            if (offset != bytes.Length) {
                // A disappeared tail points to a file that is still being written.
                error = "short read (half-written file?)";
                return null;
            }
            return bytes;
        } catch (Exception ex) {
            error = ex.GetType().Name;
            return null;
        }
    }
}

/// A Unity <see cref="UnityEngine.Texture2D"/> per held icon.
internal sealed class UnityIconSink : IIconSink {
    public object Create(byte[] bytes) {
        if (bytes == null || bytes.Length == 0) return null;
        // The 2x2 size is a placeholder that LoadImage replaces with the decoded image size. On
        // decode failure the texture is destroyed so nothing is left behind.
        UnityEngine.Texture2D texture = new(2, 2, UnityEngine.TextureFormat.RGBA32, false);
        if (!UnityEngine.ImageConversion.LoadImage(texture, bytes)) {
            UnityEngine.Object.Destroy(texture);
            return null;
        }
        // HideAndDontSave keeps the texture out of the hierarchy and away from unused-asset
        // unloading, so it lives until Release destroys it.
        texture.hideFlags = UnityEngine.HideFlags.HideAndDontSave;
        texture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
        texture.filterMode = UnityEngine.FilterMode.Bilinear;
        return texture;
    }

    public void Release(object texture) {
        // t != null uses Unity's null check, so a texture that was already destroyed is skipped;
        // objects of any other type are ignored.
        if (texture is UnityEngine.Texture2D t && t != null) UnityEngine.Object.Destroy(t);
    }
}

internal interface IIconIo {
    bool TryProbe(string path, out DateTime writeUtc, out long length, out string error);
    byte[] TryRead(string path, long maximumBytes, out string error);
}

internal interface IIconSink {
    object Create(byte[] bytes);
    void Release(object texture);
}
