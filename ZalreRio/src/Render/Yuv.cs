namespace ZalreRio.Render;

/// <summary>BGRA to planar yuv420p for the encoder: BT.709 limited range (16–235 luma, 16–240 chroma), as the
/// export tags it, with chroma averaged over each 2×2 block.</summary>
public static class Yuv
{
    public static int FrameBytes(int w, int h) => w * h * 3 / 2;

    /// <summary>Writes the Y plane, then U, then V into <paramref name="dst"/> (<see cref="FrameBytes"/> long);
    /// w and h are even. Alpha is ignored: the compositor's canvas is opaque.</summary>
    public static void FromBgra(uint[] bgra, int w, int h, byte[] dst)
    {
        // Coefficients × 65536: Y = 16 + 219/255·(Kr·R + Kg·G + Kb·B), U/V = 128 + 224/255·(B−Y′)/1.8556,
        // (R−Y′)/1.5748, with Kr = 0.2126, Kb = 0.0722.
        const int YR = 11966, YG = 40254, YB = 4064;
        const int UR = -6596, UG = -22189, UB = 28784;
        const int VR = 28784, VG = -26145, VB = -2639;
        int cw = w / 2, uOff = w * h, vOff = uOff + cw * (h / 2);
        Parallel.For(0, h / 2, cy =>
        {
            for (int cx = 0; cx < cw; cx++)
            {
                int r4 = 0, g4 = 0, b4 = 0;
                for (int dy = 0; dy < 2; dy++)
                    for (int dx = 0; dx < 2; dx++)
                    {
                        int i = (cy * 2 + dy) * w + cx * 2 + dx;
                        uint p = bgra[i];
                        int r = (int)(p >> 16 & 255), g = (int)(p >> 8 & 255), b = (int)(p & 255);
                        dst[i] = (byte)((YR * r + YG * g + YB * b + (16 << 16) + 32768) >> 16);
                        r4 += r; g4 += g; b4 += b;
                    }
                int c = cy * cw + cx;
                // The sums are 4× the block average, so the rounding term and shift take that in.
                dst[uOff + c] = (byte)((UR * r4 + UG * g4 + UB * b4 + (128 << 18) + (1 << 17)) >> 18);
                dst[vOff + c] = (byte)((VR * r4 + VG * g4 + VB * b4 + (128 << 18) + (1 << 17)) >> 18);
            }
        });
    }
}
