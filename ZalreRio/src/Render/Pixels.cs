/*
 * Composites straight-alpha BGRA32 pixel buffers held as row-major one-dimensional uint arrays.
 * Draw maps a cropped source rectangle into a destination through an affine matrix. It finds the
 * destination bounding box of the transformed crop corners, then works out a source point for each
 * pixel in that box. Whole-pixel shifts read that point directly; any other transform samples it
 * with Sample. The pixel then goes through BlendCh and source-over compositing. Over is Draw with
 * the identity matrix, and Mix cross-fades two buffers. Work is split by rows or 4096-pixel
 * chunks, and each parallel task writes only its own destination pixels.
 */
using System.Runtime.CompilerServices;

namespace ZalreRio.Render;
// 픽셀 버퍼 기본 프리미티브. 버퍼는 uint(BGRA32, 스트레이트 알파) 1차원, 행 우선.
public static class Pixels
{
// 0:Normal 1:Multiply 2:Screen 3:Overlay 4:Add 5:Lighten 6:Darken 7:Difference
public static readonly string[] BlendModes = ["Normal", "Multiply", "Screen", "Overlay",
    "Add", "Lighten", "Darken", "Difference"];
    /// <summary>
    /// A null name becomes "Normal", and an unknown name gets -1 from IndexOf, which Max lifts to
    /// 0, so both fall back to Normal.
    /// </summary>
    public static int BlendIndex(string? name) => Math.Max(0, Array.IndexOf(BlendModes, name ?? "Normal"));
    public static void Draw(uint[] dst, int dw, int dh, uint[] src, int sw, int sh, System.Windows.Media.Matrix m,
        double opacity, int blend, double cropL = 0, double cropT = 0, double cropR = 0, double cropB = 0, bool opaque = false)
    {
        // Opacity at or below 0.001 counts as invisible, so nothing is drawn.
        if (opacity <= 0.001 || src == null) return;
        if (!m.HasInverse) return;
        // The inverse maps destination pixels back into source space, and a matrix without an
        // inverse draws nothing.
        var inv = m; inv.Invert();

        // Crop values are trimmed from each edge, so the visible source area is x in [cropL,
        // sw-cropR) and y in [cropT, sh-cropB).
        double x0s = cropL, y0s = cropT, x1s = sw - cropR, y1s = sh - cropB;
        if (x1s <= x0s || y1s <= y0s) return;
        var corners = new[] { new System.Windows.Point(x0s, y0s), new System.Windows.Point(x1s, y0s),
                              new System.Windows.Point(x0s, y1s), new System.Windows.Point(x1s, y1s) }.Select(m.Transform).ToArray();
        // For example, transformed corner x values from 10.3 to 49.7 on a 40-wide destination give
        // bx0=10 and bx1=40.
        int bx0 = Math.Max(0, (int)Math.Floor(corners.Min(p => p.X)));
        int bx1 = Math.Min(dw, (int)Math.Ceiling(corners.Max(p => p.X)));
        int by0 = Math.Max(0, (int)Math.Floor(corners.Min(p => p.Y)));
        int by1 = Math.Min(dh, (int)Math.Ceiling(corners.Max(p => p.Y)));
        if (bx1 <= bx0 || by1 <= by0) return;

        // Opacity is fixed point out of 256, so 1.0 gives 256 and 0.5 gives 128, and later
        // products are shifted right by 8.
        int op = (int)Math.Round(Math.Clamp(opacity, 0, 1) * 256);
        // 정수 시프트만 있는 경우 보간 없이 근접 복사로 샘플한다.
        // 불투명·100% 불투명도·Normal 블렌드·크롭 없음이면 행 단위 복사로 끝낸다.
        bool identityScale = Math.Abs(m.M11 - 1) < 1e-9 && Math.Abs(m.M22 - 1) < 1e-9 && Math.Abs(m.M12) < 1e-9 && Math.Abs(m.M21) < 1e-9
            && Math.Abs(m.OffsetX - Math.Round(m.OffsetX)) < 1e-6 && Math.Abs(m.OffsetY - Math.Round(m.OffsetY)) < 1e-6;
        int ox = (int)Math.Round(m.OffsetX), oy = (int)Math.Round(m.OffsetY);
        // This fast path overwrites destination rows without looking at alpha, so it relies on the
        // caller's opaque flag.
        if (identityScale && opaque && op >= 256 && blend == 0 && cropL == 0 && cropT == 0 && cropR == 0 && cropB == 0)
        {
            // This is the overlap of the shifted source with the clipped box. With ox=-5 and
            // bx0=0, xs is 0 and copying starts at source column 5.
            int xs = Math.Max(bx0, ox), xe = Math.Min(bx1, ox + sw);
            int yy0 = Math.Max(by0, oy), yy1 = Math.Min(by1, oy + sh);
            if (xe > xs && yy1 > yy0)
                Parallel.For(yy0, yy1, y => Array.Copy(src, (y - oy) * sw + (xs - ox), dst, y * dw + xs, xe - xs));
            return;
        }
        double a11 = inv.M11, a12 = inv.M12, a21 = inv.M21, a22 = inv.M22, ax = inv.OffsetX, ay = inv.OffsetY;
        Parallel.For(by0, by1, y =>
        {
            int rowD = y * dw;
            for (int x = bx0; x < bx1; x++)
            {
                uint spx;
                if (identityScale)
                {
                    int sxi = x - ox, syi = y - oy;
                    if (sxi < x0s || syi < y0s || sxi >= x1s || syi >= y1s) continue;
                    spx = src[syi * sw + sxi];
                }
                else
                {
                    // 역변환에서 직접 샘플 좌표 계산(Point를 만들어 Transform을 부르는 우회를 없앰).
                    double dxq = x + 0.5, dyq = y + 0.5;
                    // The pixel centre (x+0.5, y+0.5) goes through the inverse using WPF's
                    // row-vector convention (x·M11 + y·M21 + OffsetX).
                    double sx = dxq * a11 + dyq * a21 + ax, sy = dxq * a12 + dyq * a22 + ay;
                    if (sx < x0s || sy < y0s || sx >= x1s || sy >= y1s) continue;
                    // Subtracting 0.5 turns the centre coordinate back into index space, so an
                    // exact centre lands on a single source pixel.
                    spx = Sample(src, sw, sh, sx - 0.5, sy - 0.5);
                }
                // For example, source alpha 200 at op 128 gives 100.
                int a = ((int)(spx >> 24) * op) >> 8;
                if (a <= 0) continue;
                uint d = dst[rowD + x];
                int sR = (int)(spx >> 16) & 255, sG = (int)(spx >> 8) & 255, sB = (int)spx & 255;
                int dR = (int)(d >> 16) & 255, dG = (int)(d >> 8) & 255, dB = (int)d & 255, dA = (int)(d >> 24);
                // Blending only happens over a destination with some alpha. Over fully transparent
                // pixels, the raw source colour is composited.
                if (blend != 0 && dA > 0)
                {
                    sR = BlendCh(blend, dR, sR); sG = BlendCh(blend, dG, sG); sB = BlendCh(blend, dB, sB);
                }
                // When both pixels are opaque, the result is the blended source colour at full
                // alpha.
                if (a >= 255 && dA >= 255)
                {
                    dst[rowD + x] = (uint)(0xFF000000 | (sR << 16) | (sG << 8) | sB);
                    continue;
                }
                // This is source-over alpha. With a=128 and dA=255, k=127 and oa=255, so
                // red=(sR·128+dR·127)/255.
                int oa = a + dA * (255 - a) / 255;
                if (oa <= 0) continue;
                // k is the destination's weight. Dividing the weighted sums by oa keeps the stored
                // colour in straight alpha.
                int k = dA * (255 - a) / 255;
                dst[rowD + x] = Pack(oa, (sR * a + dR * k) / oa, (sG * a + dG * k) / oa, (sB * a + dB * k) / oa);
            }
        });
    }

    /// <summary>
    /// C rounds a double to the nearest integer and clamps it to 0..255.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int C(double v) => v <= 0 ? 0 : (v >= 255 ? 255 : (int)(v + 0.5));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Pack(int a, int r, int g, int b) => (uint)((a << 24) | (r << 16) | (g << 8) | b);
// 채널별 합성 공식(인덱스는 BlendModes와 같은 순서). s=소스, b=바탕.
[MethodImpl(MethodImplOptions.AggressiveInlining)]
static int BlendCh(int mode, int b, int s) => mode switch
{
    1 => b * s / 255,                                          // Multiply
    2 => 255 - (255 - b) * (255 - s) / 255,                    // Screen
    3 => b < 128 ? 2 * b * s / 255 : 255 - 2 * (255 - b) * (255 - s) / 255, // Overlay
    4 => Math.Min(255, b + s),                                 // Add
    5 => Math.Max(b, s),                                       // Lighten
    6 => Math.Min(b, s),                                       // Darken
    7 => Math.Abs(b - s),                                      // Difference
    _ => s,                                                    // Normal
};


    // 양선형 보간. 저장값은 straight alpha이며 채널을 따로 보간한다.
    // 가중치는 합이 256인 정수로 만들어 정수 연산으로 섞는다.
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    static uint Sample(uint[] src, int w, int h, double x, double y)
    {
        // Neighbours outside the image are clamped to the edge pixels.
        int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
        double fx = x - x0, fy = y - y0;
        int x1 = x0 + 1, y1 = y0 + 1;
        if (x0 < 0) x0 = 0; if (y0 < 0) y0 = 0;
        if (x1 >= w) x1 = w - 1; if (y1 >= h) y1 = h - 1;
        // This covers x or y already at or past the last pixel, where x0 would otherwise index out
        // of range.
        if (x0 >= w) x0 = w - 1; if (y0 >= h) y0 = h - 1;
        uint p00 = src[y0 * w + x0], p10 = src[y0 * w + x1], p01 = src[y1 * w + x0], p11 = src[y1 * w + x1];
        // When all four neighbours are equal, interpolation would return the same value, so it is
        // skipped.
        if (p00 == p10 && p10 == p01 && p01 == p11) return p00; // 네 픽셀이 같으면 보간하지 않고 통과
        // The weights are truncated, and the rounding remainder goes to id so the four always sum
        // to 256. At fx=fy=0.5, each weight is 64.
        int ia = (int)((1 - fx) * (1 - fy) * 256), ib = (int)(fx * (1 - fy) * 256), ic = (int)((1 - fx) * fy * 256), id = 256 - ia - ib - ic;
        int a = ((int)(p00 >> 24) * ia + (int)(p10 >> 24) * ib + (int)(p01 >> 24) * ic + (int)(p11 >> 24) * id) >> 8;
        int r = ((int)((p00 >> 16) & 255) * ia + (int)((p10 >> 16) & 255) * ib + (int)((p01 >> 16) & 255) * ic + (int)((p11 >> 16) & 255) * id) >> 8;
        int g = ((int)((p00 >> 8) & 255) * ia + (int)((p10 >> 8) & 255) * ib + (int)((p01 >> 8) & 255) * ic + (int)((p11 >> 8) & 255) * id) >> 8;
        int b = ((int)(p00 & 255) * ia + (int)(p10 & 255) * ib + (int)(p01 & 255) * ic + (int)(p11 & 255) * id) >> 8;
        return Pack(a, r, g, b);
    }

    // 두 버퍼를 알파를 포함해 선형 혼합하고 색은 알파로 정규화.
    public static void Mix(uint[] a, uint[] b, uint[] dst, double t)
    {
        // k is b's share out of 256: t=0 yields a, and t=1 yields b's alpha exactly.
        int k = (int)Math.Round(Math.Clamp(t, 0, 1) * 256);
        // The chunk count rounds up, so a partial final chunk of up to 4096 pixels is still
        // processed.
        Parallel.For(0, (dst.Length + 4095) / 4096, ch =>
        {
            int s = ch * 4096, e = Math.Min(dst.Length, s + 4096);
            for (int i = s; i < e; i++)
            {
                uint pa = a[i], pb = b[i];
                // Identical pixels are copied through, which skips the division.
                if (pa == pb) { dst[i] = pa; continue; }
                int aa = (int)(pa >> 24), ab = (int)(pb >> 24);
                int oa = (aa * (256 - k) + ab * k) >> 8;
                if (oa <= 0) { dst[i] = 0; continue; }
                // alpha-weighted lerp so semi-transparent rims don't turn black
                int wa = aa * (256 - k), wb = ab * k, wt = Math.Max(1, wa + wb);
                // Colour weights include each pixel's alpha, so a transparent pixel adds no
                // colour. For example, aa=0 gives pb's colour unchanged.
                int rr = (int)(((pa >> 16) & 255) * wa + ((pb >> 16) & 255) * wb) / wt;
                int gg = (int)(((pa >> 8) & 255) * wa + ((pb >> 8) & 255) * wb) / wt;
                int bb = (int)((pa & 255) * wa + (pb & 255) * wb) / wt;
                dst[i] = Pack(oa, rr, gg, bb);
            }
        });
    }

    /// <summary>
    /// Every pixel is set to the packed color, for example when clearing before compositing.
    /// </summary>
    public static void Fill(uint[] dst, uint color) => Array.Fill(dst, color);

    // 같은 크기의 레이어를 단위 행렬로 위에 합성한다.
    public static void Over(uint[] dst, uint[] layer, int w, int h, double opacity, int blend)
        => Draw(dst, w, h, layer, w, h, System.Windows.Media.Matrix.Identity, opacity, blend);
}
