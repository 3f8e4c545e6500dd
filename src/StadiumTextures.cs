using System.Collections.Generic;
using UnityEngine;

namespace Wave5Mod
{
    // Stadium textures, built and cached with LabTextures.Make.
    internal static class StadiumTextures
    {
        private static Texture2D _grass, _ads, _crowd;
        private static readonly Dictionary<string, Texture2D> _pitch = new Dictionary<string, Texture2D>();
        private static readonly Color Dark = new Color(.06f, .06f, .08f);
        private static readonly Color[] Shirts = { Color.red, Color.blue, Color.white, Color.yellow, new Color(.1f, .6f, .2f), new Color(1f, .5f, .1f), new Color(.4f, .7f, 1f), new Color(.9f, .7f, .55f) };

        // Grass green, 13% darker on a dark mowed stripe, 6% speckle.
        private static Color GrassAt(bool light, float n)
        {
            float k = (light ? 1f : .87f) * (.94f + .06f * n);
            return new Color(.33f * k, .6f * k, .23f * k);
        }

        // One light (x < 32) and one dark stripe per tile.
        public static Texture2D Grass() => LabTextures.Make(ref _grass, 64, 64, true, (x, y, n) => GrassAt(x < 32, n));

        // Long side 256 px; mx, my are metres per pixel and d is the distance in metres to the nearest
        // line (0.12 m or 2 px wide). Boxes 0.3*hl deep (at most 0.6*hw), 0.59*hw each side; circle
        // radius 0.27*hw (at most 0.5*hl). Over 12 mowed stripes. Cached per size in whole metres,
        // like the material name.
        public static Texture2D Pitch(float hl, float hw)
        {
            string key = $"{hl:0}x{hw:0}";
            if (_pitch.TryGetValue(key, out Texture2D tex) && tex != null) return tex;
            float s = 128f / Mathf.Max(hl, hw);
            int w = Mathf.Max(16, Mathf.RoundToInt(2f * hl * s)), h = Mathf.Max(16, Mathf.RoundToInt(2f * hw * s));
            float mx = 2f * hl / w, my = 2f * hw / h, lw = Mathf.Max(.06f, mx);
            float bd = Mathf.Min(.3f * hl, .6f * hw), bw = .59f * hw, cr = Mathf.Min(.27f * hw, .5f * hl);
            return _pitch[key] = LabTextures.Make(ref tex, w, h, false, (x, y, n) =>
            {
                float X = (x + .5f) * mx - hl, Z = (y + .5f) * my - hw, ax = Mathf.Abs(X), az = Mathf.Abs(Z);
                float c = Mathf.Sqrt(X * X + Z * Z), fx = ax - hl + bd, fz = az - bw, gx = Mathf.Max(0f, -fx), gz = Mathf.Max(0f, fz);
                float d = Mathf.Min(Mathf.Abs(Mathf.Min(hl - ax, hw - az) - lw), ax); // edge lines, halfway
                d = Mathf.Min(d, Mathf.Min(Mathf.Abs(c - cr), c - lw));                 // circle, spot
                d = Mathf.Min(d, Mathf.Min(Mathf.Sqrt(fx * fx + gz * gz), Mathf.Sqrt(fz * fz + gx * gx))); // box front, sides
                Color g = GrassAt((int)((X + hl) / hl * 6f) % 2 == 0, n);
                return Color.Lerp(g, new Color(.95f, .95f, .95f), Mathf.Clamp01((lw - d) / mx + .5f));
            });
        }

        // Four 32 px boards split by a dark column: flat colour, rules at y 5 and 26, and in rows
        // 11-20 blocks 4 px wide with every third left out, like a wordless logo.
        public static Texture2D Ads()
        {
            Color[] bg = { new Color(.85f, .1f, .1f), new Color(.1f, .25f, .75f), new Color(.95f, .95f, .95f), new Color(.1f, .55f, .25f) };
            Color[] fg = { Color.white, new Color(1f, .8f, .1f), new Color(.1f, .12f, .3f), Color.white };
            return LabTextures.Make(ref _ads, 128, 32, true, (x, y, n) =>
            {
                int p = x / 32, u = x % 32;
                if (u == 0) return new Color(.1f, .1f, .1f);
                bool mark = u >= 3 && u < 29 && (y == 5 || y == 26 || (y >= 11 && y <= 20 && ((u - 3) / 4 + p) % 3 != 2));
                return mark ? fg[p] : bg[p];
            });
        }

        // 16 x 8 seats of 4 x 8 px on near-black, 12% empty; each a dot of radius ~1.6 at x 2
        // (column 0 stays a gap), raised 0-2 px, in a random shirt colour and brightness.
        public static Texture2D Crowd()
        {
            var r = new System.Random(7);
            var seat = new Color[128];
            var lift = new float[128];
            for (int i = 0; i < 128; i++)
            {
                seat[i] = r.NextDouble() < .12 ? Dark : Color.Lerp(Dark, Shirts[r.Next(8)], .55f + .45f * (float)r.NextDouble());
                lift[i] = 2f * (float)r.NextDouble();
            }
            return LabTextures.Make(ref _crowd, 64, 64, true, (x, y, n) =>
            {
                int i = y / 8 * 16 + x / 4;
                float dx = x % 4 - 2f, dy = y % 8 - 3.5f - lift[i];
                return dx * dx + dy * dy < 2.6f ? seat[i] : Dark;
            });
        }
    }
}
