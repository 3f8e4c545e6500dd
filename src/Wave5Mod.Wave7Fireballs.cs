/*
 * Runs the wave 7 boss's fireball attack and the per-map placement it depends on. Placements are
 * kept as one semicolon-separated preference string of map=profile pairs: LoadProfiles parses it,
 * SelectProfile puts the current map's entry in _prof, and ComputeRoofFrame sets _roofCentre,
 * _roofY, _backDir and _backEdge either from that profile's saved anchor or by measuring once and
 * saving. FireFireball picks a target, SolveLaunch finds a ballistic velocity whose arc clears
 * walls, and UpdateFireballs moves each ball every frame until Explode launches players, pushes
 * other rigidbodies and feeds the result through LearnFromImpact into a per-player arc boost.
 * CleanupWave7 drops all fireballs and boss state, and OnGUI draws the wave countdown.
 */
using System;
using System.Collections.Generic;
using Il2CppFemur;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace Wave5Mod
{
    public sealed partial class Wave5Mod : MelonMod
    {
        /// <summary>
        /// Rebuilds _profiles from the saved string, with keys trimmed and lowercased so "Roof ="
        /// and "roof=" match. Entries with no '=', an empty name, or profile text that Parse
        /// rejects are skipped without a message. A repeated map name keeps its last entry.
        /// </summary>
        private void LoadProfiles()
        {
            // Cleared first so a reload cannot keep maps that are no longer in the saved string.
            _profiles.Clear();
            // A null preference is read as empty. Splitting an empty string yields one empty part,
            // which the eq check below skips.
            foreach (string part in (_w7Profiles.Value ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                // -1 means there is no '=', and 0 means the map name is empty; both are skipped.
                if (eq <= 0) continue;
                BossProfile p = BossProfile.Parse(part.Substring(eq + 1));
                if (p != null) _profiles[part.Substring(0, eq).Trim().ToLowerInvariant()] = p;
            }
            // Runs only while no "roof" entry exists. The profile it builds is saved at once, so
            // later loads parse it like any other map.
            if (!_profiles.ContainsKey("roof"))
            {
                // First run after the per-map rewrite: the Roof keeps whatever
                // the old single-map settings were, then saves them per map.
                BossProfile p = new BossProfile
                {
                    Scale = _w7Scale.Value,
                    Head = _w7HeadAbove.Value,
                    Side = _w7SideOffset.Value,
                    Back = _w7BackDistance.Value,
                    Yaw = _w7YawOffset.Value,
                    Edge = _w7AnchorEdge.Value,
                };
                Vector3 anchor;
                // The anchor is set only if the old anchor text parses. Otherwise HasAnchor stays
                // false and ComputeRoofFrame measures a new one.
                if (TryParseVector(_w7AnchorPos.Value, out anchor)) { p.Anchor = anchor; p.HasAnchor = true; }
                Vector3 dir;
                if (TryParseVector(_w7AnchorDir.Value, out dir))
                {
                    // Flattened to the horizontal and normalised. Anything shorter than 0.01 keeps
                    // the default forward, the same rule Parse applies.
                    dir.y = 0;
                    if (dir.magnitude > 0.01f) p.Dir = dir.normalized;
                }
                _profiles["roof"] = p;
                SaveProfiles();
                Log.Msg("Wave 7: Roof profile created from your existing boss settings.");
            }
        }
        /// <summary>
        /// The inverse of LoadProfiles: every profile is written as key=Serialize() and joined with
        /// ';'. The preference value is replaced even when writing to disk throws, because that
        /// failure is swallowed.
        /// </summary>
        private void SaveProfiles()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, BossProfile> kv in _profiles)
            {
                if (sb.Length > 0) sb.Append(';');
                sb.Append(kv.Key).Append('=').Append(kv.Value.Serialize());
            }
            _w7Profiles.Value = sb.ToString();
            try { MelonPreferences.Save(); } catch { }
        }
        /// <summary>
        /// Map name from IsWave7Map, or "default" when it returns null. _prof is the same object
        /// that is stored in _profiles, so later edits to _prof are picked up by SaveProfiles.
        /// </summary>
        private void SelectProfile()
        {
            string map;
            IsWave7Map(out _, out map);
            _activeMap = map ?? "default";
            if (!_profiles.TryGetValue(_activeMap, out _prof))
            {
                // A fresh profile has the class defaults and no anchor. It is not saved here;
                // ComputeRoofFrame saves it once it records the anchor.
                _prof = new BossProfile();
                _profiles[_activeMap] = _prof;
                Log.Msg("Wave 7: no saved placement for '" + _activeMap + "' yet; starting near the players. Use the tuning keys to place him.");
            }
            else
            {
                Log.Msg("Wave 7: using saved placement for '" + _activeMap + "': " + _prof.Serialize());
            }
        }
        /// <summary>
        /// Returns false only when there is no saved anchor and no living human to measure from. In
        /// that case nothing is set or saved.
        /// </summary>
        private bool ComputeRoofFrame()
        {
            // The saved anchor for this map wins outright, so the boss is placed
            // at the same spot on every load instead of being re-detected.
            if (_prof != null && _prof.HasAnchor)
            {
                _roofCentre = _prof.Anchor;
                _roofY = _prof.Anchor.y;
                _backDir = _prof.Dir;
                _backEdge = Mathf.Max(0f, _prof.Edge);
                Log.Msg($"Wave 7 [{_activeMap}]: anchor {Fmt(_roofCentre)}, direction {Fmt(_backDir)}, edge {_backEdge:F1} m.");
                return true;
            }

            // First time on this map: where the humans are, which way the
            // camera faces, and how far the back surface is. The result becomes
            // the map's permanent anchor.
            List<Vector3> positions = new List<Vector3>();
            // Collects one position per living non-AI actor: the bone found by FindBone, or the
            // actor's root. An actor that throws is left out.
            foreach (Il2CppFemur.Actor actor in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())
            {
                try
                {
                    if (actor == null || actor.IsAI) continue;
                    if (actor.actorState == Il2CppFemur.Actor.ActorState.Dead) continue;
                    Transform head = FindBone(actor.transform, "");
                    positions.Add(head != null ? head.position : actor.transform.position);
                }
                catch { }
            }
            if (positions.Count == 0) return false;
            Vector3 sum = Vector3.zero;
            foreach (Vector3 p in positions) sum += p;
            // Mean of all positions. Example: heads at y 11.4 and 12.4 give a mean y of 11.9 and a
            // _roofY of 10.5.
            sum *= 1f / positions.Count;
            _roofY = sum.y - 1.4f;                      // human head sits about 1.4 m above the base
            _roofCentre = new Vector3(sum.x, _roofY, sum.z);

            // The camera's level heading is "back" from the start area.
            _backDir = Vector3.forward;
            // Stays Vector3.forward when there is no main camera or it looks almost straight down.
            try
            {
                Camera cam = Camera.main;
                if (cam != null)
                {
                    Vector3 f = cam.transform.forward;
                    f.y = 0;
                    if (f.magnitude > 0.01f) _backDir = f.normalized;
                }
            }
            catch { }

            // Step out along that heading until the probe stops finding a
            // surface below: that is the back edge.
            _backEdge = 20f;
            bool seen = false;
            // Probes every 0.5 m out to 80 m. Each ray starts 4 m above roof level and is 10 m
            // long, so any surface from 4 m above to 6 m below counts. The edge is the first miss
            // after at least one hit with d above 1.5. Example: hits from 0.5 to 12.0 and a miss
            // at 12.5 give an edge of 12.5. Misses before the first hit are ignored.
            for (float d = 0.5f; d <= 80f; d += 0.5f)
            {
                if (Physics.Raycast(_roofCentre + _backDir * d + Vector3.up * 4f, Vector3.down, 10f, ~0, QueryTriggerInteraction.Ignore))
                    seen = true;
                else if (seen && d > 1.5f) { _backEdge = d; break; }
            }

            // Saved as this map's anchor the first time it works out, so later
            // loads reuse it instead of re-detecting. The edge is only kept on
            // the Roof; other maps start with no edge.
            if (_prof != null && !_prof.HasAnchor)
            {
                // For maps other than the Roof the edge is zeroed before saving. That zero also
                // applies to this session and shows in the log below.
                if (_activeMap != "roof") _backEdge = 0f;
                _prof.Anchor = _roofCentre;
                _prof.Dir = _backDir;
                _prof.Edge = _backEdge;
                _prof.HasAnchor = true;
                SaveProfiles();
                Log.Msg($"Wave 7 [{_activeMap}]: first time here; anchor {Fmt(_roofCentre)} saved as this map's fixed reference.");
            }
            Log.Msg($"Wave 7: roof centre {Fmt(_roofCentre)}, back direction {Fmt(_backDir)}, back edge {_backEdge:F1} m away.");
            return true;
        }
        /// <summary>
        /// Same living-human filter as the other actor scans. An actor whose checks throw is not
        /// counted.
        /// </summary>
        private int CountLivingHumans()
        {
            int n = 0;
            foreach (Il2CppFemur.Actor a in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())
            {
                try
                {
                    if (a != null && !a.IsAI && a.actorState != Il2CppFemur.Actor.ActorState.Dead) n++;
                }
                catch { }
            }
            return n;
        }
        /// <summary>
        /// Any exception, including one from building the ball, is logged, and no fireball is
        /// added.
        /// </summary>
        private void FireFireball()
        {
            try
            {
                Transform src = _boss.transform;
                // Scale is floored at 0.1. With the default 5 the mouth sits 1.25 m ahead of the
                // head. Without a head it sits 7 m up and 1.5 m forward from the boss root.
                float s = Mathf.Max(0.1f, _prof.Scale);
                Vector3 origin = _bossHead != null
                    ? _bossHead.position + src.forward * (0.25f * s)             // mouth: just ahead of the head
                    : src.position + Vector3.up * (1.4f * s) + src.forward * (0.3f * s);
                List<Vector3> velocities;
                List<int> ids;
                List<Vector3> humans = LivingHumanTargets(out velocities, out ids);
                int targetId = 0;
                Vector3 target;
                string tag;
                // Always a random shot when nobody is alive. A chance of 1 or more makes every
                // shot random; 0 or less makes random shots happen only when nobody is alive.
                if (humans.Count == 0 || _rng.NextDouble() < _w7RandomShotChance.Value)
                {
                    // Occasional random shot: a spot near the players, so the
                    // mix feels less scripted.
                    Vector3 centre = Vector3.zero;
                    foreach (Vector3 h in humans) centre += h;
                    // The centre is the mean target point dropped 0.8 m, or the roof centre when
                    // there are no humans.
                    centre = humans.Count > 0 ? centre * (1f / humans.Count) + Vector3.down * 0.8f : _roofCentre;
                    double ang = _rng.NextDouble() * Math.PI * 2.0;
                    // The square root of a uniform number spreads points evenly over the 4 m disc.
                    // Without it, shots would cluster at the centre.
                    float rad = (float)Math.Sqrt(_rng.NextDouble()) * 4f;
                    target = centre + new Vector3(Mathf.Cos((float)ang) * rad, 0f, Mathf.Sin((float)ang) * rad);
                    tag = "a random spot near the players";
                }
                else
                {
                    // A random player, led by their level velocity over the
                    // flight time at the shot speed.
                    int pick = _rng.Next(humans.Count);
                    // Random shots keep targetId 0, which SolveLaunch and LearnFromImpact treat as
                    // having no learned arc.
                    targetId = ids[pick];
                    Vector3 aim = humans[pick];
                    // Flight time is the straight-line distance over the shot speed, with the
                    // speed floored at 2. Example: 30 m at 15 m/s is 2 s. A level velocity of 3
                    // m/s with a lead of 0.5 then moves the aim 3 m ahead, plus up to ±0.3 m of
                    // jitter on x and z.
                    float flight = Vector3.Distance(origin, aim) / Mathf.Max(2f, _w7Speed.Value);
                    Vector3 drift = velocities[pick];
                    drift.y = 0f;
                    target = aim + drift * (flight * Mathf.Clamp01(_w7AimLead.Value)) + new Vector3((float)(_rng.NextDouble() - 0.5) * 0.6f, 0f, (float)(_rng.NextDouble() - 0.5) * 0.6f);
                    tag = $"player {pick + 1} at {Fmt(aim)}";
                }
                float boost;
                bool clear;
                // boost and clear only change the log text here; the velocity is all the ball
                // keeps.
                Vector3 velocity = SolveLaunch(origin, target, targetId, out boost, out clear);
                GameObject ball = MakeFireballObject(origin, out Light glow);
                Fireball fb = new Fireball
                {
                    Go = ball, Glow = glow, Velocity = velocity, Born = Time.time,
                    TargetId = targetId, TargetPos = target,
                    Mouth = origin,
                };
                if (!clear) tag += " (no clear arc found; best effort)";
                else if (boost > 0.01f) tag += $" (arc +{boost:F2})";
                _fireballs.Add(fb);
                // The first five shots are always logged, and later ones only in verbose mode.
                if (_verbose.Value || _shotsLogged < 5)
                {
                    _shotsLogged++;
                    Log.Msg($"Wave 7: fireball aimed at {tag} ({_fireballs.Count} in flight).");
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Wave 7: fire failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }
        // Solve the launch velocity so an unpowered fireball's parabola arches
        // over whatever stands between the boss and the target, instead of
        // flying flat into it. Walk a ladder of arc boosts around the one learned
        // for this player, stretch the flight time by each, and take the first
        // whose parabola reaches the target clear of walls; with none clear,
        // fall back to the first candidate.
        private Vector3 SolveLaunch(Vector3 from, Vector3 target, int targetId, out float boostUsed, out bool clear)
        {
            float gravity = Mathf.Max(0f, _w7Gravity.Value);
            float speed = Mathf.Max(2f, _w7Speed.Value);
            // The flight time is floored at 0.25 s so a target right at the mouth does not need an
            // extreme velocity.
            float baseTime = Mathf.Max(0.25f, Vector3.Distance(from, target) / speed);
            float learned = 0f;
            if (targetId != 0) _arcBoost.TryGetValue(targetId, out learned);
            // Tries the learned boost first, then larger boosts, then one smaller one. Clamping to
            // 0..2 can repeat candidates: with a learned value of 0, the -0.2 step clamps back to
            // 0.
            float[] steps = { 0f, 0.2f, 0.4f, 0.65f, 0.9f, 1.25f, -0.2f };
            Vector3 fallback = Vector3.zero;
            float fallbackBoost = learned;
            for (int i = 0; i < steps.Length; i++)
            {
                float boost = Mathf.Clamp(learned + steps[i], 0f, 2f);
                float time = baseTime * (1f + boost);
                // From p(T) = from + vT - ½gT²·up = target, so v = (target - from)/T + up·½gT.
                // Example: 20 m away at speed 10 with g = 9.81 and boost 0 gives T = 2 s, 10 m/s
                // across and 9.81 m/s up. A boost of 0.4 gives T = 2.8 s, about 7.1 across and
                // 13.7 up.
                Vector3 v = (target - from) * (1f / time) + Vector3.up * (0.5f * gravity * time);
                if (i == 0) { fallback = v; fallbackBoost = boost; }
                // With no gravity the first candidate is accepted without any raycasts.
                if (gravity <= 0f || ArcIsClear(from, v, gravity, time, target))
                {
                    boostUsed = boost;
                    clear = true;
                    return v;
                }
            }
            boostUsed = fallbackBoost;
            clear = false;
            return fallback;
        }
        /// <summary>
        /// Samples the parabola at 14 equal time steps and raycasts each chord against all layers,
        /// ignoring triggers. Reaching within 1.5 m of the target counts as clear, so the target's
        /// own colliders never block. The first chord, which starts at the mouth, is never tested.
        /// </summary>
        private static bool ArcIsClear(Vector3 from, Vector3 v, float g, float T, Vector3 target)
        {
            Vector3 prev = from;
            for (int i = 1; i <= 14; i++)
            {
                float t = T * i / 14f;
                Vector3 point = from + v * t + Vector3.down * (0.5f * g * t * t);
                if (Vector3.Distance(point, target) < 1.5f) return true;
                Vector3 step = point - prev;
                float len = step.magnitude;
                if (len > 0.001f && i > 1 && Physics.Raycast(prev, step * (1f / len), len, ~0, QueryTriggerInteraction.Ignore))
                    return false;
                prev = point;
            }
            return true;
        }
        // Each miss teaches the boss how much arc that player needs: a ball
        // that stopped short of the target adds arc, an overshoot takes some
        // away, and a ball that launched the player eases it back slightly.
        private void LearnFromImpact(Fireball fb, Vector3 pos, HashSet<int> launchedIds)
        {
            // Random shots carry no target and teach nothing.
            if (fb.TargetId == 0) return;
            float boost;
            // A player with no entry yet reads as 0.
            _arcBoost.TryGetValue(fb.TargetId, out boost);
            if (launchedIds.Contains(fb.TargetId))
            {
                // A ball that launched its target eases the arc by 0.05, floored at 0, wherever it
                // landed.
                _arcBoost[fb.TargetId] = Mathf.Max(0f, boost - 0.05f);
                return;
            }
            // Landing within 2 m of the aimed point counts as a hit and leaves the arc unchanged.
            if (Vector3.Distance(pos, fb.TargetPos) < 2f) return;
            float travelled = Vector3.Distance(fb.Mouth, pos);
            float wanted = Vector3.Distance(fb.Mouth, fb.TargetPos);
            // Short by more than 1.5 m of the intended distance adds 0.25; anything else,
            // including a sideways miss at about the right range, takes off 0.1. Example: 15 m
            // travelled of 20 wanted takes 0.4 to 0.65.
            float next = travelled < wanted - 1.5f ? boost + 0.25f : boost - 0.1f;
            // Kept in the same 0..2 range that SolveLaunch clamps to.
            _arcBoost[fb.TargetId] = Mathf.Clamp(next, 0f, 2f);
            if (_verbose.Value)
                Log.Msg($"Wave 7: missed target ({(next > boost ? "blocked" : "overshot")}); arc for that player now +{_arcBoost[fb.TargetId]:F2}.");
        }
        /// <summary>
        /// Builds the visual sphere. Its collider is removed, so the ball is moved by hand and
        /// contact is found by UpdateFireballs' overlap test. The light and trail are optional: a
        /// light failure warns once, and a trail failure turns trails off for the session. Any
        /// other failure destroys the ball and rethrows to the caller.
        /// </summary>
        private GameObject MakeFireballObject(Vector3 pos, out Light glow)
        {
            glow = null;
            GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            try
            {
                ball.name = "Wave7Fireball";
                Collider col = ball.GetComponent<Collider>();
                if (col != null) UnityEngine.Object.Destroy(col);
                ball.transform.position = pos;
                // The ball size is floored at 0.2 here and in every other size calculation for the
                // ball.
                ball.transform.localScale = Vector3.one * Mathf.Max(0.2f, _w7BallSize.Value);
                Material mat = GetFireMaterial();
                Renderer rend = ball.GetComponent<Renderer>();
                if (rend != null)
                {
                    // With no fire material the sphere keeps its default material.
                    if (mat != null) rend.material = mat;
                    rend.shadowCastingMode = ShadowCastingMode.Off;
                }
                try
                {
                    Light light = AddComp<Light>(ball);
                    if (light != null)
                    {
                        light.type = LightType.Point;
                        light.color = new Color(1f, 0.45f, 0.1f, 1f);
                        light.range = 7f;
                        light.intensity = 4f;
                        glow = light;
                    }
                }
                catch (Exception ex)
                {
                    if (!_fireExtrasWarned)
                    {
                        _fireExtrasWarned = true;
                        Log.Warning("Wave 7: fireball light unavailable: " + ex.Message);
                    }
                }
                if (!_trailUnavailable)
                {
                    try
                    {
                        TrailRenderer trail = AddComp<TrailRenderer>(ball);
                        if (trail != null)
                        {
                            trail.time = 0.35f;
                            // The trail starts at 90% of the ball's diameter and tapers to
                            // nothing.
                            trail.startWidth = Mathf.Max(0.2f, _w7BallSize.Value) * 0.9f;
                            trail.endWidth = 0f;
                            trail.minVertexDistance = 0.1f;
                            trail.startColor = new Color(1f, 0.6f, 0.1f, 1f);
                            trail.endColor = new Color(1f, 0.1f, 0f, 0f);
                            if (mat != null) trail.material = mat;
                            trail.shadowCastingMode = ShadowCastingMode.Off;
                        }
                    }
                    catch (Exception ex)
                    {
                        _trailUnavailable = true;
                        Log.Msg("Wave 7: fireball trail not supported in this game (" + ex.Message + "); using glow only.");
                    }
                }
                return ball;
            }
            catch
            {
                // Removes the half-built sphere before rethrowing, so no stray object is left in
                // the scene.
                UnityEngine.Object.Destroy(ball);
                throw;
            }
        }
        // The ball's material is cloned from a player's renderer, so it uses a
        // shader the game ships, then tinted to a glowing orange.
        private Material GetFireMaterial()
        {
            // Built once and shared by every ball. A null result is not cached, so the next call
            // tries again.
            if (_fireMat != null) return _fireMat;
            try
            {
                foreach (Il2CppFemur.Actor actor in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())
                {
                    // Uses the first renderer with a shared material on the first non-AI actor
                    // that has one.
                    if (actor == null || actor.IsAI) continue;
                    foreach (Renderer r in actor.gameObject.GetComponentsInChildren<Renderer>(true))
                    {
                        if (r == null || r.sharedMaterial == null) continue;
                        // new Material makes a copy, so the player's own material is not tinted.
                        Material mat = new Material(r.sharedMaterial);
                        Color orange = new Color(1f, 0.42f, 0.05f, 1f);
                        // Sets whichever colour property the shader has: _BaseColor for URP-style
                        // shaders, _Color for built-in ones.
                        if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", orange);
                        if (mat.HasProperty("_Color")) mat.SetColor("_Color", orange);
                        if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", 0f);
                        if (mat.HasProperty("_EmissionColor"))
                        {
                            mat.EnableKeyword("_EMISSION");
                            // Emission values above 1 make the ball glow brighter than its base
                            // colour.
                            mat.SetColor("_EmissionColor", new Color(4f, 1.4f, 0.15f, 1f));
                        }
                        _fireMat = mat;
                        Log.Msg("Wave 7: fireball material cloned from shader '" + (mat.shader != null ? mat.shader.name : "?") + "'.");
                        return _fireMat;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Wave 7: fire material failed: " + ex.Message);
            }
            return null;
        }
        /// <summary>
        /// Returns three parallel lists with one index per living human: aim point, mean rigidbody
        /// velocity and actor instance ID. All three adds happen together at the end of each actor,
        /// so an actor that throws or has no rigidbodies is left out of every list.
        /// </summary>
        private List<Vector3> LivingHumanTargets(out List<Vector3> velocities, out List<int> ids)
        {
            List<Vector3> result = new List<Vector3>();
            velocities = new List<Vector3>();
            ids = new List<int>();
            foreach (Il2CppFemur.Actor actor in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())
            {
                try
                {
                    if (actor == null || actor.IsAI || actor.actorState == Il2CppFemur.Actor.ActorState.Dead) continue;
                    Il2CppArrayBase<Rigidbody> bodies = actor.gameObject.GetComponentsInChildren<Rigidbody>(true);
                    if (bodies == null || bodies.Length == 0) continue;
                    Rigidbody head = null;
                    Vector3 posSum = Vector3.zero;
                    Vector3 velSum = Vector3.zero;
                    int count = 0;
                    foreach (Rigidbody rb in bodies)
                    {
                        if (rb == null) continue;
                        posSum += rb.position;
                        velSum += rb.velocity;
                        count++;
                        string name = (rb.name ?? "").ToLowerInvariant();
                        // The aim point is the first rigidbody named like "head" but not "mesh",
                        // or the mean of all rigidbody positions when there is none.
                        if (head == null && name.Contains("head") && !name.Contains("mesh")) head = rb;
                    }
                    if (count == 0) continue;
                    result.Add(head != null ? head.position : posSum * (1f / count));
                    velocities.Add(velSum * (1f / count));
                    ids.Add(actor.GetInstanceID());
                }
                catch { }
            }
            return result;
        }
        /// <summary>
        /// Same filter and bone choice as ComputeRoofFrame's gather, returned as a list of
        /// positions.
        /// </summary>
        private List<Vector3> LivingHumanHeads()
        {
            List<Vector3> result = new List<Vector3>();
            foreach (Il2CppFemur.Actor actor in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())
            {
                try
                {
                    if (actor == null || actor.IsAI || actor.actorState == Il2CppFemur.Actor.ActorState.Dead) continue;
                    Transform bone = FindBone(actor.transform, "");
                    result.Add(bone != null ? bone.position : actor.transform.position);
                }
                catch { }
            }
            return result;
        }
        // Each ball flies under gravity with a flicker, blows up on its first
        // contact once clear of the mouth, and the blast then grows and fades.
        private void UpdateFireballs()
        {
            float dt = Time.deltaTime;
            // Iterates backwards so RemoveAt does not skip the next ball.
            for (int i = _fireballs.Count - 1; i >= 0; i--)
            {
                Fireball fb = _fireballs[i];
                try
                {
                    // A ball whose object was destroyed elsewhere is simply dropped.
                    if (fb.Go == null)
                    {
                        _fireballs.RemoveAt(i);
                        continue;
                    }
                    Transform tr = fb.Go.transform;
                    if (fb.Exploding)
                    {
                        // The burst lasts 0.3 s. Scale grows from ball size to 1.5 × blast radius
                        // and the light fades from 4 to 0; with a radius of 4 the sphere ends 6 m
                        // across.
                        float t = (Time.time - fb.ExplodeStart) / 0.3f;
                        if (t >= 1f)
                        {
                            UnityEngine.Object.Destroy(fb.Go);
                            _fireballs.RemoveAt(i);
                            continue;
                        }
                        tr.localScale = Vector3.one * Mathf.Lerp(_w7BallSize.Value, _w7BlastRadius.Value * 1.5f, t);
                        if (fb.Glow != null) fb.Glow.intensity = Mathf.Lerp(4f, 0f, t);
                        continue;
                    }
                    // Velocity is updated before position each frame, which closely follows the
                    // parabola SolveLaunch planned with the same gravity.
                    fb.Velocity += Vector3.down * (Mathf.Max(0f, _w7Gravity.Value) * dt);
                    Vector3 pos = tr.position + fb.Velocity * dt;
                    tr.position = pos;
                    // Scale pulses by ±12%. Adding the index keeps balls from pulsing in step.
                    float flicker = 1f + 0.12f * Mathf.Sin(Time.time * 40f + i);
                    tr.localScale = Vector3.one * (Mathf.Max(0.2f, _w7BallSize.Value) * flicker);
                    // Removed without exploding after 8 s, 25 m below the roof, or 120 m from the
                    // roof centre. No arc is learned from these balls.
                    if (Time.time - fb.Born > 8f || pos.y < _roofY - 25f || Vector3.Distance(pos, _roofCentre) > 120f)
                    {
                        UnityEngine.Object.Destroy(fb.Go);
                        _fireballs.RemoveAt(i);
                        continue;
                    }
                    // Contact is ignored for the first 0.25 s so colliders around the mouth cannot
                    // set the ball off at launch.
                    if (Time.time - fb.Born > 0.25f)
                    {
                        // Half the ball size is the sphere's radius, since Unity's primitive
                        // sphere is 1 unit across. Any collider counts, triggers excepted.
                        Il2CppReferenceArray<Collider> hits = Physics.OverlapSphere(pos, Mathf.Max(0.2f, _w7BallSize.Value) * 0.5f, ~0, QueryTriggerInteraction.Ignore);
                        if (hits != null && hits.Length > 0) Explode(fb, pos);
                    }
                }
                catch
                {
                    // Any failure drops the ball and destroys its object.
                    try
                    {
                        if (fb.Go != null) UnityEngine.Object.Destroy(fb.Go);
                    }
                    catch { }
                    _fireballs.RemoveAt(i);
                }
            }
        }
        /// <summary>
        /// Players are launched first and their rigidbodies recorded in seen, so the general blast
        /// below does not push them again. The launched IDs then decide what LearnFromImpact
        /// learns.
        /// </summary>
        private void Explode(Fireball fb, Vector3 pos)
        {
            fb.Exploding = true;
            fb.ExplodeStart = Time.time;
            int pushed = 0;
            HashSet<IntPtr> seen = new HashSet<IntPtr>();
            HashSet<int> launchedIds = new HashSet<int>();
            int launched = LaunchPlayers(pos, seen, launchedIds);
            LearnFromImpact(fb, pos, launchedIds);
            Il2CppReferenceArray<Collider> hits = Physics.OverlapSphere(pos, Mathf.Max(0.5f, _w7BlastRadius.Value), ~0, QueryTriggerInteraction.Ignore);
            if (hits != null)
            {
                foreach (Collider c in hits)
                {
                    try
                    {
                        Rigidbody rb = c != null ? c.attachedRigidbody : null;
                        // A body with several colliders is pushed once, deduplicated by its native
                        // pointer. Kinematic bodies are skipped.
                        if (rb == null || rb.isKinematic || !seen.Add(rb.Pointer)) continue;
                        // VelocityChange ignores mass, so light and heavy bodies get the same
                        // speed change.
                        rb.AddExplosionForce(_w7Knockback.Value, pos, _w7BlastRadius.Value, _w7Uplift.Value, ForceMode.VelocityChange);
                        pushed++;
                    }
                    catch { }
                }
            }
            if (_verbose.Value || launched > 0)
                Log.Msg($"Wave 7: fireball exploded at {Fmt(pos)}: launched {launched} player(s), pushed {pushed} other bodies.");
        }
        // Every living human with a body part inside the blast is thrown
        // outward and up as a whole, weaker toward the edge of the blast.
        private int LaunchPlayers(Vector3 pos, HashSet<IntPtr> seen, HashSet<int> launchedIds)
        {
            // The same 0.5 m floor on the radius as the general blast in Explode.
            float radius = Mathf.Max(0.5f, _w7BlastRadius.Value);
            int launched = 0;
            foreach (Il2CppFemur.Actor actor in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())
            {
                try
                {
                    if (actor == null || actor.IsAI || actor.actorState == Il2CppFemur.Actor.ActorState.Dead) continue;
                    Il2CppArrayBase<Rigidbody> bodies = actor.gameObject.GetComponentsInChildren<Rigidbody>(true);
                    if (bodies == null || bodies.Length == 0) continue;
                    float nearest = float.MaxValue;
                    Vector3 centre = Vector3.zero;
                    int count = 0;
                    foreach (Rigidbody rb in bodies)
                    {
                        if (rb == null) continue;
                        Vector3 p = rb.position;
                        centre += p;
                        count++;
                        float d = Vector3.Distance(p, pos);
                        if (d < nearest) nearest = d;
                    }
                    // A player is caught when any of their rigidbodies lies within the radius.
                    if (count == 0 || nearest > radius) continue;
                    centre *= 1f / count;
                    Vector3 outward = centre - pos;
                    outward.y = 0f;
                    // A blast almost under the body's centre has no level direction, so -_backDir
                    // is used instead.
                    if (outward.magnitude < 0.05f) outward = -_backDir;
                    outward = outward.normalized;
                    // Full strength at the centre, falling to half at the edge. Example: radius 4
                    // and nearest part 2 m away gives 0.75.
                    float falloff = Mathf.Lerp(1f, 0.5f, Mathf.Clamp01(nearest / radius));
                    // Every part gets the same kick, so the body moves as a whole instead of being
                    // torn apart.
                    Vector3 kick = (outward * _w7LaunchOut.Value + Vector3.up * _w7LaunchUp.Value) * falloff;
                    foreach (Rigidbody rb in bodies)
                    {
                        if (rb == null || rb.isKinematic) continue;
                        rb.AddForce(kick, ForceMode.VelocityChange);
                        seen.Add(rb.Pointer);
                    }
                    launched++;
                    launchedIds.Add(actor.GetInstanceID());
                }
                catch { }
            }
            return launched;
        }
        private void CleanupFireballs()
        {
            foreach (Fireball fb in _fireballs)
            {
                try
                {
                    if (fb.Go != null) UnityEngine.Object.Destroy(fb.Go);
                }
                catch { }
            }
            _fireballs.Clear();
        }
        /// <summary>
        /// keepBoss only decides whether the boss object is destroyed, and only while the network
        /// server is active; every reference and the boss state are cleared either way. The -1
        /// values are the "not set" markers.
        /// </summary>
        private void CleanupWave7(bool keepBoss)
        {
            CleanupFireballs();
            if (!keepBoss && _boss != null)
            {
                try
                {
                    if (_boss.gameObject != null && NetworkServerActive())
                        NetworkServer.Destroy(_boss.gameObject);
                }
                catch (Exception ex)
                {
                    if (_verbose.Value) Log.Warning("Wave 7: boss removal: " + ex.Message);
                }
            }
            BossProtected = false;
            BossStatusPtr = IntPtr.Zero;
            BossCostumePtr = IntPtr.Zero;
            BossActorPtr = IntPtr.Zero;
            _bossDinoEntry = null;
            _bossColourStep = -1;
            _bossStatus = null;
            _pinT.Clear();
            _pinP.Clear();
            _pinR.Clear();
            _pinRb.Clear();
            _boss = null;
            _bossHead = null;
            _bossHeadBaseSet = false;
            _bossRelayoutAt = -1f;
            _bossSkinStep = -1;
            _bossRecolourAt = -1f;
        }
        /// <summary>
        /// Draws only while wave 7 runs with the countdown enabled. After the first exception it
        /// stays off for the rest of the session.
        /// </summary>
        public override void OnGUI()
        {
            if (_state != WaveState.Wave7Running || !_w7ShowCountdown.Value || _guiFailed) return;
            try
            {
                float remaining = Mathf.Max(0f, W7Remaining());
                // Rounded up, so 0.2 s left still shows 0:01. Example: 75.3 s becomes 76 and shows
                // as "1:16".
                int secs = Mathf.CeilToInt(remaining);
                string text = $"WAVE 7   {secs / 60}:{secs % 60:00}";
                if (_countStyle == null)
                {
                    // Built lazily because GUI.skin can only be read inside OnGUI. Its font size
                    // comes from the screen height at that first draw, for example 1080/16 = 67.
                    _countStyle = new GUIStyle(GUI.skin.label);
                    _countStyle.fontSize = Math.Max(3, Screen.height / 16);
                    _countStyle.alignment = TextAnchor.UpperCenter;
                    _countStyle.fontStyle = FontStyle.Bold;
                    _countStyle.normal.textColor = Color.white;
                }
                float top = Screen.height * 0.03f;
                float height = Screen.height * 0.12f;
                // Draws a translucent black copy 3 px down and right as a shadow, then the text on
                // top.
                GUI.color = new Color(0f, 0f, 0f, 0.75f);
                GUI.Label(new Rect(3f, top + 3f, Screen.width, height), text, _countStyle);
                // Turns orange for the last 10 seconds.
                GUI.color = remaining <= 10f ? new Color(1f, 0.45f, 0.2f, 1f) : Color.white;
                GUI.Label(new Rect(0f, top, Screen.width, height), text, _countStyle);
                GUI.color = Color.white;
            }
            catch (Exception ex)
            {
                _guiFailed = true;
                Log.Warning($"Wave 7: on-screen countdown unavailable ({ex.GetType().Name}: {ex.Message}); milestone messages still show.");
            }
        }
    }

    /// <summary>
    /// One map's boss placement, saved in Wave7Profiles as "anchor|dir|edge|scale|head|side|back|yaw":
    /// anchor "x,y,z" (empty until measured), dir "x,z" (towards the back of the map), then plain numbers.
    /// </summary>
    internal sealed class BossProfile
    {
        /// <summary>
        /// When false, Anchor is meaningless and ComputeRoofFrame measures a new anchor and saves
        /// it.
        /// </summary>
        public bool HasAnchor;
        public Vector3 Anchor;
        /// <summary>
        /// Always level and unit length once set by Parse or the loader; stays forward when a saved
        /// direction is too short.
        /// </summary>
        public Vector3 Dir = Vector3.forward;
        public float Edge;
        public float Scale = 5f;
        public float Head = 4f;
        public float Side;
        public float Back = 6f;
        public float Yaw;

        // Null when the text has not eight fields or a number does not parse (invariant culture).
        public static BossProfile Parse(string s)
        {
            string[] f = (s ?? "").Split('|');
            // Exactly eight '|' fields are required. An extra or missing field rejects the whole
            // profile.
            if (f.Length != 8) return null;
            var p = new BossProfile();
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            var num = System.Globalization.NumberStyles.Float;
            string[] a = f[0].Split(',');
            // An empty anchor field is valid and leaves HasAnchor false, which is how unmeasured
            // maps are saved.
            if (f[0].Trim().Length > 0)
            {
                if (a.Length != 3 || !float.TryParse(a[0], num, inv, out float ax) || !float.TryParse(a[1], num, inv, out float ay)
                    || !float.TryParse(a[2], num, inv, out float az)) return null;
                p.Anchor = new Vector3(ax, ay, az);
                p.HasAnchor = true;
            }
            string[] d = f[1].Split(',');
            if (d.Length != 2 || !float.TryParse(d[0], num, inv, out float dx) || !float.TryParse(d[1], num, inv, out float dz)) return null;
            // A direction too short to normalise keeps the default.
            Vector3 dir = new Vector3(dx, 0f, dz);
            if (dir.magnitude > 0.01f) p.Dir = dir.normalized;
            float[] v = new float[6];
            for (int i = 0; i < 6; i++)
                if (!float.TryParse(f[i + 2], num, inv, out v[i])) return null;
            p.Edge = v[0]; p.Scale = v[1]; p.Head = v[2]; p.Side = v[3]; p.Back = v[4]; p.Yaw = v[5];
            return p;
        }

        /// <summary>
        /// Writes up to three decimals in the invariant culture, so values round to the millimetre.
        /// Example: an anchor of (1.23456, 10, -3.5) becomes "1.235,10,-3.5". Dir.y is not written
        /// because Dir is kept level. With no anchor the text starts with '|', which Parse accepts.
        /// </summary>
        public string Serialize()
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            string F(float x) => x.ToString("0.###", inv);
            string anchor = HasAnchor ? F(Anchor.x) + "," + F(Anchor.y) + "," + F(Anchor.z) : "";
            return anchor + "|" + F(Dir.x) + "," + F(Dir.z) + "|" + F(Edge) + "|" + F(Scale) + "|" + F(Head) + "|"
                + F(Side) + "|" + F(Back) + "|" + F(Yaw);
        }
    }

    /// <summary>
    /// A fireball in flight (or bursting), with what it was aimed at so a miss can teach the arc.
    /// </summary>
    internal sealed class Fireball
    {
        /// <summary>
        /// Null once destroyed. UpdateFireballs drops such entries.
        /// </summary>
        public GameObject Go;
        public Light Glow;
        public Vector3 Velocity;
        /// <summary>
        /// Time.time at launch, used for the 0.25 s contact delay and the 8 s lifetime.
        /// </summary>
        public float Born;
        /// <summary>
        /// 0 for random shots, otherwise the target actor's instance ID used as the _arcBoost key.
        /// </summary>
        public int TargetId;
        public Vector3 TargetPos;
        /// <summary>
        /// Launch point. LearnFromImpact measures travelled and intended distances from here.
        /// </summary>
        public Vector3 Mouth;
        public bool Exploding;
        /// <summary>
        /// Time.time when the burst began. The 0.3 s growth is timed from here.
        /// </summary>
        public float ExplodeStart;
    }
}
