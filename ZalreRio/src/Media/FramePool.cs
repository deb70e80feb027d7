using System.Collections.Concurrent;

namespace ZalreRio.Media;

/// <summary>
/// Reusable pixel buffers for the preview and compositor, pooled by length. At most 24 buffers
/// of one size are kept; the rest are simply released, which keeps memory bounded during
/// scrubbing.
/// </summary>
public static class FramePool
{
    private static readonly ConcurrentDictionary<int, ConcurrentBag<uint[]>> Bags = new();

    /// <summary>
    /// A rented buffer may still hold an earlier frame's pixels.
    /// </summary>
    public static uint[] Rent(int length)
    {
        if (Bags.TryGetValue(length, out var bag) && bag.TryTake(out var a)) return a;
        return new uint[length];
    }

    public static void Return(uint[]? a)
    {
        if (a == null) return;
        var bag = Bags.GetOrAdd(a.Length, _ => new ConcurrentBag<uint[]>());
        // Only 24 buffers per length are kept; any extra returned buffer is dropped for the
        // garbage collector.
        if (bag.Count < 24) bag.Add(a);
    }
}
