/*
 * Adds extra waves to the game's waves mode, notices when the game begins them, and times and
 * tracks the enemies it spawns until each wave is cleared, then shows a completion message with
 * the elapsed time. TryArmWaves checks that this is a hosted waves game and appends Wave 5, Wave 6
 * and, on matching maps, Wave 7 to the level's wave list, each tagged with a text marker. Harmony
 * patches on GameMode_Waves strip leftover extended waves at Init and send marker-bearing messages
 * from SendMessage to OnGameWaveMessage, which starts tracking. UpdateWavesMode drives _state from
 * WavesArmed through WavesTracking to WavesBetween or Finished, and ResetWavesState returns it to
 * Armed. A postfix on GBUtils.GetName relabels the name bars of enemies recorded as gold or
 * silver.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using UnityEngine.Networking;
using Il2Cpp;
using Il2CppGB.Data.Loading;
using Il2CppGB.Game;
using Il2CppGB.Game.Data;
using Il2CppGB.Gamemodes;
using Il2CppGB.Networking.Components.Server;
using Il2CppGB.Networking.Messages;
using Il2CppGB.Networking.Objects;
using Il2CppGB.Utils;

namespace Wave5Mod
{
    /// <summary>
    /// Waves mode: when the host begins one of the extended waves, start a timer and track the
    /// enemies the game spawns; when the wave is complete, show the configured complete message
    /// with the completion time.
    /// </summary>
    public sealed partial class Wave5Mod : MelonMod
    {
        /// <summary>
        /// Sends a spawn request for the configured bin entry to the server item spawner as if it
        /// came from the host connection. The counter only rises after the request returns, so a
        /// spawn that throws is not counted.
        /// </summary>
        private void SpawnBin()
        {
            try
            {
                var spawner = UnityEngine.Object.FindObjectOfType<GBServerItemSpawner>();
                // The configured index is used unchecked, so an index outside the spawn table
                // throws here and is logged by the catch.
                var bin = GetSpawnList().Spawnables[_binSpawnIndex.Value];
                var msg = new NetSpawnObjectMessage(_binSpawnIndex.Value,
                    GetSpawnPosition(bin.Offset), bin.RandomRotate);
                InvokeWithAuthBypass(() => spawner.ReceiveSpawnRequest(msg, GetHostConnection()));
                _binsSpawned++;
                // Unless verbose, only the first bin and every fifth after it are logged (counts
                // 1, 6, 11, …).
                if (_verbose.Value || _binsSpawned % 5 == 1)
                    Log.Msg($"Bin spawned (bins so far: {_binsSpawned}; bins do not count).");
            }
            catch (Exception ex)
            {
                Log.Error("Bin spawn call threw: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Plays one confetti burst, either the game's built-in winner confetti or a spawn-list
        /// entry sent through the same host spawn request as SpawnBin.
        /// </summary>
        private void FireConfetti(GameManagerNew gm)
        {
        // Incremented before the try, so a burst that throws still takes its number in the log.
        _confettiFired++;
        try
        {
            // A negative index means no spawn-list entry is configured, so the game's own winner
            // confetti is used.
            if (_confettiSpawnIndex.Value < 0)
            {
                gm.SpawnWinnerConfetti();
            }
            else
            {
                var spawner = UnityEngine.Object.FindObjectOfType<GBServerItemSpawner>();
                var entry = GetSpawnList().Spawnables[_confettiSpawnIndex.Value];
                var msg = new NetSpawnObjectMessage(_confettiSpawnIndex.Value,
                    GetSpawnPosition(entry.Offset), entry.RandomRotate);
                InvokeWithAuthBypass(() => spawner.ReceiveSpawnRequest(msg, GetHostConnection()));
            }
            Log.Msg($"Confetti burst {_confettiFired}/{_confettiBursts.Value}.");
        }
        catch (Exception ex)
        {
            Log.Error($"Confetti burst {_confettiFired} threw: {ex.GetType().Name}: {ex.Message}");
        }
        }

        /// <summary>
        /// Check tracked enemies for deaths. A null/destroyed actor counts as dead.
        /// Returns how many are still alive.
        /// </summary>
        private int UpdateDeaths()
        {
            // Each not-yet-dead entry is checked once per call. The return value counts only
            // entries that were still alive when this pass reached them.
            int alive = 0;
            foreach (var m in _mutants)
            {
                if (m.Dead) continue;
                string deathCause = null;
                // Reading Actor can throw once the underlying native object is gone, and the catch
                // treats that as destroyed.
                try
                {
                    if (m.Actor == null) deathCause = "destroyed";
                    else if (m.Actor.actorState == Il2CppFemur.Actor.ActorState.Dead) deathCause = "dead";
                }
                catch (Exception)
                {
                    deathCause = "destroyed (wrapper invalid)";
                }
                if (deathCause != null)
                {
                    // Marking the entry dead and dropping its actor reference means later passes
                    // skip it. Because the flag is set first, CountAlive in the log below already
                    // excludes this enemy.
                    m.Dead = true;
                    m.Actor = null;
                    Log.Msg($"Wave {_wave}: {m.Kind} #{m.Number} {deathCause}. " +
                        $"Alive: {CountAlive()} | spawned {_mutantsSpawned}/{CurrentTarget}.");
                }
                else alive++;
            }
            return alive;
        }

        private int CountAlive()
        {
            int alive = 0;
            foreach (var m in _mutants) if (!m.Dead) alive++;
            return alive;
        }

        /// <summary>
        /// Records the instance IDs of every actor in the scene. This is the baseline, so only
        /// actors that appear afterwards are treated as new.
        /// </summary>
        private static HashSet<int> SnapshotActorIds()
        {
            var ids = new HashSet<int>();
            foreach (var a in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())
                if (a != null) ids.Add(a.GetInstanceID());
            return ids;
        }

        // Actors that appeared since the snapshot and are AI-controlled (the game's mutants).
        // Other new actors are logged and ignored.
        private List<Il2CppFemur.Actor> FindNewAiActors(HashSet<int> before)
        {
            // The snapshot set is only read here and not updated, so an actor found now is
            // reported again on the next call.
            var list = new List<Il2CppFemur.Actor>();
            foreach (var a in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())
            {
                if (a == null || before.Contains(a.GetInstanceID())) continue;
                bool isAi;
                // An actor counts as AI if either flag says so. If reading them throws, the actor
                // is treated as not AI.
                try { isAi = a.IsAI || a.ControlledBy == Il2CppFemur.Actor.ControlledTypes.AI; }
                catch { isAi = false; }
                if (isAi) list.Add(a);
                else Log.Warning("New non-AI actor appeared during mutant spawn: '" +
                                 a.gameObject.name + "' (ignored).");
            }
            return list;
        }

        private bool IsRegularWavesMode(GameManagerNew gm)
        {
            // Returns false when the integration setting is off, there is no game manager, or
            // reading the active mode throws.
            if (!_wavesIntegration.Value || gm == null) return false;
            try
            {
                var gmode = gm.ActiveGameMode;
                return gmode != null && gmode.ModeType == GameModeEnum.Waves;
            }
            catch { return false; }
        }

        // Append Wave 5 and Wave 6 (and Wave 7 on matching maps) to the level's waves and arm tracking.
        private void TryArmWaves(GameManagerNew gm)
        {
            // All preconditions are checked before anything is changed, so a refused arm leaves
            // the level's wave list untouched.
            if (!ValidateWavesArm(gm, out var waves, out int mutantType, out int mediumType,
                    out string reason))
            {
                Log.Warning("Extended waves NOT armed: " + reason);
                return;
            }

            var levelWaves = waves._waveInfomation.levelWaves;
            // Kept only for the log, so the before and after wave counts can be compared.
            int mapWaves = levelWaves.Count;
            // Markers: raw-text wraps of the start messages, so OnGameWaveMessage can recognise our waves.
            string startMessage = _startMessage.Value.Replace("\\n", "\n");
            string w6StartMessage = _w6StartMessage.Value.Replace("\\n", "\n");
            // Each marker becomes the wave's beginCode. The game sends that text when it starts
            // the wave, and OurWaveText and OnGameWaveMessage look for it.
            _w5Marker = GBUtils.RawTextWrap(startMessage);
            _w6Marker = GBUtils.RawTextWrap(w6StartMessage);
            // Wave 5 uses the mutant type for every slot.
            var w5 = BuildWave(_w5Marker, _targetMutants.Value, () => mutantType);
            // Wave 6: a share of mutants, the rest medium guys.
            var w6 = BuildWave(_w6Marker, _w6Target.Value,
                () => _rng.NextDouble() < _w6MutantShare.Value ? mutantType : mediumType);
            levelWaves.Add(w5);
            levelWaves.Add(w6);
            // Pointers and markers go into shared static sets that StripOurWaves uses to find and
            // remove these waves at a later Init.
            OurWavePtrs.Add(w5.Pointer);
            OurWavePtrs.Add(w6.Pointer);
            OurWaveMarkers.Add(_w5Marker);
            OurWaveMarkers.Add(_w6Marker);
            // Wave 7 flags are cleared before the map check, so a map without Wave 7 cannot
            // inherit them from an earlier arm.
            _w7Appended = _w7Begun = false;
            _wave7Started = false;
            // Initialised because the else-if branch reads it, and the out argument is only
            // evaluated when Wave 7 is enabled.
            string sceneList = "";
            if (_w7Enabled.Value && IsWave7Map(out sceneList))
            {
                // Wave 7 (matching maps only): the dinosaur boss.
                _w7Marker = GBUtils.RawTextWrap(_w7StartMsg.Value);
                // Wave 7 has a single medium-type slot.
                var w7 = BuildWave(_w7Marker, 1, () => mediumType);
                levelWaves.Add(w7);
                OurWavePtrs.Add(w7.Pointer);
                OurWaveMarkers.Add(_w7Marker);
                _w7Appended = true;
                Log.Msg("Waves mode: Wave 7 (dinosaur boss) appended for this map.");
            }
            else if (_w7Enabled.Value)
            {
                Log.Msg($"Waves mode: no Wave 7 on this map (Wave7SceneMatch '{_w7SceneMatch.Value}'; scenes: {sceneList}).");
            }
            // Tracking is cleared before the state is set, so no enemy from an earlier wave
            // carries over into Wave 5.
            ClearTracking();
            _wave = 5;
            _w5Begun = _w6Begun = false;
            // Pins this game manager. UpdateWavesMode resets everything once the current manager's
            // pointer differs from this one.
            _wavesGm = gm.Pointer;
            _lastRoundCounter = SafeRoundCounter(waves);
            _state = WaveState.WavesArmed;
            Log.Msg($"Extended waves ARMED (Waves mode). Map waves={mapWaves}, now {levelWaves.Count}. " +
                $"Wave 5 = {_targetMutants.Value} x type {mutantType}; Wave 6 = {_w6Target.Value} x types {mutantType}/{mediumType} " +
                $"({_w6MutantShare.Value:P0} mutants). No bins. Current _roundCounter={_lastRoundCounter}.");
        }

        /// <summary>
        /// Builds a wave with count beast entries, calling typePicker once per entry. A count of
        /// zero or less gives an empty beast list. The end code is empty, so only the begin message
        /// carries the marker.
        /// </summary>
        private Wave BuildWave(string beginCode, int count, Func<int> typePicker)
        {
            var list = new Il2CppSystem.Collections.Generic.List<BeastSetup>();
            for (int i = 0; i < count; i++)
            {
                var setup = new BeastSetup();
                setup.type = typePicker();
                list.Add(setup);
            }
            return new Wave
            {
                beasts = list,
                beginCode = beginCode,
                beginColour = Color.white,
                endCode = "",
                endColour = Color.white
            };
        }

        private bool ValidateWavesArm(GameManagerNew gm, out GameMode_Waves waves,
            out int mutantType, out int mediumType, out string reason)
        {
            // The out values are set first so that every false return leaves them defined.
            waves = null;
            mutantType = mediumType = -1;
            // Checks run in order: active game, local game type (or online hosting allowed),
            // server running, patches installed, waves mode, and wave data loaded. The first
            // failure becomes the reason.
            if (gm.CurrentState != GameManagerNew.GameState.Active)
            { reason = $"game state is {gm.CurrentState}, need Active"; return false; }
            var gt = gm.CurrentGameType;
            if (gt != GameManagerNew.GameType.Local && gt != GameManagerNew.GameType.LocalServer
                && !_allowOnlineHost.Value)
            { reason = $"game type is {gt}; only Local/LocalServer allowed"; return false; }
            if (!NetworkServer.active)
            { reason = "not the host (NetworkServer inactive)"; return false; }
            if (!_wavesPatched)
            { reason = "Waves-mode Harmony patches failed to install (see earlier log)"; return false; }
            // Resolve the active game mode and cast to GameMode_Waves.
            waves = gm.ActiveGameMode.TryCast<GameMode_Waves>();
            if (waves == null)
            { reason = "ActiveGameMode is not GameMode_Waves"; return false; }
            var wd = waves._waveInfomation;
            if (wd == null || wd.levelWaves == null || wd.beastTypePref == null)
            { reason = "WavesData not loaded"; return false; }

            var spawnList = GetSpawnList();
            // The spawn table is logged once per flag reset, so the user can read indexes from it
            // when setting the beast-type overrides.
            if (!_tableLoggedForThisGm && spawnList != null)
            {
                LogSpawnTable(spawnList, gm.ActiveGameMode);
                _tableLoggedForThisGm = true;
            }
            // Both types are resolved before either is checked, so both resolution lines appear in
            // the log even when one fails.
            mutantType = ResolveBeastType(wd, spawnList, _mutantSpawnIndex.Value,
                _wavesMutantType.Value, "mutant");
            mediumType = ResolveBeastType(wd, spawnList, _w6MediumIndex.Value,
                _wavesMediumType.Value, "medium guy");
            if (mutantType < 0)
            {
                reason = "could not identify the mutant in WavesData.beastTypePref; set " +
                         "WavesMutantBeastType from the logged list";
                return false;
            }
            if (mediumType < 0)
            {
                reason = "could not identify the medium guy in WavesData.beastTypePref; set " +
                         "WavesMediumBeastType from the logged list";
                return false;
            }
            reason = null;
            return true;
        }

        // Map the asset the game spawns at the mutant/medium-guy bin positions to its index in
        // WavesData.beastTypePref, so wave mutants match the bins. overrideType >= 0 wins outright.
        private static int ResolveBeastType(WavesData wd, SpawnList spawnList, int spawnIndex,
            int overrideType, string label)
        {
            // Returns an index into beastTypePref, or -1 when nothing fits, which ValidateWavesArm
            // treats as a failure.
            var pref = wd.beastTypePref;
            if (overrideType >= 0)
            {
                // An override outside the list is rejected rather than clamped. With 4 entries, an
                // override of 4 returns -1.
                if (overrideType >= pref.Count) return -1;
                return overrideType;
            }
            // Resolve beastTypePref[x] from the asset the game actually spawns at the matching
            // bin position, rather than assuming they are index-aligned.
            GameObject wanted = null;
            // Failures reading the spawn list leave wanted null, so the method returns -1.
            try
            {
                var entries = spawnList != null ? spawnList.Spawnables : null;
                if (entries != null && spawnIndex >= 0 && spawnIndex < entries.Length)
                    wanted = entries[spawnIndex].Item;
            }
            catch { }
            if (wanted == null) return -1;
            for (int i = 0; i < pref.Count; i++)
            {
                var candidate = pref[i];
                if (candidate == null) continue;
                // A candidate matches on the same native object or, failing that, on the same
                // asset name. The first match wins.
                if (candidate.Pointer == wanted.Pointer || candidate.name == wanted.name)
                {
                    Log.Msg($"Waves mode: {label} = beastTypePref[{i}] ('{candidate.name}').");
                    return i;
                }
            }
            return -1; // the pool has no asset of that kind — leave the waves as the game has them
        }
        /// <summary>
        /// Returns the first marker contained in the message, checked in the order Wave 5, 6, 7, or
        /// null when none matches or the markers are not set.
        /// </summary>
        internal string OurWaveText(string message)
        {
            if (string.IsNullOrEmpty(message)) return null;
            if (_w5Marker != null && message.Contains(_w5Marker)) return _w5Marker;
            if (_w6Marker != null && message.Contains(_w6Marker)) return _w6Marker;
            if (_w7Marker != null && message.Contains(_w7Marker)) return _w7Marker;
            return null;
        }

        // Called for each wave message the game sends.
        // Only our markers are acted on; everything else is passed through untouched.
        internal void OnGameWaveMessage(string message)
        {
            if (string.IsNullOrEmpty(message)) return;
            // Messages are ignored outside the three Waves states, so a marker seen before arming
            // or after Finished does nothing.
            if (_state != WaveState.WavesArmed && _state != WaveState.WavesTracking
                && _state != WaveState.WavesBetween) return;
            try
            {
                // The begun flags make each wave start only once, even if the game sends its
                // message again.
                if (!_w5Begun && _w5Marker != null && message.Contains(_w5Marker))
                    BeginWavesWave(5);
                else if (!_w6Begun && _w6Marker != null && message.Contains(_w6Marker))
                    BeginWavesWave(6);
                else if (_w7Appended && !_w7Begun && _w7Marker != null && message.Contains(_w7Marker))
                {
                    // If Wave 6 is still being tracked when Wave 7 starts, Wave 6 is completed
                    // first so its time is recorded.
                    if (_state == WaveState.WavesTracking) CompleteWavesWave();
                    BeginWave7Waves();
                }
            }
            catch (Exception ex) { Log.Error("OnGameWaveMessage: " + ex.Message); }
        }

        private void BeginWavesWave(int n)
        {
            // The game has moved on without Wave 5 emptying. Completing it here records its time
            // before the tracking is cleared below.
            if (n == 6 && _state == WaveState.WavesTracking && _wave == 5)
            {
                Log.Warning($"Wave 6 began while Wave 5 tracking was open ({CountAlive()} alive tracked). Completing Wave 5 now.");
                CompleteWavesWave();
            }
            // Gold and silver name-bar entries from earlier enemies are dropped when Wave 6
            // starts.
            if (n == 5) _w5Begun = true; else { _w6Begun = true; FinishByGameObject.Clear(); }
            ClearTracking();
            _wave = n;
            _debugUsedThisWave = false;
            _mutantsSpawned = 0;
            _binsSpawned = 0;
            _waveTarget = n == 5 ? _targetMutants.Value : _w6Target.Value;
            // Enemies spawned before this point are not ours. Everything the game spawns from now
            // on is tracked by actor id.
            _knownActorIds = SnapshotActorIds();
            // Zero makes the first scan happen on the next update.
            _nextScan = 0f;
            _timerStart = Now();
            _timerElapsed = 0f;
            _state = WaveState.WavesTracking;
            Log.Msg($"Waves mode: the game began Wave {n} (target {_waveTarget}). Timer started.");
        }

        // Runs in the three Waves states. The extended waves belong to the game manager they were
        // armed under; while one of them is tracked, new enemies are picked up four times a second
        // and the wave completes once its whole target has appeared and died.
        private void UpdateWavesMode(GameManagerNew gm)
        {
            // A null manager or a failed pointer read leaves ptr at zero, which is reported as the
            // match ending.
            IntPtr ptr = IntPtr.Zero;
            try { if (gm != null) ptr = gm.Pointer; } catch { }
            if (ptr == IntPtr.Zero || ptr != _wavesGm)
            {
                ResetWavesState(ptr == IntPtr.Zero ? "the match ended" : "a new match began");
                return;
            }
            GameMode_Waves waves = null;
            try { waves = gm.ActiveGameMode != null ? gm.ActiveGameMode.TryCast<GameMode_Waves>() : null; } catch { }
            // The round counter is only followed for the verbose log. It does not change the
            // state.
            int round = SafeRoundCounter(waves);
            if (round != _lastRoundCounter)
            {
                if (_verbose.Value)
                    Log.Msg($"Waves mode: round counter {_lastRoundCounter} -> {round} (wave state {_state}).");
                _lastRoundCounter = round;
            }
            if (_state != WaveState.WavesTracking) return;
            if (Time.time >= _nextScan)
            {
                // The scan runs at most four times a second.
                _nextScan = Time.time + 0.25f;
                ScanForWaveEnemies();
            }
            UpdateRecolours();
            // The wave completes only once at least its target has been counted and no tracked
            // enemy is alive. With a target of 20, twenty new AI actors must appear and all of
            // them must die. A target of zero completes on the first tracked update.
            if (UpdateDeaths() == 0 && _mutantsSpawned >= _waveTarget)
                CompleteWavesWave();
        }

        // An AI actor that was not present at BeginWavesWave is a wave enemy.
        // Non-AI actors that appear meanwhile are left alone.
        private void ScanForWaveEnemies()
        {
            foreach (var a in UnityEngine.Object.FindObjectsOfType<Il2CppFemur.Actor>())
            {
                if (a == null) continue;
                int id = a.GetInstanceID();
                // HashSet.Add returns false for an ID already seen, so each actor is looked at
                // once. Non-AI actors are added too, so they are never checked again.
                if (!_knownActorIds.Add(id)) continue;
                bool isAi;
                try { isAi = a.IsAI || a.ControlledBy == Il2CppFemur.Actor.ControlledTypes.AI; }
                catch { isAi = false; }
                if (!isAi) continue;
                _mutantsSpawned++;
                bool isWave6 = _wave == 6;
                var track = new TrackedMutant
                {
                    Actor = a, InstanceId = id, Number = _mutantsSpawned, Kind = "Enemy",
                    Recolour = isWave6,
                    Gold = _rng.NextDouble() < _w6GoldChance.Value,
                    SpawnTime = Time.time, RecolourStep = 0
                };
                _mutants.Add(track);
                // Wave 6 enemies are recoloured right away.
                if (isWave6) ApplyRecolourStep(track);
                // Unless verbose, progress is logged every tenth enemy and when the target is
                // reached.
                if (_verbose.Value || _mutantsSpawned % 10 == 0 || _mutantsSpawned == _waveTarget)
                    Log.Msg($"Wave {_wave}: {_mutantsSpawned}/{_waveTarget} enemies spawned by the game. Alive: {CountAlive()}.");
            }
        }

        private void CompleteWavesWave()
        {
            // The elapsed time is measured from the _timerStart set in BeginWavesWave.
            _timerElapsed = Now() - _timerStart;
            string timeString = FormatTime(_timerElapsed);
            // Wave 6 has its own completion message. Every other wave uses the general one, with
            // {time} replaced by the formatted time.
            string raw = _wave == 6 ? _w6CompleteMessage.Value : _completeMessage.Value;
            ShowMessage(raw.Replace("\\n", "\n").Replace("{time}", timeString));
            Log.Msg($"Waves mode: Wave {_wave} COMPLETED. Enemies={_mutantsSpawned}/{_waveTarget}, TIME {timeString}.");
            RecordStar(_wave);

            // Tracking is cleared before the next state is chosen, so enemies that appear between
            // waves are not counted.
            ClearTracking();
            if (_wave == 5)
            {
                // After Wave 5 the state waits in WavesBetween for the Wave 6 marker.
                _state = WaveState.WavesBetween;
                return;
            }
            if (_w7Appended)
            {
                _state = WaveState.WavesBetween;
                return;
            }
            // Wave 6 done and no Wave 7 appended: the game ends the match normally.
            _state = WaveState.Finished;
            Log.Msg("Waves mode: extended waves finished; the game ends the match normally.");
        }

        // Stop tracking and go back to waiting.
        private void ResetWavesState(string reason)
        {
            // Clears the per-match state and nulls the markers, so OurWaveText matches nothing
            // until the next arm. The static pointer and marker sets are kept for StripOurWaves.
            Log.Msg($"Waves mode: reset ({reason}). Wave state was {_state}.");
            ClearTracking();
            CleanupWave7(true);
            _w7Appended = _w7Begun = false;
            _w7Marker = null;
            _wave7Started = false;
            _wave = 5;
            _w5Begun = _w6Begun = false;
            _w5Marker = _w6Marker = null;
            _wavesGm = IntPtr.Zero;
            _state = WaveState.Armed;
        }

        private static int SafeRoundCounter(GameMode_Waves w)
        {
            // int.MinValue marks a missing mode or a failed read, and is compared like any other
            // value.
            try { return w != null ? w._roundCounter : int.MinValue; } catch { return int.MinValue; }
        }

        // Remove any of our waves left in the given GameMode_Waves' level list.
        internal static void StripOurWaves(GameMode_Waves waves, string when)
        {
            try
            {
                var wd = waves != null ? waves._waveInfomation : null;
                if (wd == null || wd.levelWaves == null) return;
                var levelWaves = wd.levelWaves;
                int removed = 0;
                // Walking backwards lets RemoveAt drop an entry without shifting the ones still to
                // be visited.
                for (int i = levelWaves.Count - 1; i >= 0; i--)
                {
                    var w = levelWaves[i];
                    if (w == null) continue;
                    bool ours = OurWavePtrs.Contains(w.Pointer);
                    if (!ours)
                    {
                        // Fall back to the beginCode marker when the pointer does not match.
                        string code = w.beginCode;
                        // A wave whose pointer is not among the recorded ones is still recognised
                        // if its beginCode is one of the recorded markers.
                        ours = code != null && OurWaveMarkers.Contains(code);
                    }
                    if (ours) { levelWaves.RemoveAt(i); removed++; }
                }
                if (removed > 0)
                    Log.Msg($"Waves mode: removed {removed} leftover extended wave(s) at {when}; map has {levelWaves.Count} waves.");
            }
            catch (Exception ex) { Log.Warning("StripOurWaves (" + when + "): " + ex.Message); }
        }

        // Remember whether an enemy's game objects are gold or silver, for the name bars.
        // Skipped in Waves mode.
        private void RegisterFinish(Il2CppFemur.Actor a, bool gold)
        {
            try
            {
                // Returns early in waves mode, so enemies recoloured there get no name-bar label.
                var gm = SafeGetGameManager();
                if (gm != null && gm.ActiveGameMode != null
                    && gm.ActiveGameMode.ModeType == GameModeEnum.Waves) return;
            }
            catch { }
            try
            {
                int goId = a.gameObject.GetInstanceID();
                bool isNew = !FinishByGameObject.ContainsKey(goId);
                // Both the actor's own game object and its root are recorded, so a name-bar lookup
                // from either finds the entry.
                FinishByGameObject[goId] = gold;
                FinishByGameObject[a.transform.root.gameObject.GetInstanceID()] = gold;
                // Only a newly added enemy opens the three-second refresh window used by
                // UpdateRecolours.
                if (isNew) _labelRefreshUntil = Time.time + 3f; // refresh name bars for a few seconds
            }
            catch { }
        }

        // Replace the colour name in a gold/silver enemy's name bar with the Gold/Silver label.
        internal void RenameBeastName(NetBeast beast, ref string result)
        {
            if (beast == null) return;
            // The boss rename is tried first, and when it applies the gold/silver handling is
            // skipped.
            if (RenameBoss(beast, ref result)) return;
            if (_w6ColourNames == null || !_w6ColourNames.Value || FinishByGameObject.Count == 0) return;
            GameObject go = null;
            try { go = beast.Instance; } catch { }
            if (go == null || !FinishByGameObject.TryGetValue(go.GetInstanceID(), out bool gold)) return;

            string label = gold ? _w6GoldLabel.Value : _w6SilverLabel.Value;
            string game = result ?? "";
            string colour = null;
            try { colour = GBUtils.ColourFromBeast(beast); } catch { }
            string coloured = GBUtils.RawTextWrap(label);
            string repl;
            // Replacement is tried in this order: the tagged form of the colour name, the bare
            // colour name, and then the whole text replaced by the label.
            if (!string.IsNullOrEmpty(colour) && game.Contains("<" + colour + ">"))
                repl = game.Replace("<" + colour + ">", coloured);
            else if (!string.IsNullOrEmpty(colour) && game.Contains(colour))
                repl = game.Replace(colour, coloured);
            else
            {
                bool isGang = false;
                try { isGang = GameManagerNew.Instance.ActiveGameMode.ModeType == GameModeEnum.Gang; } catch { }
                // In gang mode the fallback label gets " Gang" appended, so "Gold" becomes "Gold
                // Gang".
                repl = GBUtils.RawTextWrap(isGang ? label + " Gang" : label);
            }
            // Unless verbose, only the first relabel is logged.
            if (_verbose.Value || !_labelLogged)
            {
                _labelLogged = true;
                Log.Msg($"Name bar for a {(gold ? "gold" : "silver")} enemy: game text '{game}' (colour code '{colour}') -> '{repl}'");
            }
            result = repl;
        }

        // Re-run NameBarHandler.UpdateBeastInfo for the gold/silver enemies already wearing a name
        // bar, so the new label shows without the player having to look away.
        private void RefreshNameBars()
        {
            int n = 0;
            try
            {
                foreach (var nbh in UnityEngine.Object.FindObjectsOfType<Il2Cpp.NameBarHandler>())
                {
                    if (nbh == null) continue;
                    Il2CppFemur.Actor a = null;
                    try { a = nbh._CachedActorRef; } catch { }
                    if (a == null) continue;
                    // Only name bars whose actor's own game object is registered are refreshed.
                    // Root IDs are not checked here.
                    if (!FinishByGameObject.ContainsKey(a.gameObject.GetInstanceID())) continue;
                    nbh.UpdateBeastInfo();
                    n++;
                }
            }
            catch (Exception ex) { if (_verbose.Value) Log.Warning("RefreshNameBars: " + ex.Message); }
            // Only the first refresh that touches at least one name bar is logged.
            if (n > 0 && !_labelRefreshLogged)
            {
                _labelRefreshLogged = true;
                Log.Msg($"Refreshed {n} gold/silver name bar(s).");
            }
        }

        private void PatchColourNames(MelonPreferences_Category cat)
        {
            // The settings are created before the patch is tried, so they exist even when the
            // patch fails.
            _w6ColourNames = cat.CreateEntry("Wave6ColourNames", true, "Gold/Silver name bars",
                "Melee/Gang: the name bars over gold and silver enemies (LT / Q) say Gold / Silver (Gang) instead of their original colour.");
            _w6GoldLabel = cat.CreateEntry("Wave6GoldLabel", "Gold", "Gold label",
                "Name-bar text for gold enemies.");
            _w6SilverLabel = cat.CreateEntry("Wave6SilverLabel", "Silver", "Silver label",
                "Name-bar text for silver enemies.");

            try
            {
                // AccessTools.Method returns null when no such method exists, and that case is
                // reported instead of patched.
                var getName = AccessTools.Method(typeof(GBUtils), "GetName");
                if (getName == null)
                {
                    Log.Error("GBUtils.GetName not found; gold/silver name bars disabled.");
                    return;
                }
                HarmonyInstance.Patch(getName,
                    postfix: new HarmonyMethod(typeof(ColourNamePatch), "Postfix"));
                Log.Msg("Patched GBUtils.GetName (Gold/Silver name bars).");
            }
            catch (Exception ex) { Log.Error($"Name-bar patch failed: {ex}"); }
        }

        /// <summary>
        /// Patch GameMode_Waves.Init (postfix) and GameMode_Waves.SendMessage (prefix).
        /// </summary>
        private void PatchWavesMode()
        {
            try
            {
                var initMethod = AccessTools.Method(typeof(GameMode_Waves), "Init");
                // Pin the (string, Vector2, Color) overload of SendMessage.
                var sendMessage = AccessTools.Method(typeof(GameMode_Waves), "SendMessage",
                    new[] { typeof(string), typeof(Vector2), typeof(Color) });
                if (initMethod == null || sendMessage == null)
                {
                    Log.Error($"Waves-mode patch targets not found (Init={initMethod != null}, " +
                              $"SendMessage={sendMessage != null}). Waves integration disabled.");
                    return;
                }
                HarmonyInstance.Patch(initMethod,
                    postfix: new HarmonyMethod(typeof(WavesPatches), "InitPostfix"));
                HarmonyInstance.Patch(sendMessage,
                    prefix: new HarmonyMethod(typeof(WavesPatches), "SendMessagePrefix"));
                // Set only after both patches are in place. ValidateWavesArm refuses to arm the
                // waves while this is false.
                _wavesPatched = true;
                Log.Msg("Patched GameMode_Waves.Init (cleanup) and " +
                        "GameMode_Waves.SendMessage (wave-start detection).");
            }
            catch (Exception ex)
            {
                Log.Error($"Failed to patch Waves mode: {ex}");
            }
        }

        private void UpdateRecolours()
        {
            // Only Wave 6 enemies are recoloured.
            if (_wave != 6) return;
            // Re-check any mutant that has not yet been recoloured.
            foreach (var m in _mutants)
            {
                if (m.Dead || !m.Recolour || m.RecolourStep >= _recolourTimes.Length) continue;
                // _recolourTimes lists delays after spawn in seconds. Each time an enemy passes
                // the delay for its current step, the finish is applied again.
                if (Time.time - m.SpawnTime >= _recolourTimes[m.RecolourStep]) ApplyRecolourStep(m);
            }
            // Re-label name bars for a short while after new gold/silver enemies were registered.
            if (UnityEngine.Time.time < _labelRefreshUntil && UnityEngine.Time.time >= _nextLabelRefresh)
            {
                _nextLabelRefresh = UnityEngine.Time.time + 0.25f;
                RefreshNameBars();
            }
            // Repaint the materials of freshly spawned enemies, a limited number per call,
            // walking the list from a rotating cursor.
            int count = _mutants.Count;
            if (count == 0) return;
            // Enemies up to 1.5 seconds old get their materials repainted on each call, capped by
            // a budget, starting from a cursor that rotates through the list.
            int budget = FastColourBudget;
            int i = 0;
            for (; i < count && budget > 0; i++)
            {
                var m = _mutants[(_fastColourCursor + i) % count];
                if (!m.Dead && m.Recolour && !(Time.time - m.SpawnTime > 1.5f))
                {
                    ApplyFinish(m, true);
                    budget--;
                }
            }
            // The cursor advances by the number of entries visited. With 10 entries, cursor 8 and
            // a budget of 3, if entries 8, 9 and 0 are all eligible the loop visits three and the
            // cursor moves to (8 + 3) % 10 = 1.
            _fastColourCursor = (_fastColourCursor + Math.Max(1, i)) % count;
        }

        private void ApplyRecolourStep(TrackedMutant m)
        {
            // Skips every step whose delay has already passed. With delays of 0.5 and 2 seconds,
            // an enemy 1 second old ends at step 1.
            while (m.RecolourStep < _recolourTimes.Length && Time.time - m.SpawnTime >= _recolourTimes[m.RecolourStep])
                m.RecolourStep++;
            // At least step 1, so the first application counts as a step and UpdateRecolours then
            // waits for the next delay.
            if (m.RecolourStep == 0) m.RecolourStep = 1;
            ApplyFinish(m);
        }

        /// <summary>
        /// Give a Wave 6 mutant its gold or silver colour: the actor's colour fields (unless
        /// materialsOnly) and its materials.
        /// </summary>
        private void ApplyFinish(TrackedMutant m, bool materialsOnly = false)
        {
            var actor = m.Actor;
            // A reference check that throws is treated like a missing actor.
            try
            {
                if (actor == null) return;
            }
            catch { return; }
            Color baseColour = m.Gold ? GoldColor : SilverColor;
            float shine = Mathf.Max(0f, _w6Shine.Value);
            // The shine factor scales the RGB channels and is never negative. Alpha is fixed at 1.
            // A base of (0.8, 0.6, 0.2) with shine 1.5 gives (1.2, 0.9, 0.3).
            var shineColour = new Color(baseColour.r * shine, baseColour.g * shine, baseColour.b * shine, 1f);
            // The fast repaint pass uses materialsOnly, so it neither rewrites the actor's colour
            // fields nor registers the enemy again.
            if (!materialsOnly)
            {
                ApplyFinishGameState(actor, baseColour);
                RegisterFinish(actor, m.Gold);
            }
            ApplyFinishMaterials(m, actor, baseColour, shine, shineColour);
        }

        // Write the colour into the actor's own colour fields and costume tint.
        private void ApplyFinishGameState(Il2CppFemur.Actor a, Color colour)
        {
            // Each write has its own try, so a field that fails does not stop the rest from being
            // set.
            try { a.primaryColor = colour; }
            catch (Exception ex) { if (_verbose.Value) Log.Warning("primaryColor: " + ex.Message); }
            try { a.UserSelectableColor = colour; }
            catch (Exception ex) { if (_verbose.Value) Log.Warning("UserSelectableColor: " + ex.Message); }
            try { a.CostumeColor = colour; }
            catch (Exception ex) { if (_verbose.Value) Log.Warning("CostumeColor: " + ex.Message); }
            try
            {
                var costume = a.CostumeCompRef;
                if (costume != null) costume.UpdateCostumeTint(colour);
            }
            catch (Exception ex) { if (_verbose.Value) Log.Warning("UpdateCostumeTint: " + ex.Message); }
        }
    }

    /// <summary>
    /// Harmony hooks for GameMode_Waves. They are static and reach the mod through
    /// Wave5Mod.Instance.
    /// </summary>
    internal static class WavesPatches
    {
        // Postfix on GameMode_Waves.Init: the level's wave list is game data that outlives a
        // match, so extended waves left from an earlier match are removed before it plays.
        public static void InitPostfix(GameMode_Waves __instance)
        {
            Wave5Mod.StripOurWaves(__instance, "Init");
        }

        // Prefix on GameMode_Waves.SendMessage: a wave message that carries one of the mod's
        // markers is one of its waves beginning.
        public static void SendMessagePrefix(string message)
        {
            var mod = Wave5Mod.Instance;
            // Only marker-bearing messages reach the mod. The prefix returns void, so Harmony
            // always lets the original SendMessage run.
            if (mod != null && mod.OurWaveText(message) != null)
                mod.OnGameWaveMessage(message);
        }
    }

    internal static class ColourNamePatch
    {
        // Postfix on GBUtils.GetName: the name-bar text of a gold or silver enemy (or the boss) is
        // relabelled.
        public static void Postfix(NetBeast beast, ref string __result)
        {
            var mod = Wave5Mod.Instance;
            // The instance may not be set yet, in which case the game's name is left unchanged.
            if (mod != null)
                mod.RenameBeastName(beast, ref __result);
        }
    }
}
