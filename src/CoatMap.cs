using System;

namespace PegasusMod;

// The body parts a coat paints differently; the four legs come last, front legs first.
internal enum Region { Bare, Body, Head, Ear, Mane, Tail, SockFL, SockFR, SockBL, SockBR }

/// <summary>
/// The coat texture's grid, 512 × 512, row 0 at v = 0: the body's triangles drawn in UV space, each
/// covered texel holding the model-space point there and the part of the body it is on.
/// </summary>
internal class CoatMap
{
    internal const int Size = 512;
    internal readonly Region[] Part = new Region[Size * Size];
    internal readonly float[] X = new float[Size * Size], Y = new float[Size * Size], Z = new float[Size * Size];

    internal CoatMap(float[] pos, float[] uv, int[] bone, float[] share, int[] tris, string[] names)
    {
        // Each vertex goes with the bone that weighs most on it, and each bone is placed by the
        // middle of the skin it moves most, measured against Coat's numbers: the legs below 0.9,
        // the head forward and high, the neck between, the tail behind.
        int verts = pos.Length / 3, bones = names.Length;
        var main = new int[verts];
        var mid = new double[bones * 3];
        var count = new int[bones];
        for (int v = 0; v < verts; v++)
        {
            int m = 0;
            for (int j = 1; j < 4; j++) if (share[v * 4 + j] > share[v * 4 + m]) m = j;
            int b = main[v] = bone[v * 4 + m];
            for (int k = 0; k < 3; k++) mid[b * 3 + k] += pos[v * 3 + k];
            count[b]++;
        }
        var kind = new Region[bones];
        double legZ = 0; int legs = 0;
        for (int b = 0; b < bones; b++)
        {
            for (int k = 0; k < 3; k++) mid[b * 3 + k] /= Math.Max(1, count[b]);
            double x = mid[b * 3], y = mid[b * 3 + 1], z = mid[b * 3 + 2];
            // Mane stands for the whole neck here; only its top is mane in the end.
            kind[b] = count[b] == 0 ? Region.Body : z < -.62 && Math.Abs(x) < .1 ? Region.Tail
                : z > .62 && y > 1.2 ? Region.Head : y < .9 ? Region.SockFL : y > 1.15 && z > .2 ? Region.Mane : Region.Body;
            if (kind[b] == Region.SockFL) { legZ += z; legs++; }
        }
        legZ /= Math.Max(1, legs);
        // Left is -x, as the model faces +z.
        for (int b = 0; b < bones; b++)
            if (kind[b] == Region.SockFL) kind[b] += (mid[b * 3 + 2] < legZ ? 2 : 0) + (mid[b * 3] > 0 ? 1 : 0);

        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            int a = tris[t], b = tris[t + 1], c = tris[t + 2];
            // In texels, with texel centres on whole numbers.
            double ax = uv[a * 2] * Size - .5, ay = uv[a * 2 + 1] * Size - .5, bx = uv[b * 2] * Size - .5, by = uv[b * 2 + 1] * Size - .5,
                cx = uv[c * 2] * Size - .5, cy = uv[c * 2 + 1] * Size - .5;
            double area = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
            if (Math.Abs(area) < 1e-9) continue;
            int x0 = Math.Max(0, (int)Math.Ceiling(Math.Min(ax, Math.Min(bx, cx)))), x1 = Math.Min(Size - 1, (int)Math.Floor(Math.Max(ax, Math.Max(bx, cx))));
            int y0 = Math.Max(0, (int)Math.Ceiling(Math.Min(ay, Math.Min(by, cy)))), y1 = Math.Min(Size - 1, (int)Math.Floor(Math.Max(ay, Math.Max(by, cy))));
            for (int py = y0; py <= y1; py++)
                for (int px = x0; px <= x1; px++)
                {
                    double wa = ((bx - px) * (cy - py) - (by - py) * (cx - px)) / area;
                    double wb = ((cx - px) * (ay - py) - (cy - py) * (ax - px)) / area, wc = 1 - wa - wb;
                    if (wa < -1e-6 || wb < -1e-6 || wc < -1e-6) continue;
                    int i = py * Size + px;
                    double x = wa * pos[a * 3] + wb * pos[b * 3] + wc * pos[c * 3];
                    double y = wa * pos[a * 3 + 1] + wb * pos[b * 3 + 1] + wc * pos[c * 3 + 1];
                    double z = wa * pos[a * 3 + 2] + wb * pos[b * 3 + 2] + wc * pos[c * 3 + 2];
                    // The part of the vertex nearest in the triangle.
                    int o = main[wa >= wb && wa >= wc ? a : wb >= wc ? b : c];
                    Region r = kind[o];
                    if (r >= Region.SockFL && y >= .82) r = Region.Body;
                    else if (r == Region.Head && y > 1.68) r = Region.Ear;
                    // The neck's top: the middle of its side facing back and up.
                    else if (r == Region.Mane && (Math.Abs(x) > .07 || .6 * (y - mid[o * 3 + 1]) - .8 * (z - mid[o * 3 + 2]) < .04)) r = Region.Body;
                    Part[i] = r;
                    X[i] = (float)x; Y[i] = (float)y; Z[i] = (float)z;
                }
        }
    }
}

/// <summary>Smooth noise and scattered cells in 3D, from the seed alone, so every machine paints the same coat.</summary>
internal static class BodyNoise
{
    static ulong Mix(ulong s)
    {
        s = (s ^ (s >> 30)) * 0xBF58476D1CE4E5B9ul;
        s = (s ^ (s >> 27)) * 0x94D049BB133111EBul;
        return s ^ (s >> 31);
    }
    static ulong Hash(long seed, long x, long y, long z) =>
        Mix(Mix(Mix((ulong)seed * 0x9E3779B97F4A7C15ul + (ulong)x) + (ulong)y) + (ulong)z);
    // The next number from 0 to 1 of a cell's own sequence.
    static double Next(ref ulong s) => (Mix(s += 0x9E3779B97F4A7C15ul) >> 11) / (double)(1UL << 53);

    /// <summary>Value noise from 0 to 1, one random value at each whole point, blended smoothly between.</summary>
    internal static double Value(long seed, double x, double y, double z)
    {
        long ix = (long)Math.Floor(x), iy = (long)Math.Floor(y), iz = (long)Math.Floor(z);
        double fx = Fade(x - ix), fy = Fade(y - iy), fz = Fade(z - iz), v = 0;
        for (int c = 0; c < 8; c++)
        {
            int dx = c & 1, dy = c >> 1 & 1, dz = c >> 2;
            ulong s = Hash(seed, ix + dx, iy + dy, iz + dz);
            v += Next(ref s) * (dx == 1 ? fx : 1 - fx) * (dy == 1 ? fy : 1 - fy) * (dz == 1 ? fz : 1 - fz);
        }
        return v;
    }

    static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);

    /// <summary>The distance to the nearest point of a grid of unit cells with one scattered point each, and that cell's own number from 0 to 1.</summary>
    internal static double Cell(long seed, double x, double y, double z, out double rnd)
    {
        long ix = (long)Math.Floor(x), iy = (long)Math.Floor(y), iz = (long)Math.Floor(z);
        double best = double.MaxValue;
        rnd = 0;
        for (long cx = ix - 1; cx <= ix + 1; cx++)
            for (long cy = iy - 1; cy <= iy + 1; cy++)
                for (long cz = iz - 1; cz <= iz + 1; cz++)
                {
                    ulong s = Hash(seed ^ 0x3C6EF372, cx, cy, cz);
                    double dx = cx + Next(ref s) - x, dy = cy + Next(ref s) - y, dz = cz + Next(ref s) - z;
                    double d = dx * dx + dy * dy + dz * dz;
                    if (d < best) { best = d; rnd = Next(ref s); }
                }
        return Math.Sqrt(best);
    }
}
