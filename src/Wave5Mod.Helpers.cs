/*
 * Helper members of a MelonLoader mod's partial class, plus the setup and start of a Wave 7 boss
 * wave. The helpers recolour an actor's material instances, parse and format times, show on-screen
 * messages, pick spawn points, and read the V and Space keys through two input paths with
 * fallback. A Harmony prefix on the server spawner's AuthenticateRequest lets requests run inside
 * InvokeWithAuthBypass skip the game's check; all other requests still get it. Wave 7 starts in
 * one of two ways. In Melee/Gang, StartWave7 spawns a beast and converts it into the boss. In
 * Waves mode, BeginWave7Waves waits for the game's own beast. Both paths finish in
 * BeginWave7Clock, which resets the shared timing fields and sets _state to Wave7Running.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using HarmonyLib;
using Il2Cpp;
using Il2CppFemur;
using Il2CppGB.Core;
using Il2CppGB.Data.Loading;
using Il2CppGB.Game;
using Il2CppGB.Networking.Components.Client;
using Il2CppGB.Networking.Components.Server;
using Il2CppGB.Networking.Messages;
using Il2CppGB.UI;
using Il2CppGB.UI.Game;
using Il2CppGB.Utils;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Wave5Mod
{
    public sealed partial class Wave5Mod : MelonMod
    {
        // ------------------------------------------------------------------ Wave 6
        private void ApplyFinishMaterials(TrackedMutant m, Actor a, Color c, float shine, Color emission)
        {
            // Counts material slots processed. If an exception stops the loop part way, the
            // verbose log still reports the count reached, and the earlier materials stay
            // recoloured.
            int touched = 0;
            try
            {
                // Passing true includes inactive child renderers, so hidden parts are recoloured
                // too.
                Renderer[] rs = a.gameObject.GetComponentsInChildren<Renderer>(true);
                foreach (Renderer r in rs)
                {
                    if (r == null) continue;
                    // Setting properties on these elements changes the renderer's own instances
                    // directly, so the array never needs to be assigned back.
                    Il2CppReferenceArray<Material> mats = r.materials; // instances, not the shared sources
                    if (mats == null) continue;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        Material mat = mats[i];
                        if (mat == null) continue;
                        // Runs before any property is set, so a shader gets logged even when none
                        // of the properties below exist on it.
                        LogShaderOnce(mat);
                        // Each property is checked on its own --
                        // HasProperty keeps the colour off anything that doesn't carry it.
                        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", c);
                        if (mat.HasProperty("_Color")) mat.SetColor("_Color", c);
                        // Metallic and smoothness come from the preferences rather than the
                        // parameters, so every recoloured mutant gets the same finish; shine only
                        // gates emission.
                        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", _w6Metallic.Value);
                        if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", _w6Smoothness.Value);
                        // _Glossiness is the built-in Standard shader's name for smoothness, so
                        // both names receive the same value.
                        if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", _w6Smoothness.Value);
                        // With shine at 0 or below, emission is left untouched, not cleared, so
                        // any emission the material already has stays.
                        if (shine > 0f && mat.HasProperty("_EmissionColor"))
                        {
                            // The _EMISSION keyword has to be on for lit shaders to use the
                            // emission colour at all.
                            mat.EnableKeyword("_EMISSION");
                            mat.SetColor("_EmissionColor", emission);
                        }
                        touched++;
                    }
                }
            }
            catch (Exception e)
            {
                // The material loop and its logging sit inside this one try, so the first
                // exception ends the whole recolour.
                Log.Warning($"Recolour of {m.Kind} #{m.Number} failed: {e.GetType().Name}: {e.Message}");
            }
            // Runs whether or not the recolour threw.
            if (_verbose.Value)
                Log.Msg($"Recoloured {m.Kind} #{m.Number} {(m.Gold ? "gold" : "silver")} (step {m.RecolourStep}, {touched} materials).");
        }

        // Logged once per distinct shader so the right property names for the
        // game's shaders can be seen when a colour doesn't take.
        private void LogShaderOnce(Material mat)
        {
            // A null shader and a throwing lookup get the fixed keys "<null>" and "<error>", so
            // each of those also logs only once.
            string name;
            try { name = mat.shader != null ? mat.shader.name : "<null>"; }
            catch { name = "<error>"; }
            // HashSet.Add returns false for a name already seen, which makes this the
            // once-per-shader gate.
            if (!_loggedShaders.Add(name)) return;
            List<string> have = new List<string>();
            foreach (string p in new string[] { "_BaseColor", "_Color", "_Metallic", "_Smoothness", "_Glossiness", "_EmissionColor" })
                try { if (mat.HasProperty(p)) have.Add(p); } catch { }
            Log.Msg("Wave 6 shader '" + name + "' supports: " + (have.Count == 0
                ? "none of the standard colour/metal properties"
                : string.Join(", ", have)));
        }

        // ------------------------------------------------------------------ timing helpers
        private static float[] ParseTimes(string csv)
        {
            // Entries that aren't numbers, or are negative, are dropped. For example, "30, 5,x,-2"
            // gives [5, 30], and null or "" gives [0].
            List<float> list = new List<float>();
            foreach (string part in (csv ?? "").Split(','))
                if (float.TryParse(part.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float t) && t >= 0f)
                    list.Add(t);
            // The array is never empty, so callers can index element 0 without a check.
            if (list.Count == 0) list.Add(0f);
            // Ascending order, whatever order the entries were written in.
            list.Sort();
            return list.ToArray();
        }

        // "realtime" (default) is immune to time scaling; "time" follows normal game time.
        private float Now()
        {
            // realtimeSinceStartup keeps running while timeScale is 0, for example during a pause.
            // Time.time stops.
            return _timerRealTime.Value ? Time.realtimeSinceStartup : Time.time;
        }

        private static string FormatTime(float seconds)
        {
            // Negative input is clamped to zero.
            TimeSpan ts = TimeSpan.FromSeconds(Math.Max(0d, seconds));
            // Hours show only from one hour up. For example, 75.5 gives "1:15.50" and 3725 gives
            // "1:02:05.00".
            return ts.TotalHours >= 1d ? ts.ToString("h\\:mm\\:ss\\.ff") : ts.ToString("m\\:ss\\.ff");
        }

        // ------------------------------------------------------------------ UI
        private void ShowMessage(string text)
        {
            // When messages are off or the text is empty, nothing is shown and nothing is logged.
            if (!_showMessages.Value || string.IsNullOrEmpty(text)) return;
            try
            {
                // User-controlled placement.
                GameModeUtils.SendMessage(GBUtils.RawTextWrap(text), new Vector2(_messageOffsetX.Value, _messageOffsetY.Value), Color.white);
                // Newlines become " | " so the log entry stays on one line.
                Log.Msg("On-screen message: \"" + text.Replace("\n", " | ") + "\"");
            }
            catch (Exception e)
            {
                Log.Error("ShowMessage failed: " + e.GetType().Name + ": " + e.Message);
            }
        }

        // ------------------------------------------------------------------ auth bypass
        private void InvokeWithAuthBypass(Action call)
        {
            // Only warns. The call still runs without the patch.
            if (!_authPatched)
                Log.Warning("AuthenticateRequest patch is not installed; the server may reject this request.");
            // This is a single static flag, not a counter, and it isn't per thread. Anything that
            // reaches AuthenticateRequest while the call runs sees it up.
            AuthBypassPatch.Active = true;
            // The finally lowers the flag even if the call throws, so later requests from anywhere
            // else go through the game's check again.
            try { call(); }
            finally { AuthBypassPatch.Active = false; }
        }

        // ------------------------------------------------------------------ scene helpers
        // Mutant spawn position: the labyrinth spot if there is one, else the cursor
        // (when enabled), else above a random living player, and last of all above
        // the map centre.
        private Vector3 GetSpawnPosition(Vector3 offset)
        {
            // The labyrinth spot is returned as it is; offset isn't added to it.
            if (TryLabyrinthSpawn(out Vector3 labPos)) return labPos;
            if (_spawnAtCursor.Value)
            {
                try
                {
                    // Searched each call. With no spawn interface present, or if it throws, the
                    // code falls through to the player fallback.
                    GBClientItemSpawnInterface sp = UnityEngine.Object.FindObjectOfType<GBClientItemSpawnInterface>();
                    if (sp != null)
                        return sp.GetCursorWorldPosition() + offset;
                }
                catch (Exception e)
                {
                    if (_verbose.Value) Log.Warning("Cursor position unavailable: " + e.Message);
                }
            }
            // Only human actors that aren't dying count. The per-actor try skips any actor whose
            // properties throw.
            List<Actor> alive = new List<Actor>();
            Actor[] actors = UnityEngine.Object.FindObjectsOfType<Actor>();
            foreach (Actor a in actors)
            {
                if (a == null) continue;
                try
                {
                    if (!a.IsAI && a.actorState != Actor.ActorState.Dying)
                        alive.Add(a);
                }
                catch { }
            }
            if (alive.Count > 0)
                return alive[_rng.Next(alive.Count)].transform.position + Vector3.up * _fallbackSpawnHeight.Value + offset;
            // Last resort: the world origin raised by the fallback height plus the offset.
            return Vector3.up * _fallbackSpawnHeight.Value + offset;
        }

        // The host's own connection (the first local connection), handed to the
        // server spawner with the mod's spawn requests.
        private NetworkConnection GetHostConnection()
        {
            try
            {
                // Returns null when there are no local connections or the lookup throws; the spawn
                // call then receives null as its connection.
                var conns = NetworkServer.localConnections;
                if (conns != null && conns.Count > 0)
                    return conns[0];
            }
            catch (Exception e)
            {
                if (_verbose.Value) Log.Warning("localConnections unavailable: " + e.Message);
            }
            return null;
        }

        private static SpawnList GetSpawnList()
        {
            try
            {
                // Prefers the singleton instance and only searches the scene when none is
                // registered.
                Global g = MonoSingleton<Global>.HasInstance() ? MonoSingleton<Global>.Instance : UnityEngine.Object.FindObjectOfType<Global>();
                // No Global, or no scene loader, means null rather than an exception.
                if (g == null || g.SceneLoader == null) return null;
                return g.SceneLoader.SpawnList;
            }
            catch (Exception e)
            {
                Log.Error("GetSpawnList failed: " + e.Message);
                return null;
            }
        }

        private static GameManagerNew SafeGetGameManager()
        {
            // Any exception becomes null. Callers treat null as not being in a match.
            try { return GameManagerNew.Instance; }
            catch { return null; }
        }

        private bool KillKeyPressedThisFrame()
        {
            // Once SpacePressedThisFrame has marked the Input System broken, V stops working too.
            // There is no legacy fallback here, unlike Space.
            if (_inputSystemBroken) return false;
            try
            {
                Keyboard kb = Keyboard.current;
                // True only on the frame the key went down, so holding V fires once.
                return kb != null && kb.vKey.wasPressedThisFrame;
            }
            catch { return false; }
        }

        // DEBUG: V twice quickly -> Wave 7 right away (then V keeps killing).
        private void DebugJumpToWave7(GameManagerNew gm)
        {
            if (gm == null)
            {
                Log.Warning("[DEBUG] V V: not in a match.");
                return;
            }
            // Waves mode: skipping waves by hand is the way there.
            if (IsRegularWavesMode(gm) || _state == WaveState.WavesArmed || _state == WaveState.WavesTracking || _state == WaveState.WavesBetween)
            {
                Log.Warning("[DEBUG] V V: jump to Wave 7 works in Melee/Gang only. In Waves mode, keep pressing V to skip waves.");
                return;
            }
            if (_state == WaveState.Wave7Running)
            {
                Log.Msg("[DEBUG] V V: already in Wave 7.");
                return;
            }
            // Reading the state can throw. That counts as not active.
            bool active = false;
            try { active = gm.CurrentState == GameManagerNew.GameState.Active; }
            catch { }
            if (!active)
            {
                Log.Warning("[DEBUG] V V: round isn't active yet.");
                return;
            }
            // These resets set up what StartWave7 expects. _wave7Started must be false, or
            // StartWave7 returns at once, and _wave6Started marks Wave 6 as done.
            ClearTracking();
            _gmPointer = gm.Pointer;
            _wave6Started = true;
            _wave7Started = false;
            _wave = 6;
            _confettiFired = 0;
            Log.Msg("[DEBUG] V V: jumping straight to Wave 7.");
            StartWave7(gm);
        }

        private void DebugKillAllAi()
        {
            // Boss protection is released first, so the boss is among the AI that can die here.
            ReleaseBossProtection("V debug key");
            _debugUsedThisWave = true; // a forced clear, not a survived wave
            int n = 0;
            // Goes through status handlers rather than actors, because the kill call lives on the
            // handler.
            Il2CppFemur.StatusHandeler[] handlers = UnityEngine.Object.FindObjectsOfType<Il2CppFemur.StatusHandeler>();
            foreach (Il2CppFemur.StatusHandeler h in handlers)
            {
                try
                {
                    if (h == null) continue;
                    // Only AI beasts are the mod's to kill, never a player.
                    Actor a = h.actor;
                    if (a == null || !a.IsAI) continue;
                    // Dying actors are skipped, so none is killed or counted twice.
                    if (a.actorState == Actor.ActorState.Dying) continue;
                    h.Kill(); // the game's own death path
                    n++;
                }
                catch (Exception e)
                {
                    if (_verbose.Value) Log.Warning("DebugKillAll: " + e.Message);
                }
            }
            // Uses Warning level so the count shows up without verbose logging.
            Log.Warning($"[DEBUG] V pressed: killed {n} AI enemies. (Disable DebugKillAllKey for real runs.)");
        }

        private bool SpacePressedThisFrame()
        {
            bool pressed = false;

            // The Input System is tried first. A throw sets _inputSystemBroken for the rest of the
            // session, so later frames skip it.
            if (!_inputSystemBroken)
            {
                try
                {
                    Keyboard kb = Keyboard.current;
                    if (kb != null && kb.spaceKey.wasPressedThisFrame) pressed = true;
                }
                catch (Exception e)
                {
                    _inputSystemBroken = true;
                    Log.Warning("Input System keyboard unavailable (" + e.Message + "); using legacy Input only.");
                }
            }

            // Legacy Input is checked only when the first path found no press. A throw disables
            // this path the same way; if both break, the method always returns false.
            if (!pressed && !_legacyInputBroken)
            {
                try
                {
                    if (UnityEngine.Input.GetKeyDown(KeyCode.Space)) pressed = true;
                }
                catch (Exception e)
                {
                    _legacyInputBroken = true;
                    Log.Warning("Legacy Input unavailable (" + e.Message + "); using Input System only.");
                }
            }

            return pressed;
        }

        // ------------------------------------------------------------------ Harmony: server-side authentication bypass
        private void PatchAuthentication()
        {
            try
            {
                // AccessTools.Method looks the method up by name and returns null when it can't
                // find it.
                MethodInfo m = AccessTools.Method(typeof(GBServerItemSpawner), "AuthenticateRequest");
                if (m == null)
                {
                    Log.Error("GBServerItemSpawner.AuthenticateRequest not found; spawn requests may be rejected.");
                    return;
                }
                // Only a prefix is added. _authPatched is set only after Patch succeeds, and
                // InvokeWithAuthBypass reads it to decide whether to warn.
                HarmonyInstance.Patch(m, prefix: new HarmonyMethod(typeof(AuthBypassPatch), nameof(AuthBypassPatch.Prefix)));
                _authPatched = true;
                Log.Msg("Patched GBServerItemSpawner.AuthenticateRequest (bypass active only during this mod's own spawn calls).");
            }
            catch (Exception e)
            {
                // On failure _authPatched stays false and the game's check stays in force.
                Log.Error($"Failed to patch AuthenticateRequest: {e}");
            }
        }
    }

    internal static class AuthBypassPatch
    {
        /// <summary>
        /// Up only while the mod's own spawn request runs (InvokeWithAuthBypass).
        /// </summary>
        internal static bool Active;

        // Prefix on GBServerItemSpawner.AuthenticateRequest: the mod's own requests pass; every
        // other request still goes through the game's check.
        public static bool Prefix(ref bool __result)
        {
            // In a Harmony prefix, returning true runs the original method. Returning false skips
            // it, and the __result set here becomes the return value, so the request is reported
            // as authenticated.
            if (!Active) return true;
            __result = true;
            return false;
        }
    }

    // ------------------------------------------------------------------
    // Wave 7: dinosaur boss survival wave after Wave 6.
    // ------------------------------------------------------------------
    public partial class Wave5Mod
    {
        /// <summary>
        /// Each entry's default applies only when no saved value exists, so a saved preference
        /// overrides the value written here.
        /// </summary>
        private void InitWave7(MelonPreferences_Category cat)
        {
            _w7Enabled = cat.CreateEntry("Wave7Enabled", true, "Wave 7 enabled", "Dinosaur boss survival wave after Wave 6 (only on matching maps).");
            _w7SceneMatch = cat.CreateEntry("Wave7SceneMatch", "all", "Wave 7 maps", "Comma-separated, case-insensitive parts of the scene name where Wave 7 runs. The log prints scene names if none match.");
            _w7Duration = cat.CreateEntry("Wave7DurationSeconds", 300f, "Wave 7 duration", "Survival time in seconds.");
            _w7Delay = cat.CreateEntry("Wave7DelaySeconds", 5f, "Wave 7 delay", "Melee/Gang: seconds from WAVE 6 COMPLETED to WAVE 7.");
            _w7StartMsg = cat.CreateEntry("Wave7StartMessage", "WAVE 7", "Wave 7 start message", "");
            _w7CompleteMsg = cat.CreateEntry("Wave7CompleteMessage", "WAVE 7 COMPLETED", "Wave 7 complete message", "");
            _w7FailMsg = cat.CreateEntry("Wave7FailMessage", "WAVE 7 FAILED", "Wave 7 fail message", "");
            _w7ShowCountdown = cat.CreateEntry("Wave7ShowCountdown", true, "Show countdown", "On-screen countdown during Wave 7.");
            _w7Preset = cat.CreateEntry("Wave7BossSkin", "", "Boss skin (costume preset)", "Exact costume preset name. Empty = first preset whose name contains 'dino' (all names are logged).");
            _w7BossName = cat.CreateEntry("Wave7BossName", "Godzilla", "Boss name (Melee/Gang)", "Name-bar text over the Wave 7 boss in Melee/Gang (LT / Q). Waves mode keeps the game's own label.");
            _w7Scale = cat.CreateEntry("Wave7BossScale", 12f, "Boss scale", "How many times bigger than a normal beast.");
            _w7BackDistance = cat.CreateEntry("Wave7BossBackDistance", 4f, "Boss distance behind edge", "Metres beyond the roof's back edge.");
            _w7HeadAbove = cat.CreateEntry("Wave7BossHeadHeight", 5.5f, "Boss head height", "Metres the boss's head sits above the roof.");
            _w7SideOffset = cat.CreateEntry("Wave7BossSideOffset", 3f, "Boss side offset", "Metres to the right (+) or left (-) as seen from the camera.");
            _w7YawOffset = cat.CreateEntry("Wave7BossYawOffset", 0f, "Boss yaw offset", "Extra turn in degrees if it doesn't face the players.");
            _w7HeadBone = cat.CreateEntry("Wave7HeadBone", "", "Boss head bone", "Exact bone name. Empty = first bone named like 'head'.");
            _w7HeadAxis = cat.CreateEntry("Wave7HeadAxis", "y", "Head turn axis", "Local axis of the head bone: x, y or z. Change if it nods/tilts instead of turning.");
            _w7HeadAngle = cat.CreateEntry("Wave7HeadAngle", 35f, "Head turn angle", "Degrees left and right.");
            _w7HeadSweepSeconds = cat.CreateEntry("Wave7HeadSweepSeconds", 8f, "Head sweep time", "Seconds for one full left-right-left sweep.");
            _w7FireMin = cat.CreateEntry("Wave7FireIntervalMin", 1.5f, "Fire interval min", "Seconds.");
            _w7FireMax = cat.CreateEntry("Wave7FireIntervalMax", 3f, "Fire interval max", "Seconds.");
            _w7Speed = cat.CreateEntry("Wave7FireballSpeed", 16f, "Fireball speed", "Metres per second. Lower = easier to dodge.");
            _w7BallSize = cat.CreateEntry("Wave7FireballSize", 1.2f, "Fireball size", "Diameter in metres.");
            _w7Knockback = cat.CreateEntry("Wave7Knockback", 14f, "Knockback", "Velocity change (m/s) at the blast centre.");
            _w7BlastRadius = cat.CreateEntry("Wave7BlastRadius", 3.5f, "Blast radius", "Metres.");
            _w7Uplift = cat.CreateEntry("Wave7Uplift", 1f, "Blast uplift", "Upward bias of the knockback.");
            _w7MaxBalls = cat.CreateEntry("Wave7MaxFireballs", 6, "Max fireballs", "Hard cap on fireballs in flight.");
            _w7RandomShotChance = cat.CreateEntry("Wave7RandomShotChance", 0.25f, "Random shot chance", "Chance a fireball targets a random spot on the roof instead of a random player.");
            _w7BossColor = cat.CreateEntry("Wave7BossColor", "0.25,0.7,0.2", "Boss colour", "Tint as 'r,g,b' (0-1). Empty = keep the skin's own colours.");
            _w7LaunchOut = cat.CreateEntry("Wave7LaunchOutward", 24f, "Player launch outward", "Speed (m/s) a hit player is thrown away from the blast. Applied to the whole body at once.");
            _w7LaunchUp = cat.CreateEntry("Wave7LaunchUpward", 14f, "Player launch upward", "Upward speed (m/s) a hit player is thrown. Applied to the whole body at once.");
            _w7AimLead = cat.CreateEntry("Wave7AimLead", 0.35f, "Fireball aim lead", "0 = aim where the player is now (easy to dodge by moving). 1 = aim where they'll be if they keep running.");
            _w7AnchorPos = cat.CreateEntry("Wave7AnchorPosition", "-3.5,-1.4,4.1", "Boss anchor point", "Fixed reference point the boss is placed from, so placement never depends on where players stand. Default = the Roof reference your tuning was done against. Empty = old behaviour (from player positions).");
            _w7AnchorDir = cat.CreateEntry("Wave7AnchorDirection", "0,0,-1", "Boss anchor 'back' direction", "Direction from the anchor towards the back of the map (x,y,z; y is ignored).");
            _w7AnchorEdge = cat.CreateEntry("Wave7AnchorBackEdge", 13f, "Boss anchor back edge", "Metres from the anchor to the roof's back edge.");
            _w7Gravity = cat.CreateEntry("Wave7FireballGravity", 6f, "Fireball gravity", "Downward pull (m/s²) giving fireballs an arc, so they can lob over railings and props. 0 = straight lines.");
            // Profiles are one string: entries split by ';', each "map=" followed by eight
            // '|'-separated fields in the order given in the description. LoadProfiles reads it.
            _w7Profiles = cat.CreateEntry("Wave7Profiles", "roof=-3.5,-1.4,4.1|0,-1|13|12|5.5|3|4|0;incinerator=-4.98,-1.4,-0.5|-0.021,-1|0|5|4|-6|-3.5|-180;subway=3.78,-1.4,-1.9|-0.061,-0.998|0|5.5|4|0|5.5|0;grind=0,-1.4,3.75|-0.028,-1|0|5|4|0|-3|-180;billboard=1.5,4.9,0.625|-0.999,-0.044|0|5|4|0|-4|-180;aquarium=2.923,-2.025,-1.688|-0.064,-0.998|0|5|4|0|6|0;blimp=-14.109,-2.694,-5.625|-0.064,-0.998|0|6.5|4|0|6|0;buoy=2.785,-0.568,3.978|0.06,-0.998|0|9.5|5|4.5|24|0;chute=0,1.22,-2.07|-0.029,-1|0|5|6|0|-0.5|0;containers=14.769,10.401,-0.757|-0.075,-0.997|0|6.5|4|18|6|0;crane=-4.5,20.4,0.675|-0.021,-1|0|3|-0.5|-6.5|-12|-180;elevators=2.2,-7.86,0.9|-0.024,-1|0|5|4|-4|-5|0;girders=-4.811,-1.4,-0.811|-0.032,-0.999|0|9.5|5.5|-5.5|11|0;gondola=-2.257,-1.485,2|0.056,-0.998|0|6|4|-3.5|-6.5|-195;lighthouse=0,28.1,-0|-0.063,-0.998|0|7.5|4|0|10.5|0;ring=0,-0.4,1.075|0.065,0.998|0|5.5|4|0|6|0;towers=1.099,-3.418,-0.282|0.998,-0.066|0|11.5|4|0|2|0;train=-0.179,4.063,-34.502|-0.402,0.916|0|6|4|17.5|39.5|0;trawler=11.66,1.85,0|0.041,-0.999|0|7.5|4|9|6.5|0;trucks=2.879,3.536,1.771|-0.998,-0.063|0|6|4|-2|9|0;vents=4.57,-6.7,-0|0.034,-0.999|0|7.5|4|5|6|0;wheel=-2.031,-1.4,7.64|0.049,-0.999|0|6|4|-2|-5.5|-180;labyrinth=-4.512,-0.137,5.39|-0.017,-1|0|6|5.4|0|0.5|0", "Boss placement per map (managed by the mod)", "map=anchor|dir|edge|scale|head|side|back|yaw;... Set with the tuning keys during Wave 7. Delete a map's entry to re-place it.");
            _w7TuningKeys = cat.CreateEntry("Wave7TuningKeys", false, "Wave 7 tuning keys", "PageUp/Down height, Home/End size, Numpad 4/6 left/right, 8/2 further/closer, 7/9 rotate. Turn OFF for real runs.");
            // Upgrade: the older one-map and four-map default lists become "all".
            string cur = (_w7SceneMatch.Value ?? "").Trim().ToLowerInvariant().Replace(" ", "");
            // Only these two exact old lists are migrated, compared after lowercasing and removing
            // spaces. "Roof, Subway, Incinerator, Grind" becomes "all"; any other custom list is
            // kept.
            if (cur == "roof" || cur == "roof,subway,incinerator,grind")
            {
                _w7SceneMatch.Value = "all";
                Log.Msg("Wave 7: map list upgraded to 'all' (every map; each gets its own boss placement).");
            }
            // Profiles are loaded before the two Harmony patches are installed.
            LoadProfiles();
            PatchBossProtection();
            PatchBossLook();
        }

        // ------------------------------------------------------------------ Wave 7
        private bool IsWave7Map(out string sceneList)
        {
            // Same check with the matched token thrown away.
            return IsWave7Map(out sceneList, out _);
        }

        private bool IsWave7Map(out string sceneList, out string token)
        {
            sceneList = "";
            token = null;
            // When Wave 7 is disabled, this returns false with an empty scene list.
            if (!_w7Enabled.Value) return false;
            string matchMode = (_w7SceneMatch.Value ?? "").Trim().ToLowerInvariant();
            // "all" hands the decision to IdentifyCurrentMap, which also fills the scene list and
            // token.
            if (matchMode == "all")
                return IdentifyCurrentMap(out sceneList, out token);
            List<string> names = new List<string>();
            // Names are lowercased, split on commas and trimmed, and blanks are dropped. "Roof,
            // subway," gives ["roof", "subway"].
            foreach (string part in (_w7SceneMatch.Value ?? "").ToLowerInvariant().Split(','))
                if (!string.IsNullOrWhiteSpace(part)) names.Add(part.Trim());
            bool matched = false;
            try
            {
                // Every loaded scene is checked for a name that contains any listed part. The
                // token is the first match in scene order, then list order. All scene names are
                // gathered for the log.
                int n = SceneManager.sceneCount;
                for (int i = 0; i < n; i++)
                {
                    string sn = SceneManager.GetSceneAt(i).name ?? "";
                    sceneList += (i == 0 ? "" : ", ") + sn;
                    string lower = sn.ToLowerInvariant();
                    foreach (string t in names)
                        if (lower.Contains(t))
                        {
                            matched = true;
                            if (token == null) token = t;
                        }
                }
            }
            catch (Exception e)
            {
                // A throw keeps whatever matches were found before it.
                Log.Warning("Wave 7: scene check failed: " + e.Message);
            }
            return matched;
        }

        private void StartWave7(GameManagerNew gm)
        {
            // Starts only once. DebugJumpToWave7 clears this flag to force a restart.
            if (_wave7Started) return;
            _wave7Started = true;
            _w7InWavesMode = false;
            ClearTracking();
            _wave = 7;
            // The map profile is chosen before the roof frame is worked out from it.
            SelectProfile();
            if (!ComputeRoofFrame())
            {
                Log.Warning("Wave 7: no living players to locate the roof. Skipping Wave 7.");
                // Finished ends the wave sequence without a boss.
                _state = WaveState.Finished;
                return;
            }
            // Actor ids from before the spawn, so the new boss can be found by difference.
            HashSet<int> before = SnapshotActorIds();
            try
            {
                GBServerItemSpawner spawner = UnityEngine.Object.FindObjectOfType<GBServerItemSpawner>();
                // Throws here on a missing spawn list or a bad index, before anything spawns. The
                // catch below logs it, no new actor appears, and Wave 7 is skipped.
                _ = GetSpawnList().Spawnables[_w6MediumIndex.Value]; // fails early on a bad index
                // The beast spawns 3 m above the roof centre.
                NetSpawnObjectMessage msg = new NetSpawnObjectMessage(_w6MediumIndex.Value, _roofCentre + Vector3.up * 3f, false);
                // Sent as the host connection with the auth bypass raised.
                InvokeWithAuthBypass(() => spawner.ReceiveSpawnActorRequest(msg, GetHostConnection()));
            }
            catch (Exception e)
            {
                Log.Error("Wave 7: boss spawn threw: " + e.Message);
            }
            Actor boss = null;
            Actor[] actors = UnityEngine.Object.FindObjectsOfType<Actor>();
            foreach (Actor a in actors)
            {
                // The first new AI actor found is taken as the boss. If the spawn produced more
                // than one, FindObjectsOfType order decides which.
                if (a != null && !before.Contains(a.GetInstanceID()) && a.IsAI)
                {
                    boss = a;
                    break;
                }
            }
            if (boss == null)
            {
                Log.Error("Wave 7: boss spawn produced no actor. Skipping Wave 7.");
                _state = WaveState.Finished;
                return;
            }
            // The actor is converted before the clock starts, and the start message comes last.
            ConvertToBoss(boss);
            BeginWave7Clock();
            ShowMessage(_w7StartMsg.Value);
        }

        // Waves-mode Wave 7: the GAME began the wave, so the mod doesn't spawn a
        // boss — it watches for the new actor and converts it when it appears.
        private void BeginWave7Waves()
        {
            // Set before the manager check, so it stays set even when the method returns early.
            _w7Begun = true;
            GameManagerNew gm = SafeGetGameManager();
            if (gm == null) return;
            ClearTracking();
            _wave = 7;
            _wave7Started = true;
            _w7InWavesMode = true;
            _gmPointer = gm.Pointer;
            _boss = null;
            // The current actor ids become the known set, and the new beast is searched for for 15
            // s of game time (Time.time, not Now()).
            _w7KnownIds = SnapshotActorIds();
            _bossSearchUntil = Time.time + 15f;
            SelectProfile();
            // Unlike StartWave7, Waves mode carries on even when the roof frame can't be found.
            if (!ComputeRoofFrame())
                Log.Warning("Wave 7: no living players to locate the roof.");
            BeginWave7Clock();
            Log.Msg("Waves mode: the game began Wave 7. Waiting for its beast to turn into the boss.");
        }

        private void BeginWave7Clock()
        {
            _w7StartTime = Now();
            // Duration is at least 5 s. 300 gives an end 300 s after the start; 2 gives 5 s.
            _w7EndTime = _w7StartTime + Mathf.Max(5f, _w7Duration.Value);
            _w7Elapsed = 0f;
            _w7PauseLogged = false;
            _debugUsedThisWave = false;
            // Stale per-fireball arc boosts from an earlier boss are cleared here.
            _arcBoost.Clear(); // per-fireball arc boosts from an earlier boss are stale
            // The first fireball is due 4 s in, measured in game time rather than Now().
            _nextFireTime = Time.time + 4f;
            // int.MaxValue sits above any remaining-seconds value, so the first countdown check
            // compares below it.
            _lastAnnounced = int.MaxValue;
            _nextHumanCheck = 0f;
            _shotsLogged = 0;
            // Set last, after every timing field has been reset.
            _state = WaveState.Wave7Running;
            Log.Msg($"Wave 7 STARTED [{_activeMap}]: survive {_w7Duration.Value:F0}s. Boss scale x{_prof.Scale}.");
        }
    }
}
