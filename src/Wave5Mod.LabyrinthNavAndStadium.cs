/*
 * Builds and tears down the extra content for two bonus arenas: the labyrinth's enemy navigation,
 * breakable railings and grabbable surfaces, and a stadium raised over a loaded football map. Most
 * placement is done in the local frame of _labT. TryBuildStadium briefly points _labT at the
 * stadium root so the shared builders place stadium pieces in the stadium's frame, and its finally
 * block always restores the previous transform. Grab registrations from both arenas go into
 * _labInteract, and UnregisterGrabs undoes all of them at once. TickStadium runs the stadium's
 * life cycle on each tick: it waits for the right scene, retries failed builds, tears the stadium
 * down and restores the environment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Il2Cpp;
using Il2CppFemur;
using Il2CppGB.Game;
using Il2CppGB.Gamemodes;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace Wave5Mod
{
    public sealed partial class Wave5Mod : MelonMod
    {
        /// <summary>
        /// Gives enemies usable navigation in the labyrinth in three stages: raised copies of
        /// nearby nav mesh at catwalk height, box obstacles that cut away unwanted areas, and an
        /// off-mesh link that joins the foot and top of the stairs. Each stage is wrapped on its
        /// own, so a failure only logs a warning and the later stages still run.
        /// </summary>
        void BuildLabyrinthNav()
        {
            // Dropping earlier copies first stops repeated builds from stacking duplicate catwalk
            // layers.
            RemoveLabyrinthNav();
            int layers = 0;
            try
            {
                // Reference point 6 m along the labyrinth's local z axis, used only to decide
                // which nav mesh data lies near the room.
                Vector3 room = _labT.TransformPoint(new Vector3(0f, 0f, 6f));
                foreach (var data in Resources.FindObjectsOfTypeAll<NavMeshData>())
                {
                    if (data == null) continue;
                    Bounds sb = data.sourceBounds;
                    // World centre of this nav data's source bounds, found by rotating the local
                    // centre and adding the data's position.
                    Vector3 c = data.position + data.rotation * sb.center;
                    Vector2 off = new Vector2(c.x - room.x, c.z - room.z);
                    // Only horizontal distance counts. Data whose centre lies farther than its own
                    // bounds' half-diagonal plus 25 m is skipped. For example, extents (10, 2, 10)
                    // give about 14.3 m, so the cutoff is about 39.3 m.
                    if (off.magnitude > sb.extents.magnitude + 25f) continue;
                    // Adds the same data a second time, lifted by CatwalkY. A handle of 0 means
                    // nothing was added, so only non-zero handles are kept for RemoveLabyrinthNav.
                    int handle = NavMesh.AddNavMeshDataTransformedInternal(data, data.position + Vector3.up * CatwalkY, data.rotation);
                    if (handle != 0)
                    {
                        _labNavHandles.Add(handle);
                        layers++;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Warning("Labyrinth: catwalk navigation copy failed: " + e.Message);
            }

            // Corners are in _labT local space. The pit and the space under the stairs are cut
            // out. The four Out boxes remove everything outside local x from -10.7 to 10.7 and z
            // from 0.3 to 11.7. UpperOpen clears a band around CatwalkY for z below 9.15.
            Carve("Nav_Pit", new Vector3(-3.4f, -1.5f, 1.14f), new Vector3(5.4f, 1.5f, 8.4f));
            Carve("Nav_UnderStairs", new Vector3(6.3f, -0.5f, 4f), new Vector3(9.2f, 1.6f, 9f));
            Carve("Nav_OutL", new Vector3(-60f, -3f, -60f), new Vector3(-10.7f, 6.2f, 60f));
            Carve("Nav_OutR", new Vector3(10.7f, -3f, -60f), new Vector3(60f, 6.2f, 60f));
            Carve("Nav_OutBack", new Vector3(-60f, -3f, 11.7f), new Vector3(60f, 6.2f, 60f));
            Carve("Nav_OutFront", new Vector3(-60f, -3f, -60f), new Vector3(60f, 6.2f, 0.3f));
            Carve("Nav_UpperOpen", new Vector3(-60f, CatwalkY - 0.8f, -60f), new Vector3(60f, CatwalkY + 1.2f, 9.15f));

            try
            {
                // The stair endpoints run from local height 0.05 at z 0.9 up to 4.25 at z 9.8.
                // They are kept in _labWpBottom and _labWpTop for use outside this method.
                GameObject bottom = new GameObject("Nav_StairBottom");
                bottom.transform.SetParent(_labT, false);
                bottom.transform.localPosition = new Vector3(7.75f, 0.05f, 0.9f);
                GameObject top = new GameObject("Nav_StairTop");
                top.transform.SetParent(_labT, false);
                top.transform.localPosition = new Vector3(7.75f, 4.25f, 9.8f);
                _labWpBottom = bottom.transform;
                _labWpTop = top.transform;
                OffMeshLink link = AddComp<OffMeshLink>(bottom);
                link.startTransform = bottom.transform;
                link.endTransform = top.transform;
                link.biDirectional = true;
                link.autoUpdatePositions = true;
                link.activated = true;
                // Pushes the endpoint positions to the link now instead of waiting for an
                // automatic update.
                link.UpdatePositions();
            }
            catch (Exception e)
            {
                Log.Warning("Labyrinth: stair navigation link failed: " + e.Message);
            }
            Log.Msg($"Labyrinth: AI navigation - {layers} catwalk layer(s) added, room carved, stairs linked.");

            // Turns a min/max corner pair into a centred box obstacle. For Nav_Pit, the centre is
            // (1.0, 0, 4.77) and the size is (8.8, 3.0, 7.26). With carveOnlyStationary off, the
            // obstacle carves even while it moves.
            void Carve(string name, Vector3 min, Vector3 max)
            {
                try
                {
                    GameObject go = new GameObject(name);
                    go.transform.SetParent(_labT, false);
                    go.transform.localPosition = (min + max) * 0.5f;
                    NavMeshObstacle ob = AddComp<NavMeshObstacle>(go);
                    ob.shape = NavMeshObstacleShape.Box;
                    ob.size = max - min;
                    ob.center = Vector3.zero;
                    ob.carveOnlyStationary = false;
                    ob.carving = true;
                }
                catch (Exception e)
                {
                    Log.Warning("Labyrinth: nav carve '" + name + "' failed: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Removes every raised layer recorded by BuildLabyrinthNav and ignores handles that fail
        /// to remove. The list is cleared afterwards either way.
        /// </summary>
        void RemoveLabyrinthNav()
        {
            foreach (int h in _labNavHandles)
            {
                try { NavMesh.RemoveNavMeshDataInternal(h); } catch { }
            }
            _labNavHandles.Clear();
        }

        /// <summary>
        /// Detects an enemy that has not moved and escalates from a single push to a teleport.
        /// StuckSince below zero means tracking is not running. Moving more than 0.7 m from
        /// StuckRef (0.49 is 0.7 squared) restarts the timer and allows another push. With no
        /// humans present, nothing changes.
        /// </summary>
        void RescueIfStuck(LabActor la, Actor a, Vector3 c, List<Vector3> humans)
        {
            if (humans.Count == 0) return;
            if (la.StuckSince < 0f || (c - la.StuckRef).sqrMagnitude > 0.49f)
            {
                la.StuckSince = Time.time;
                la.StuckRef = c;
                la.Nudged = false;
                return;
            }
            // Picks the human closest in straight-line distance. Within 3.5 m (12.25 is 3.5
            // squared) the enemy counts as engaged, not stuck, so its timer restarts.
            Vector3 nearest = humans[0];
            foreach (var p in humans)
                if ((p - c).sqrMagnitude < (nearest - c).sqrMagnitude) nearest = p;
            if ((nearest - c).sqrMagnitude < 12.25f)
            {
                la.StuckSince = Time.time;
                return;
            }
            float stuckFor = Time.time - la.StuckSince;
            // Someone counts as upstairs when their local height is more than CatwalkY minus 1.2.
            // Being on the same level as the target decides which rescue applies.
            bool upper = _labT.InverseTransformPoint(c).y > CatwalkY - 1.2f;
            bool humanUpper = _labT.InverseTransformPoint(nearest).y > CatwalkY - 1.2f;
            // This push happens once per stuck spell, after 4 s on the same level. It sets every
            // body's velocity to 3.5 m/s horizontally toward the human plus 2.5 m/s upward. When
            // the human is straight above or below, the code uses -_labT.right instead.
            if (upper == humanUpper && stuckFor >= 4f && !la.Nudged)
            {
                la.Nudged = true;
                Vector3 to = nearest - c;
                to.y = 0f;
                Vector3 push = (to.sqrMagnitude > 0.01f ? to.normalized : -_labT.right) * 3.5f + Vector3.up * 2.5f;
                if (la.Bodies != null)
                {
                    foreach (var rb in la.Bodies)
                    {
                        try { if (rb != null) rb.velocity = push; } catch { }
                    }
                }
                return;
            }
            // A teleport needs 9 s stuck on the same level, where a push was already tried, but
            // only 4 s when on a different level, where no push is given.
            if (stuckFor < (upper == humanUpper ? 9f : 4f)) return;
            // Picks one of two doors at random, chosen by the human's level: doors 1 and 3 for
            // upstairs humans, doors 0 and 2 otherwise.
            int door = humanUpper
                ? (UnityEngine.Random.value < 0.5f ? 1 : 3)
                : (UnityEngine.Random.value < 0.5f ? 0 : 2);
            Teleport(la, a, LabyrinthDoorSpawn(door, true), c);
            la.Last = Centre(la, a);
            // Resetting to -1 makes the next call start fresh tracking from the new position.
            la.StuckSince = -1f;
            if (_verbose.Value)
                Log.Msg($"Labyrinth: stuck enemy sent out of door {door}.");
        }

        /// <summary>
        /// Adds a box obstacle to an existing object, with centre and size in that object's local
        /// space. Unlike the local Carve, it carves only while stationary, and failures are dropped
        /// without a log.
        /// </summary>
        void AddCarve(GameObject go, Vector3 centre, Vector3 size)
        {
            try
            {
                NavMeshObstacle ob = AddComp<NavMeshObstacle>(go);
                ob.shape = NavMeshObstacleShape.Box;
                ob.center = centre;
                ob.size = size;
                ob.carveOnlyStationary = true;
                ob.carving = true;
            }
            catch { }
        }

        /// <summary>
        /// Stops railings from snagging on each other or on the fixed level geometry. Static
        /// colliders are non-trigger colliders under _labRoot with no Rigidbody above them. Each
        /// railing collider's bounds are grown by 0.1 m, and collisions with any overlapping
        /// collider of a later rail or any overlapping static are ignored.
        /// </summary>
        void SeparateRails()
        {
            var statics = new List<Collider>();
            foreach (var col in _labRoot.GetComponentsInChildren<Collider>(true))
            {
                try
                {
                    if (col != null && !col.isTrigger && col.GetComponentInParent<Rigidbody>() == null)
                        statics.Add(col);
                }
                catch { }
            }
            int pairs = 0;
            for (int i = 0; i < _labRails.Count; i++)
            {
                foreach (var rc in _labRails[i].C)
                {
                    if (rc == null) continue;
                    Bounds railBounds = rc.bounds;
                    railBounds.Expand(0.1f);
                    // Starting at i + 1 visits each pair of rails once, so no pair is counted or
                    // ignored twice.
                    for (int j = i + 1; j < _labRails.Count; j++)
                    {
                        foreach (var oc in _labRails[j].C)
                        {
                            try
                            {
                                if (oc != null && railBounds.Intersects(oc.bounds))
                                {
                                    Physics.IgnoreCollision(rc, oc, true);
                                    pairs++;
                                }
                            }
                            catch { }
                        }
                    }
                    foreach (var sc in statics)
                    {
                        try
                        {
                            if (railBounds.Intersects(sc.bounds))
                            {
                                Physics.IgnoreCollision(rc, sc, true);
                                pairs++;
                            }
                        }
                        catch { }
                    }
                }
            }
            if (_verbose.Value)
                Log.Msg($"Labyrinth: railings separated ({pairs} touching pairs ignored).");
        }

        /// <summary>
        /// Counts hard impacts on each railing's joint and breaks the joint after enough of them.
        /// Base is a running average of joint force. A hit needs force at least minForce (never
        /// below 100 N) and at least 2.5 times the previous average plus 400 N. For example, an
        /// average of 200 N needs 900 N.
        /// </summary>
        void TickRails()
        {
            int need = Mathf.Max(1, _labRailHits.Value);
            float minForce = Mathf.Max(100f, _labRailHitForce.Value);
            // During the first 3 s after building, the average follows the force quickly (factor
            // 0.5) and no hits count, so the forces from settling are not taken as blows.
            bool settling = Time.time - _labBuiltAt < 3f;
            foreach (var rail in _labRails)
            {
                if (rail.J == null) continue;
                float force;
                // A read that throws means the joint is gone, so the rail is marked jointless and
                // skipped from then on.
                try { force = rail.J.currentForce.magnitude; }
                catch
                {
                    rail.J = null;
                    continue;
                }
                float prev = rail.Base;
                rail.Base = Mathf.Lerp(rail.Base, force, settling ? 0.5f : 0.03f);
                if (settling || force < minForce || force < prev * 2.5f + 400f || Time.time < rail.NextHit) continue;
                // A 0.35 s cooldown stops one impact, spread over several frames, from counting as
                // several hits.
                rail.NextHit = Time.time + 0.35f;
                rail.Hits++;
                // Hit logging is capped at six messages in total across all rails.
                if (_labRailLogs < 6)
                {
                    _labRailLogs++;
                    Log.Msg($"Labyrinth: railing hit {rail.Hits}/{need} (force {force:F0} N).");
                }
                if (rail.Hits >= need)
                {
                    // Destroying only the joint frees the railing, and the rail object stays.
                    try { UnityEngine.Object.Destroy(rail.J); } catch { }
                    rail.J = null;
                }
                else
                {
                    Material m = MatYellowDamaged(rail.Hits, need);
                    foreach (var r in rail.R)
                    {
                        try { if (r != null) r.sharedMaterial = m; } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Damage colour for a railing. t = hits / need, clamped to 0–1, blends from bright yellow
        /// to brown and fades the emission to black. For hits 1 and need 3, t is about 0.33. The
        /// name "yellowdmg1of3" differs for each stage.
        /// </summary>
        Material MatYellowDamaged(int hits, int need)
        {
            float t = Mathf.Clamp01((float)hits / need);
            return LabMat($"yellowdmg{hits}of{need}",
                Color.Lerp(new Color(1f, 0.76f, 0.05f), new Color(0.55f, 0.3f, 0.05f), t), 0.3f, 0.45f,
                new Color(0.08f * (1f - t), 0.06f * (1f - t), 0f));
        }

        /// <summary>
        /// Prefers the singleton instance and falls back to a scene search. It returns null if both
        /// fail.
        /// </summary>
        static InteractableObjectManager InteractManager()
        {
            try
            {
                if (MonoSingleton<InteractableObjectManager>.HasInstance())
                    return MonoSingleton<InteractableObjectManager>.Instance;
            }
            catch { }
            try { return UnityEngine.Object.FindObjectOfType<InteractableObjectManager>(); }
            catch { return null; }
        }

        void MakeInteractable(GameObject go, InteractableObject.Priority priority)
        {
            RegisterGrab(go, priority, InteractableObject.Damage.STRONG);
        }

        /// <summary>
        /// Registers one object, with all its child colliders, as grabbable with the manager. The
        /// first collider is the main one, and all colliders are copied into an Il2Cpp array. The
        /// Rigidbody, if any, is passed along with a flag that says whether it exists. Each success
        /// goes into _labInteract. A failure, including a missing manager, is warned about only
        /// once per session flag.
        /// </summary>
        void RegisterGrab(GameObject go, InteractableObject.Priority priority, InteractableObject.Damage damage)
        {
            try
            {
                InteractableObjectManager mgr = InteractManager();
                if (mgr == null)
                    throw new InvalidOperationException("no InteractableObjectManager in this scene");
                var cols = go.GetComponentsInChildren<Collider>(true);
                // Objects with no colliders are skipped silently, since there would be nothing to
                // grab.
                if (cols == null || cols.Length == 0) return;
                Rigidbody rb = go.GetComponent<Rigidbody>();
                var arr = new Il2CppReferenceArray<Collider>(cols.Length);
                for (int i = 0; i < cols.Length; i++) arr[i] = cols[i];
                InteractableObjectData data = InteractableObjectData.CreateInstance(go, cols[0], priority, InteractableObject.Grab.BOTH, damage,
                    false, go.transform, rb, arr, rb != null, false, false, false, null, false, false, null, null, null, null);
                if (data == null) return;
                mgr.RegisterInteractableObjectData(data);
                _labInteract.Add(data);
            }
            catch (Exception e)
            {
                if (!_interactWarned)
                {
                    _interactWarned = true;
                    Log.Warning("Labyrinth: could not make things grabbable: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Makes every fixed, non-trigger collider under the labyrinth grabbable with low priority
        /// and weak damage. surfaces counts attempts, because RegisterGrab handles its own
        /// failures. The logged total is the whole _labInteract list, so it includes earlier barrel
        /// and railing registrations.
        /// </summary>
        void RegisterStaticGrabs()
        {
            int surfaces = 0;
            foreach (var col in _labRoot.GetComponentsInChildren<Collider>(true))
            {
                try
                {
                    if (col == null || col.isTrigger || col.GetComponentInParent<Rigidbody>() != null) continue;
                    RegisterGrab(col.gameObject, InteractableObject.Priority.LOW, InteractableObject.Damage.WEAK);
                    surfaces++;
                }
                catch { }
            }
            Log.Msg($"Labyrinth: registered {_labInteract.Count} grabbable things ({surfaces} surfaces, the rest barrels and railings).");
        }

        /// <summary>
        /// The list is cleared even when no manager can be found, so stale registrations are not
        /// kept.
        /// </summary>
        void UnregisterGrabs()
        {
            InteractableObjectManager mgr = InteractManager();
            if (mgr != null)
            {
                foreach (var d in _labInteract)
                {
                    try { mgr.UnregisterInteractableData(d); } catch { }
                }
            }
            _labInteract.Clear();
        }

        /// <summary>
        /// Creates the Wave 7 boss placement only when none is stored under LabyrinthNorm, so a
        /// saved placement is never overwritten. The anchor sits at local (1, 0, 4.75), and the
        /// direction is the labyrinth's forward axis flattened onto the ground. The profile is
        /// saved immediately.
        /// </summary>
        void EnsureLabyrinthBossProfile()
        {
            if (_profiles.ContainsKey(LabyrinthNorm)) return;
            Vector3 dir = _labT.forward;
            dir.y = 0f;
            _profiles[LabyrinthNorm] = new BossProfile
            {
                HasAnchor = true,
                Anchor = _labT.TransformPoint(new Vector3(1f, 0f, 4.75f)),
                Dir = dir.normalized,
                Edge = 0f,
                Back = 0.5f,
                Side = 0f,
                Scale = 6f,
                Head = 5.4f,
                Yaw = 0f
            };
            SaveProfiles();
            Log.Msg("Labyrinth: default Wave 7 placement created (boss standing in the toxic pit). Re-place it with the tuning keys if you like.");
        }

        // The Stadium's settings and bonus-map entry: a football-mode bonus map with no stars to
        // earn first, built over a football map.
        void InitStadium(MelonPreferences_Category cat)
        {
            // An empty Requirements array and a single "melee" star category make up the bonus-map
            // entry. The three preference entries that follow are attached to it.
            _bStadium = new BonusMap
            {
                Id = StadiumId, Norm = "stadium", Upper = "STADIUM", Modes = new[] { GameModeEnum.Football },
                Requirements = new (string, string)[0], StarCategories = new[] { "melee" }, HowTo = "",
            };
            _bStadium.Enabled = cat.CreateEntry("StadiumEnabled", true, "Stadium", "Show the Stadium bonus map in the football map list.");
            _bStadium.Unlock = cat.CreateEntry("StadiumUnlock", "", "Stadium unlock", "Empty = by its star list (the Stadium has none). 'always' = unlocked.");
            _bStadium.StandIn = cat.CreateEntry("StadiumStandIn", "", "Stadium base map",
                "The football map the Stadium is built over. Empty = the first football map in the list.");
        }

        /// <summary>
        /// Checks both the root and its transform. The catch reports false when touching an already
        /// destroyed object throws.
        /// </summary>
        bool StadiumBuilt
        {
            get
            {
                try { return _stRoot != null && _stRoot.transform != null; }
                catch { return false; }
            }
        }

        /// <summary>
        /// Stadium life cycle for one tick. With no stadium match, it tears down and restores the
        /// environment. With no game manager, it tears down, and after 20 s of unscaled time
        /// without one it drops the match flag. When the stadium is unbuilt, it retries every 0.25
        /// s. When built, it updates the visible sides.
        /// </summary>
        void TickStadium()
        {
            if (!StadiumMatch)
            {
                if (StadiumBuilt)
                    DestroyStadium("Stadium no longer selected");
                RestoreStadiumEnv();
                return;
            }
            GameManagerNew gm = null;
            try { gm = GameManagerNew.Instance; } catch { }
            if (gm == null)
            {
                if (StadiumBuilt)
                    DestroyStadium("match ended");
                if (_stGmMissingSince < 0f)
                    _stGmMissingSince = Time.unscaledTime;
                else if (Time.unscaledTime - _stGmMissingSince > 20f)
                {
                    StadiumMatch = false;
                    _stGmMissingSince = -1f;
                }
                return;
            }
            // Any tick that finds a manager resets the absence timer, so only a continuous 20 s
            // gap ends the match.
            _stGmMissingSince = -1f;

            if (!StadiumBuilt)
            {
                // Leftover grab registrations from an earlier arena are cleared before a new
                // build.
                if (_labInteract.Count > 0)
                    UnregisterGrabs();
                RestoreStadiumEnv();
                if (Time.unscaledTime < _stNextTry) return;
                _stNextTry = Time.unscaledTime + 0.25f;
                TryBuildStadium();
                return;
            }
            UpdateStadiumSides();
        }

        /// <summary>
        /// Tears the stadium down in this order: restore the environment, destroy the root, drop
        /// all grab registrations, then empty the per-side object lists. Lists that were not
        /// cleared would keep references to destroyed objects.
        /// </summary>
        void DestroyStadium(string why)
        {
            RestoreStadiumEnv();
            try { if (_stRoot != null) UnityEngine.Object.Destroy(_stRoot); } catch { }
            _stRoot = null;
            UnregisterGrabs();
            foreach (var l in _stSide) l.Clear();
            Log.Msg("Stadium: removed (" + why + ").");
        }

        /// <summary>
        /// Finds the first loaded scene whose normalised name matches the normalised id. Matching
        /// means equal, containing the id, or being contained in the id when the name has at least
        /// 4 characters. Names shorter than 3 characters are skipped. An empty id finds nothing and
        /// returns a default scene.
        /// </summary>
        Scene FindSceneLike(string id, out bool found)
        {
            found = false;
            string want = Norm(id);
            if (want.Length == 0) return default;
            int n = SceneManager.sceneCount;
            for (int i = 0; i < n; i++)
            {
                Scene s = SceneManager.GetSceneAt(i);
                string sn = Norm(s.name);
                if (sn.Length < 3) continue;
                if (sn == want || sn.Contains(want) || (want.Contains(sn) && sn.Length >= 4))
                {
                    found = true;
                    return s;
                }
            }
            return default;
        }

        /// <summary>
        /// Union of the goal's trigger collider bounds. The flag records whether any were found.
        /// Without triggers, it falls back to a 1.5 × 2 × 3 m box at the goal's position.
        /// </summary>
        static Bounds GoalBounds(FootballGoal g)
        {
            Bounds b = new Bounds(g.transform.position, Vector3.zero);
            bool first = false;
            foreach (var c in g.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || !c.isTrigger) continue;
                if (!first) { b = c.bounds; first = true; } else b.Encapsulate(c.bounds);
            }
            if (!first) b = new Bounds(g.transform.position, new Vector3(1.5f, 2f, 3f));
            return b;
        }

        /// <summary>
        /// Builds the stadium once the base scene, two goals, a human player and a main camera all
        /// exist. Returning without building lets TickStadium try again.
        /// </summary>
        void TryBuildStadium()
        {
            string standIn = StadiumStandInUsed
                ?? _bStadium?.StandIn?.Value;
            bool found;
            Scene scene = FindSceneLike(standIn, out found);
            if (!found)
            {
                if (!_stWarnedScene)
                {
                    _stWarnedScene = true;
                    Log.Warning("Stadium: base map '" + standIn + "' is not the loaded scene; not building.");
                }
                return;
            }
            List<FootballGoal> goals = new List<FootballGoal>();
            foreach (var g in UnityEngine.Object.FindObjectsOfType<FootballGoal>())
                if (g != null) goals.Add(g);
            var humans = new List<Actor>();
            foreach (var a in UnityEngine.Object.FindObjectsOfType<Actor>())
            {
                try
                {
                    if (a != null && !a.IsAI) humans.Add(a);
                }
                catch { }
            }
            Camera cam = null;
            try { cam = Camera.main; } catch { }
            if (goals.Count < 2 || humans.Count == 0 || cam == null)
            {
                // The goal-count warning fires once and only for counts other than two. The build
                // still uses just the first two goals for its axis.
                if (goals.Count != 2 && goals.Count > 0 && !_stWarnedGoals)
                {
                    _stWarnedGoals = true;
                    Log.Warning($"Stadium: expected 2 goals, found {goals.Count}.");
                }
                return;
            }

            Transform savedT = _labT;
            try
            {
                Bounds g0 = GoalBounds(goals[0]);
                Bounds g1 = GoalBounds(goals[1]);
                Vector3 c0 = g0.center, c1 = g1.center;
                Vector3 axis = c1 - c0;
                axis.y = 0f;
                float dist = axis.magnitude;
                // Goals closer than 4 m are rejected, and the next attempt waits 5 s.
                if (dist < 4f)
                {
                    Log.Warning($"Stadium: goals only {dist:F1} m apart; not building.");
                    _stNextTry = Time.unscaledTime + 5f;
                    return;
                }
                axis /= dist;
                Vector3 centre = (c0 + c1) * 0.5f;

                _labBeastLayer = BeastLayer(humans);
                // The floor starts at the lower goal bottom. The highest beast-floor hit below 1 m
                // above the centre, found by casting 30 m down from 3 m above, replaces it.
                float floorY = Mathf.Min(g0.min.y, g1.min.y);
                {
                    float best = float.NegativeInfinity;
                    foreach (var h in Physics.RaycastAll(centre + Vector3.up * 3f, Vector3.down, 30f))
                    {
                        if (!IsBeastFloor(h)) continue;
                        if (h.point.y < centre.y + 1f && h.point.y > best) best = h.point.y;
                    }
                    if (!float.IsNegativeInfinity(best))
                        floorY = best;
                }

                // right lies across the pitch. It is flipped when the camera is on its positive
                // side, so the stadium's local +z points away from the camera. The local x axis
                // then runs along the pitch, in the direction of axis.
                Vector3 right = Vector3.Cross(axis, Vector3.up);
                if (Vector3.Dot(cam.transform.position - centre, right) > 0f)
                {
                    axis = -axis;
                    right = -right;
                }

                PickTemplateAndLayers(scene, new Vector3(centre.x, floorY, centre.z), 0f, humans);
                HideStandIn(scene, true);

                _stRoot = new GameObject("Wave5Mod_Stadium");
                try { SceneManager.MoveGameObjectToScene(_stRoot, scene); } catch { }
                _stT = _stRoot.transform;
                _stT.position = new Vector3(centre.x, floorY, centre.z);
                _stT.rotation = Quaternion.LookRotation(right, Vector3.up);
                // From here the shared builders place pieces in the stadium frame. The finally
                // block restores the saved transform even after an early return or a failure.
                _labT = _stT;

                // Half-length is half the goal distance. Half-width is the larger of a third of
                // that distance, each goal's extent across the pitch plus 2.5 m, and each human's
                // sideways offset plus 1.5 m, clamped to 4.5–14 m. For example, a 30 m gap gives a
                // half-length of 15 and a half-width of 9.9, unless goals or players need more.
                _stHL = dist * 0.5f;
                float farthest = 0f;
                foreach (var g in goals)
                {
                    Bounds b = GoalBounds(g);
                    farthest = Mathf.Max(farthest, Mathf.Abs(Vector3.Dot(b.extents, new Vector3(Mathf.Abs(right.x), Mathf.Abs(right.y), Mathf.Abs(right.z)))) + 2.5f);
                }
                foreach (var a in humans)
                    farthest = Mathf.Max(farthest, Mathf.Abs(Vector3.Dot(ActorCentre(a) - centre, right)) + 1.5f);
                _stHW = Mathf.Clamp(Mathf.Max(dist * 0.33f, farthest), 4.5f, 14f);

                foreach (var l in _stSide) l.Clear();
                for (int i = 0; i < _stShown.Length; i++) _stShown[i] = true;

                BuildPitch();
                foreach (var g in goals)
                    BuildGoalFrame(GoalBounds(g));
                BuildBoardsAndWalls();
                BuildStands();
                BuildFloodlights();
                BuildStadiumSun();
                // Sides are classified after all the pieces exist, so every piece is included.
                ClassifyStadiumSides();

                // Every solid stadium collider is made grabbable with low priority and weak
                // damage.
                foreach (var c in _stRoot.GetComponentsInChildren<Collider>(true))
                {
                    try
                    {
                        if (c != null && !c.isTrigger)
                            RegisterGrab(c.gameObject, InteractableObject.Priority.LOW, InteractableObject.Damage.WEAK);
                    }
                    catch { }
                }

                Log.Msg($"Stadium: built over '{scene.name}' - pitch {dist:F1} x {_stHW * 2f:F1} m, goals kept from the base map " +
                        $"(shader '{((_labTemplate != null && _labTemplate.shader != null) ? _labTemplate.shader.name : "?")}').");
            }
            catch (Exception e)
            {
                // A failed build destroys whatever part of the stadium was made and waits 5 s
                // before the next attempt.
                Log.Error($"Stadium: building failed: {e}");
                if (_stRoot != null) { try { UnityEngine.Object.Destroy(_stRoot); } catch { } }
                _stRoot = null;
                _stNextTry = Time.unscaledTime + 5f;
            }
            finally
            {
                _labT = savedT;
            }
        }

        /// <summary>
        /// Board positions sit 3.5 m past the half-length and 2 m past the half-width. For example,
        /// a half-length of 15 puts the end boards at local x ±18.5.
        /// </summary>
        float BoardX => _stHL + 3.5f;
        float BoardZ => _stHW + 2f;

        /// <summary>
        /// The ground box reaches 7 m past the boards, with its top at local height 0. The surround
        /// and pitch panels sit 0.004 m and 0.01 m above it, so each layer draws over the one
        /// below. Grass tiling of BoardX / 3 repeats the texture every 6 m. The pitch material's
        /// name includes its rounded size.
        /// </summary>
        void BuildPitch()
        {
            float ex = BoardX + 7f, ez = BoardZ + 7f;
            Box("Ground",
                new Vector3(-ex, -1f, -ez), new Vector3(ex, 0f, ez),
                LabMat("stground", new Color(0.18f, 0.32f, 0.14f), 0f, 0.2f), true);
            Panel("Surround", new Vector3(0f, 0.004f, 0f), new Vector2(BoardX * 2f, BoardZ * 2f), Vector3.up,
                LabMat("stsurround", new Color(0.55f, 0.75f, 0.45f), 0f, 0.25f, tex: StadiumTextures.Grass(), tiling: new Vector2(BoardX / 3f, BoardZ / 3f)));
            Panel("Pitch", new Vector3(0f, 0.01f, 0f), new Vector2(_stHL * 2f, _stHW * 2f), Vector3.up,
                LabMat($"stpitch{_stHL:0}x{_stHW:0}", Color.white, 0f, 0.25f, tex: StadiumTextures.Pitch(_stHL, _stHW)));
        }
    }
}
