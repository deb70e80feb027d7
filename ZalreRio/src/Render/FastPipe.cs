using System.Diagnostics;
using System.IO.Pipes;

namespace ZalreRio.Render;

/// <summary>A named pipe FFmpeg opens as a file (<c>-i \\.\pipe\name</c>): raw frames go straight to the encoder
/// with large buffers, without FFmpeg's stdin in between.</summary>
internal static class FastPipe
{
    public static (NamedPipeServerStream server, string pipeName) Create(PipeDirection dir)
    {
        var name = "zalrerio-" + Guid.NewGuid().ToString("N");
        var server = new NamedPipeServerStream(name, dir, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous,
            4 << 20, 4 << 20);
        return (server, @"\\.\pipe\" + name);
    }

    /// <summary>Waits for <paramref name="proc"/> to open the pipe; false when it exits first or time runs out.</summary>
    public static bool Connect(NamedPipeServerStream server, Process proc, int timeoutMs)
    {
        using var cts = new CancellationTokenSource();
        var wait = server.WaitForConnectionAsync(cts.Token);
        var sw = Stopwatch.StartNew();
        while (!wait.Wait(50))
        {
            if (proc.HasExited || sw.ElapsedMilliseconds > timeoutMs)
            {
                cts.Cancel();
                // The cancelled wait is observed here, so it never surfaces later.
                try { wait.Wait(1000); } catch { }
                return false;
            }
        }
        return true;
    }
}
