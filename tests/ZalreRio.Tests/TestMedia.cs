using ZalreRio.Media;

namespace ZalreRio.Tests;

/// <summary>Small media files made by FFmpeg's lavfi sources in a temp folder, shared by the tests.</summary>
public static class TestMedia
{
    public static readonly string Dir = Directory.CreateTempSubdirectory("zalrerio-tests").FullName;

    /// <summary>Runs ffmpeg with the given input arguments into <paramref name="name"/> (once) and returns its path.</summary>
    public static string Make(string name, params string[] args)
    {
        var path = Path.Combine(Dir, name);
        lock (Dir)
            if (!File.Exists(path))
                FF.Run(FF.Ffmpeg, new[] { "-v", "error", "-y" }.Concat(args).Append(path)).GetAwaiter().GetResult();
        return path;
    }

    /// <summary>2 s of 160×90 test picture at 30 fps with a 440 Hz tone.</summary>
    public static string VideoWithAudio() => Make("av.mp4", "-f", "lavfi", "-i", "testsrc2=s=160x90:r=30:d=2",
        "-f", "lavfi", "-i", "sine=frequency=440:duration=2", "-pix_fmt", "yuv420p", "-shortest");
}
