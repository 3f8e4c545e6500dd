/*
 * Runs the mod's final timed boss wave. An AI actor becomes a frozen, death-proof, reskinned and
 * recoloured boss placed behind the roof, and the wave ends when the countdown runs out or the
 * boss dies (success), or when no human is left alive (failure). UpdateWave7 drives each frame: it
 * checks the match, handles tuning keys, searches for the boss in Waves mode, holds the clock
 * while paused, runs the timed re-applies and fireballs, and tests the end conditions. Static
 * pointers and flags (BossActorPtr, BossCostumePtr, BossStatusPtr, BossProtected, BossTint) are
 * shared with Harmony prefixes that keep the boss's costume and colours and refuse TryKill for it.
 * RecordPins captures the pose after each PlaceBoss, and ApplyPins restores it in OnFixedUpdate
 * and OnLateUpdate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2Cpp;
using Il2CppCostumes;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;

namespace Wave5Mod
{
    // Wave 7: the all-together finale.
    //   Controls: Page Up / Page Down = height, Home / End = size, numpad arrows = along / across,
    //             numpad 7 / 9 = turn 15 degrees. All printed, so you can write the numbers down.
    public sealed partial class Wave5Mod : MelonMod
    {
        /// <summary>
        /// Changes the placement profile _prof by at most one step per axis per frame, then
        /// re-places the boss, re-pins it and saves. When both keys of a pair are down in the same
        /// frame, the later check wins, so Page Down beats Page Up. Tuning is called before the
        /// pause check in UpdateWave7, so it also works while the game is paused.
        /// </summary>
        private void HandleBossTuningKeys()
        {
            // Skips when there is no boss, when the input system has been marked broken, or when
            // the tuning-keys setting is off.
            if (_boss == null || _inputSystemBroken || !_w7TuningKeys.Value)
            {
                return;
            }
            UnityEngine.InputSystem.Keyboard keyboard = null;
            // Reading Keyboard.current can throw. A throw is treated the same as having no
            // keyboard.
            try
            {
                keyboard = UnityEngine.InputSystem.Keyboard.current;
            }
            catch
            {
            }
            if (keyboard == null)
            {
                return;
            }
            // Read all keys in one guarded block, and do nothing when no key moved.
            float dHead = 0f, dSize = 0f, dSide = 0f, dBack = 0f, dYaw = 0f;
            try
            {
                if (keyboard.pageUpKey.wasPressedThisFrame) dHead = 0.5f;
                if (keyboard.pageDownKey.wasPressedThisFrame) dHead = -0.5f;
                // The size step is 1 above scale 6 and 0.5 otherwise. For example, scale 6 takes a
                // 0.5 step to 6.5, because 6 is not above 6, and the next press goes to 7.5.
                if (keyboard.homeKey.wasPressedThisFrame) dSize = _prof.Scale > 6f ? 1f : 0.5f;
                if (keyboard.endKey.wasPressedThisFrame) dSize = _prof.Scale > 6f ? -1f : -0.5f;
                if (keyboard.numpad6Key.wasPressedThisFrame) dSide = 0.5f;
                if (keyboard.numpad4Key.wasPressedThisFrame) dSide = -0.5f;
                if (keyboard.numpad8Key.wasPressedThisFrame) dBack = 0.5f;
                if (keyboard.numpad2Key.wasPressedThisFrame) dBack = -0.5f;
                if (keyboard.numpad9Key.wasPressedThisFrame) dYaw = 15f;
                if (keyboard.numpad7Key.wasPressedThisFrame) dYaw = -15f;
            }
            catch
            {
                // If any key read fails, the whole frame's tuning is dropped, so a partial change
                // is never saved.
                return;
            }
            if (dHead == 0f && dSize == 0f && dSide == 0f && dBack == 0f && dYaw == 0f)
            {
                return;
            }
            _prof.Head += dHead;
            // Size never drops below 1. For example, 1.5 plus End gives 1.0, and a further End
            // stays at 1.0.
            _prof.Scale = Mathf.Max(1f, _prof.Scale + dSize);
            _prof.Side += dSide;
            _prof.Back += dBack;
            // C# % keeps the sign, so turning left from 0 gives -15 rather than 345. The value
            // stays strictly between -360 and 360.
            _prof.Yaw = (_prof.Yaw + dYaw) % 360f;
            // The order matters. PlaceBoss moves the boss, then RecordPins captures the new pose.
            // Without RecordPins, the next ApplyPins would snap the boss back to its old pose.
            PlaceBoss();
            RecordPins();
            SaveProfiles();
            Log.Msg($"Wave 7 [{_activeMap}] placement saved: height {_prof.Head:F1}, size {_prof.Scale:F1}, " +
                $"side {_prof.Side:F1}, distance {_prof.Back:F1}, turn {_prof.Yaw:F0}");
            ShowMessage($"H {_prof.Head:F1}  SIZE {_prof.Scale:F1}  SIDE {_prof.Side:F1}  DIST {_prof.Back:F1}  TURN {_prof.Yaw:F0}");
        }

        // Time left on the wave timer.
        private float W7Remaining()
        {
            // The configured duration is floored at 5 seconds. For example, duration 300 and
            // elapsed 120.4 give 179.6. The result goes negative once time is up, and UpdateWave7
            // completes the wave at zero or below.
            return Mathf.Max(5f, _w7Duration.Value) - _w7Elapsed;
        }

        // True while the running level is paused.
        private static bool IsGamePaused()
        {
            // Uses two tests: first the game's own pause flag, then a near-zero time scale. If
            // either read throws, the code falls through to the next test.
            try
            {
                Il2Cpp.GlobalManager gm = Il2Cpp.GlobalManager.I;
                if (gm != null && gm.paused)
                {
                    return true;
                }
            }
            catch
            {
            }
            try
            {
                return Time.timeScale < 0.01f;
            }
            catch
            {
                return false;
            }
        }

        // Announce how much time is left, once as each threshold is crossed (4:00, 3:00, 2:00, 1:00, 0:30, 0:10).
        private void AnnounceMilestones(float remaining)
        {
            // The marks are in seconds, in descending order.
            int[] marks = { 240, 180, 120, 60, 30, 10 };
            for (int i = 0; i < marks.Length; i++)
            {
                int mark = marks[i];
                // Fires when the remaining time first goes under this mark; _lastAnnounced stops a re-fire.
                if (remaining <= mark && _lastAnnounced > mark)
                {
                    _lastAnnounced = mark;
                    // For example, 120 shows "2:00 LEFT" and 30 shows "30 SECONDS LEFT". If
                    // remaining jumps past several marks between calls, each crossed mark fires in
                    // this same call, and _lastAnnounced ends at the lowest one.
                    ShowMessage(mark >= 60 ? (mark / 60) + ":00 LEFT" : mark + " SECONDS LEFT");
                    Log.Msg($"Wave 7: {mark}s left. Fireballs in flight: {_fireballs.Count}.");
                }
            }
        }

        /// <summary>
        /// Success path shared by the clock running out and the boss dying. It records star 7,
        /// removes the fireballs, copies the elapsed time for the message, then enters Celebrating
        /// with the confetti count reset and the first action due at once.
        /// </summary>
        private void CompleteWave7()
        {
            Log.Msg($"Wave 7 COMPLETED: survived {_w7Duration.Value:F0}s.");
            RecordStar(7);
            CleanupFireballs();
            _timerElapsed = _w7Elapsed;
            // The configured message holds a literal backslash-n, which is turned into a real line
            // break, and {time} is replaced with the formatted elapsed time.
            ShowMessage(_w7CompleteMsg.Value.Replace("\\n", "\n").Replace("{time}", FormatTime(_timerElapsed)));
            _confettiFired = 0;
            _nextActionTime = Time.time;
            _state = WaveState.Celebrating;
        }

        // Called once the celebration has finished.
        private void FinishWave7AfterConfetti()
        {
            // In Waves mode the boss is killed first, so the game itself can end the match.
            // Cleanup is then told it ran in Waves mode.
            if (_w7InWavesMode)
            {
                KillBossForGame();
                CleanupWave7(true);
            }
            else
            {
                CleanupWave7(false);
            }
            _state = WaveState.Finished;
            Log.Msg("Wave 7 finished. Stopped until the next round.");
        }

        /// <summary>
        /// Failure records no star and does not kill the boss. Cleanup gets the Waves-mode flag as
        /// it stands.
        /// </summary>
        private void FailWave7()
        {
            Log.Msg("Wave 7 FAILED: every player died.");
            ShowMessage(_w7FailMsg.Value);
            CleanupWave7(_w7InWavesMode);
            _state = WaveState.Finished;
        }

        // One frame of Wave 7: the tuning keys, the Waves-mode boss search, the pause hold, the
        // countdown and its milestones, the timed skin, colour and placement re-applies, the
        // fireballs, and the end of the wave by survival or by every player dying.
        private void UpdateWave7(Il2CppGB.Game.GameManagerNew gm)
        {
            // The game manager's native pointer must match the one stored for this wave. A zero
            // pointer means the match is gone and a different one means a new round began; either
            // way the wave aborts before anything else runs.
            IntPtr ptr = IntPtr.Zero;
            try { if (gm != null) ptr = gm.Pointer; } catch { }
            if (ptr == IntPtr.Zero || ptr != _gmPointer)
            {
                Abort(ptr == IntPtr.Zero ? "the match ended during Wave 7" : "a new round began during Wave 7");
                return;
            }
            HandleBossTuningKeys();
            // Waves mode waits up to _bossSearchUntil for the game's own beast to appear. After
            // the timeout, the value -1 stops the search and the clock alone decides the wave.
            if (_w7InWavesMode && _boss == null && _bossSearchUntil > 0f)
            {
                if (Time.time > _bossSearchUntil)
                {
                    _bossSearchUntil = -1f;
                    Log.Warning("Wave 7: the game's Wave 7 beast did not appear; surviving the clock still counts.");
                }
                else
                {
                    // The first AI actor whose instance ID is not in _w7KnownIds becomes the boss.
                    // An actor that throws is skipped. Once _boss is set, the outer test stops the
                    // search on later frames.
                    foreach (Il2CppFemur.Actor a in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())
                    {
                        try
                        {
                            if (a == null || _w7KnownIds.Contains(a.GetInstanceID()) || !a.IsAI) continue;
                            Log.Msg("Waves mode: the game's Wave 7 beast '" + a.gameObject.name + "' becomes the boss.");
                            ConvertToBoss(a);
                            break;
                        }
                        catch { }
                    }
                }
            }
            // While paused the clock's start and end move with the wall clock, so no wave time
            // passes; nothing fires or moves either.
            if (IsGamePaused())
            {
                // held is the wall-clock time the clock has not accounted for. For example, start
                // 100, elapsed 50 and Now 160 give held 10, so start moves to 110 and elapsed
                // stays 50 on resume.
                float held = Now() - (_w7StartTime + _w7Elapsed);
                _w7StartTime += held;
                _w7EndTime += held;
                if (!_w7PauseLogged)
                {
                    _w7PauseLogged = true;
                    Log.Msg($"Wave 7: paused with {FormatTime(W7Remaining())} left; the countdown holds.");
                }
                return;
            }
            if (_w7PauseLogged)
            {
                _w7PauseLogged = false;
                Log.Msg("Wave 7: resumed.");
            }
            // Elapsed is always derived from the shifted start, which is why shifting both the
            // start and end times during a pause freezes the countdown.
            _w7Elapsed = Now() - _w7StartTime;
            float remaining = W7Remaining();
            AnnounceMilestones(remaining);

            // The game's async costume load can undo the boss's look, so the skin, colour and
            // placement are checked again at set times after the conversion.
            if (_boss != null)
            {
                float since = Time.time - _bossSpawnTime;
                // Each threshold in BossSkinTimes is passed once, in order, and the step advances
                // even when the skin is already right. Only a mismatch re-applies the skin and
                // schedules a recolour 0.5 s later.
                if (_bossSkinStep >= 0 && _bossSkinStep < BossSkinTimes.Length && since >= BossSkinTimes[_bossSkinStep])
                {
                    _bossSkinStep++;
                    if (CurrentBossCostumeName() != _bossPreset)
                    {
                        ApplyBossSkin("re-check " + _bossSkinStep);
                        _bossRecolourAt = Time.time + 0.5f;
                    }
                }
                // The colour is re-applied at every BossColourTimes threshold, without any check.
                if (_bossColourStep >= 0 && _bossColourStep < BossColourTimes.Length && since >= BossColourTimes[_bossColourStep])
                {
                    _bossColourStep++;
                    ApplyBossColour();
                }
                // A value of -1 means no recolour is pending, so this runs once per scheduling.
                if (_bossRecolourAt > 0f && Time.time >= _bossRecolourAt)
                {
                    _bossRecolourAt = -1f;
                    ApplyBossColour();
                }
                // This one-off relayout is scheduled 3.5 s after conversion. Pins are re-recorded
                // after it so ApplyPins holds the corrected pose.
                if (_bossRelayoutAt > 0f && Time.time >= _bossRelayoutAt)
                {
                    _bossRelayoutAt = -1f;
                    PlaceBoss();
                    RecordPins();
                }
                // A dead boss counts as surviving the wave, not as failure.
                if (!BossAlive())
                {
                    Log.Msg("Wave 7: the boss is dead.");
                    CompleteWave7();
                    return;
                }
                if (Time.time >= _nextFireTime)
                {
                    // The interval is at least 0.2 s, and the maximum is never below the minimum.
                    // For example, min 0.1 and max 0.05 give a fixed 0.2 s. The timer restarts
                    // even at the ball cap, so a capped shot simply waits for the next interval.
                    float min = Mathf.Max(0.2f, _w7FireMin.Value);
                    _nextFireTime = Time.time + UnityEngine.Random.Range(min, Mathf.Max(min, _w7FireMax.Value));
                    if (_fireballs.Count < _w7MaxBalls.Value) FireFireball();
                }
            }
            // Fireballs already in flight keep updating even when there is no boss.
            UpdateFireballs();
            // Living humans are counted at most every 0.5 s.
            if (Time.time >= _nextHumanCheck)
            {
                _nextHumanCheck = Time.time + 0.5f;
                if (CountLivingHumans() == 0)
                {
                    FailWave7();
                    return;
                }
            }
            // When the human check runs in the frame the clock reaches zero and finds no one
            // alive, failure wins because that check returns first.
            if (remaining <= 0f)
                CompleteWave7();
        }

        // Re-read the boss's name bar so the boss name shows at once.
        private void RefreshBossNameBar()
        {
            try
            {
                foreach (Il2Cpp.NameBarHandler nbh in UnityEngine.Object.FindObjectsOfType<Il2Cpp.NameBarHandler>())
                {
                    // Matches by native pointer, so this needs BossActorPtr set first, which
                    // ConvertToBoss does before calling it.
                    if (nbh != null && nbh._CachedActorRef != null && nbh._CachedActorRef.Pointer == BossActorPtr)
                        nbh.UpdateBeastInfo();
                }
            }
            catch (Exception ex)
            {
                if (_verbose.Value) Log.Warning("Wave 7: boss name bar: " + ex.Message);
            }
        }

        /// <summary>
        /// The order matters here. The preset is resolved and the cached entry cleared before any
        /// skin is applied, and the tint and pointers are set before ApplyBossSkin so the look
        /// prefixes already recognise the boss. The boss is frozen and placed before pins are
        /// recorded, so the pins hold the placed pose.
        /// </summary>
        private void ConvertToBoss(Il2CppFemur.Actor a)
        {
            _boss = a;
            try
            {
                // If the lookup throws, _bossPreset keeps whatever value it held before.
                _bossPreset = ResolveBossSkin(a);
            }
            catch (Exception ex)
            {
                Log.Warning("Wave 7: skin lookup failed: " + ex.Message);
            }
            _bossDinoEntry = null;
            try
            {
                Vector3 bossRgb;
                if (TryParseVector(_w7BossColor.Value, out bossRgb))
                {
                    // BossTint changes only when the colour setting parses. Otherwise the previous
                    // tint stays in use by the prefixes.
                    BossTint = new Color(Mathf.Clamp01(bossRgb.x), Mathf.Clamp01(bossRgb.y), Mathf.Clamp01(bossRgb.z), 1f);
                }
            }
            catch
            {
            }
            // Remember the boss actor and its costume component.
            try { BossActorPtr = a.Pointer; } catch { BossActorPtr = IntPtr.Zero; }
            try
            {
                Il2Cpp.ActorCostume cc = a.CostumeCompRef;
                BossCostumePtr = (cc != null) ? cc.Pointer : IntPtr.Zero;
            }
            catch { BossCostumePtr = IntPtr.Zero; }
            ApplyBossSkin("initial", true);
            _bossSkinStep = 0;  // the just-applied baseline counts as first sighting
            _bossSpawnTime = Time.time;
            _bossColourStep = 0;
            ProtectBoss();
            FreezeBoss();                 // no-reset: pin it so it cannot shove the siege around
            PlaceBoss();
            ApplyBossColour();
            RecordPins();
            RefreshBossNameBar();
            // A second placement runs 3.5 s later from UpdateWave7.
            _bossRelayoutAt = Time.time + 3.5f;
            _bossRecolourAt = -1f;
        }

        // The Dino entry, resolved from the costume component once and kept.
        private Il2CppCostumes.CostumeSaveEntry BossDinoEntry(Il2Cpp.ActorCostume costume)
        {
            // The entry is looked up once and cached. ConvertToBoss clears the cache for a new
            // boss. When the lookup yields null, later calls try again.
            if (_bossDinoEntry != null || String.IsNullOrEmpty(_bossPreset) || costume == null)
            {
                return _bossDinoEntry;
            }
            try
            {
                Il2CppCostumes.CostumePresetDatabase db = costume.CostumePresetDatabase;
                if (db != null)
                {
                    _bossDinoEntry = db.GetCostumeByPresetName(_bossPreset);
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Wave 7: could not load '" + _bossPreset + "' preset: " + ex.Message);
            }
            return _bossDinoEntry;
        }

        // Prefix body for SetCostume: if anything is trying to dress the boss as something that
        // isn't the chosen preset, swap the entry. Because this runs BEFORE the original, the
        // game never bakes the wrong costume at all.
        internal void OverrideBossCostume(Il2Cpp.ActorCostume costume, ref Il2CppCostumes.CostumeSaveEntry entry)
        {
            // With no preset entry available, the game's own entry goes through unchanged.
            Il2CppCostumes.CostumeSaveEntry dino = BossDinoEntry(costume);
            if (dino == null)
            {
                return;
            }
            String asking = null;
            try { asking = entry != null ? entry.Name : null; } catch { }
            // When the requested name already equals the preset, nothing is swapped or logged. If
            // reading the name throws, asking stays null and the entry is swapped.
            if (asking == _bossPreset)
            {
                return;
            }
            entry = dino;
            Log.Msg("Wave 7: the game tried to dress the boss as '" + (asking ?? "?") + "'; swapped to '" + _bossPreset + "'.");
        }

        private string CurrentBossCostumeName()
        {
            // Any null link or throw gives null, which never equals a non-empty preset, so callers
            // treat it as the wrong skin.
            try { return _boss?.CostumeCompRef?.SaveEntry?.Name; } catch { return null; }
        }

        // Put the chosen preset on the boss through the component's own coroutine. Clears
        // _costumePresetName first. 'why' is only for the log.
        private void ApplyBossSkin(string why, bool force = false)
        {
            // force skips the "already wearing it" check. The initial apply uses it so the
            // baseline is always set.
            if (_boss == null || String.IsNullOrEmpty(_bossPreset))
            {
                return;
            }
            try
            {
                Il2Cpp.ActorCostume costume = _boss.CostumeCompRef;
                if (costume == null)
                {
                    return;
                }
                String current = CurrentBossCostumeName();
                if (!force && current == _bossPreset)
                {
                    return;
                }
                try { costume._costumePresetName = ""; } catch { }
                // The preset is applied by a coroutine on the costume component, so it lands over
                // later frames. The timed re-checks in UpdateWave7 catch it being undone.
                costume.StartCoroutine(costume.ApplyCostumePreset(_bossPreset));
                Log.Msg("Wave 7: boss skin '" + _bossPreset + "' applying (" + why + "; was '" + (current ?? "none") + "').");
            }
            catch (Exception ex)
            {
                Log.Warning("Wave 7: skin apply failed: " + ex.Message);
            }
        }

        // Patch the costume, costume tint and primary colour setters so the boss keeps its look.
        private void PatchBossLook()
        {
            try
            {
                // Each setter is patched only if it was found. A missing one is logged as False
                // while the others are still patched.
                MethodInfo setCostume = AccessTools.Method(typeof(Il2Cpp.ActorCostume), "SetCostume");
                MethodInfo setTint = AccessTools.Method(typeof(Il2Cpp.ActorCostume), "SetCostumeTint");
                MethodInfo primarySet = AccessTools.PropertySetter(typeof(Il2CppFemur.Actor), "primaryColor");
                if (setCostume != null)
                {
                    HarmonyInstance.Patch(setCostume, prefix: new HarmonyMethod(typeof(BossLookPatches), "SetCostumePrefix"));
                }
                if (setTint != null)
                {
                    HarmonyInstance.Patch(setTint, prefix: new HarmonyMethod(typeof(BossLookPatches), "TintPrefix"));
                }
                if (primarySet != null)
                {
                    HarmonyInstance.Patch(primarySet, prefix: new HarmonyMethod(typeof(BossLookPatches), "PrimaryColorPrefix"));
                }
                Log.Msg("Patched boss look (SetCostume=" + (setCostume != null) + ", SetCostumeTint=" + (setTint != null) + ", primaryColor=" + (primarySet != null) + ").");
            }
            catch (Exception ex)
            {
                Log.Error("Wave 7: boss look patch failed: " + ex);
            }
        }

        // Name tag override for the boss. Only outside a waves run, and only when a boss name is set.
        internal bool RenameBoss(Il2CppGB.Networking.Objects.NetBeast beast, ref string result)
        {
            // Returning false leaves the game's own name in place. Only outside Waves mode, and
            // only with a non-blank configured name, is the tag replaced.
            if (_boss == null || _w7InWavesMode || String.IsNullOrWhiteSpace(_w7BossName?.Value))
            {
                return false;
            }
            UnityEngine.GameObject go = null;
            try { go = beast.Instance; } catch { }
            if (go == null)
            {
                return false;
            }
            // Guard on identity: only our boss gets the custom tag.
            try
            {
                // Compares GameObject instance IDs so that only the boss's own beast gets the tag.
                if (go.GetInstanceID() != _boss.gameObject.GetInstanceID())
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            // The configured name goes through the game's RawTextWrap before it is returned as the
            // tag.
            result = Il2CppGB.Utils.GBUtils.RawTextWrap(_w7BossName.Value);
            return true;
        }

        // Make the boss invulnerable: StatusHandeler.canDie decides kills, and the TryKill patch
        // blocks the boss while BossProtected is set.
        private void ProtectBoss()
        {
            try
            {
                // The search includes inactive children. Two guards are set: canDie, and the flag
                // plus pointer that the TryKill prefix checks.
                _bossStatus = _boss.GetComponentInChildren<Il2CppFemur.StatusHandeler>(true);
                if (_bossStatus != null)
                {
                    _bossStatus.canDie = false;
                    BossStatusPtr = _bossStatus.Pointer;
                    BossProtected = true;
                    Log.Msg("Wave 7: boss is death-proof (TryKill blocked, canDie=false).");
                }
                else
                {
                    Log.Warning("Wave 7: boss has no StatusHandeler; cannot make it death-proof.");
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Wave 7: protect boss failed: " + ex.Message);
            }
        }

        // Drop the boss's invulnerability so a kill issued at wave end goes through again.
        internal void ReleaseBossProtection(string why)
        {
            // Returns early only when the flag is off and the pointer is zero. BossStatusPtr is
            // not cleared here, so a later call passes the guard and logs again.
            if (!BossProtected && BossStatusPtr == IntPtr.Zero)
            {
                return;
            }
            BossProtected = false;
            try
            {
                if (_bossStatus != null)
                {
                    _bossStatus.canDie = true;
                }
            }
            catch
            {
            }
            Log.Msg("Wave 7: boss protection lifted (" + why + ").");
        }

        // Record every boss transform's position and rotation so any of them can be forced back.
        private void RecordPins()
        {
            // The lists are cleared even when there is no boss, which makes ApplyPins do nothing.
            // _pinT, _pinP and _pinR are parallel by index, with the root at index 0. Positions
            // and rotations are stored in world space.
            _pinT.Clear();
            _pinP.Clear();
            _pinR.Clear();
            _pinRb.Clear();
            if (_boss == null)
            {
                return;
            }
            try
            {
                Transform rootT = _boss.transform;
                _pinRootScale = rootT.localScale;
                _pinT.Add(rootT);
                _pinP.Add(rootT.position);
                _pinR.Add(rootT.rotation);
                foreach (Rigidbody rb in _boss.gameObject.GetComponentsInChildren<Rigidbody>(true))
                {
                    if (rb == null)
                    {
                        continue;
                    }
                    // Every body is kept for the kinematic check, including ones whose transform
                    // is skipped below.
                    _pinRb.Add(rb);
                    Transform part = rb.transform;
                    if (part == rootT)
                    {
                        continue;
                    }
                    // Bones below the head are left out so they follow the head's sweep.
                    if (_bossHead != null && part != _bossHead && part.IsChildOf(_bossHead))
                    {
                        continue;
                    }
                    _pinT.Add(part);
                    _pinP.Add(part.position);
                    _pinR.Add(part.rotation);
                }
                if (_verbose.Value)
                {
                    Log.Msg($"Wave 7: pinned {_pinT.Count} boss transforms.");
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Wave 7: record pins failed: " + ex.Message);
            }
        }

        // Restore every pinned transform and keep the boss's bodies kinematic.
        private void ApplyPins()
        {
            if (_boss == null || _pinT.Count == 0)
            {
                return;
            }
            try
            {
                // Index 0 is always the root, as written by RecordPins, so only the root's scale
                // is restored.
                _pinT[0].localScale = _pinRootScale;
                for (int i = 0; i < _pinT.Count; i++)
                {
                    Transform t = _pinT[i];
                    if (t == null)
                    {
                        continue;
                    }
                    t.position = _pinP[i];
                    t.rotation = _pinR[i];
                }
                foreach (Rigidbody rb in _pinRb)
                {
                    // Any body found non-kinematic is set back to kinematic, so physics cannot
                    // move pinned parts between restores. Errors are ignored because this runs
                    // every fixed and late update.
                    if (rb != null && !rb.isKinematic)
                    {
                        rb.isKinematic = true;
                    }
                }
            }
            catch
            {
            }
        }

        // Boss recolour: the actor's colour properties, the costume tint, and the _BaseColor / _Color
        // of every material on the boss.
        private void ApplyBossColour()
        {
            // A blank colour setting means no recolour. Each actor setter below has its own try,
            // so one failure does not stop the rest.
            if (_boss == null || string.IsNullOrWhiteSpace(_w7BossColor.Value))
            {
                return;
            }
            Vector3 rgb;
            if (!TryParseVector(_w7BossColor.Value, out rgb))
            {
                Log.Warning("Wave 7: bad Wave7BossColor '" + _w7BossColor.Value + "'.");
                return;
            }
            Color c = new Color(Mathf.Clamp01(rgb.x), Mathf.Clamp01(rgb.y), Mathf.Clamp01(rgb.z), 1f);
            Il2CppFemur.Actor actor = _boss;
            // This setter is itself patched by PrimaryColorPrefix, which replaces the value with
            // BossTint, parsed from the same setting.
            try { actor.primaryColor = c; } catch { }
            try { actor.UserSelectableColor = c; } catch { }
            try { actor.CostumeColor = c; } catch { }
            try
            {
                Il2Cpp.ActorCostume costume = actor.CostumeCompRef;
                if (costume != null)
                {
                    costume.UpdateCostumeTint(c);
                }
            }
            catch
            {
            }
            // sets counts every non-null material, whether or not it had either colour property.
            int sets = 0;
            try
            {
                foreach (Renderer r in actor.gameObject.GetComponentsInChildren<Renderer>(true))
                {
                    if (r == null) continue;
                    // Reading Renderer.materials gives this renderer its own material instances,
                    // so other objects sharing those materials keep their colours.
                    Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material> mats = r.materials;
                    if (mats == null) continue;
                    int k;
                    for (k = 0; k < mats.Length; k++)
                    {
                        Material m = mats[k];
                        if (m == null) continue;
                        if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
                        if (m.HasProperty("_Color")) m.SetColor("_Color", c);
                        sets++;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Wave 7: boss colour failed: " + ex.Message);
            }
            if (_verbose.Value)
            {
                Log.Msg("Wave 7: boss tinted " + Fmt(new Vector3(c.r, c.g, c.b)) +
                    " (" + sets + " materials).");
            }
        }

        // Gate on StatusHandeler.TryKill; blocks only the Wave 7 boss while it is protected.
        private void PatchBossProtection()
        {
            try
            {
                MethodInfo tryKill = AccessTools.Method(typeof(Il2CppFemur.StatusHandeler), "TryKill");
                // Without this patch, only the canDie flag guards the boss.
                if (tryKill == null)
                {
                    Log.Error("Wave 7: StatusHandeler.TryKill not found; boss cannot be made death-proof.");
                    return;
                }
                HarmonyInstance.Patch(tryKill, prefix: new HarmonyMethod(typeof(BossProtectionPatch), "Prefix"));
                Log.Msg("Patched StatusHandeler.TryKill (blocks only the Wave 7 boss while it is protected).");
            }
            catch (Exception ex)
            {
                Log.Error("Wave 7: TryKill patch failed: " + ex);
            }
        }

        private string ResolveBossSkin(Il2CppFemur.Actor a)
        {
            Il2Cpp.ActorCostume cc = a.CostumeCompRef;
            Il2CppSystem.Collections.Generic.List<Il2CppCostumes.CostumePresetDatabase.CostumePreset> presets =
                (cc != null && cc.CostumePresetDatabase != null) ? cc.CostumePresetDatabase.CostumePresets : null;
            if (presets == null)
            {
                Log.Warning("Wave 7: no costume preset database.");
                return _w7Preset.Value;
            }
            List<String> names = new List<String>();
            String first = null;
            for (int i = 0; i < presets.Count; i++)
            {
                String nm = null;
                try { nm = presets[i]?.CostumeSaveEntry?.Name; } catch { }
                if (!String.IsNullOrEmpty(nm))
                {
                    names.Add(nm);
                    if (first == null && nm.ToLowerInvariant().Contains("dino"))
                    {
                        first = nm;
                    }
                }
            }
            Log.Msg("Wave 7: costume presets (" + names.Count + "): " + String.Join(" | ", names));
            // A configured skin wins even when it is not in the database; that case only triggers
            // a warning.
            if (!String.IsNullOrEmpty(_w7Preset.Value))
            {
                if (!names.Contains(_w7Preset.Value))
                {
                    Log.Warning("Wave 7: Wave7BossSkin '" + _w7Preset.Value + "' is not in the list above.");
                }
                return _w7Preset.Value;
            }
            // Otherwise the first name containing "dino" in any letter case is used, in database
            // order. A null result makes ApplyBossSkin and BossDinoEntry do nothing.
            if (first == null)
            {
                Log.Warning("Wave 7: no preset name contains 'dino'. Set Wave7BossSkin to one from the list above.");
            }
            return first;
        }

        // Physically freeze the boss: every body kinematic, every collider off.
        private void FreezeBoss()
        {
            if (_boss == null)
            {
                return;
            }
            try
            {
                // Inactive children are included.
                foreach (Rigidbody rb in _boss.gameObject.GetComponentsInChildren<Rigidbody>(true))
                {
                    rb.isKinematic = true;
                }
                foreach (Collider col in _boss.gameObject.GetComponentsInChildren<Collider>(true))
                {
                    col.enabled = false;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Wave 7: freeze failed: " + ex.Message);
            }
        }

        // Put the boss behind the roof's back edge, facing the roof, scaled and turned by the profile,
        // with its head at the profile's height above the roof.
        private void PlaceBoss()
        {
            if (_boss == null)
            {
                return;
            }
            try
            {
                Transform root = _boss.transform;
                // A horizontal direction at right angles to _backDir. Positive Side moves along
                // it.
                Vector3 across = Vector3.Cross(Vector3.up, _backDir).normalized;
                // For example, a back edge of 8, Back 2 and Side 1 put the spot 10 m from the roof
                // centre along _backDir and 1 m across; the height is then set to the roof.
                Vector3 spot = _roofCentre + _backDir * (_backEdge + _prof.Back) + across * _prof.Side;
                spot.y = _roofY;
                Vector3 facing = -_backDir;
                // The base rotation faces the roof, and the profile's yaw then turns it about
                // world up.
                root.rotation = Quaternion.AngleAxis(_prof.Yaw, Vector3.up) * Quaternion.LookRotation(facing, Vector3.up);
                root.localScale = Vector3.one * Mathf.Max(0.1f, _prof.Scale);
                root.position = spot;
                if (_bossHead == null)
                {
                    _bossHead = FindBossHeadBone(root);
                }
                if (_bossHead != null)
                {
                    // The head's rest rotation is captured at the first placement and restored at
                    // later ones. This keeps the sweep's current offset out of the base and lets
                    // the height measurement below use the rest pose.
                    if (_bossHeadBaseSet)
                    {
                        _bossHead.localRotation = _bossHeadBase;
                    }
                    else
                    {
                        _bossHeadBase = _bossHead.localRotation;
                        _bossHeadBaseSet = true;
                    }
                }
                float headY = _roofY + _prof.Head;
                if (_bossHead != null)
                {
                    Vector3 headBefore = _bossHead.position;
                    // The root is placed first, then the head height is measured and the root is
                    // raised by the difference. For example, roof 5 and Head 3 give target 8; with
                    // the head measured at 6.2, the root rises 1.8.
                    root.position = spot + Vector3.up * (headY - headBefore.y);
                    if (Vector3.Distance(_bossHead.position, headBefore) < 0.01f)
                    {
                        Log.Warning("Wave 7: moving the boss root did not move its head; this rig's parts may not be parented to the root.");
                    }
                }
                else
                {
                    // Without a head bone, the head is estimated at 1.4 per unit of scale above
                    // the root. For example, Head 3 at scale 2 puts the root 0.2 above the roof.
                    root.position = spot + Vector3.up * (_prof.Head - 1.4f * _prof.Scale);
                }
                string headInfo = _bossHead != null ? $"'{_bossHead.name}' at y {_bossHead.position.y:F2}" : "NOT FOUND";
                Log.Msg($"Wave 7: boss placed at {Fmt(root.position)} (roof centre {Fmt(_roofCentre)}, roof y {_roofY:F2}, " +
                    $"back edge {_backEdge:F1}m, dir {Fmt(_backDir)}), scale x{_prof.Scale}, head bone {headInfo}.");
            }
            catch (Exception ex)
            {
                Log.Error("Wave 7: placing boss failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        // The configured head bone, or the first transform named like a head: one with a body first,
        // then any that is not a mesh.
        private Transform FindBossHeadBone(Transform root)
        {
            if (!string.IsNullOrEmpty(_w7HeadBone.Value))
            {
                Transform named = FindBone(root, _w7HeadBone.Value);
                if (named == null)
                {
                    Log.Warning("Wave 7: Wave7HeadBone '" + _w7HeadBone.Value + "' not found; auto-detecting.");
                }
                else
                {
                    return named;
                }
            }
            Transform boneHead = null;
            Transform plainHead = null;
            List<string> candidates = new List<string>();
            // Depth-first walk with a stack. Children are pushed in order, so they are visited in
            // reverse, and that order decides which match is found first.
            Stack<Transform> stack = new Stack<Transform>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                string n = (t.name ?? "").ToLowerInvariant();
                if (n.Contains("head") && !n.Contains("wear") && !n.Contains("hat"))
                {
                    bool isMesh = n.Contains("mesh") || n.Contains("skin");
                    bool hasBody = false;
                    try
                    {
                        hasBody = t.GetComponent<Rigidbody>() != null;
                    }
                    catch
                    {
                    }
                    candidates.Add(t.name + (hasBody ? " [bone]" : "") + (isMesh ? " [mesh]" : ""));
                    // Prefers a transform with a Rigidbody that is not a mesh or skin. Otherwise
                    // it takes the first non-mesh match. Every candidate is listed in the log.
                    if (hasBody && !isMesh && boneHead == null)
                    {
                        boneHead = t;
                    }
                    else if (!isMesh && plainHead == null)
                    {
                        plainHead = t;
                    }
                }
                for (int i = 0; i < t.childCount; i++)
                {
                    stack.Push(t.GetChild(i));
                }
            }
            Transform chosen = boneHead ?? plainHead;
            Log.Msg($"Wave 7: head candidates: {(candidates.Count == 0 ? "none" : string.Join(", ", candidates))} -> using '{(chosen != null ? chosen.name : "none")}'. " +
                "Set Wave7HeadBone to another name if the head doesn't turn.");
            return chosen;
        }

        private static T AddComp<T>(GameObject go) where T : Component
        {
            // Adds the component through its Il2Cpp type, then casts; a null add gives the default
            // value.
            Component added = go.AddComponent(Il2CppInterop.Runtime.Il2CppType.Of<T>());
            if (added == null)
            {
                return default(T);
            }
            return added.Cast<T>();
        }

        private bool BossAlive()
        {
            try
            {
                return _boss != null && _boss.actorState != Il2CppFemur.Actor.ActorState.Dead;
            }
            catch
            {
                // A throw, for example from a destroyed object, counts as dead, which ends the
                // wave as a success.
                return false;
            }
        }

        // In waves mode the game only ends the match once the boss is dead.
        private void KillBossForGame()
        {
            try
            {
                if (_boss == null)
                {
                    return;
                }
                // Protection is lifted before the kill is issued. Clearing _pinT makes ApplyPins
                // return at once, so the body is no longer held. _pinP and _pinR are left as they
                // are but go unread while _pinT is empty.
                ReleaseBossProtection("Wave 7 complete");
                _pinT.Clear();
                _pinRb.Clear();
                Il2CppFemur.StatusHandeler status = _boss.GetComponentInChildren<Il2CppFemur.StatusHandeler>(true);
                if (status != null)
                {
                    status.Kill();
                    Log.Msg("Waves mode: boss killed so the game can end the match.");
                }
                else
                {
                    Log.Warning("Waves mode: boss has no StatusHandeler; press V to finish the wave.");
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Wave 7: kill boss failed: " + ex.Message);
            }
        }

        public override void OnFixedUpdate()
        {
            if (_boss != null)
            {
                // Pins are applied in the physics step only while the wave runs or celebrates.
                if (_state == WaveState.Wave7Running || _state == WaveState.Celebrating)
                {
                    ApplyPins();
                }
            }
        }

        // Pin the boss again after animation, then sweep its head from side to side.
        public override void OnLateUpdate()
        {
            if (_boss == null || (_state != WaveState.Wave7Running && _state != WaveState.Celebrating))
            {
                return;
            }
            // Pins are applied after animation has run, and the head sweep comes after the pins,
            // so the pins never overwrite the sweep.
            ApplyPins();
            if (_bossHead == null)
            {
                return;
            }
            try
            {
                // The period is at least 1 s. For example, a period of 4 and an angle of 30 give
                // 30 degrees at t = 1, since sin(pi/2) = 1.
                float period = Mathf.Max(1f, _w7HeadSweepSeconds.Value);
                float angle = Mathf.Sin(Time.time * (2f * Mathf.PI / period)) * _w7HeadAngle.Value;
                Vector3 axis;
                // A null or unrecognised axis setting falls back to y.
                switch ((_w7HeadAxis.Value ?? "y").Trim().ToLowerInvariant())
                {
                    case "x":
                        axis = Vector3.right;
                        break;
                    case "z":
                        axis = Vector3.forward;
                        break;
                    default:
                        axis = Vector3.up;
                        break;
                }
                _bossHead.localRotation = _bossHeadBase * Quaternion.AngleAxis(angle, axis);
            }
            catch
            {
                // Any failure drops the head reference and stops the sweep. The next PlaceBoss
                // looks the head up again.
                _bossHead = null;
            }
        }

        // Work out which map is loaded: the labyrinth if it was built, otherwise the longest known map
        // id found in a loaded scene's name, falling back to the active scene, then matched to a profile.
        private bool IdentifyCurrentMap(out string sceneList, out string token)
        {
            sceneList = "";
            token = null;
            // A built labyrinth short-circuits the scene checks.
            if (LabyrinthBuilt)
            {
                token = LabyrinthNorm;
                sceneList = "Labyrinth on " + LabyrinthStandInUsed;
                Log.Msg("Wave 7: map identified as 'labyrinth'.");
                return true;
            }
            List<string> loaded = new List<string>();
            string active = "";
            try
            {
                int count = UnityEngine.SceneManagement.SceneManager.sceneCount;
                for (int i = 0; i < count; i++)
                {
                    string sceneName = UnityEngine.SceneManagement.SceneManager.GetSceneAt(i).name ?? "";
                    // sceneList keeps the raw names for the log, while the matching uses the
                    // normalised names.
                    sceneList = sceneList + (i == 0 ? "" : ", ") + sceneName;
                    loaded.Add(Norm(sceneName));
                }
                active = Norm(UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            }
            catch (Exception ex)
            {
                Log.Warning("Wave 7: scene check failed: " + ex.Message);
            }
            HashSet<string> known = new HashSet<string>(_profiles.Keys);
            foreach (string id in KnownMapIds)
            {
                known.Add(id);
            }
            foreach (string stage in AllStageNames)
            {
                known.Add(stage);
            }
            // Generic profile keys are removed so they can never match a scene name.
            known.Remove("default");
            known.Remove("random");
            known.Remove("modded");
            string found = null;
            foreach (string id in known)
            {
                // Ids under 3 characters are skipped, and only a longer id can replace a match.
                // For example, if both "castle" and "castlenight" appear in a scene name,
                // "castlenight" is kept. Ties keep whichever the HashSet enumerates first.
                if (id.Length < 3)
                {
                    continue;
                }
                if (found != null && id.Length <= found.Length)
                {
                    continue;
                }
                foreach (string scene in loaded)
                {
                    if (scene.Contains(id))
                    {
                        found = id;
                        break;
                    }
                }
            }
            // Falls back to the normalised active scene name.
            if (found == null && active.Length > 0)
            {
                found = active;
            }
            // An unmatched token is mapped to the first profile key of at least 4 characters where
            // either name contains the other, excluding "default". The method returns false only
            // when nothing matched and the active scene name is empty.
            if (found != null && !_profiles.ContainsKey(found))
            {
                foreach (string key in _profiles.Keys)
                {
                    if (key.Length >= 4 && key != "default" && (found.Contains(key) || key.Contains(found)))
                    {
                        found = key;
                        break;
                    }
                }
            }
            token = found;
            if (found != null)
            {
                Log.Msg($"Wave 7: map identified as '{found}' (scenes: {sceneList}).");
            }
            return found != null;
        }
    }

    internal static class BossProtectionPatch
    {
        // Prefix on StatusHandeler.TryKill: refuses the kill for the protected boss only.
        public static bool Prefix(Il2CppFemur.StatusHandeler __instance, ref bool __result)
        {
            // Returning true lets the original TryKill run. Returning false skips it, and the
            // caller sees false as the result.
            if (!Wave5Mod.BossProtected || __instance == null || __instance.Pointer != Wave5Mod.BossStatusPtr)
                return true;
            __result = false;
            return false;
        }
    }

    internal static class BossLookPatches
    {
        // Prefix on ActorCostume.SetCostume: the boss is only ever dressed in its preset.
        public static void SetCostumePrefix(Il2Cpp.ActorCostume __instance, ref Il2CppCostumes.CostumeSaveEntry entry)
        {
            // Instance can be null, and in that case the entry is left alone.
            if (Wave5Mod.Instance != null && IsBoss(__instance))
                Wave5Mod.Instance.OverrideBossCostume(__instance, ref entry);
        }

        // Prefix on ActorCostume.SetCostumeTint: the boss keeps the boss colour.
        public static void TintPrefix(Il2Cpp.ActorCostume __instance, ref Color tint)
        {
            // Any tint the game sets on the boss's costume is replaced with the boss colour.
            if (IsBoss(__instance)) tint = Wave5Mod.BossTint;
        }

        // Prefix on the Actor.primaryColor setter: the boss keeps the boss colour.
        public static void PrimaryColorPrefix(Il2CppFemur.Actor __instance, ref Color value)
        {
            if (__instance != null && Wave5Mod.BossActorPtr != IntPtr.Zero && __instance.Pointer == Wave5Mod.BossActorPtr)
                value = Wave5Mod.BossTint;
        }

        private static bool IsBoss(Il2Cpp.ActorCostume costume)
        {
            // A zero pointer matches no costume, so nothing is overridden before a boss exists.
            return costume != null && Wave5Mod.BossCostumePtr != IntPtr.Zero && costume.Pointer == Wave5Mod.BossCostumePtr;
        }
    }
}
