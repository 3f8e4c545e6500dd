using System;
using UnityEngine;

namespace Wave5Mod
{
    // Lab textures drawn in code; wall, floor, grate and vent are greys the material tints.
    internal static class LabTextures
    {
        private static Texture2D _wall, _floor, _grate, _stripes, _vent, _sign, _tri, _barrel, _toxic, _puff;

        // Fills a texture from px(x, y, n), n being 0-1 noise from a fixed seed, and caches it; a
        // destroyed one reads as null and is rebuilt.
        internal static Texture2D Make(ref Texture2D cache, int w, int h, bool repeat, Func<int, int, float, Color> px)
        {
            if (cache != null) return cache;
            var r = new System.Random(1234);
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear; tex.wrapMode = repeat ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) tex.SetPixel(x, y, px(x, y, (float)r.NextDouble()));
            tex.Apply();
            try { tex.hideFlags = HideFlags.DontUnloadUnusedAsset; } catch { }
            return cache = tex;
        }

        private static Color Grey(float v) => new Color(v, v, v);
        private static int Edge(int x, int y) => Mathf.Min(Mathf.Min(x, y), Mathf.Min(63 - x, 63 - y));

        // 2 x 2 panels of 64 px: 2 px dark seams, a bolt 9 px in from each corner, speckle.
        public static Texture2D Wall() => Make(ref _wall, 128, 128, true, (x, y, n) =>
        {
            int u = x % 64, v = y % 64;
            int bx = Mathf.Min(Mathf.Abs(u - 9), Mathf.Abs(u - 56)), by = Mathf.Min(Mathf.Abs(v - 9), Mathf.Abs(v - 56));
            return Grey(u < 2 || v < 2 ? .5f : bx * bx + by * by <= 4 ? .6f : .78f + .16f * n);
        });

        // 64 px slabs, the upper row shifted 32 px, 2 px seams, speckle with 3% dark stains.
        public static Texture2D Floor() => Make(ref _floor, 128, 128, true, (x, y, n) =>
            Grey((x + y / 64 * 32) % 64 < 2 || y % 64 < 2 ? .45f : n < .03f ? .6f : .74f + .2f * n));

        // 3 px frame; 2 px bars every 8 px leave 7 x 7 dark holes of 6 px.
        public static Texture2D Grate() => Make(ref _grate, 64, 64, true, (x, y, n) =>
            Grey(Edge(x, y) < 3 ? .95f : (x - 3) % 8 < 2 || (y - 3) % 8 < 2 ? .75f : .08f));

        // Diagonal yellow and black bands 16 px wide along x + y, seamless at 64 px.
        public static Texture2D Stripes() => Make(ref _stripes, 64, 64, true, (x, y, n) =>
            (x + y) / 16 % 2 == 0 ? new Color(1f, .78f, .05f) : Grey(.06f));

        // 4 px frame, then 7 slats of 8 px: a 3 px black gap under 5 px of louvre lit from above.
        public static Texture2D Vent() => Make(ref _vent, 64, 64, false, (x, y, n) =>
        {
            int e = Edge(x, y), t = (y - 4) % 8;
            return Grey(e < 4 ? (e == 0 ? .3f : .8f) : t < 3 ? .05f : .4f + .08f * t);
        });

        // White (tinted yellow by the material) with a black band 2 to 5 px in from the edges.
        public static Texture2D SignBorder() => Make(ref _sign, 64, 64, false, (x, y, n) =>
            Grey(Edge(x, y) is >= 2 and < 6 ? .08f : 1f));

        // Triangle x 4-124, y 12-116; d is the distance in from its edge: 2 px yellow, 8 px black, then
        // yellow. At the centroid (64, 47): a dot and three 60-degree blades at 30, 150 and 270 degrees.
        // Outside is dark grey with zero alpha.
        public static Texture2D HazardTriangle() => Make(ref _tri, 128, 128, false, (x, y, n) =>
        {
            float px = x + .5f, py = y + .5f;
            float d = Mathf.Min(py - 12f, ((60f - Mathf.Abs(px - 64f)) * 1.733f - (py - 12f)) * .5f);
            if (d < 0f) return new Color(.15f, .15f, .15f, 0f);
            float dx = px - 64f, dy = py - 47f, rad = Mathf.Sqrt(dx * dx + dy * dy);
            float a = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg + 360f;
            bool black = (d >= 2f && d < 10f) || rad < 4.5f || (rad > 7f && rad < 21f && a % 120f < 60f);
            return black ? Grey(.05f) : new Color(1f, .8f, .05f);
        });

        // y runs up the cylinder: dark body, hoops at y 14-15 and 48-49, yellow band at y 24-39.
        public static Texture2D Barrel() => Make(ref _barrel, 64, 64, true, (x, y, n) =>
        {
            n *= .04f;
            if (y >= 24 && y < 40) return new Color(.95f + n, .72f + n, .05f);
            return y is 14 or 15 or 48 or 49 ? Grey(.3f) : new Color(.11f + n, .12f + n, .13f + n);
        });

        // Crossed wobbling sines, whole periods per 64 px so it tiles while the pool scrolls.
        public static Texture2D Toxic() => Make(ref _toxic, 64, 64, true, (x, y, n) =>
        {
            float u = x * Mathf.PI / 32f, v = y * Mathf.PI / 32f;
            float t = .5f + .25f * (Mathf.Sin(2f * u + 2.2f * Mathf.Sin(v)) + Mathf.Sin(3f * v + 2.2f * Mathf.Sin(2f * u)));
            return Color.Lerp(new Color(.05f, .3f, .02f), new Color(.6f, 1f, .25f), t * t);
        });

        // White, alpha easing from 1 at the centre to 0 at radius 31 px.
        public static Texture2D Puff() => Make(ref _puff, 64, 64, false, (x, y, n) =>
        {
            float dx = x - 31.5f, dy = y - 31.5f, a = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy) / 31f);
            return new Color(1f, 1f, 1f, a * a * (3f - 2f * a));
        });
    }
}
