/*
 * Runs the mod: it registers its preferences and drives a per-frame state machine for the wave
 * chain that Space starts in Melee and Gang rounds. OnUpdate first ticks the bonus maps, watches
 * for a new round and handles the debug kill key. Then Space either arms Waves-mode tracking or
 * starts Wave 5. Each wave moves through Spawning, WaitingForDeaths, Celebrating and Intermission
 * into the next wave or Finished. Spawns go through the game's server spawner, or the Waves mode's
 * own spawner when configured. A spawn counts only if new AI actors appear compared with a
 * snapshot taken before it. _state, _wave, the counters and _gmPointer tie a running wave to the
 * round it began in.
 */
using System;
using System.Collections.Generic;

using MelonLoader;

using UnityEngine;
using UnityEngine.Networking;

using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppGB.Game;
using Il2CppGB.Gamemodes;        // GameModeEnum
using Il2CppGB.Data.Loading;     // SpawnList
using Il2CppGB.Networking.Components.Server; // GBServerItemSpawner
using Il2CppGB.Networking.Messages;          // NetSpawnObjectMessage
using Il2CppFemur;                           // Actor

[assembly: MelonInfo(typeof(Wave5Mod.Wave5Mod), "Wave Expansion", "1.0.0", "Wave5Mod")]

namespace Wave5Mod
{
    public sealed partial class Wave5Mod : MelonMod
    {
        public override void OnInitializeMelon()
        {
            // Assigned first, because the Init calls below log through it.
            Log = LoggerInstance;
            MelonPreferences_Category category = MelonPreferences.CreateCategory("WaveExpansion", "Wave Expansion");
            _mutantSpawnIndex = category.CreateEntry<int>("MutantSpawnIndex", 9, "Mutant SpawnList index", "Index into SpawnList.Spawnables for the large mutant (must be SpawnType.Actor). Verified: 9 = actor_humanoidMediumEctomorph (Big).");
            _binSpawnIndex = category.CreateEntry<int>("BinSpawnIndex", 5, "Bin SpawnList index", "Index into SpawnList.Spawnables for the bin (must be SpawnType.Object). Verified: 5 = dumpster.");
            _confettiSpawnIndex = category.CreateEntry<int>("ConfettiSpawnIndex", 7, "Confetti SpawnList index", "-1 = call GameManagerNew.SpawnWinnerConfetti(). >=0 = spawn that SpawnList.Spawnables object instead (e.g. 8).");
            _wavesModeBeastType = category.CreateEntry<int>("WavesModeBeastType", -1, "Waves-mode beast type", "-1 = use the server spawn handler in every mode. >=0 = in Waves mode only, call GameMode_Waves.SpawnAdditionalDebugAI(value) directly.");
            _targetMutants = category.CreateEntry<int>("TargetMutants", 50, "Target mutants", "Successful mutant spawns before spawning stops.");
            _spawnInterval = category.CreateEntry<float>("SpawnIntervalSeconds", 1f, "Spawn interval", "Seconds between spawn rolls.");
            _mutantChance = category.CreateEntry<float>("MutantChance", 0.8f, "Mutant chance", "Probability (0-1) a roll spawns a mutant instead of a bin.");
            _confettiBursts = category.CreateEntry<int>("ConfettiBursts", 4, "Confetti bursts", "Number of confetti bursts at the end.");
            _confettiInterval = category.CreateEntry<float>("ConfettiIntervalSeconds", 0.75f, "Confetti interval", "Seconds between confetti bursts.");
            _maxConsecutiveFailures = category.CreateEntry<int>("MaxConsecutiveMutantFailures", 10, "Max consecutive failures", "Abort the wave after this many mutant spawn attempts in a row produce no new AI actor.");
            _allowOnlineHost = category.CreateEntry<bool>("AllowOnlineHost", false, "Allow online host", "Allow activation when hosting PHosted/Matchmaker games. Off = Local/LocalServer only.");
            _spawnAtCursor = category.CreateEntry<bool>("SpawnAtCursor", true, "Spawn at cursor", "Use the game's GBClientItemSpawnInterface.GetCursorWorldPosition() (what the debug spawner uses).");
            _fallbackSpawnHeight = category.CreateEntry<float>("FallbackSpawnHeight", 3f, "Fallback height", "Height above a random living player used when the cursor position is unavailable.");
            _verbose = category.CreateEntry<bool>("VerboseLogging", false, "Verbose logging", "Extra per-tick logging.");
            _showMessages = category.CreateEntry<bool>("ShowMessages", true, "Show on-screen messages", "Show the game's own server text message at wave start and completion.");
            _startMessage = category.CreateEntry<string>("StartMessage", "WAVE 5", "Start message", "Text shown when Space starts the wave.");
            _completeMessage = category.CreateEntry<string>("CompleteMessage", "WAVE 5 COMPLETED\n{time}", "Complete message", "Text shown when the last mutant dies. {time} = elapsed time. \\n = new line.");
            _messageOffsetX = category.CreateEntry<float>("MessageOffsetX", 0f, "Message offset X", "Screen offset passed to the game's message call.");
            _messageOffsetY = category.CreateEntry<float>("MessageOffsetY", 0f, "Message offset Y", "Screen offset passed to the game's message call.");
            _timerRealTime = category.CreateEntry<bool>("TimerUsesRealTime", true, "Timer uses real time", "true = wall-clock time (unaffected by slow-motion mods). false = game time (slows with Time.timeScale).");
            _w6Enabled = category.CreateEntry<bool>("Wave6Enabled", true, "Wave 6 enabled", "Start Wave 6 automatically after Wave 5 completes.");
            _w6Target = category.CreateEntry<int>("Wave6TargetEnemies", 80, "Wave 6 target", "Successful enemy spawns (mutants + medium guys) in Wave 6.");
            _w6MediumIndex = category.CreateEntry<int>("Wave6MediumSpawnIndex", 8, "Medium guy SpawnList index", "Index into SpawnList.Spawnables for the medium guy (must be SpawnType.Actor). Verified: 8 = actor_humanoidMediumEctomorph (debug key 9).");
            _w6MutantShare = category.CreateEntry<float>("Wave6MutantShare", 0.5f, "Wave 6 mutant share", "Of Wave 6 enemy spawns, probability (0-1) of a mutant; the rest are medium guys. Bin chance is shared with Wave 5 (1 - MutantChance).");
            _w6Delay = category.CreateEntry<float>("Wave6DelaySeconds", 5f, "Wave 6 delay", "Seconds from WAVE 5 COMPLETED to WAVE 6. The Wave 6 timer starts after this.");
            _w6StartMessage = category.CreateEntry<string>("Wave6StartMessage", "WAVE 6", "Wave 6 start message", "Text shown when Wave 6 begins.");
            _w6CompleteMessage = category.CreateEntry<string>("Wave6CompleteMessage", "WAVE 6 COMPLETED\n{time}", "Wave 6 complete message", "Text shown when the last Wave 6 enemy dies. {time} = Wave 6 elapsed time.");
            _w6GoldChance = category.CreateEntry<float>("Wave6GoldChance", 0.5f, "Gold chance", "Probability (0-1) a Wave 6 enemy is gold; otherwise silver.");
            _w6Metallic = category.CreateEntry<float>("Wave6Metallic", 0.85f, "Metallic", "Applied to materials whose shader has _Metallic.");
            _w6Smoothness = category.CreateEntry<float>("Wave6Smoothness", 0.75f, "Smoothness", "Applied to materials whose shader has _Smoothness/_Glossiness.");
            _w6Shine = category.CreateEntry<float>("Wave6Shine", 0.15f, "Shine", "Emission strength (0 = off) on materials with _EmissionColor; keeps metal from looking dark.");
            _w6RecolourTimes = category.CreateEntry<string>("Wave6RecolourTimes", "0,0.5,1.5,3,6", "Recolour times", "Seconds after spawn to (re)apply gold/silver. Re-applying covers the game's async costume load, which re-tints materials.");
            // The recolour times are parsed once here; a later edit to the setting isn't read
            // again by this code.
            _recolourTimes = ParseTimes(_w6RecolourTimes.Value);
            _wavesIntegration = category.CreateEntry<bool>("WavesModeIntegration", true, "Waves mode integration", "In the game's Waves mode, Space arms waves 5 and 6 to follow the map's own waves (no immediate spawn, no bins). Off = old behaviour.");
            _wavesMutantType = category.CreateEntry<int>("WavesMutantBeastType", -1, "Waves mutant beast type", "WavesData.beastTypePref index for the large mutant. -1 = auto-detect by matching SpawnList.Spawnables[MutantSpawnIndex].");
            _wavesMediumType = category.CreateEntry<int>("WavesMediumBeastType", -1, "Waves medium beast type", "WavesData.beastTypePref index for the medium guy. -1 = auto-detect by matching SpawnList.Spawnables[Wave6MediumSpawnIndex].");
            _debugKillKey = category.CreateEntry<bool>("DebugKillAllKey", false, "Debug: V kills all AI", "Press V to kill every AI enemy (players untouched), like InfiniWaves. Turn OFF for real challenge runs.");
            // Instance is set before the Init calls and patches that follow.
            Instance = this;
            InitScouting(category);
            InitWave7(category);
            InitStars(category);
            // InitLabyrinth also sets up the Labyrinth room and the Stadium.
            InitLabyrinth(category);
            PatchAuthentication();
            PatchWavesMode();
            PatchColourNames(MelonPreferences.GetCategory("WaveExpansion"));
            Log.Msg("Loaded. Press Space during an active local round to start Wave 5"
                + (_w6Enabled.Value ? $" (Wave 6 follows: {_w6Target.Value} enemies, medium idx={_w6MediumIndex.Value}). " : ". ")
                + $"Mutant idx={_mutantSpawnIndex.Value}, Bin idx={_binSpawnIndex.Value}, "
                + "Confetti=" + (_confettiSpawnIndex.Value < 0 ? "SpawnWinnerConfetti()" : "idx " + _confettiSpawnIndex.Value.ToString()));
        }

        public override void OnSceneWasLoaded(int buildIndex, string sceneName)
        {
            if (_verbose.Value)
                Log.Msg($"Scene loaded: '{sceneName}' (build {buildIndex}), wave state={_state}");
        }

        public override void OnUpdate()
        {
            // The bonus-map ticks run every frame, whatever the wave state.
            TickLabyrinthUi();
            TickLabyrinthRoom();
            TickStadium();
            Il2CppGB.Game.GameManagerNew gm = SafeGetGameManager();
            // Runs before any state check, so Finished turns back into Armed on the frame a new
            // round appears.
            TrackRoundTransitions(gm);

            if (_debugKillKey.Value && KillKeyPressedThisFrame())
            {
                // Two presses within 0.4 seconds of unscaled time also jump to Wave 7. The stored
                // time is then reset to −10, so a third quick press starts a new pair.
                bool doublePress = Time.unscaledTime - _lastVPress < 0.4f;
                _lastVPress = doublePress ? -10f : Time.unscaledTime;
                DebugKillAllAi();
                if (doublePress)
                    DebugJumpToWave7(gm);
            }

            UpdateScouting();

            if (SpacePressedThisFrame())
            {
                // Space only starts something from Armed. In the game's regular Waves mode it arms
                // tracking; otherwise Wave 5 starts.
                if (_state == WaveState.Armed)
                {
                    if (IsRegularWavesMode(gm))
                        TryArmWaves(gm);
                    else
                        TryActivate(gm);
                }
                else if (_verbose.Value)
                {
                    Log.Msg($"Space ignored: wave state is {_state}.");
                }
            }

            // Wave 7 and the Waves-mode states have their own updaters and skip the Melee/Gang
            // checks below.
            if (_state == WaveState.Wave7Running)
            {
                UpdateWave7(gm);
                return;
            }
            if (_state == WaveState.WavesArmed || _state == WaveState.WavesTracking || _state == WaveState.WavesBetween)
            {
                UpdateWavesMode(gm);
                return;
            }
            if (_state == WaveState.Armed || _state == WaveState.Finished)
                return;

            // A context that is no longer valid aborts and re-arms. Because TryActivate set the
            // state above, a Space press reaches the first spawn in this same frame.
            if (!IsWaveContextStillValid(gm, out string reason))
            {
                Abort(reason);
                return;
            }

            switch (_state)
            {
                case WaveState.Spawning:
                    UpdateDeaths();
                    UpdateRecolours();
                    if (Time.time >= _nextActionTime)
                    {
                        // The gap between spawn rolls is at least 0.05 seconds, so a setting of 0
                        // allows 20 rolls a second.
                        _nextActionTime = Time.time + Mathf.Max(0.05f, _spawnInterval.Value);
                        SpawnTick(gm);
                        return;
                    }
                    break;

                case WaveState.WaitingForDeaths:
                    UpdateRecolours();
                    // Zero from UpdateDeaths ends the wave: the time is shown, a star is recorded,
                    // and the celebration starts.
                    if (UpdateDeaths() == 0)
                    {
                        _timerElapsed = Now() - _timerStart;
                        string time = FormatTime(_timerElapsed);
                        Log.Msg($"Wave {_wave}: all {_mutantsSpawned} enemies are dead. TIME {time}. Celebrating.");
                        RecordStar(_wave);
                        string message = _wave == 6 ? _w6CompleteMessage.Value : _completeMessage.Value;
                        ShowMessage(message.Replace("\\n", "\n").Replace("{time}", time));
                        // The next wave's delay counts from now, so it includes the confetti. With
                        // a 5-second delay and 4 bursts 0.75 s apart, the bursts end at 2.25 s and
                        // the intermission waits about 2.75 s more.
                        _intermissionEnd = Time.time + Mathf.Max(0f, _wave == 6 ? _w7Delay.Value : _w6Delay.Value);
                        _state = WaveState.Celebrating;
                        _confettiFired = 0;
                        _nextActionTime = Time.time;
                        return;
                    }
                    break;

                case WaveState.Celebrating:
                    if (Time.time >= _nextActionTime)
                    {
                        _nextActionTime = Time.time + Mathf.Max(0.05f, _confettiInterval.Value);
                        FireConfetti(gm);
                        // The chain moves on once _confettiFired reaches ConfettiBursts.
                        if (_confettiFired >= _confettiBursts.Value)
                        {
                            ClearTracking();
                            string loadedScenes = "";
                            if (_wave == 7)
                            {
                                FinishWave7AfterConfetti();
                                return;
                            }
                            // Wave 7 follows Wave 6 only on a matching map. IsWave7Map fills
                            // loadedScenes for the log below.
                            if (_wave == 6 && _w7Enabled.Value && !_wave7Started && IsWave7Map(out loadedScenes))
                            {
                                _state = WaveState.Intermission;
                                Log.Msg($"Wave 6 complete. Enemies={_mutantsSpawned}, bins={_binsSpawned}, " + $"time={FormatTime(_timerElapsed)}. Wave 7 in {Mathf.Max(0f, _intermissionEnd - Time.time):F1}s.");
                                return;
                            }
                            if (_wave == 5 && _w6Enabled.Value && !_wave6Started)
                            {
                                _state = WaveState.Intermission;
                                Log.Msg($"Wave 5 complete. Mutants={_mutantsSpawned}, bins={_binsSpawned}, " + $"time={FormatTime(_timerElapsed)}. Wave 6 in {Mathf.Max(0f, _intermissionEnd - Time.time):F1}s.");
                                return;
                            }
                            // Finished holds until TrackRoundTransitions sees a new game manager.
                            _state = WaveState.Finished;
                            Log.Msg($"Wave {_wave} complete. Enemies={_mutantsSpawned}, bins={_binsSpawned}, " + $"time={FormatTime(_timerElapsed)}. Stopped until the next round.");
                            if (_wave == 6 && _w7Enabled.Value)
                            {
                                Log.Msg("Wave 7 not started: map not in Wave7SceneMatch ('" + _w7SceneMatch.Value + "'). Loaded scenes: " + loadedScenes);
                                return;
                            }
                        }
                    }
                    break;

                case WaveState.Intermission:
                    if (Time.time >= _intermissionEnd)
                    {
                        // When the intermission ends, Wave 5 leads to Wave 6 and Wave 6 to Wave 7.
                        if (_wave == 5)
                        {
                            StartWave6();
                            return;
                        }
                        if (_wave == 6)
                            StartWave7(gm);
                    }
                    break;

                default:
                    return;
            }
        }

        private void TryActivate(Il2CppGB.Game.GameManagerNew gm)
        {
            if (!ValidateForActivation(gm, out var reason))
            {
                Log.Warning("Wave 5 NOT started: " + reason);
                return;
            }
            ClearTracking();
            _wave = 5;
            _wave6Started = false;
            _wave7Started = false;
            _debugUsedThisWave = false;
            _mutantsSpawned = 0;
            _binsSpawned = 0;
            _consecutiveFailures = 0;
            _confettiFired = 0;
            // The manager's pointer is recorded, so IsWaveContextStillValid can tell when a new
            // round replaces it.
            _gmPointer = gm.Pointer;
            // A next action time of now means the first spawn roll needs no wait.
            _nextActionTime = Time.time;
            _state = WaveState.Spawning;
            _timerStart = Now();
            _timerElapsed = 0f;
            ShowMessage(_startMessage.Value);
            Log.Msg($"Wave 5 STARTED. Mode={gm.ActiveGameMode.ModeType}, GameType={gm.CurrentGameType}, " + $"target={_targetMutants.Value} mutants, interval={_spawnInterval.Value}s, mutant chance={_mutantChance.Value:P0}.");
        }

        private void StartWave6()
        {
            // This runs once per chain; TryActivate and Abort clear the flag. _gmPointer keeps the
            // Wave 5 round.
            if (_wave6Started)
                return;
            _wave6Started = true;
            FinishByGameObject.Clear();
            ClearTracking();
            _wave = 6;
            _debugUsedThisWave = false;
            _mutantsSpawned = 0;
            _binsSpawned = 0;
            _consecutiveFailures = 0;
            _confettiFired = 0;
            _nextActionTime = Time.time;
            _timerStart = Now();
            _timerElapsed = 0f;
            _state = WaveState.Spawning;
            ShowMessage(_w6StartMessage.Value);
            Log.Msg($"Wave 6 STARTED. target={_w6Target.Value} enemies, mutant share={_w6MutantShare.Value:P0}, " + $"bin chance={1f - _mutantChance.Value:P0}, gold chance={_w6GoldChance.Value:P0}.");
        }

        /// <summary>
        /// Wave 6 uses its own target; every other wave uses TargetMutants.
        /// </summary>
        private int CurrentTarget
        {
            get
            {
                if (_wave != 6)
                    return _targetMutants.Value;
                return _w6Target.Value;
            }
        }

        /// <summary>
        /// Tracking and Wave 7 are cleared, and the chain returns to Armed at Wave 5 with no round
        /// recorded.
        /// </summary>
        private void Abort(string reason)
        {
            Log.Warning($"Wave {_wave} ABORTED: {reason}. Spawned {_mutantsSpawned} enemies / {_binsSpawned} bins. Re-armed.");
            ClearTracking();
            CleanupWave7(_w7InWavesMode);
            FinishByGameObject.Clear();
            _wave = 5;
            _wave6Started = false;
            _wave7Started = false;
            _state = WaveState.Armed;
            _gmPointer = IntPtr.Zero;
        }

        private void ClearTracking()
        {
            _mutants.Clear();
        }

        // A new game manager (or none) means a new round: the spawn table may be logged again, and a
        // chain that was stopped until the next round is armed again.
        private void TrackRoundTransitions(Il2CppGB.Game.GameManagerNew gm)
        {
            IntPtr ptr = IntPtr.Zero;
            // A manager that throws on access counts as none.
            try { if (gm != null) ptr = gm.Pointer; } catch { }
            if (ptr == _lastSeenGmPointer)
                return;
            _lastSeenGmPointer = ptr;
            _tableLoggedForThisGm = false;
            // Only a finished chain is re-armed here; a running one is aborted by
            // IsWaveContextStillValid instead.
            if (_state == WaveState.Finished)
            {
                _state = WaveState.Armed;
                _wave = 5;
                if (ptr != IntPtr.Zero)
                    Log.Msg("New round: re-armed. Press Space to start Wave 5.");
            }
        }

        // A running Melee/Gang wave stays valid only under the game manager it began with, in an
        // active round that this machine still hosts.
        private bool IsWaveContextStillValid(Il2CppGB.Game.GameManagerNew gm, out string reason)
        {
            // The first failing check gives the reason, in this order: no manager, another
            // manager, a round that isn't active, and no longer hosting.
            reason = null;
            if (gm == null)
                reason = "the match ended (no GameManagerNew)";
            else if (gm.Pointer != _gmPointer)
                reason = "a new round began";
            else if (gm.CurrentState != Il2CppGB.Game.GameManagerNew.GameState.Active)
                reason = $"game state is {gm.CurrentState}, need Active";
            else if (!NetworkServerActive())
                reason = "NetworkServer is no longer active on this machine";
            return reason == null;
        }

        private bool ValidateForActivation(Il2CppGB.Game.GameManagerNew gm, out string reason)
        {
            if (gm == null)
            {
                reason = "GameManagerNew.Instance is null (not in a match)";
                return false;
            }
            Il2CppGB.Game.GameManagerNew.GameState state = gm.CurrentState;
            if (state != Il2CppGB.Game.GameManagerNew.GameState.Active)
            {
                reason = $"game state is {state}, need Active";
                return false;
            }
            Il2CppGB.Game.GameManagerNew.GameType gameType = gm.CurrentGameType;
            // Online game types pass only when AllowOnlineHost is on.
            if (!(gameType == Il2CppGB.Game.GameManagerNew.GameType.Local || gameType == Il2CppGB.Game.GameManagerNew.GameType.LocalServer) && !_allowOnlineHost.Value)
            {
                reason = $"game type is {gameType}; only Local/LocalServer allowed (AllowOnlineHost=false)";
                return false;
            }
            if (!NetworkServer.active)
            {
                reason = "NetworkServer is not active on this machine (you are not the host)";
                return false;
            }
            Il2CppGB.Game.GameMode mode = gm.ActiveGameMode;
            if (mode is null)
            {
                reason = "GameManagerNew.ActiveGameMode is null";
                return false;
            }
            // The spawn path calls this spawner, so a scene without one can't start.
            if (UnityEngine.Object.FindObjectOfType<GBServerItemSpawner>() == null)
            {
                reason = "no GBServerItemSpawner in scene";
                return false;
            }
            Il2CppGB.Data.Loading.SpawnList list = GetSpawnList();
            if (list == null)
            {
                reason = "Global.SceneLoader.SpawnList unavailable";
                return false;
            }
            // The spawn table is logged once per game manager.
            if (!_tableLoggedForThisGm)
            {
                LogSpawnTable(list, mode);
                _tableLoggedForThisGm = true;
            }
            // The direct Waves path checks the beast type index instead of the mutant spawn index.
            if (UseDirectWavesPath(mode, out Il2CppGB.Game.GameMode_Waves waves))
            {
                Il2CppSystem.Collections.Generic.List<GameObject> prefs = waves._waveInfomation != null ? waves._waveInfomation.beastTypePref : null;
                int beastType = _wavesModeBeastType.Value;
                if (prefs is null || beastType < 0 || beastType >= prefs.Count)
                {
                    reason = $"WavesModeBeastType={beastType} invalid (beastTypePref count={(prefs is null ? 0 : prefs.Count)})";
                    return false;
                }
            }
            else if (!CheckSpawnable(list, _mutantSpawnIndex.Value, Il2CppGB.Data.Loading.SpawnList.SpawnType.Actor, "MutantSpawnIndex", out reason))
            {
                return false;
            }
            if (!CheckSpawnable(list, _binSpawnIndex.Value, Il2CppGB.Data.Loading.SpawnList.SpawnType.Object, "BinSpawnIndex", out reason))
                return false;
            // Wave 6 spawns are checked now, so a bad index stops Wave 5 from starting instead of
            // failing mid-chain. The mutant index is checked again because the direct path skipped
            // it above.
            if (_w6Enabled.Value && !CheckSpawnable(list, _w6MediumIndex.Value, Il2CppGB.Data.Loading.SpawnList.SpawnType.Actor, "Wave6MediumSpawnIndex", out reason))
                return false;
            if (_w6Enabled.Value && !CheckSpawnable(list, _mutantSpawnIndex.Value, Il2CppGB.Data.Loading.SpawnList.SpawnType.Actor, "MutantSpawnIndex (Wave 6)", out reason))
                return false;
            // A confetti index below 0 means SpawnWinnerConfetti is used, so only indexes of 0 or
            // more are checked.
            if (_confettiSpawnIndex.Value >= 0 && !CheckSpawnable(list, _confettiSpawnIndex.Value, Il2CppGB.Data.Loading.SpawnList.SpawnType.Object, "ConfettiSpawnIndex", out reason))
                return false;
            reason = null;
            return true;
        }

        /// <summary>
        /// An entry must be in range, of the expected type, and have a prefab. For example, index 9
        /// with 8 entries fails as out of range with length 8.
        /// </summary>
        private static bool CheckSpawnable(Il2CppGB.Data.Loading.SpawnList list, int index, Il2CppGB.Data.Loading.SpawnList.SpawnType expected, string name, out string reason)
        {
            Il2CppReferenceArray<Il2CppGB.Data.Loading.SpawnList.SpawnInfo> spawnables = list.Spawnables;
            if (spawnables is null || index < 0 || index >= spawnables.Length)
            {
                reason = $"{name}={index} out of range (Spawnables length={(spawnables is null ? 0 : spawnables.Length)})";
                return false;
            }
            Il2CppGB.Data.Loading.SpawnList.SpawnInfo spawnInfo = spawnables[index];
            if (spawnInfo.Type != expected)
            {
                reason = $"{name}={index} is SpawnType.{spawnInfo.Type}, expected {expected}. Check the spawn table in the log";
                return false;
            }
            if (spawnInfo.Item == null)
            {
                reason = $"{name}={index} has a null prefab";
                return false;
            }
            reason = null;
            return true;
        }

        private bool UseDirectWavesPath(Il2CppGB.Game.GameMode mode, out Il2CppGB.Game.GameMode_Waves waves)
        {
            waves = null;
            // The direct path is used only when WavesModeBeastType is 0 or more, the mode is Waves,
            // and the cast succeeds. TryCast gives null on a type mismatch.
            if (_wavesModeBeastType.Value < 0 || mode is null)
                return false;
            if (mode.ModeType != GameModeEnum.Waves)
                return false;
            waves = mode.TryCast<Il2CppGB.Game.GameMode_Waves>();
            return !(waves is null);
        }

        private static void LogSpawnTable(Il2CppGB.Data.Loading.SpawnList list, Il2CppGB.Game.GameMode mode)
        {
            Il2CppReferenceArray<Il2CppGB.Data.Loading.SpawnList.SpawnInfo> spawnables = list.Spawnables;
            Log.Msg($"SpawnList.Spawnables ({(spawnables is null ? 0 : spawnables.Length)} entries) - verify mutant/bin indices:");
            if (!(spawnables is null))
            {
                for (int i = 0; i < spawnables.Length; i++)
                {
                    Il2CppGB.Data.Loading.SpawnList.SpawnInfo spawnInfo = spawnables[i];
                    string itemName = spawnInfo.Item != null ? spawnInfo.Item.name : "<null>";
                    // Type is left-aligned in six characters, so the names line up.
                    Log.Msg($"  [{i}] {spawnInfo.Type,-6} {itemName}  offset={spawnInfo.Offset} randomRotate={spawnInfo.RandomRotate}");
                }
            }
            Log.Msg("  WinItem (SpawnWinnerConfetti) = " + (list.WinItem != null ? list.WinItem.name : "<null>"));
            if (!(mode is null) && mode.ModeType == GameModeEnum.Waves)
            {
                Il2CppGB.Game.GameMode_Waves waves = mode.TryCast<Il2CppGB.Game.GameMode_Waves>();
                Il2CppSystem.Collections.Generic.List<GameObject> prefs = !(waves is null) && waves._waveInfomation != null ? waves._waveInfomation.beastTypePref : null;
                if (!(prefs is null))
                {
                    Log.Msg($"WavesData.beastTypePref ({prefs.Count} entries) - for WavesModeBeastType:");
                    for (int i = 0; i < prefs.Count; i++)
                        Log.Msg($"  [{i}] {(prefs[i] != null ? prefs[i].name : "<null>")}");
                }
            }
        }

        // ------------------------------------------------------ Spawn invocation

        private void SpawnTick(Il2CppGB.Game.GameManagerNew gm)
        {
            // The first roll picks an enemy with MutantChance, otherwise a bin. In Wave 6 a second
            // roll splits enemies by the mutant share: with 0.8 and 0.5 that is 40% mutants, 40%
            // medium guys and 20% bins.
            if (!(_rng.NextDouble() < _mutantChance.Value))
                SpawnBin();
            else if (_wave == 5)
                SpawnMutant(gm, _mutantSpawnIndex.Value, "Mutant", false);
            else if (_rng.NextDouble() < _w6MutantShare.Value)
                SpawnMutant(gm, _mutantSpawnIndex.Value, "Mutant", true);
            else
                SpawnMutant(gm, _w6MediumIndex.Value, "Medium", true);

            // Bins never count toward the target. The state check matters because SpawnMutant may
            // have aborted and re-armed.
            if (_state == WaveState.Spawning && _mutantsSpawned >= CurrentTarget)
            {
                _state = WaveState.WaitingForDeaths;
                Log.Msg($"Wave {_wave} spawning complete: {_mutantsSpawned} enemies, {_binsSpawned} bins. " + $"Waiting for {CountAlive()} living enemies to die.");
            }
        }

        private void SpawnMutant(Il2CppGB.Game.GameManagerNew gm, int spawnIndex, string kind, bool recolour)
        {
            // The AI actors present before the call; anything new afterwards came from this spawn.
            HashSet<int> before = SnapshotActorIds();
            bool invoked = false;
            try
            {
                // The direct Waves path serves only mutants; medium guys always use the server
                // spawner.
                if (kind == "Mutant" && UseDirectWavesPath(gm.ActiveGameMode, out Il2CppGB.Game.GameMode_Waves waves))
                {
                    waves.SpawnAdditionalDebugAI(_wavesModeBeastType.Value);
                }
                else
                {
                    GBServerItemSpawner spawner = UnityEngine.Object.FindObjectOfType<GBServerItemSpawner>();
                    Il2CppGB.Data.Loading.SpawnList.SpawnInfo spawnInfo = GetSpawnList().Spawnables[spawnIndex];
                    NetSpawnObjectMessage msg = new NetSpawnObjectMessage(spawnIndex, GetSpawnPosition(spawnInfo.Offset), false);
                    InvokeWithAuthBypass(() => spawner.ReceiveSpawnActorRequest(msg, GetHostConnection()));
                }
                invoked = true;
            }
            catch (Exception ex)
            {
                Log.Error($"{kind} spawn call threw: {ex.GetType().Name}: {ex.Message}");
            }

            List<Il2CppFemur.Actor> newActors = FindNewAiActors(before);
            // A spawn with no new AI actor counts as a failure even if the call went through. The
            // limit in a row (10 by default) aborts the wave, and any success resets the count.
            if (newActors.Count == 0)
            {
                _consecutiveFailures++;
                Log.Warning($"{kind} spawn produced no new AI actor (invoked={invoked}, consecutive failures={_consecutiveFailures}). Not counted.");
                if (_consecutiveFailures >= _maxConsecutiveFailures.Value)
                    Abort($"{_consecutiveFailures} consecutive enemy spawns failed");
                return;
            }

            _consecutiveFailures = 0;
            _mutantsSpawned++;
            // Several new actors are all tracked but count as one spawn toward the target.
            if (newActors.Count > 1)
                Log.Warning($"{kind} spawn #{_mutantsSpawned} produced {newActors.Count} AI actors; tracking all of them.");

            // One gold roll per spawn, so all actors from that spawn share a colour. It is rolled
            // even when no recolour is wanted.
            bool gold = _rng.NextDouble() < _w6GoldChance.Value;
            foreach (Il2CppFemur.Actor actor in newActors)
            {
                TrackedMutant tracked = new TrackedMutant
                {
                    Actor = actor,
                    InstanceId = actor.GetInstanceID(),
                    Number = _mutantsSpawned,
                    Kind = kind,
                    Recolour = recolour,
                    Gold = gold,
                    SpawnTime = Time.time,
                    RecolourStep = 0
                };
                _mutants.Add(tracked);
                // The first recolour step is applied at once; later steps follow the recolour
                // times.
                if (recolour)
                    ApplyRecolourStep(tracked);
            }
            Log.Msg($"Wave {_wave}: {kind}{(recolour ? (gold ? " [gold]" : " [silver]") : "")} {_mutantsSpawned}/{CurrentTarget} spawned " + $"('{newActors[0].gameObject.name}'). Alive: {CountAlive()}.");
        }
    }

    /// <summary>
    /// Where the wave chain stands. Armed waits for Space; Spawning, WaitingForDeaths, Celebrating and
    /// Intermission run a Melee/Gang wave; Wave7Running is the boss wave; the Waves* states follow the
    /// game's own Waves mode; Finished stops until the next round.
    /// </summary>
    internal enum WaveState
    {
        Armed,
        Spawning,
        WaitingForDeaths,
        Celebrating,
        Intermission,
        Finished,
        Wave7Running,
        /// <summary>
        /// WavesArmed, WavesTracking and WavesBetween are all handled by UpdateWavesMode.
        /// </summary>
        WavesArmed,
        WavesTracking,
        WavesBetween,
    }

    /// <summary>
    /// One enemy the current wave waits for, with its gold/silver recolour progress.
    /// </summary>
    internal sealed class TrackedMutant
    {
        public Il2CppFemur.Actor Actor;
        /// <summary>
        /// The instance id is read at spawn time.
        /// </summary>
        public int InstanceId;
        /// <summary>
        /// The spawn's count at the time, shared by every actor that one spawn produced.
        /// </summary>
        public int Number;
        public string Kind;
        public bool Recolour;
        public bool Gold;
        public float SpawnTime;
        /// <summary>
        /// The next recolour step to apply, counted from spawn time.
        /// </summary>
        public int RecolourStep;
        public bool Dead;
    }
}
