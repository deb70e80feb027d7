namespace ZalreRio.Render;

/// <summary>
/// What the compositor needs from the UI layer: already-decoded visual frames for each active clip.
/// BGRA straight alpha, row-major, <paramref name="w"/> x <paramref name="h"/>. Return <c>null</c> for a slot
/// nothing is ready for (the compositor reuses the last good frame for that slot). Audio is handled separately
/// by <see cref="AudioMixer"/>.
/// </summary>
public interface IFrameSource
{
    /// <summary>
    /// Returns a buffer of w*h pixels, or null when nothing is ready yet.
    /// </summary>
    uint[]? Video(Core.Clip c, Core.MediaItem m, long seqFrame, int w, int h);
}
