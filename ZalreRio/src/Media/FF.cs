using System.Diagnostics;
using System.IO;
using System.Text;

namespace ZalreRio.Media;

/// <summary>
/// The video engine: an FFmpeg build in <c>vendor/</c>. Decoding, resampling and encoding
/// are handed to it, so the project state stays the small thing and the engine does the
/// heavy lifting.
/// </summary>
public static class FF
{
    private static string? _dir;

    /// <summary>Where the FFmpeg/FFprobe binaries live.</summary>
    public static string Dir => _dir ??= FindVendor();

    /// <summary>
    /// Walk up from the executable looking for the <c>vendor/</c> folder the scripts install,
    /// so the same build runs from an installed copy, straight out of the project directory it
    /// was published from, or from a portable folder.
    /// </summary>
    private static string FindVendor()
    {
        // Checks beside the executable first, so an installed copy never walks up into a parent
        // folder's vendor directory.
        var exeDir = AppContext.BaseDirectory;
        var local = Path.Combine(exeDir, "vendor");
        if (File.Exists(Path.Combine(local, "ffmpeg.exe"))) return local;

        for (var d = new DirectoryInfo(exeDir); d != null; d = d.Parent)
        {
            var cand = Path.Combine(d.FullName, "vendor");
            if (File.Exists(Path.Combine(cand, "ffmpeg.exe"))) return cand;
        }
        // Nothing was found, so the path falls back to the local folder; Available then reports
        // false, and Start raises a readable error.
        return local;
    }

    public static string Ffmpeg => Path.Combine(Dir, "ffmpeg.exe");
    public static string Ffprobe => Path.Combine(Dir, "ffprobe.exe");

    public static bool Available => File.Exists(Ffmpeg) && File.Exists(Ffprobe);

    /// <summary>Culture-invariant decimal text for filter arguments (never a comma decimal).</summary>
    public static string N(double v) => v.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Arguments go through ArgumentList, so paths with spaces or quotes reach FFmpeg as single
    /// arguments without manual quoting.
    /// </summary>
    public static Process Start(string exe, IEnumerable<string> args, bool stdin = false,
        bool stdout = true, bool stderr = true)
    {
        if (!File.Exists(exe)) throw new FileNotFoundException("The video engine (FFmpeg) is missing. Reinstall ZalreRio.", exe);
        var si = new ProcessStartInfo(exe)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardInput = stdin, RedirectStandardOutput = stdout, RedirectStandardError = stderr
        };
        foreach (var a in args) si.ArgumentList.Add(a);
        return Process.Start(si) ?? throw new IOException("Could not start the video engine.");
    }

    /// <summary>Run to completion and return stdout. stderr is kept for error messages.</summary>
    public static async Task<string> Run(string exe, IEnumerable<string> args,
        System.Threading.CancellationToken ct = default, Action<string>? line = null)
    {
        using var p = Start(exe, args);
        // Cancelling kills the whole process tree, and that ends the stream reads below.
        using var _ = ct.Register(() => { try { p.Kill(true); } catch { } });
        var outTask = p.StandardOutput.ReadToEndAsync();
        var err = new StringBuilder();
        // stderr is drained on its own task while stdout is read, because a full pipe on either
        // side would stall FFmpeg. The buffer keeps only roughly the last 10,000–20,000 characters
        // of a long log.
        var errTask = Task.Run(async () =>
        {
            string? l;
            while ((l = await p.StandardError.ReadLineAsync()) != null)
            {
                if (err.Length > 20000) err.Remove(0, 10000);
                err.AppendLine(l);
                line?.Invoke(l);
            }
        });
        // The wait ignores the token so the pipes are fully read after a kill; cancellation is
        // raised just after, so a killed run reports as cancelled rather than as an exit-code
        // failure.
        await p.WaitForExitAsync(System.Threading.CancellationToken.None);
        await errTask;
        var stdout = await outTask;
        ct.ThrowIfCancellationRequested();
        if (p.ExitCode != 0) throw new IOException($"FFmpeg failed ({p.ExitCode}): {LastLines(err.ToString())}");
        return stdout;
    }

    /// <summary>
    /// Keeps the tail of the log, where FFmpeg prints the actual error. With the default 600, a
    /// 2,000-character log becomes "…" plus its last 600 characters.
    /// </summary>
    public static string LastLines(string s, int max = 600)
    {
        s = s.Trim();
        return s.Length <= max ? s : "…" + s[^max..];
    }

    public static void Kill(Process? p)
    {
        if (p == null) return;
        try { if (!p.HasExited) p.Kill(true); } catch { }
    }
}

/// <summary>
/// Content-addressed cache for work that is identical every render: frame blurs, retimes and
/// proxies. A cache that can go stale lies about what the picture is, so the key is the
/// source path, size and last-write time.
/// </summary>
public static class MediaCache
{
    public static string Dir { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "ZalreRio", "Cache");

    /// <summary>
    /// The path is lowercased, so different casings of one file share an entry. A missing file
    /// hashes as size 0 and time 0. The result is 20 hex characters, or 80 bits of the SHA-1.
    /// </summary>
    public static string Key(string path)
    {
        var fi = new FileInfo(path);
        var raw = $"{fi.FullName.ToLowerInvariant()}|{(fi.Exists ? fi.Length : 0)}|{(fi.Exists ? fi.LastWriteTimeUtc.Ticks : 0)}";
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(raw)))[..20];
    }

    public static string PathFor(string media, string ext)
    {
        Directory.CreateDirectory(Dir);
        return System.IO.Path.Combine(Dir, Key(media) + ext);
    }

    /// <summary>
    /// The total counts only top-level files. Any I/O error reads as an empty cache.
    /// </summary>
    public static long SizeBytes()
    {
        try { return Directory.Exists(Dir) ? new DirectoryInfo(Dir).EnumerateFiles().Sum(f => f.Length) : 0; }
        catch { return 0; }
    }

    public static void Clear()
    {
        // Files that are locked by a running render are skipped, and the rest are still deleted.
        try { foreach (var f in new DirectoryInfo(Dir).EnumerateFiles()) { try { f.Delete(); } catch { } } }
        catch { }
    }
}
