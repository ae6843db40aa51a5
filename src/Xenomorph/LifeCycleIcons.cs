using UnityEngine;

namespace Xenomorph
{
    // Skill icons drawn in code for skills the asset bundle has no icon for.
    internal static class LifeCycleIcons
    {
        private static Sprite evolve;

        // Three chevrons pointing up, green on clear: growing into the next form.
        public static Sprite Evolve()
        {
            // Built once and shared.
            if (evolve) return evolve;
            const int s = 64;
            var texture = new Texture2D(s, s, TextureFormat.RGBA32, false) { name = "texXenoEvolveIcon", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
            var pixels = new Color32[s * s];
            var green = (Color32)new Color(0.62f, 0.86f, 0.18f, 1f);
            var clear = (Color32)new Color(0f, 0f, 0f, 0f);
            for (var y = 0; y < s; y++)
                for (var x = 0; x < s; x++)
                {
                    var px = Mathf.Abs((x + 0.5f) / s - 0.5f);
                    var py = (y + 0.5f) / s;
                    var chevron = false;
                    // Each chevron is a band of fixed thickness below a point at 0.3, 0.55 and 0.8.
                    foreach (var tip in new[] { 0.3f, 0.55f, 0.8f })
                    {
                        var below = tip - px;
                        chevron |= px < 0.4f && py <= below && py > below - 0.1f;
                    }
                    pixels[y * s + x] = chevron ? green : clear;
                }
            texture.SetPixels32(pixels);
            texture.Apply();
            evolve = Sprite.Create(texture, new Rect(0f, 0f, s, s), new Vector2(0.5f, 0.5f));
            evolve.name = "XenoEvolveIcon";
            return evolve;
        }
    }
}
