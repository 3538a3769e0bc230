using System;

namespace PegasusMod;

// The body parts a coat paints differently, Bare being none; the four legs come last, front legs
// first, left before right (SockFL is the front left).
internal enum Region { Bare, Body, Head, Ear, Mane, Tail, SockFL, SockFR, SockBL, SockBR }

/// <summary>
/// The coat texture's grid, 512 × 512, row 0 at v = 0: the body's triangles drawn in UV space, each
/// covered texel holding the model-space point there and the part of the body it is on.
/// </summary>
internal class CoatMap
{
    // Texels along each side.
    internal const int Size = 512;
    // Each texel's part of the body, Bare where no triangle covers it.
    internal readonly Region[] Part = new Region[Size * Size];
    // Each texel's model-space point.
    internal readonly float[] X = new float[Size * Size], Y = new float[Size * Size], Z = new float[Size * Size];

    // pos holds three floats a vertex, uv two, bone and share four (its bones and their weights),
    // tris three vertices a triangle, and names the skeleton's bones.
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
            // A bone that moves no skin has no middle, and counts as body.
            if (count[b] == 0) kind[b] = Region.Body;
            // Far behind, on the middle line: the tail.
            else if (z < -.62 && Math.Abs(x) < .1) kind[b] = Region.Tail;
            // Far forward and high: the head.
            else if (z > .62 && y > 1.2) kind[b] = Region.Head;
            // Low: a leg. Every leg is SockFL until the legs' middle is known below.
            else if (y < .9) kind[b] = Region.SockFL;
            // High and forward: the neck. Mane stands for the whole neck here; only its top is
            // mane in the end.
            else if (y > 1.15 && z > .2) kind[b] = Region.Mane;
            else kind[b] = Region.Body;
            if (kind[b] == Region.SockFL) { legZ += z; legs++; }
        }
        legZ /= Math.Max(1, legs);
        // A leg behind the legs' middle is a back leg, and one on the +x side a right leg: left
        // is -x, as the model faces +z.
        for (int b = 0; b < bones; b++)
        {
            if (kind[b] != Region.SockFL) continue;
            bool back = mid[b * 3 + 2] < legZ, right = mid[b * 3] > 0;
            if (back) kind[b] = right ? Region.SockBR : Region.SockBL;
            else kind[b] = right ? Region.SockFR : Region.SockFL;
        }

        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            int a = tris[t], b = tris[t + 1], c = tris[t + 2];
            // In texels, with texel centres on whole numbers.
            double ax = uv[a * 2] * Size - .5, ay = uv[a * 2 + 1] * Size - .5, bx = uv[b * 2] * Size - .5, by = uv[b * 2 + 1] * Size - .5,
                cx = uv[c * 2] * Size - .5, cy = uv[c * 2 + 1] * Size - .5;
            // Twice the triangle's signed area; one with none covers no texel.
            double area = (bx - ax) * (cy - ay) - (by - ay) * (cx - ax);
            if (Math.Abs(area) < 1e-9) continue;
            // The texels in the triangle's box, kept on the texture.
            int x0 = Math.Max(0, (int)Math.Ceiling(Math.Min(ax, Math.Min(bx, cx)))), x1 = Math.Min(Size - 1, (int)Math.Floor(Math.Max(ax, Math.Max(bx, cx))));
            int y0 = Math.Max(0, (int)Math.Ceiling(Math.Min(ay, Math.Min(by, cy)))), y1 = Math.Min(Size - 1, (int)Math.Floor(Math.Max(ay, Math.Max(by, cy))));
            for (int py = y0; py <= y1; py++)
                for (int px = x0; px <= x1; px++)
                {
                    // The texel's weights for the three corners. A negative one means it lies
                    // outside; the small slack keeps a texel on an edge from falling between
                    // two triangles.
                    double wa = ((bx - px) * (cy - py) - (by - py) * (cx - px)) / area;
                    double wb = ((cx - px) * (ay - py) - (cy - py) * (ax - px)) / area, wc = 1 - wa - wb;
                    if (wa < -1e-6 || wb < -1e-6 || wc < -1e-6) continue;
                    int i = py * Size + px;
                    double x = wa * pos[a * 3] + wb * pos[b * 3] + wc * pos[c * 3];
                    double y = wa * pos[a * 3 + 1] + wb * pos[b * 3 + 1] + wc * pos[c * 3 + 1];
                    double z = wa * pos[a * 3 + 2] + wb * pos[b * 3 + 2] + wc * pos[c * 3 + 2];
                    // The part of the vertex nearest in the triangle, the one weighing most.
                    int o = main[wa >= wb && wa >= wc ? a : wb >= wc ? b : c];
                    Region r = kind[o];
                    // A leg is sock only below 0.82; the legs come last in Region.
                    if (r >= Region.SockFL && y >= .82) r = Region.Body;
                    // The head's top, above 1.68, is the ears.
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
    // Scrambles all 64 bits, so neighbouring inputs give unrelated outputs (SplitMix64's finish).
    static ulong Mix(ulong s)
    {
        s = (s ^ (s >> 30)) * 0xBF58476D1CE4E5B9ul;
        s = (s ^ (s >> 27)) * 0x94D049BB133111EBul;
        return s ^ (s >> 31);
    }
    // One number for a seed and a whole point.
    static ulong Hash(long seed, long x, long y, long z) =>
        Mix(Mix(Mix((ulong)seed * 0x9E3779B97F4A7C15ul + (ulong)x) + (ulong)y) + (ulong)z);
    // The next number from 0 to 1 of a cell's own sequence.
    static double Next(ref ulong s) => (Mix(s += 0x9E3779B97F4A7C15ul) >> 11) / (double)(1UL << 53);

    /// <summary>Value noise from 0 to 1, one random value at each whole point, blended smoothly between.</summary>
    internal static double Value(long seed, double x, double y, double z)
    {
        long ix = (long)Math.Floor(x), iy = (long)Math.Floor(y), iz = (long)Math.Floor(z);
        double fx = Fade(x - ix), fy = Fade(y - iy), fz = Fade(z - iz), v = 0;
        // The eight corners of the unit cube around the point, one bit of c for each axis, each
        // weighed by how near the point is to it.
        for (int c = 0; c < 8; c++)
        {
            int dx = c & 1, dy = (c >> 1) & 1, dz = c >> 2;
            ulong s = Hash(seed, ix + dx, iy + dy, iz + dz);
            v += Next(ref s) * (dx == 1 ? fx : 1 - fx) * (dy == 1 ? fy : 1 - fy) * (dz == 1 ? fz : 1 - fz);
        }
        return v;
    }

    // 6t⁵ - 15t⁴ + 10t³: from 0 to 1, flat at both ends, so the blend has no creases at whole
    // points.
    static double Fade(double t) => t * t * t * (t * (t * 6 - 15) + 10);

    /// <summary>The distance to the nearest point of a grid of unit cells with one scattered point each, and that cell's own number from 0 to 1.</summary>
    internal static double Cell(long seed, double x, double y, double z, out double rnd)
    {
        long ix = (long)Math.Floor(x), iy = (long)Math.Floor(y), iz = (long)Math.Floor(z);
        double best = double.MaxValue;
        rnd = 0;
        // The nearest point may lie in a neighbouring cell, so the 27 cells around are asked.
        for (long cx = ix - 1; cx <= ix + 1; cx++)
            for (long cy = iy - 1; cy <= iy + 1; cy++)
                for (long cz = iz - 1; cz <= iz + 1; cz++)
                {
                    // A seed of its own, so the cells' numbers aren't Value's for the same seed.
                    ulong s = Hash(seed ^ 0x3C6EF372, cx, cy, cz);
                    double dx = cx + Next(ref s) - x, dy = cy + Next(ref s) - y, dz = cz + Next(ref s) - z;
                    double d = dx * dx + dy * dy + dz * dz;
                    if (d < best) { best = d; rnd = Next(ref s); }
                }
        return Math.Sqrt(best);
    }
}
