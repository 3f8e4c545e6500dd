using Il2Cpp;
using Il2CppFemur;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;

namespace Wave5Mod
{
    public sealed partial class Wave5Mod : MelonMod
    {
        // ===================================================================
        // THE LABYRINTH - a bonus stage: a room built from cubes on the fly,
        // with a toxic pit in the floor and doors in the back wall that
        // arrivals are placed at.
        // ===================================================================

        // Doors: spawn just behind each door's base, at the room's half width
        // along local z.
        internal Vector3 LabyrinthDoorSpawn(int door, bool jitter)
        {
            // The double modulo maps any index, negative or too large, onto a door. With 4 doors,
            // -1 gives ((-1 % 4) + 4) % 4 = 3 and 5 gives 1. Slots handed out in turn below rely
            // on this wrapping.
            Vector3 baseP = DoorBase[((door % DoorBase.Length) + DoorBase.Length) % DoorBase.Length];
            Vector3 local = new Vector3(baseP.x, baseP.y + 0.35f, RoomHalfW); // just behind the plinth
            if (jitter)
                local += new Vector3(UnityEngine.Random.Range(-0.45f, 0.45f), 0f, UnityEngine.Random.Range(-0.3f, 0.2f));
            return _labT.TransformPoint(local);
        }

        internal bool TryLabyrinthSpawn(out Vector3 pos)
        {
            // An out parameter must be assigned even on the false path. Callers get zero when
            // there is no room.
            pos = Vector3.zero;
            if (!LabyrinthBuilt)
                return false;
            // The int overload of Random.Range excludes its upper bound, so every index is a valid
            // door.
            pos = LabyrinthDoorSpawn(UnityEngine.Random.Range(0, DoorBase.Length), true);
            return true;
        }

        // ---------- people ----------
        private bool NearAnyDoor(Vector3 world)
        {
            Vector3 l = _labT.InverseTransformPoint(world);
            foreach (Vector3 d in DoorBase)
                if (UnityEngine.Mathf.Abs(l.x - d.x) < 1.6f && l.z > 9f && l.y > d.y - 0.5f && l.y < d.y + 4f)
                    return true;
            return false;
        }

        private static Vector3 ActorCentre(Actor a)
        {
            try
            {
                Vector3 sum = Vector3.zero; int n = 0;
                foreach (Rigidbody b in a.gameObject.GetComponentsInChildren<Rigidbody>())
                    if (b != null) { sum += b.position; n++; }
                // The centre is the mean of all rigidbody positions. The transform is the fallback
                // when there are none or the lookup throws.
                if (n > 0) return sum / n;
            }
            catch { }
            return a.transform.position;
        }

        private void TickLabyrinthActors()
        {
            if (!LabyrinthBuilt)
                return;

            // ---------------- everyone (the player is one of them) ----------------
            List<UnityEngine.Vector3> humans = new List<UnityEngine.Vector3>();
            foreach (Actor p in UnityEngine.Object.FindObjectsOfType<Actor>())
            {
                // Only living actors with IsAI false are collected. A throw on one actor skips
                // just that actor.
                try { if (p != null && !p.IsAI && p.actorState != Actor.ActorState.Dead) humans.Add(ActorCentre(p)); } catch { }
            }

            HashSet<IntPtr> alive = new HashSet<IntPtr>();
            foreach (StatusHandeler sh in UnityEngine.Object.FindObjectsOfType<StatusHandeler>())
            {
                Actor a = null;
                try { a = sh != null ? sh.actor : null; } catch { }
                if (a == null) continue;
                // Entries are keyed by the native pointer, so every frame's fresh lookup finds the
                // same entry for the same actor.
                IntPtr key = a.Pointer;
                alive.Add(key);
                if (key == BossActorPtr) continue;               // the real match owns the spider
                if (!_labActors.TryGetValue(key, out LabActor la))
                    _labActors[key] = la = new LabActor();

                bool dead;
                try { dead = a.actorState == Actor.ActorState.Dead; } catch { continue; }
                // WasDead stays set while dead, so a revived actor is placed at a door again on
                // its first living tick.
                if (dead) { la.WasDead = true; continue; }

                Vector3 centre = Centre(la, a);
                bool isAI = true; try { isAI = a.IsAI; } catch { }
                if (!la.Placed && isAI && NearAnyDoor(centre))
                {
                    // Whoever showed up at a door already is a visitor - record
                    // where they are.
                    la.Placed = true; la.Last = centre;
                }
                else if (!la.Placed || la.WasDead || (la.Placed && (centre - la.Last).sqrMagnitude > 36f))
                {
                    // New arrival (or back from the dead, or moved too far at
                    // once): AI take a random door, everyone else keeps a door
                    // of their own, handed out in turn.
                    int door;
                    // With isAI set the door is random. Otherwise the slot is taken from the
                    // counter once and kept, and a slot past the last door wraps in
                    // LabyrinthDoorSpawn.
                    if (isAI) door = UnityEngine.Random.Range(0, DoorBase.Length);
                    else
                    {
                        if (la.Slot < 0) la.Slot = _labHumansPlaced++;
                        door = la.Slot;
                    }
                    Teleport(la, a, LabyrinthDoorSpawn(door, isAI), centre);
                    // Last is read after the move, so the teleport itself doesn't trip the 6-unit
                    // jump test next tick.
                    la.Placed = true; la.WasDead = false; la.Last = Centre(la, a);
                }
                else
                {
                    la.Last = centre;
                    if (isAI) RescueIfStuck(la, a, centre, humans);
                    Vector3 l = _labT.InverseTransformPoint(centre);
                    // These bounds match the acid rim built in BuildAcidEffects (x -3..5, z
                    // 1.5..8). Change them together.
                    bool inPit = l.x > -3f && l.x < 5f && l.z > 1.5f && l.z < 8f && l.y < -0.45f;
                    // Being more than 5 below or 15 above the room origin counts as off the edge.
                    bool offEdge = l.y < -5f || l.y > 15f;
                    if (inPit || offEdge)
                    {
                        // The maze kills people itself: in the pit or off the edge.
                        try
                        {
                            sh.Kill();
                            // This marks the actor for re-placement at a door if it comes back.
                            la.WasDead = true;
                            if (_verbose.Value)
                                Log.Msg($"Labyrinth: {(a.IsAI ? "enemy" : "player")} {(inPit ? "fell in the toxic pit" : "fell off the edge")}.");
                        }
                        catch (System.Exception e) { if (_verbose.Value) Log.Warning("Labyrinth: kill failed: " + e.Message); }
                    }
                }
            }
            // Stale entries are removed in a second pass, because a Dictionary can't change while
            // its keys are being enumerated.
            if (_labActors.Count > alive.Count)
            {
                List<IntPtr> gone = new List<IntPtr>();
                foreach (IntPtr ptr in _labActors.Keys)
                    if (!alive.Contains(ptr)) gone.Add(ptr);
                foreach (IntPtr ptr in gone) _labActors.Remove(ptr);
            }
        }

        private static Vector3 Centre(LabActor la, Actor a)
        {
            try
            {
                // The cached body list is rebuilt when missing, empty, or when its first body
                // reads as null after being destroyed.
                if (la.Bodies == null || la.Bodies.Length == 0 || la.Bodies[0] == null)
                {
                    Il2CppArrayBase<Rigidbody> all = a.gameObject.GetComponentsInChildren<Rigidbody>();
                    la.Bodies = new Rigidbody[all.Length];
                    // The bodies are copied into a managed array so later ticks don't query the
                    // hierarchy again.
                    for (int i = 0; i < all.Length; i++) la.Bodies[i] = all[i];
                }
                Vector3 sum = Vector3.zero; int n = 0;
                foreach (Rigidbody b in la.Bodies) if (b != null) { sum += b.position; n++; }
                if (n > 0) return sum / n;
            }
            catch { la.Bodies = null; }
            return a.transform.position;
        }

        // Move the whole body (every rigidbody, pose preserved) to the target,
        // then bring the NavMesh agent along.
        private static void Teleport(LabActor la, Actor a, Vector3 target, Vector3 centre)
        {
            TeleportBodies(la, a, target, centre);
            try
            {
                // Warp the NavMesh agent onto the NavMesh (it caches its position
                // and otherwise drags the ragdoll straight back off the plinth).
                BodyHandeler bh = a.gameObject.GetComponentInChildren<BodyHandeler>(true);
                if (bh == null)
                    return;
                UnityEngine.AI.NavMeshAgent agent = bh.agent;
                if (agent != null)
                {
                    NavMeshHit hit = new NavMeshHit();
                    Vector3 onMesh = target;
                    // The search reaches up to 3 units for NavMesh. If none is found, the agent is
                    // warped to the raw target.
                    if (NavMesh.SamplePosition(target, out hit, 3f, NavMesh.AllAreas))
                        onMesh = hit.position;
                    agent.Warp(onMesh);
                }
                bh.ResetAgent();
            }
            catch { }
        }

        private static void TeleportBodies(LabActor la, Actor a, Vector3 target, Vector3 centre)
        {
            try
            {
                Vector3 delta = target - centre;
                if (la.Bodies == null)
                    Centre(la, a);
                // Body positions are snapshotted before the root moves, because moving the parent
                // drags child bodies along. Each body is then set from its snapshot, so it ends
                // exactly delta away and the pose is kept.
                Vector3[] positions = new Vector3[la.Bodies.Length];
                for (int i = 0; i < la.Bodies.Length; i++) positions[i] = la.Bodies[i] != null ? la.Bodies[i].position : Vector3.zero;
                a.transform.position = a.transform.position + delta;
                for (int i = 0; i < la.Bodies.Length; i++)
                {
                    Rigidbody b = la.Bodies[i];
                    if (b == null) continue;
                    Vector3 p = positions[i] + delta;
                    // Velocities are zeroed so the body arrives at rest instead of carrying its
                    // old momentum.
                    b.transform.position = p; b.position = p; b.velocity = Vector3.zero; b.angularVelocity = Vector3.zero;
                }
            }
            catch { }
        }

        // ---------- effects: mist, bubbles, toxic edge ----------

        // A glowing toxic rim around the pit, just below the floor plane.
        private void BuildAcidEffects()
        {
            Material glow = LabMat("acidedge", new Color(0.5f, 1.0f, 0.2f), 0f, 0.5f, new Color(1.2f, 3.2f, 0.3f), null);
            Material stain = LabMat("acidstain", new Color(0.10f, 0.16f, 0.08f), 0.1f, 0.6f, null, null);
            // The rim strips are 0.04 thick and 0.08 tall.
            float t = 0.04f, hy = -1.02f;
            Box("Acid_EdgeF", new Vector3(-3f, hy, 1.5f), new Vector3(5f, hy + 0.08f, 1.5f + t), glow, false);   // floor +-z 1.5..8
            Box("Acid_EdgeB", new Vector3(-3f, hy, 8f - t), new Vector3(5f, hy + 0.08f, 8f), glow, false);
            Box("Acid_EdgeL", new Vector3(-3f, hy, 1.5f), new Vector3(-3f + t, hy + 0.08f, 8f), glow, false);   // floor +-x -3..5
            Box("Acid_EdgeR", new Vector3(5f - t, hy, 1.5f), new Vector3(5f, hy + 0.08f, 8f), glow, false);
            // and stains of it seeping down the pit's walls
            Box("Acid_StainB", new Vector3(-3f, -0.92f, 7.97f), new Vector3(5f, -0.5f, 7.99f), stain, false);
            Box("Acid_StainL", new Vector3(-3.0f + 0.01f, -0.92f, 1.5f), new Vector3(-3.0f + 0.03f, -0.55f, 8f), stain, false);
            Box("Acid_StainR", new Vector3(5.0f - 0.03f, -0.92f, 1.5f), new Vector3(5.0f - 0.01f, -0.55f, 8f), stain, false);

            // Rising bubbles: small glowing spheres that swell and pop.
            Material bub = LabMat("bubble", new Color(0.7f, 1.0f, 0.3f), 0.2f, 0.95f, new Color(1.0f, 2.6f, 0.35f), null);
            for (int i = 0; i < 18; i++)
            {
                GameObject o = Prim(PrimitiveType.Sphere, "Acid_Bubble", _labT, Vector3.zero, Vector3.zero, bub);
                Bubble b = new Bubble { T = o.transform };
                // Each bubble starts at a random point in its life, so they don't all swell and
                // pop together.
                RespawnBubble(b, UnityEngine.Random.value);
                _labBubbles.Add(b);
            }

            // Billowing toxic vapour: gas-cloud texture on vertical quads facing the
            // camera, each drifting up, growing and fading over its own life.
            if (_labMistTemplate != null)
            {
                for (int i = 0; i < 12; i++)
                {
                    GameObject o = Prim(PrimitiveType.Quad, "Acid_Mist", _labT, Vector3.zero, Vector3.one);
                    // Each puff gets its own material copy, so each one fades independently.
                    Material m = new Material(_labMistTemplate);
                    Color tint = new Color(0.35f, 0.9f, 0.2f, 0.35f);
                    // Both texture names are set, since the mist shader may use either.
                    foreach (string prop in new[] { "_MainTex", "_BaseMap" })
                        if (m.HasProperty(prop)) m.SetTexture(prop, LabTextures.Puff());
                    o.GetComponent<Renderer>().sharedMaterial = m;
                    Puff p = new Puff { T = o.transform, M = m, Base = tint };
                    RespawnPuff(p, UnityEngine.Random.value);
                    _labPuffs.Add(p);
                }
            }
        }

        private void RespawnBubble(Bubble b, float life)
        {
            b.Life = life;
            b.Speed = UnityEngine.Random.Range(0.35f, 0.8f);
            // Bubbles spawn inset from the pit rim (x -2.6..4.6 against -3..5, z 1.9..7.6 against
            // 1.5..8).
            b.T.localPosition = new Vector3(UnityEngine.Random.Range(-2.6f, 4.6f), -1.0f, UnityEngine.Random.Range(1.9f, 7.6f));
        }

        private void RespawnPuff(Puff p, float life)
        {
            p.Life = life;
            p.Speed = UnityEngine.Random.Range(0.12f, 0.25f);
            p.T.localPosition = new Vector3(UnityEngine.Random.Range(-2.4f, 4.4f), -0.8f, UnityEngine.Random.Range(2.1f, 7.4f));
        }

        private static void SetMistColour(Material m, Color c)
        {
            foreach (string prop in new[] { "_TintColor", "_Color", "_BaseColor" })
            {
                try { if (m.HasProperty(prop)) m.SetColor(prop, c); } catch { }
            }
        }

        // Liquid motion: UV scroll on the toxic pool (each axis at its own rate
        // so it never loops back on itself), an emission pulse that keeps the
        // surface alive, bubbles swelling and popping at the surface, and the
        // mist cloud drifting up while it grows and fades.
        private void AnimateAcid(float dt)
        {
            float now = UnityEngine.Time.time;
            try
            {
                if (_labPoolMat != null)
                {
                    _labPoolMat.mainTextureOffset = new Vector2(now * 0.025f + UnityEngine.Mathf.Sin(now * 0.30f) * 0.05f,
                                                                now * 0.017f + UnityEngine.Mathf.Cos(now * 0.23f) * 0.05f);
                    // The pulse swings between 0.65 and 1.05 times the base emission.
                    float pulse = 0.85f + 0.15f * UnityEngine.Mathf.Sin(now * 1.7f) + 0.05f * UnityEngine.Mathf.Sin(now * 4.3f);
                    if (_labPoolMat.HasProperty("_EmissionColor"))
                        _labPoolMat.SetColor("_EmissionColor", _labPoolEmit * pulse);
                }
                if (_labPitLight != null)
                    _labPitLight.intensity = 3.6f + 0.6f * UnityEngine.Mathf.Sin(now * 1.7f) + 0.3f * UnityEngine.Mathf.Sin(now * 5.1f);
            }
            catch { }

            foreach (Bubble b in _labBubbles)
            {
                try
                {
                    b.Life += dt * b.Speed;
                    // A bubble reaching the end of its life restarts at 0 and skips scaling this
                    // frame.
                    if (b.Life >= 1f) { RespawnBubble(b, 0f); continue; }
                    // A bubble grows from 0.04 to 0.32 over the first 85% of its life, then
                    // shrinks to 0 over the last 15%. At life 0.425 it is 0.18.
                    float s = b.Life < 0.85f
                        ? UnityEngine.Mathf.Lerp(0.04f, 0.32f, b.Life / 0.85f)
                        : UnityEngine.Mathf.Lerp(0.32f, 0.0f, (b.Life - 0.85f) / 0.15f);
                    b.T.localScale = new Vector3(s, s * 0.7f, s);
                    // The bubble is lifted by a fifth of its size so it sits on the surface rather
                    // than sinking into it.
                    Vector3 lp = b.T.localPosition; lp.y = -1.0f + s * 0.2f; b.T.localPosition = lp;
                }
                catch { }
            }

            if (_labPuffs.Count > 0)
            {
                Camera cam = null;
                try { cam = Camera.main; } catch { }
                foreach (Puff p in _labPuffs)
                {
                    try
                    {
                        p.Life += dt * p.Speed;
                        if (p.Life >= 1f) { RespawnPuff(p, 0f); continue; }
                        // A puff rises 3.2 units over its life, from -0.8 to 2.4.
                        Vector3 lp = p.T.localPosition; lp.y = -0.8f + p.Life * 3.2f; p.T.localPosition = lp;
                        float s = UnityEngine.Mathf.Lerp(1.2f, 3.2f, p.Life);
                        p.T.localScale = new Vector3(s, s, 1f);
                        if (cam != null) // keep the billboard facing whoever is watching
                            p.T.rotation = UnityEngine.Quaternion.LookRotation(p.T.position - cam.transform.position, UnityEngine.Vector3.up);
                        // The fade is 0 at birth and at respawn and peaks at 1 halfway through
                        // life.
                        float fade = UnityEngine.Mathf.Sin(p.Life * UnityEngine.Mathf.PI);
                        Color c = p.Base;    // fade through both colour and alpha, whichever the shader uses
                        SetMistColour(p.M, new Color(c.r * fade, c.g * fade, c.b * fade, c.a * fade));
                    }
                    catch { }
                }
            }
        }

        // ---------- the camera's distance fog: solid black ----------

        private void ApplyBlackFog()
        {
            // The distance fog is rendered by an OpaqueSurfaceFogRendererFeature
            // per scene. Retune its settings so this scene fogs to near-black;
            // originals are kept for RestoreFog.
            try
            {
                foreach (OpaqueSurfaceFogSceneSettings scene in UnityEngine.Object.FindObjectsOfType<OpaqueSurfaceFogSceneSettings>())
                {
                    if (scene == null) continue;
                    OpaqueSurfaceFogRendererFeature f = scene.rendererFeature;
                    if (f == null) continue;
                    OpaqueSurfaceFogRendererFeature.OpaqueSurfaceFogSettings s = scene.settings;
                    // Originals are recorded only on the first application and once per feature,
                    // matched by pointer. Reapplying never stores the black settings as originals.
                    if (!_fogApplied)
                    {
                        bool have = false;
                        foreach (var kv in _fogOriginal)
                            if (kv.Key != null && kv.Key.Pointer == f.Pointer) { have = true; break; }
                        if (!have) _fogOriginal.Add(new KeyValuePair<OpaqueSurfaceFogRendererFeature, OpaqueSurfaceFogRendererFeature.OpaqueSurfaceFogSettings>(f, s));
                    }
                    s.skyColor = UnityEngine.Color.black;
                    s.fogColor = new UnityEngine.Color(0.01f, 0.015f, 0.01f, 1f);
                    s.fogLightScatterIntensity = 0f;
                    scene.settings = s;
                    f.UpdateSettings(s);
                }
                if (!_fogApplied)
                    Log.Msg("Labyrinth: distance fog set to black.");
                _fogApplied = true;
            }
            catch (System.Exception e)
            {
                if (!_fogApplied) { _fogApplied = true; Log.Warning("Labyrinth: could not change the distance fog: " + e.Message); }
            }
        }

        private void RestoreFog()
        {
            foreach (var kv in _fogOriginal)
            {
                try { if (kv.Key != null) kv.Key.UpdateSettings(kv.Value); }
                catch { }
            }
            // The list is cleared so the next ApplyBlackFog records fresh originals.
            _fogOriginal.Clear();
            _fogApplied = false;
        }

        // Any camera that clears to the skybox is switched to a black
        // solid-colour clear; its original flags are remembered.
        private void BlackBackground()
        {
            try
            {
                foreach (Camera cam in Camera.allCameras)
                {
                    // Only cameras still clearing to the skybox are touched, so a repeat call
                    // leaves already-switched cameras and their saved flags alone.
                    if (cam == null || cam.clearFlags != CameraClearFlags.Skybox)
                        continue;
                    if (!_envCamFlagsAll.ContainsKey(cam.Pointer))
                        _envCamFlagsAll[cam.Pointer] = new KeyValuePair<Camera, CameraClearFlags>(cam, cam.clearFlags);
                    cam.clearFlags = CameraClearFlags.SolidColor;
                    cam.backgroundColor = Color.black;
                }
            }
            catch { }
        }

        // A black box around the room, its panels facing inward, so nothing of
        // the map shows beyond it.
        private void BuildExteriorShell()
        {
            Material blk = LabMat("void", Color.black, 0f, 0f, null, null);
            Vector3 c = new Vector3(0f, 4.5f, 6f);
            // The shell is centred at local (0, 4.5, 6) with six 44×44 panels, 22 out on each
            // axis.
            float R = 22f;
            Panel("Void_F", c + new Vector3(0, 0, -R), new Vector2(2 * R, 2 * R), Vector3.forward, blk);
            Panel("Void_B", c + new Vector3(0, 0, R), new Vector2(2 * R, 2 * R), Vector3.back, blk);
            Panel("Void_L", c + new Vector3(-R, 0, 0), new Vector2(2 * R, 2 * R), Vector3.right, blk);
            Panel("Void_R", c + new Vector3(R, 0, 0), new Vector2(2 * R, 2 * R), Vector3.left, blk);
            Panel("Void_U", c + new Vector3(0, R, 0), new Vector2(2 * R, 2 * R), Vector3.down, blk);
            Panel("Void_D", c + new Vector3(0, -R, 0), new Vector2(2 * R, 2 * R), Vector3.up, blk);
        }

        // Sort the room's static renderers by side (from each renderer's bounds
        // centre in room-local space) so a side can be hidden while the camera
        // is outside it. Void, walls, ceiling and acid effects stay out of this.
        private void ClassifySides()
        {
            // The lists are cleared first so reclassifying never adds a renderer twice.
            foreach (List<Renderer> l in _labSide)
                l.Clear();
            foreach (Renderer r in _labRoot.GetComponentsInChildren<Renderer>(true))
            {
                try
                {
                    // Anything under a rigidbody moves, so its side can't be fixed from one bounds
                    // sample.
                    if (r == null || r.GetComponentInParent<Rigidbody>() != null)
                        continue;
                    string nm = r.gameObject.name ?? "";
                    if (nm.StartsWith("Void_") || nm.StartsWith("Wall_") || nm == "Ceiling" || nm.StartsWith("Acid_"))
                        continue;
                    Vector3 l = _labT.InverseTransformPoint(r.bounds.center);
                    // The first match wins, so a renderer above 8.1 is top even if it also lies
                    // past a side. Renderers matching no side are never hidden.
                    if (l.y > 8.1f) _labSide[4].Add(r);                       // top
                    else if (l.x < -10f) _labSide[0].Add(r);
                    else if (l.x > 10f) _labSide[1].Add(r);
                    else if (l.z > 11.3f) _labSide[2].Add(r);
                    else if (l.z < 0.6f && l.y > 0.2f) _labSide[3].Add(r);   // near wall
                }
                catch { }
            }
        }

        private void UpdateSideVisibility()
        {
            Camera cam = null;
            try { cam = Camera.main; } catch { }
            if (cam == null)
                return;
            Vector3 cl = _labT.InverseTransformPoint(cam.transform.position);
            // The order must match _labSide: 0 left, 1 right, 2 back, 3 near, 4 top. Each side
            // shows while the camera is on the room's inner side of it.
            bool[] show = { cl.x > -RoomHalfW, cl.x < RoomHalfW, cl.z < RoomDepth, cl.z > 0f, cl.y < 9f };
            for (int s = 0; s < show.Length; s++)
            {
                // Only changed sides are touched, so renderers aren't set every frame.
                if (show[s] == _labSideShown[s])
                    continue;
                _labSideShown[s] = show[s];
                foreach (Renderer r in _labSide[s])
                {
                    try { if (r != null) r.enabled = show[s]; } catch { }
                }
            }
        }

        // Some seconds after the build, the camera's look direction is sampled
        // over a few seconds. If it differs from the room's yaw by more than
        // 30°, the room is turned to face the camera (new origin saved, room
        // rebuilt); otherwise the current origin is saved as confirmed.
        private bool CheckCameraSide()
        {
            float sinceBuild = UnityEngine.Time.time - _labBuiltAt;
            if (sinceBuild < 2.5f)                                           // room still settling; measure again next try
                return false;
            Camera cam = null;
            try { cam = Camera.main; } catch { }
            // The camera is sampled from 2.5 to 7 seconds after the build. The sum of unit vectors
            // gives the mean heading.
            if (cam != null && sinceBuild < 7f)
            {
                Vector3 fwd = cam.transform.forward; fwd.y = 0f;
                // Near-vertical views give almost no horizontal heading and are left out.
                if (fwd.sqrMagnitude > 0.01f) { _labCamSum += fwd.normalized; _labCamSamples++; }
                return false;
            }
            _labYawConfirmed = true;
            float roomYaw = _labT.eulerAngles.y;
            if (_labCamSamples == 0 || _labCamSum.sqrMagnitude < 0.01f)
            {
                SaveOrigin(_labT.position, roomYaw, true);
                return false;
            }
            float atCameraYaw = UnityEngine.Mathf.Round(Quaternion.LookRotation(_labCamSum.normalized, Vector3.up).eulerAngles.y);
            // DeltaAngle handles wrap-around: 350° against 10° is 20°, which stays within the 30°
            // limit.
            if (UnityEngine.Mathf.Abs(UnityEngine.Mathf.DeltaAngle(roomYaw, atCameraYaw)) <= 30f)
            {
                SaveOrigin(_labT.position, roomYaw, true);                   // confirmed: build from now on
                return false;
            }
            // The room turns about its local point (0, 0, 6). That point keeps its world position
            // while the yaw changes.
            Vector3 newPos = _labT.TransformPoint(new Vector3(0f, 0f, 6f)) - Quaternion.Euler(0f, atCameraYaw, 0f) * new Vector3(0f, 0f, 6f);
            // The room keeps its height.
            newPos.y = _labT.position.y;
            SaveOrigin(newPos, atCameraYaw, true);
            if (_profiles.Remove(LabyrinthNorm))                             // the stored profile belongs to the old facing
                SaveProfiles();
            Log.Msg($"Labyrinth: the camera looks from {atCameraYaw:F0}° but the room faced {roomYaw:F0}° - turning the room to face the camera (saved).");
            DestroyLabyrinth("re-facing the camera");
            _labNextTry = 0f;
            return true;
        }

        // Record this stand's position, yaw (degrees) and whether the camera check
        // has confirmed it; entries for other scenes are kept.
        private void SaveOrigin(Vector3 origin, float yaw, bool confirmed)
        {
            string scene = null;
            Scene found; bool ok;
            found = FindStandInScene(out ok);
            if (ok)
                scene = Norm(found.name);
            if (string.IsNullOrEmpty(scene))
                return;
            System.Globalization.CultureInfo inv = System.Globalization.CultureInfo.InvariantCulture;
            // The entry format is "scene=x,y,z,yaw,v2[,c]", for example
            // "name=1.5,0,-2.25,90,v2,c". Invariant culture keeps '.' as the decimal separator and
            // ',' free as the field separator.
            string val = $"{scene}={origin.x.ToString("0.###", inv)},{origin.y.ToString("0.###", inv)},{origin.z.ToString("0.###", inv)},{yaw.ToString("0", inv)},v2{(confirmed ? ",c" : "")}";
            List<string> parts = new List<string>();
            string cur = _labOrigins.Value ?? "";
            // The old entry for this scene is replaced. Pieces without a name before '=' (for
            // example the empty piece from splitting "") are dropped.
            foreach (string entry in cur.Split(';'))
            {
                int eq = entry.IndexOf('=');
                if (eq > 0 && Norm(entry.Substring(0, eq)) != scene)
                    parts.Add(entry);
            }
            parts.Add(val);
            _labOrigins.Value = string.Join(";", parts);
            // A failed save is ignored. The new value stays in the preference for this session.
            try { MelonPreferences.Save(); } catch { }
        }
    }
}
