/*
 * Builds a stadium dressing inside the lab room and tracks map stars earned in the lobby. The
 * build methods place every piece under `_labT` in room-local coordinates: the goal frame with its
 * net, the ad boards with invisible walls, the stepped stands, the floodlights and the sun and
 * ambient light. `ClassifyStadiumSides` sorts the stand, floodlight, scoreboard and text renderers
 * under `_stRoot` into four side lists, and `UpdateStadiumSides` later enables or disables each
 * list according to where the camera is. `BuildStadiumSun` saves the ambient settings before
 * overwriting them, and `RestoreStadiumEnv` puts them back. For stars, `InitStars` loads the bit
 * map from a preference string and patches `MenuHandlerMaps.UpdateText`. `RecordStar` ORs wave
 * bits into `_stars`, and the patch's postfix calls `DecorateMapLabel` to draw them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Il2CppGB.Game;
using Il2CppGB.Gamemodes;
using Il2CppGB.UI;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Wave5Mod;

public sealed partial class Wave5Mod : MelonMod
{
    /// <summary>
    /// Derives the goal from a world box. The box's x-center sign picks the end, and Mathf.Sign(0)
    /// is 1, so a box centered at 0 counts as the +x end. The face toward the middle becomes the
    /// goal line and the far face plus 0.35 becomes the net back. Example: local x from 10 to 12
    /// gives endX 1, postX 10 and backX 12.35.
    /// </summary>
    private void BuildGoalFrame(Bounds world)
    {
        // World box -> the room's local box (via its 8 corners: robust against a rotated room transform).
        Vector3 lmin = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
        // Starting lmax at -MaxValue and lmin at +MaxValue lets the first corner set both.
        Vector3 lmax = -lmin;
        for (int c = 0; c < 8; c++)
        {
            // Bits 0, 1 and 2 of c pick min or max on x, y and z, so the eight values cover every
            // corner; c = 5 gives (max.x, min.y, max.z).
            Vector3 wp = new Vector3((c & 1) == 0 ? world.min.x : world.max.x,
                                     (c & 2) == 0 ? world.min.y : world.max.y,
                                     (c & 4) == 0 ? world.min.z : world.max.z);
            // The local box is axis-aligned in room space and encloses all eight transformed
            // corners, so it can be larger than the world box when the room is rotated.
            Vector3 lp = _labT.InverseTransformPoint(wp);
            lmin = Vector3.Min(lmin, lp);
            lmax = Vector3.Max(lmax, lp);
        }

        float endX = Mathf.Sign((lmin.x + lmax.x) * 0.5f);
        float postX = endX > 0 ? lmin.x : lmax.x;          // the wall we shoot at - the goal line
        float backX = (endX > 0 ? lmax.x : lmin.x) + endX * 0.35f;   // net back (inside the box if it is there)
        // The goal mouth extends 0.12 past the box on each z side, which leaves room for the
        // 0.12-thick posts.
        float post0 = lmin.z - 0.12f;
        float post1 = lmax.z + 0.12f;
        // The crossbar is never lower than 1.7; a box top of 2.0 gives 2.1.
        float barY = Mathf.Max(lmax.y, 1.6f) + 0.10f;

        Material postMat = LabMat("stpost", new Color(0.95f, 0.95f, 0.95f), 0.3f, 0.7f, new Color(0.08f, 0.08f, 0.08f));
        Material netMat = LabMat("stnet", new Color(0.85f, 0.85f, 0.85f), 0.0f, 0.3f);

        // Both posts sit just outside the z span, 0.12 deep in x and centered on the goal line,
        // and the bar spans post to post across the top.
        Box("Goal_PostA", new Vector3(postX - 0.06f, 0f, post0 - 0.12f), new Vector3(postX + 0.06f, barY, post0), postMat, true);
        Box("Goal_PostB", new Vector3(postX - 0.06f, 0f, post1), new Vector3(postX + 0.06f, barY, post1 + 0.12f), postMat, true);
        Box("Goal_Bar", new Vector3(postX - 0.06f, barY - 0.12f, post0 - 0.12f), new Vector3(postX + 0.06f, barY, post1 + 0.12f), postMat, true);
        // The back bar is 0.08 thick and hangs 0.22 to 0.30 below the crossbar height.
        Box("Goal_BackBar", new Vector3(backX - 0.04f, barY - 0.30f, post0), new Vector3(backX + 0.04f, barY - 0.22f, post1), postMat, false);

        // Net: a tight mesh of thin bars (readable from the camera) + invisible colliders.
        const float cell = 0.30f;
        float x0 = Mathf.Min(postX, backX);
        float x1 = Mathf.Max(postX, backX);
        // The 0.01 tolerance keeps the last line at post1 when float steps land slightly over it.
        // Each z gets a vertical back line and a sloped roof line from the crossbar down to the
        // top of the back.
        for (float z = post0; z <= post1 + 0.01f; z += cell)
        {
            Bar("Net", new Vector3(backX, 0f, z), new Vector3(backX, barY - 0.25f, z), 0.025f, netMat, false);
            Bar("Net", new Vector3(postX, barY - 0.02f, z), new Vector3(backX, barY - 0.25f, z), 0.025f, netMat, false);
        }
        // Horizontal rows start 0.30 up and stop below barY - 0.2; with barY 1.7 that is rows at
        // 0.3, 0.6, 0.9 and 1.2.
        for (float y = 0.30f; y < barY - 0.2f; y += cell)
        {
            Bar("Net", new Vector3(backX, y, post0), new Vector3(backX, y, post1), 0.025f, netMat, false);
            Bar("Net", new Vector3(postX, y, post0), new Vector3(backX, y, post0), 0.025f, netMat, false);
            Bar("Net", new Vector3(postX, y, post1), new Vector3(backX, y, post1), 0.025f, netMat, false);
        }
        // Vertical lines on both side panels step from the goal line to the back, whichever end is
        // lower in x.
        for (float x = x0; x <= x1 + 0.01f; x += cell)
        {
            Bar("Net", new Vector3(x, 0f, post0), new Vector3(x, barY, post0), 0.025f, netMat, false);
            Bar("Net", new Vector3(x, 0f, post1), new Vector3(x, barY, post1), 0.025f, netMat, false);
        }
        // The Bar calls all pass false, and these collider-only boxes are what actually stop
        // things: back, both sides and a roof on top of the bar height.
        SolidBox("Goal_NetBack", new Vector3(backX - 0.05f, 0f, post0), new Vector3(backX + 0.05f, barY, post1));
        SolidBox("Goal_NetSideA", new Vector3(x0, 0f, post0 - 0.05f), new Vector3(x1, barY, post0));
        SolidBox("Goal_NetSideB", new Vector3(x0, 0f, post1), new Vector3(x1, barY, post1 + 0.05f));
        SolidBox("Goal_NetTop", new Vector3(x0, barY, post0), new Vector3(x1, barY + 0.08f, post1));
    }

    /// <summary>
    /// Creates a collider with no renderer, centered at the midpoint with size max - min, so min
    /// must not exceed max on any axis. SetParent with false keeps the coordinates room-local.
    /// </summary>
    private void SolidBox(string name, Vector3 min, Vector3 max)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(_labT, false);
        go.transform.localPosition = (min + max) * 0.5f;
        go.layer = _labStaticLayer;
        AddComp<BoxCollider>(go).size = max - min;
    }

    //  ADS BOARDS + OUTER WALLS ==========================================

    private void BuildBoardsAndWalls()
    {
        // The boards ring the pitch at plus or minus BoardX and BoardZ, 1 high and 0.25 thick
        // outside that line. The long sides tile the ad texture six times and the ends three
        // times.
        float bx = BoardX;
        float bz = BoardZ;
        const float h = 1f;
        const float th = 0.25f;
        Material adsLong = LabMat("stads", Color.white, 0.1f, 0.5f, new Color(0.6f, 0.6f, 0.6f), StadiumTextures.Ads(), new Vector2(6f, 1f));
        Material adsEnd = LabMat("stadsend", Color.white, 0.1f, 0.5f, new Color(0.6f, 0.6f, 0.6f), StadiumTextures.Ads(), new Vector2(3f, 1f));

        Box("Board_Far", new Vector3(-bx, 0f, bz), new Vector3(bx, h, bz + th), adsLong, true);
        Box("Board_Near", new Vector3(-bx, 0f, -bz - th), new Vector3(bx, h, -bz), adsLong, true);
        Box("Board_Left", new Vector3(-bx - th, 0f, -bz), new Vector3(-bx, h, bz), adsEnd, true);
        Box("Board_Right", new Vector3(bx, 0f, -bz), new Vector3(bx + th, h, bz), adsEnd, true);
        // The two labels sit on the far board's inner face, 0.02 toward the pitch, and face -z
        // back toward the field.
        AddText("STADIUM", new Vector3(-bx * 0.5f, h * 0.5f, bz - 0.02f), new Vector2(6f, 0.8f), Vector3.back, Color.white);
        AddText("STADIUM", new Vector3(bx * 0.5f, h * 0.5f, bz - 0.02f), new Vector2(6f, 0.8f), Vector3.back, Color.white);

        // The invisible walls are 1 thick and 14 high just outside the boards. They overlap at the
        // corners, and the ceiling slab from 14 to 15 closes the box.
        SolidBox("Wall_Far", new Vector3(-bx - 1f, 0f, bz), new Vector3(bx + 1f, 14f, bz + 1f));
        SolidBox("Wall_Near", new Vector3(-bx - 1f, 0f, -bz - 1f), new Vector3(bx + 1f, 14f, -bz));
        SolidBox("Wall_Left", new Vector3(-bx - 1f, 0f, -bz - 1f), new Vector3(-bx, 14f, bz + 1f));
        SolidBox("Wall_Right", new Vector3(bx, 0f, -bz - 1f), new Vector3(bx + 1f, 14f, bz + 1f));
        SolidBox("Ceiling", new Vector3(-bx - 1f, 14f, -bz - 1f), new Vector3(bx + 1f, 15f, bz + 1f));
    }

    //  STANDS + ROOF + FLOODLIGHTS + ENV =================================

    private void BuildStands()
    {
        Material crowdMat = LabMat("stcrowd", Color.white, 0f, 0.2f, null, StadiumTextures.Crowd(), new Vector2(12f, 1f));
        Material crowdEndMat = LabMat("stcrowdend", Color.white, 0f, 0.2f, null, StadiumTextures.Crowd(), new Vector2(6f, 1f));
        Material concrete = LabMat("stconcrete", new Color(0.55f, 0.55f, 0.57f), 0.1f, 0.3f);

        // Non-colliding stepped blocks around the pitch: the long sides run out to a 7.8m apron, the short sides
        // cover the flanks.
        float bx = BoardX;
        float bz = BoardZ;
        // Six overlapping blocks form the terraces, all reaching out to 7.8 past the boards. Tier
        // i tops out at 0.75(i+1) and starts 1.2 + 1.1i out, so tier 0 is 0.75 high from 1.2, and
        // tier 5 is 4.5 high from 6.7.
        for (int i = 0; i < 6; i++)
        {
            float topY = 0.75f * (i + 1);
            float inner = 1.2f + i * 1.1f;
            float outer = 7.8f;
            Box("Stand_Far", new Vector3(-bx - outer, 0f, bz + inner), new Vector3(bx + outer, topY, bz + outer), crowdMat, false);
            Box("Stand_Near", new Vector3(-bx - outer, 0f, -bz - outer), new Vector3(bx + outer, topY, -bz - inner), crowdMat, false);
            // The end stands span only plus or minus (BoardZ + 1.2) in z, so the long stands fill
            // the corners.
            Box("Stand_Left", new Vector3(-bx - outer, 0f, -bz - 1.2f), new Vector3(-bx - inner, topY, bz + 1.2f), crowdEndMat, false);
            Box("Stand_Right", new Vector3(bx + inner, 0f, -bz - 1.2f), new Vector3(bx + outer, topY, bz + 1.2f), crowdEndMat, false);
        }

        // Far wall behind the bleachers + an overhang roof over it.
        const float wallBack = 7.8f;
        // rimH equals the top of the highest tier, 0.75 x 6.
        const float rimH = 4.5f;
        // The wall stands at BoardZ + 7.8 to 8.2 and is 7 high. The roof runs from BoardZ + 2.2
        // out to the wall at heights 7.0 to 7.3, so it overhangs the upper tiers.
        Box("Stand_FarWall", new Vector3(-bx - wallBack, 0f, bz + wallBack), new Vector3(bx + wallBack, rimH + 2.5f, bz + wallBack + 0.4f), concrete, false);
        Box("Stand_FarRoof", new Vector3(-bx - wallBack, rimH + 2.5f, bz + 1.2f + 1f), new Vector3(bx + wallBack, rimH + 2.8f, bz + wallBack + 0.4f),
            LabMat("stroof", new Color(0.25f, 0.27f, 0.3f), 0.6f, 0.5f), false);

        Material boardMat = LabMat("stboard", new Color(0.05f, 0.05f, 0.06f), 0.2f, 0.4f);
        // The scoreboard is 6.4 wide at 7.7 to 10.1 high, centered in the wall's thickness; its
        // text sits 0.03 in front of its pitch-facing side.
        Box("Scoreboard", new Vector3(-3.2f, rimH + 3.2f, bz + wallBack - 0.2f), new Vector3(3.2f, rimH + 5.6f, bz + wallBack + 0.2f), boardMat, false);
        AddText("<color=#FFD24A>STADIUM</color>", new Vector3(0f, rimH + 4.4f, bz + wallBack - 0.23f), new Vector2(5.8f, 1.9f), Vector3.back, Color.white);
    }

    private void BuildFloodlights()
    {
        // The four poles stand 7.5 past the boards at each corner, 16 high, with the lamp head 0.5
        // above.
        const float poleTop = 16f;
        const float headR = 1.4f;
        float ox = BoardX + 7.5f;
        float oz = BoardZ + 7.5f;
        Material poleMat = LabMat("stpole", new Color(0.6f, 0.62f, 0.65f), 0.8f, 0.5f);
        Material lampMat = LabMat("stlamp", Color.white, 0f, 0.5f, new Color(4f, 4f, 3.6f));

        // The two sign loops give the four corner combinations.
        foreach (float sx in new[] { -1f, 1f })
        {
            foreach (float sz in new[] { -1f, 1f })
            {
                Vector3 basePos = new Vector3(sx * ox, 0f, sz * oz);
                Box("Flood_Pole", basePos + new Vector3(-0.3f, 0f, -0.3f), basePos + new Vector3(0.3f, poleTop, 0.3f), poleMat, false);
                Vector3 head = basePos + new Vector3(0f, poleTop + 0.5f, 0f);
                // Y is zeroed so the direction toward the room origin stays horizontal.
                Vector3 toPitch = (new Vector3(-basePos.x, 0f, -basePos.z)).normalized;
                // The head faces the pitch and is then tilted 25 degrees about its local x axis.
                Prim(PrimitiveType.Cube, "Flood_Head", _labT, head, new Vector3(3.2f, 2f, 0.4f), lampMat, false,
                     Quaternion.LookRotation(toPitch, Vector3.up) * Quaternion.Euler(25f, 0f, 0f));

                // A failure here drops only this light; the pole and head already exist.
                try
                {
                    GameObject lightGo = new GameObject("Flood_Light");
                    lightGo.transform.SetParent(_labT, false);
                    // The point light sits 2.0 (headR + 0.6) in front of the head toward the
                    // pitch.
                    lightGo.transform.localPosition = head + toPitch * (headR + 0.6f);
                    Light lamp = AddComp<Light>(lightGo);
                    lamp.type = LightType.Point;
                    lamp.range = 45f;
                    lamp.intensity = 0.9f;
                    lamp.color = new Color(1f, 0.98f, 0.92f);
                    lamp.shadows = LightShadows.None;
                }
                catch
                {
                }
            }
        }
    }

    private void BuildStadiumSun()
    {
        // The sun and the ambient change are in separate try blocks, so losing one does not skip
        // the other.
        try
        {
            GameObject sunGo = new GameObject("Stadium_Sun");
            sunGo.transform.SetParent(_labT, false);
            sunGo.transform.localRotation = Quaternion.Euler(55f, 30f, 0f);
            Light sun = AddComp<Light>(sunGo);
            sun.type = LightType.Directional;
            sun.color = new Color(1f, 0.96f, 0.88f);
            sun.intensity = 1.15f;
            sun.shadows = LightShadows.Soft;
        }
        catch (Exception e)
        {
            Log.Warning($"Stadium: sun light unavailable: {e.Message}");
        }

        try
        {
            // Only the first call saves the settings, so a repeated build does not record the
            // stadium's own ambient as the original.
            if (!_stEnvChanged)
            {
                _stEnvAmbient = RenderSettings.ambientLight;
                _stEnvAmbientMode = RenderSettings.ambientMode;
                _stEnvChanged = true;
            }

            RenderSettings.ambientMode = AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(0.55f, 0.57f, 0.62f, 1f);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Does nothing unless ambient was saved. The flag is cleared before restoring, so a failed
    /// restore is not retried.
    /// </summary>
    private void RestoreStadiumEnv()
    {
        if (!_stEnvChanged)
        {
            return;
        }

        _stEnvChanged = false;

        try
        {
            RenderSettings.ambientMode = _stEnvAmbientMode;
            RenderSettings.ambientLight = _stEnvAmbient;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rebuilds the four side lists from every renderer under `_stRoot`, inactive ones included,
    /// using the stadium-local center. Lists 0 to 3 are near (z &lt; -BoardZ), far (z &gt; BoardZ),
    /// left (x &lt; 0) and right, checked in that order. A corner floodlight, whose z lies past the
    /// boards, therefore goes to near or far rather than left or right.
    /// </summary>
    private void ClassifyStadiumSides()
    {
        foreach (List<Renderer> list in _stSide)
        {
            list.Clear();
        }

        Renderer[] all = _stRoot.GetComponentsInChildren<Renderer>(true);
        for (int i = 0; i < all.Length; i++)
        {
            try
            {
                Renderer r = all[i];
                if (r == null )
                {
                    continue;
                }

                string name = r.gameObject.name ?? "";
                if (!name.StartsWith("Stand_") && !name.StartsWith("Flood_") && name != "Scoreboard" && name != "Text")
                {
                    continue;  // pitch, boards, walls stay visible
                }

                Vector3 c = _stT.InverseTransformPoint(r.bounds.center); // stadium-local
                // The board ad text sits at BoardZ - 0.02, inside this band, and is skipped; the
                // scoreboard text near BoardZ + 7.57 passes through.
                if (name == "Text" && Mathf.Abs(c.z) < BoardZ + 0.5f)
                {
                    continue;  // the STADIUM ad faces, not bleacher text
                }

                if (c.z < -BoardZ)
                {
                    _stSide[0].Add(r);
                }
                else if (c.z > BoardZ)
                {
                    _stSide[1].Add(r);
                }
                else if (c.x < 0)
                {
                    _stSide[2].Add(r);
                }
                else
                {
                    _stSide[3].Add(r);
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Needs `ClassifyStadiumSides` to have filled `_stSide`. A side stays shown while the camera
    /// is on the pitch side of it. Example: a camera at z = -BoardZ - 5 makes want[0] false and
    /// hides the near stand that would block the view.
    /// </summary>
    private void UpdateStadiumSides()
    {
        Camera? cam = null;
        try { cam = Camera.main; } catch { }
        if (cam == null)
        {
            return;
        }

        Vector3 p = _stT.InverseTransformPoint(cam.transform.position);
        bool[] want = { p.z > -BoardZ, p.z < BoardZ, p.x > -BoardX, p.x < BoardX };
        for (int s = 0; s < 4; s++)
        {
            // `_stShown` keeps the last state, so renderers are touched only when a side flips.
            if (want[s] == _stShown[s])
            {
                continue;
            }

            _stShown[s] = want[s];
            foreach (Renderer r in _stSide[s])
            {
                try { if (r != null) { r.enabled = want[s]; } } catch { }
            }
        }
    }

    //  MAP STARS =========================================================

    // Gold = Wave 7; silver = Wave 6; bronze = Wave 5. One bit each per map and mode category; stars show on the
    // lobby map name. Stored as "melee/map=bits" (bronze=1, silver=2, gold=4) in a mod-owned pref entry, rewritten
    // whenever a star is recorded.
    private static string StarCategory(GameModeEnum mode)
    {
        // Tower defense is the only mode with its own category; every other mode counts as melee.
        return mode == GameModeEnum.Towerdefense ? "waves" : "melee";
    }

    /// <summary>
    /// Stars load even if the patch below fails, so `RecordStar` can still record them; without the
    /// patch nothing is drawn.
    /// </summary>
    private void InitStars(MelonPreferences_Category cat)
    {
        _starsEnabled = cat.CreateEntry("StarsEnabled", true, "Map stars",
            "Show bronze/silver/gold stars after map names in the lobby for Waves 5/6/7 beaten on that map.");
        _starsData = cat.CreateEntry("StarsData", "", "Stars data (managed by the mod)",
            "Earned stars per map. Delete the value to reset all stars.");
        LoadStars();

        try
        {
            MethodInfo? updateText = AccessTools.Method(typeof(MenuHandlerMaps), "UpdateText");
            if (updateText == null)
            {
                Log.Error("MenuHandlerMaps.UpdateText not found; map stars disabled.");
                return;
            }

            HarmonyInstance.Patch(updateText, postfix: new HarmonyMethod(typeof(StarsPatch), nameof(StarsPatch.Postfix)));
            Log.Msg($"Patched MenuHandlerMaps.UpdateText (map stars). {_stars.Count} map(s) have stars.");
        }
        catch (Exception e)
        {
            Log.Error($"Map stars patch failed: {e}");
        }
    }

    /// <summary>
    /// Keeps only letters and digits, lowercased: "Crystal-Mines" becomes "crystalmines". Null or
    /// empty input gives "".
    /// </summary>
    private static string Norm(string? s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }

        StringBuilder sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            if (char.IsLetterOrDigit(c))
            {
                sb.Append(char.ToLowerInvariant(c));
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Parses "key=bits" pairs separated by ';'. Pairs are dropped when '=' is missing or first,
    /// when the key has no '/' after its first character, or when the value is not an integer. Bits
    /// are masked to 0 to 7, and a later duplicate key wins. Example:
    /// "melee/crystalmine=5;waves/labyrinth=9" gives 5 and 1.
    /// </summary>
    private void LoadStars()
    {
        _stars.Clear();
        string data = _starsData.Value ?? "";
        foreach (string pair in data.Split(';'))
        {
            int eq = pair.IndexOf('=');
            if (eq <= 0)
            {
                continue;
            }

            string key = pair.Substring(0, eq).Trim().ToLowerInvariant();
            if (key.IndexOf('/') > 0 && int.TryParse(pair.Substring(eq + 1), out int v))
            {
                _stars[key] = v & 7;
            }
        }
    }

    /// <summary>
    /// Rewrites the whole string from the dictionary. A failed disk save is ignored, and the value
    /// stays set in memory.
    /// </summary>
    private void SaveStars()
    {
        StringBuilder sb = new StringBuilder();
        foreach (KeyValuePair<string, int> kv in _stars)
        {
            if (sb.Length > 0)
            {
                sb.Append(';');
            }

            sb.Append(kv.Key).Append('=').Append(kv.Value);
        }

        _starsData.Value = sb.ToString();
        try
        {
            MelonPreferences.Save();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Waves other than 5, 6 and 7 give bit 0 and record nothing. The category comes from the
    /// active game mode and falls back to melee.
    /// </summary>
    private void RecordStar(int wave)
    {
        if (_starsEnabled == null || !_starsEnabled.Value)
        {
            return;
        }

        int bit = (wave == 7 ? 4 : wave == 6 ? 2 : wave == 5 ? 1 : 0);  // bronze=W5, silver=W6, gold=W7
        if (bit == 0)
        {
            return;
        }

        // A wave cleared with the V debug key is a forced clear, not a survived wave, so it earns
        // nothing.
        if (_debugUsedThisWave)
        {
            Log.Msg($"Stars: no star for Wave {wave} (cleared with the debug key).");
            return;
        }

        string category = "melee";
        try
        {
            GameManagerNew gm = GameManagerNew.Instance;
            if (gm != null && gm.ActiveGameMode != null)
            {
                category = StarCategory(gm.ActiveGameMode.ModeType);
            }
        }
        catch
        {
        }

        // Outside the labyrinth, every loaded scene's normalized name gets the star, with
        // duplicates skipped, so additively loaded scenes each carry it.
        List<string> keys = new List<string>();
        if (LabyrinthBuilt)
        {
            keys.Add(category + "/labyrinth");  // the labyrinth is its own star title
        }
        else
        {
            try
            {
                int n = SceneManager.sceneCount;
                for (int i = 0; i < n; i++)
                {
                    string name = Norm(SceneManager.GetSceneAt(i).name);
                    if (name.Length > 0 && !keys.Contains(category + "/" + name))
                    {
                        keys.Add(category + "/" + name);
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning($"Stars: could not read scene names: {e.Message}");
            }
        }

        if (keys.Count == 0)
        {
            return;
        }

        foreach (string key in keys)
        {
            // TryGetValue leaves cur at 0 for a new key. OR keeps earlier stars: cur 1 with gold
            // bit 4 stores 5.
            _stars.TryGetValue(key, out int cur);
            _stars[key] = cur | bit;
        }

        SaveStars();
        Log.Msg($"Stars: {StarName(bit)} star earned (Wave {wave}, {category}) for: {string.Join(", ", keys)}.");
    }

    /// <summary>
    /// Any bit other than 1 or 2 is named gold; `RecordStar` passes only 1, 2 or 4.
    /// </summary>
    private static string StarName(int bit)
    {
        return bit == 2 ? "silver" : bit == 1 ? "bronze" : "gold";
    }

    /// <summary>
    /// Looks for an exact category/name key first. Only names of 4 or more characters try
    /// containment. The first qualifying key in dictionary order wins, and only that key's bits are
    /// returned, not a merge of all matches.
    /// </summary>
    private int LookupStars(string category, string mapId)
    {
        string n = Norm(mapId);
        if (n.Length == 0)
        {
            return 0;
        }

        string prefix = category + "/";
        if (_stars.TryGetValue(prefix + n, out int exact))
        {
            return exact;
        }

        // Display-name mismatch ("Crystal-Mines" vs scene "crystalmine"): containment, but only when both names
        // are distinctive (>= 4 chars) and lead-in/out words are allowed either way.
        if (n.Length >= 4)
        {
            foreach (KeyValuePair<string, int> kv in _stars)
            {
                if (!kv.Key.StartsWith(prefix))
                {
                    continue;
                }

                string k = kv.Key.Substring(prefix.Length);
                if (k.Length >= 4 && (k.Contains(n) || n.Contains(k)))
                {
                    return kv.Value;
                }
            }
        }

        return 0;
    }

    /// <summary>
    /// Reads the gamemode of the first `MenuHandlerGamemodes` found, so lobby stars follow the mode
    /// currently selected; with none found it uses melee.
    /// </summary>
    private static string LobbyCategory()
    {
        try
        {
            MenuHandlerGamemodes mg = UnityEngine.Object.FindObjectOfType<MenuHandlerGamemodes>();
            if (mg != null)
            {
                return StarCategory(mg.CurrentGamemode);
            }
        }
        catch
        {
        }

        return "melee";
    }

    /// <summary>
    /// Runs after the game has written the title. It appends invisible reserve stars to the label
    /// and draws the colored stars on an overlay, or inside the label when no overlay exists.
    /// </summary>
    internal void DecorateMapLabel(MenuHandlerMaps? handler)
    {
        if (_starsEnabled == null || !_starsEnabled.Value || handler == null)
        {
            return;
        }

        try
        {
            Il2CppSystem.Collections.Generic.List<string>? maps = handler.mapList;
            int idx = handler.currentMapIndex;
            if (maps == null || idx < 0 || idx >= maps.Count)
            {
                return;
            }

            string mapId = maps[idx];
            // mapList holds the lobby's own map ids.
            if (KnownMapIds.Count < maps.Count)
            {
                var listed = new List<string>();
                for (int i = 0; i < maps.Count; i++)
                {
                    string? m = maps[i];
                    if (!string.IsNullOrEmpty(m))
                    {
                        listed.Add(m);
                        KnownMapIds.Add(Norm(m));
                    }
                }

                Log.Msg($"Map list ({listed.Count}): {string.Join(", ", listed)}");
            }

            string cat = LobbyCategory();
            int stars = LookupStars(cat, mapId);
            // Add returns true only the first time, so each category and map id is logged once.
            // Stars 5 log as "1/0/1".
            if (_loggedLobbyIds.Add(cat + "/" + mapId))
            {
                Log.Msg($"Stars: lobby map id '{mapId}' ({cat}) -> "
                    + (stars == 0 ? "no stars" : $"stars {(stars & 1)}/{((stars & 2) >> 1)}/{((stars & 4) >> 2)} (bronze/silver/gold)") + ".");
            }

            TextMeshProUGUI? text = handler.mapValueText;
            if (text == null)
            {
                return;
            }

            TextMeshProUGUI? overlay = GetStarOverlay(handler, text);

            // Clearing the overlay stops the previous map's stars from showing over a map that has
            // none.
            if (stars == 0)
            {
                if (overlay != null)
                {
                    overlay.text = "";
                }

                return;
            }

            // Rows are built bronze, silver, gold, with a leading space separating them from the
            // name.
            string glyph = StarGlyph(text);
            StringBuilder whiteRow = new StringBuilder(" ");
            StringBuilder colorRow = new StringBuilder(" ");
            if ((stars & 1) != 0)
            {
                whiteRow.Append(glyph);
                colorRow.Append("<color=#CD7F32>").Append(glyph).Append("</color>");
            }

            if ((stars & 2) != 0)
            {
                whiteRow.Append(glyph);
                colorRow.Append("<color=#C0C0C0>").Append(glyph).Append("</color>");
            }

            if ((stars & 4) != 0)
            {
                whiteRow.Append(glyph);
                colorRow.Append("<color=#FFD700>").Append(glyph).Append("</color>");
            }

            string orig = text.text ?? "";

            // The label reserves room with invisible stars; the overlay repeats the name invisibly and draws the
            // colored stars on top.
            text.richText = true;
            // The transparent glyphs make the label's layout as wide as name plus stars. The
            // overlay renders the name transparent and the colored glyphs opaque, so they land on
            // the reserved space.
            text.text = orig + "<alpha=#00>" + whiteRow + "<alpha=#FF>";
            if (overlay != null)
            {
                overlay.richText = true;
                // With overrideColorTags false, the color tags take effect instead of being
                // replaced by the vertex color.
                overlay.overrideColorTags = false;
                overlay.text = "<alpha=#00>" + orig + "<alpha=#FF>" + colorRow;
                // The overlay mirrors the label's own active state so it hides along with it.
                overlay.gameObject.SetActive(text.gameObject.activeSelf);
            }
            else
            {
                text.text = orig + colorRow;   // overlay unavailable: draw the stars inside the label itself
            }
        }
        catch (Exception e)
        {
            if (_verbose.Value)
            {
                Log.Warning($"Stars: label update failed: {e.Message}");
            }
        }
    }

    /// <summary>
    /// Keeps one overlay per handler, keyed by instance id. A cached entry whose object reads as
    /// null or throws is removed and rebuilt.
    /// </summary>
    private TextMeshProUGUI? GetStarOverlay(MenuHandlerMaps handler, TextMeshProUGUI text)
    {
        int key = handler.GetInstanceID();
        if (_starOverlays.TryGetValue(key, out TextMeshProUGUI? cached))
        {
            bool alive = false;
            try
            {
                alive = cached != null && cached.gameObject != null;
            }
            catch
            {
            }

            if (alive)
            {
                return cached;
            }

            _starOverlays.Remove(key);
        }

        try
        {
            GameObject src = text.gameObject;
            // The clone is the label itself, so font, size and alignment match. As the next
            // sibling it draws after, and so on top of, the label.
            Il2CppObjectBase? clone = UnityEngine.Object.Instantiate(src, src.transform.parent);
            GameObject? go = clone != null ? clone.TryCast<GameObject>() : null;
            if (go == null)
            {
                return null;
            }

            go.name = src.name + "_Wave5Stars";
            go.transform.SetSiblingIndex(src.transform.GetSiblingIndex() + 1);
            TextMeshProUGUI? overlay = go.GetComponent(Il2CppType.Of<TextMeshProUGUI>())?.TryCast<TextMeshProUGUI>();
            if (overlay == null)
            {
                // A clone without a text component is destroyed and null is returned, and the
                // caller then draws the stars inside the label.
                UnityEngine.Object.Destroy(go);
                return null;
            }

            // A white base color keeps the label's tint off the star colors, and raycastTarget
            // false keeps the clone out of UI pointer raycasts.
            overlay.color = Color.white;
            try
            {
                overlay.raycastTarget = false;
            }
            catch
            {
            }

            overlay.text = "";
            _starOverlays[key] = overlay;
            if (!_overlayLogged)
            {
                _overlayLogged = true;
                Log.Msg("Stars: created untinted star overlay on the map label.");
            }

            return overlay;
        }
        catch (Exception e)
        {
            Log.Warning($"Stars: overlay creation failed ({e.GetType().Name}: {e.Message}); drawing stars inside the label.");
            return null;
        }
    }

    /// <summary>
    /// Chosen once from the first label's font and cached for every later call: ★ if the font or
    /// its fallbacks have it, else ●, else "*".
    /// </summary>
    private string StarGlyph(TMP_Text text)
    {
        if (_starGlyph != null)
        {
            return _starGlyph;
        }

        _starGlyph = "*";
        try
        {
            TMP_FontAsset? f = text.font;
            if (f != null)
            {
                if (f.HasCharacter('★', true, true))
                {
                    _starGlyph = "★";
                }
                else if (f.HasCharacter('●', true, true))
                {
                    _starGlyph = "●";
                }
            }
        }
        catch
        {
        }

        Log.Msg($"Stars: using glyph '{_starGlyph}' for the lobby stars.");
        return _starGlyph;
    }
}

internal static class StarsPatch
{
    // Postfix on MenuHandlerMaps.UpdateText: the game has just written the map title, so the
    // bonus-map label and the stars are drawn over it.
    public static void Postfix(MenuHandlerMaps __instance)
    {
        // Instance is null until the mod is set up, and then the postfix does nothing. The
        // labyrinth label runs first, so whatever it writes is the text `DecorateMapLabel`
        // extends.
        var mod = Wave5Mod.Instance;
        if (mod == null) return;
        mod.DecorateLabyrinthLabel(__instance);
        mod.DecorateMapLabel(__instance);
    }
}
