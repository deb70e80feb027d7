namespace ZalreRio.Media;

/// <summary>
/// What encoding a machine can actually do, decided by running a real encode rather than by
/// reading the device list: a driver and an FFmpeg build can both be present and unable to talk
/// to each other, and the only honest answer is to try. Each encoder is tested once per process
/// and the answer is cached, so exporting never pays for detection twice.
/// </summary>
public static class Hardware
{
    /// <summary>
    /// The gate serialises tests, so two exports asking at once run one probe per encoder and not
    /// several.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static Dictionary<string, bool>? _ok;

    public static async Task<bool> Works(string encoder)
    {
        // Software encoders are part of FFmpeg and cannot be missing; do not spend time on them.
        if (encoder is "libx264" or "libx265" or "prores_ks" or "aac" or "libmp3lame" or "pcm_s16le") return true;

        await Gate.WaitAsync();
        try
        {
            _ok ??= new Dictionary<string, bool>();
            if (_ok.TryGetValue(encoder, out var known)) return known;
            var good = false;
            try
            {
                // A test that hangs past six seconds is killed and counts as not working, just
                // like a failed encode.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(6));
                await FF.Run(FF.Ffmpeg, new[]
                {
                    "-hide_banner", "-v", "error", "-f", "lavfi", "-i", "color=c=gray:s=640x360:r=30:d=0.2",
                    "-c:v", encoder, "-pix_fmt", "yuv420p", "-f", "null", "-",
                }, cts.Token);
                // Any exception, including a missing FFmpeg, caches false for this encoder for the
                // rest of the process.
                good = true;
            }
            catch { good = false; }
            lock (_ok) _ok[encoder] = good;
            return good;
        }
        finally { Gate.Release(); }
    }

    /// <summary>The first working hardware encoder for an H.264 or H.265 export on this machine, or null.</summary>
    public static async Task<string?> BestGpu(string family)
    {
        // Vendors are tried in this fixed order. For "h264", this tries h264_nvenc, then h264_qsv,
        // then h264_amf.
        foreach (var hw in new[] { "nvenc", "qsv", "amf" })
        {
            var name = family + "_" + hw;
            if (await Works(name)) return name;
        }
        return null;
    }

    /// <summary>A one-line summary for the settings page, after at least one test has run.</summary>
    public static string Summary()
    {
        if (_ok == null) return "Detecting…";
        List<string> found;
        lock (_ok) found = _ok.Where(k => k.Value).Select(k => k.Key).ToList();
        return found.Count == 0 ? "CPU encoding" : string.Join(", ", found);
    }
}
