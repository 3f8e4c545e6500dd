/*
 * Holds the mod's shared state (settings entries, wave, boss, lobby and bonus-room fields) and a
 * host-side scouting toolkit driven by F6 to F9. UpdateScouting polls those keys on each call, but
 * only while the ScoutKeys setting is on: F6 logs scenes, game mode and costume preset names, and
 * F7 logs the camera and every non-AI actor. F8 spawns an AI actor through the item spawner, finds
 * it by comparing actor instance IDs before and after, and sets two absolute Time.time deadlines
 * that UpdateScouting later fires once each. F9 freezes, places and scales that actor and starts a
 * head sweep that UpdateScouting advances on every call. The trailing static classes are
 * Harmony-style prefix/postfix hooks that forward into the mod's static Instance and do nothing
 * while it is null.
 */
using System;
using System.Collections.Generic;
using Il2CppFemur;
using Il2CppGB.Game;
using Il2CppGB.Gamemodes;
using Il2CppGB.Networking.Components.Server;
using Il2CppGB.Networking.Messages;
using Il2CppGB.UI;
using Il2Cpp;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using MelonLoader;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Collider = UnityEngine.Collider;
using Color = UnityEngine.Color;
using Mathf = UnityEngine.Mathf;
using Material = UnityEngine.Material;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Random = System.Random;
using Renderer = UnityEngine.Renderer;
using Time = UnityEngine.Time;
using Transform = UnityEngine.Transform;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace Wave5Mod
{
    public sealed partial class Wave5Mod : MelonMod
    {
        /// <summary>
        /// Starts as an empty array rather than null, so it can be looped over before anything
        /// fills it.
        /// </summary>
        private BonusMap[] _bonusMaps = new BonusMap[0];
        private readonly List<Rail> _labRails = new List<Rail>();
        private float _labGmMissingSince = -1f;
        private readonly List<int> _labNavHandles = new List<int>();
        /// <summary>
        /// Five renderer lists at indices 0 to 4, each paired with the flag at the same index in
        /// _labSideShown; both arrays have five entries and must stay the same length.
        /// </summary>
        private readonly List<UnityEngine.Renderer>[] _labSide = new List<UnityEngine.Renderer>[] { new List<UnityEngine.Renderer>(), new List<UnityEngine.Renderer>(), new List<UnityEngine.Renderer>(), new List<UnityEngine.Renderer>(), new List<UnityEngine.Renderer>() };
        /// <summary>
        /// All five flags start true.
        /// </summary>
        private readonly bool[] _labSideShown = new bool[] { true, true, true, true, true };
        private readonly List<Bubble> _labBubbles = new List<Bubble>();
        private readonly List<Puff> _labPuffs = new List<Puff>();
        private readonly List<Transform> _labFans = new List<Transform>();
        /// <summary>
        /// Keyed by the native object pointer (IntPtr) rather than the managed wrapper.
        /// </summary>
        private readonly Dictionary<IntPtr, LabActor> _labActors = new Dictionary<IntPtr, LabActor>();
        private readonly Dictionary<string, Material> _labMats = new Dictionary<string, Material>();
        /// <summary>
        /// Keyed by the camera's native pointer; each value pairs the camera with one
        /// CameraClearFlags value.
        /// </summary>
        private readonly Dictionary<IntPtr, KeyValuePair<Camera, CameraClearFlags>> _envCamFlagsAll = new Dictionary<IntPtr, KeyValuePair<Camera, CameraClearFlags>>();
        /// <summary>
        /// Pairs each fog renderer feature with a settings value of its own type.
        /// </summary>
        private readonly List<KeyValuePair<OpaqueSurfaceFogRendererFeature, OpaqueSurfaceFogRendererFeature.OpaqueSurfaceFogSettings>> _fogOriginal = new List<KeyValuePair<OpaqueSurfaceFogRendererFeature, OpaqueSurfaceFogRendererFeature.OpaqueSurfaceFogSettings>>();

        // ---- Scouting tools (for Wave 7 research) ------------------------------------
        // F6: log loaded scenes, the game state and every costume preset name.
        // F7: log camera and human player positions.
        // F8: spawn a test boss from the configured spawn-list entry.
        // F9: freeze the test boss's physics, place and scale it, and keep turning
        //     its head for a turn test.
        internal static IntPtr BossStatusPtr = IntPtr.Zero;
        /// <summary>
        /// IntPtr.Zero is the empty value for these static boss pointers, as for BossStatusPtr
        /// above.
        /// </summary>
        internal static IntPtr BossCostumePtr = IntPtr.Zero;
        internal static IntPtr BossActorPtr = IntPtr.Zero;
        /// <summary>
        /// RGBA green tint, fully opaque.
        /// </summary>
        internal static Color BossTint = new Color(0.25f, 0.7f, 0.2f, 1f);

        internal static readonly HashSet<string> KnownMapIds = new HashSet<string>();

        /// <summary>
        /// Twenty-four lowercase stage names in alphabetical order; "roof" and "rooftop" are
        /// separate entries.
        /// </summary>
        private static readonly string[] AllStageNames = new[]
        {
            "aquarium", "billboard", "blimp", "buoy", "chute", "containers", "crane",
            "elevators", "fans", "girders", "gondola", "grind", "incinerator", "lighthouse",
            "ring", "roof", "rooftop", "subway", "towers", "train", "trawler", "trucks",
            "vents", "wheel",
        };

        /// <summary>
        /// Four (Label, Stage) pairs. Every Stage value also appears in AllStageNames, and the
        /// label "Roof" maps to the stage "rooftop", not "roof".
        /// </summary>
        private static readonly (string Label, string Stage)[] LabyrinthRequirements = new[]
        {
            ("Roof", "rooftop"), ("Grind", "grind"), ("Incinerator", "incinerator"), ("Subway", "subway"),
        };

        /// <summary>
        /// Four door positions on the back wall at z = RoomDepth (12): x -7 and 1.5 on the floor (y
        /// 0), and x -5 and 2.5 on the catwalk (y = CatwalkY, 4.2).
        /// </summary>
        private static readonly Vector3[] DoorBase = new[]
        {
            new Vector3(-7f, 0f, RoomDepth), new Vector3(-5f, CatwalkY, RoomDepth),
            new Vector3(1.5f, 0f, RoomDepth), new Vector3(2.5f, CatwalkY, RoomDepth),
        };
        /// <summary>
        /// Three panel positions at floor height (y 0).
        /// </summary>
        private static readonly Vector3[] LightPanels = new[]
        {
            new Vector3(-6.5f, 0f, 3.5f), new Vector3(1.5f, 0f, 3.5f), new Vector3(7.5f, 0f, 6.5f),
        };

        /// <summary>
        /// Starts with one element.
        /// </summary>
        private float[] _recolourTimes = new float[1];
        /// <summary>
        /// Three ascending times in seconds; _bossSkinStep starts at -1, before the first entry.
        /// </summary>
        private static readonly float[] BossSkinTimes = new[] { 0.6f, 1.5f, 3f };
        /// <summary>
        /// Nine ascending times in seconds, from 0.1 to 5; _bossColourStep starts at -1, before the
        /// first entry.
        /// </summary>
        private static readonly float[] BossColourTimes = new[] { 0.1f, 0.25f, 0.5f, 0.8f, 1.2f, 1.8f, 2.5f, 3.5f, 5f };
        private readonly Dictionary<string, int> _stars = new Dictionary<string, int>();
        private readonly HashSet<string> _loggedLobbyIds = new HashSet<string>();

        private readonly HashSet<string> _loggedShaders = new HashSet<string>();
        private readonly List<InteractableObjectData> _labInteract = new List<InteractableObjectData>();
        private float _stGmMissingSince = -1f;
        /// <summary>
        /// Four renderer lists, each paired by index with the flag in _stShown; the two arrays have
        /// four entries each.
        /// </summary>
        private readonly List<UnityEngine.Renderer>[] _stSide = new List<UnityEngine.Renderer>[] { new List<UnityEngine.Renderer>(), new List<UnityEngine.Renderer>(), new List<UnityEngine.Renderer>(), new List<UnityEngine.Renderer>() };
        private readonly bool[] _stShown = new bool[] { true, true, true, true };
        private readonly Dictionary<int, TextMeshProUGUI> _starOverlays = new Dictionary<int, TextMeshProUGUI>();
        /// <summary>
        /// RGBA gold, fully opaque.
        /// </summary>
        private static readonly Color GoldColor = new Color(1f, 0.77f, 0.22f, 1f);
        /// <summary>
        /// RGBA silver-grey, fully opaque.
        /// </summary>
        private static readonly Color SilverColor = new Color(0.8f, 0.82f, 0.86f, 1f);
        /// <summary>
        /// Static, so one set is shared by every instance and by static code.
        /// </summary>
        private static readonly HashSet<IntPtr> OurWavePtrs = new HashSet<IntPtr>();
        private static readonly HashSet<string> OurWaveMarkers = new HashSet<string>();
        private static readonly Dictionary<int, bool> FinishByGameObject = new Dictionary<int, bool>();

        private readonly List<TrackedMutant> _mutants = new List<TrackedMutant>();
        private readonly Random _rng = new Random();
        /// <summary>
        /// The wave counter starts at 5.
        /// </summary>
        private int _wave = 5;
        private IntPtr _wavesGm = IntPtr.Zero;
        private HashSet<int> _knownActorIds = new HashSet<int>();
        private int _lastRoundCounter = int.MinValue;
        private IntPtr _gmPointer = IntPtr.Zero;
        private IntPtr _lastSeenGmPointer = IntPtr.Zero;
        private float _lastVPress = -10f;
        private readonly Dictionary<string, BossProfile> _profiles = new Dictionary<string, BossProfile>();
        private BossProfile _prof = new BossProfile();
        private string _activeMap = "";
        private readonly Dictionary<int, float> _arcBoost = new Dictionary<int, float>();
        private float _bossRelayoutAt = -1f;

        // ---- Wave 7: superboss ---------------------------------------------
        private HashSet<int> _w7KnownIds = new HashSet<int>();
        private int _bossSkinStep = -1;
        private int _lastAnnounced = int.MaxValue;
        private int _bossColourStep = -1;
        private float _presetApplyAt = -1f;
        private float _hierarchyLogAt = -1f;
        private float _bossRecolourAt = -1f;
        private readonly List<Fireball> _fireballs = new List<Fireball>();
        /// <summary>
        /// Defaults to world forward until it is assigned.
        /// </summary>
        private Vector3 _backDir = Vector3.forward;
        private readonly List<Transform> _pinT = new List<Transform>();
        private readonly List<Vector3> _pinP = new List<Vector3>();
        private readonly List<Quaternion> _pinR = new List<Quaternion>();
        private readonly List<Rigidbody> _pinRb = new List<Rigidbody>();

        /// <summary>
        /// The Harmony hook classes read this static reference and skip their work while it is
        /// null.
        /// </summary>
        internal static Wave5Mod Instance;
        /// <summary>
        /// Static, so static helpers such as LogTree can log without an instance.
        /// </summary>
        internal static MelonLogger.Instance Log;
        /// <summary>
        /// Set while the Wave 7 boss must not die; the TryKill gate reads it.
        /// </summary>
        internal static bool BossProtected;

        // ---- room geometry (labyrinth-local metres) ----
        // Half the room's width: the side walls stand at x -11 and 11, and Column_R reaches to it
        // from 10.5.
        private const float RoomHalfW = 11f;
        // The back wall and the doors stand at z 12.
        private const float RoomDepth = 12f;
        // Top of the catwalk deck: the upper doors and the stair top sit at this height.
        private const float CatwalkY = 4.2f;
        // Top of the pit's bottom slab, below the pool at -1 and its glow layer at -1.35.
        private const float PitBottomY = -1.5f;
        // Height of a railing post centred at 0.57, which carries the top rail.
        private const float FenceHeight = 1.14f;
        // Enemies repainted per UpdateRecolours call on the fast path.
        private const int FastColourBudget = 3;

        // ---- settings: waves 5 and 6 ----
        private MelonPreferences_Entry<int> _mutantSpawnIndex, _binSpawnIndex, _confettiSpawnIndex, _wavesModeBeastType,
            _targetMutants, _confettiBursts, _maxConsecutiveFailures, _w6Target, _w6MediumIndex, _wavesMutantType, _wavesMediumType;
        private MelonPreferences_Entry<float> _spawnInterval, _mutantChance, _confettiInterval, _fallbackSpawnHeight,
            _messageOffsetX, _messageOffsetY, _w6MutantShare, _w6Delay, _w6GoldChance, _w6Metallic, _w6Smoothness, _w6Shine;
        private MelonPreferences_Entry<bool> _allowOnlineHost, _spawnAtCursor, _verbose, _showMessages, _timerRealTime,
            _w6Enabled, _wavesIntegration, _debugKillKey, _w6ColourNames;
        private MelonPreferences_Entry<string> _startMessage, _completeMessage, _w6StartMessage, _w6CompleteMessage,
            _w6RecolourTimes, _w6GoldLabel, _w6SilverLabel;

        // ---- settings: Wave 7 ----
        private MelonPreferences_Entry<bool> _w7Enabled, _w7ShowCountdown, _w7TuningKeys;
        private MelonPreferences_Entry<int> _w7MaxBalls;
        private MelonPreferences_Entry<float> _w7Duration, _w7Delay, _w7Scale, _w7BackDistance, _w7HeadAbove, _w7SideOffset,
            _w7YawOffset, _w7HeadAngle, _w7HeadSweepSeconds, _w7FireMin, _w7FireMax, _w7Speed, _w7BallSize, _w7Knockback,
            _w7BlastRadius, _w7Uplift, _w7RandomShotChance, _w7LaunchOut, _w7LaunchUp, _w7AimLead, _w7AnchorEdge, _w7Gravity;
        private MelonPreferences_Entry<string> _w7SceneMatch, _w7StartMsg, _w7CompleteMsg, _w7FailMsg, _w7Preset, _w7BossName,
            _w7HeadBone, _w7HeadAxis, _w7BossColor, _w7AnchorPos, _w7AnchorDir, _w7Profiles;

        // ---- settings: scouting, stars, bonus maps ----
        private MelonPreferences_Entry<bool> _scoutEnabled, _starsEnabled;
        private MelonPreferences_Entry<float> _scoutScale, _scoutYaw, _scoutHeadAngle, _labBarrelMass, _labRailHitForce,
            _labFog, _labPanelSize;
        private MelonPreferences_Entry<int> _labRailHits;
        private MelonPreferences_Entry<string> _scoutPreset, _scoutPosition, _scoutHeadBone, _scoutHeadAxis, _starsData,
            _labOrigins, _labPanelOffset, _labStandIn;

        // ---- wave state ----
        private WaveState _state = WaveState.Armed;
        /// <summary>
        /// While _inputSystemBroken is set, UpdateScouting returns before it reads any key.
        /// </summary>
        private bool _authPatched, _wavesPatched, _inputSystemBroken, _legacyInputBroken, _tableLoggedForThisGm;
        private bool _debugUsedThisWave, _wave6Started, _wave7Started;
        private int _mutantsSpawned, _binsSpawned, _consecutiveFailures, _confettiFired, _fastColourCursor, _waveTarget;
        private float _nextActionTime, _intermissionEnd, _timerStart, _timerElapsed, _nextScan;
        private bool _labelLogged, _labelRefreshLogged;
        private float _labelRefreshUntil, _nextLabelRefresh;
        private bool _w5Begun, _w6Begun, _w7Begun, _w7Appended;
        private string _w5Marker, _w6Marker, _w7Marker;

        // ---- Wave 7 state ----
        private Actor _boss;
        private StatusHandeler _bossStatus;
        private Il2CppCostumes.CostumeSaveEntry _bossDinoEntry;
        private string _bossPreset;
        private Transform _bossHead;
        private Quaternion _bossHeadBase;
        private bool _bossHeadBaseSet;
        private float _bossSearchUntil, _bossSpawnTime;
        private Vector3 _roofCentre, _pinRootScale;
        private float _roofY, _backEdge;
        private bool _w7InWavesMode, _w7PauseLogged, _guiFailed, _fireExtrasWarned, _trailUnavailable;
        private float _w7StartTime, _w7EndTime, _w7Elapsed, _nextFireTime, _nextHumanCheck;
        private int _shotsLogged;
        private Material _fireMat;
        private GUIStyle _countStyle;

        // ---- scouting state ----
        private Actor _testBoss;
        /// <summary>
        /// Set only by F9. The head sweep in UpdateScouting runs only while this is true and
        /// _testHead is not null; F8 clears both.
        /// </summary>
        private bool _testFrozen;
        private Transform _testHead;
        /// <summary>
        /// Head rotation captured at F9. The sweep composes its offset onto this fixed base, so the
        /// angle swings around it instead of adding up frame after frame.
        /// </summary>
        private Quaternion _testHeadBase;

        // ---- lobby: stars, bonus maps, loading title ----
        private BonusMap _bLab, _bStadium, _uiBonus;
        private string _starGlyph;
        private bool _overlayLogged, _loadTitlePaused;
        private Il2CppGB.Core.Loading.LoadScreenDisplayHandler _loadScreen;
        private MenuHandlerMaps _labHandler;
        private TextMeshProUGUI _labLabel, _labPanelText;
        private RectTransform _labPanel;
        private Image _labLock;
        private Sprite _lockSprite;
        /// <summary>
        /// The bonus match being played (set at its start) and the base map it was started on.
        /// </summary>
        private bool LabyrinthMatch { get; set; }
        /// <summary>
        /// The Stadium counterpart of LabyrinthMatch.
        /// </summary>
        private bool StadiumMatch { get; set; }
        private string LabyrinthStandInUsed { get; set; }
        private string StadiumStandInUsed { get; set; }
        private const string LabyrinthId = "Labyrinth";
        private const string StadiumId = "Stadium";
        /// <summary>
        /// Lowercase form of LabyrinthId.
        /// </summary>
        private const string LabyrinthNorm = "labyrinth";

        // ---- Labyrinth room state ----
        private GameObject _labRoot;
        private Transform _labT, _labWpBottom, _labWpTop;
        /// <summary>
        /// -1 until PickTemplateAndLayers has chosen a layer.
        /// </summary>
        private int _labStaticLayer = -1, _labDynLayer = -1;
        private int _labBeastLayer, _labHumansPlaced, _labRailLogs, _labCamSamples;
        private string _labLayersFor;
        private Material _labTemplate, _labMistTemplate, _labPoolMat;
        private Color _labPoolEmit;
        private Light _labPitLight;
        private TMP_FontAsset _labFont;
        private float _labBuiltAt, _labNextTry, _labNextTick, _labNextCamFix;
        private Vector3 _labCamSum;
        private bool _labWarnedScene, _labYawConfirmed, _labEnvChanged, _fogApplied, _interactWarned;
        private Color _envAmbient, _envFogColor, _envCamBg;
        private UnityEngine.Rendering.AmbientMode _envAmbientMode;
        private bool _envFog;
        private float _envFogDensity;
        private FogMode _envFogMode;
        private int _envPixelLights;
        private Material _envSkybox;
        private Camera _envCam;
        private CameraClearFlags _envCamFlags;

        // ---- Stadium state ----
        private GameObject _stRoot;
        private Transform _stT;
        private float _stHL, _stHW, _stNextTry;
        private bool _stWarnedScene, _stWarnedGoals, _stEnvChanged;
        private Color _stEnvAmbient;
        private UnityEngine.Rendering.AmbientMode _stEnvAmbientMode;

        /// <summary>
        /// Per-rail record: a FixedJoint with its renderers and colliders, a hit count and two
        /// float values.
        /// </summary>
        private sealed class Rail
        {
            public FixedJoint J;
            public Renderer[] R;
            public Collider[] C;
            public int Hits;
            public float NextHit;
            public float Base;
        }

        private sealed class Bubble
        {
            public Transform T;
            public float Life;
            public float Speed;
        }

        private sealed class Puff
        {
            public Transform T;
            public Material M;
            public float Life;
            public float Speed;
            public Color Base;
        }

        /// <summary>
        /// Per-actor record in _labActors. Slot and StuckSince start at -1; every other field
        /// starts at its default value.
        /// </summary>
        private sealed class LabActor
        {
            public Rigidbody[] Bodies;
            public Vector3 Last;
            public bool Placed;
            public bool WasDead;
            public Vector3 StuckRef;
            public bool Nudged;
            public int Slot = -1;
            public float StuckSince = -1f;
        }

        /// <summary>
        /// Registers the eight scouting entries in the given category. ScoutKeys defaults to false,
        /// so F6 to F9 do nothing until it is switched on. Each value is read through .Value when a
        /// key is handled, so a changed setting takes effect on the next press.
        /// </summary>
        private void InitScouting(MelonPreferences_Category cat)
        {
            _scoutEnabled = cat.CreateEntry<bool>("ScoutKeys", false,
                "Wave 7 scouting keys",
                "F6 report, F7 positions, F8 spawn test boss, F9 freeze/scale/place it. Turn off for real runs.");
            _scoutPreset = cat.CreateEntry<string>("ScoutCostumePreset", "",
                "Test boss costume preset",
                "Exact preset name from the F6 list. Empty = first preset whose name contains 'dino'.");
            _scoutScale = cat.CreateEntry<float>("ScoutScale", 8f,
                "Test boss scale",
                "Uniform scale applied by F9.");
            _scoutPosition = cat.CreateEntry<string>("ScoutPosition", "",
                "Test boss position",
                "World position 'x,y,z' for F9 (use F7 values). Empty = leave it where it is.");
            _scoutYaw = cat.CreateEntry<float>("ScoutYaw", 0f,
                "Test boss yaw", "Facing angle in degrees for F9.");
            _scoutHeadBone = cat.CreateEntry<string>("ScoutHeadBone", "",
                "Head bone name",
                "Exact transform name from the F8 rig log. Empty = first transform whose name contains 'head'.");
            _scoutHeadAxis = cat.CreateEntry<string>("ScoutHeadAxis", "y",
                "Head turn axis", "x, y or z (local axis of the head bone).");
            _scoutHeadAngle = cat.CreateEntry<float>("ScoutHeadAngle", 35f,
                "Head turn angle", "Degrees left/right for the F9 head test.");
        }

        /// <summary>
        /// Handles the scouting keys, then the deferred F8 steps, then the head sweep. The deferred
        /// steps and the sweep still run when no keyboard is found, but not while ScoutKeys is off
        /// or _inputSystemBroken is set.
        /// </summary>
        private void UpdateScouting()
        {
            if (!_scoutEnabled.Value || _inputSystemBroken) return;

            Keyboard k = null;
            // A throw while reading the keyboard leaves k null: key handling is skipped for this
            // call and the deferred steps still run.
            try { k = Keyboard.current; } catch { }
            if (k != null)
            {
                // Keys pressed in the same frame are all handled, in F6 to F9 order. A throw in
                // one handler skips the later handlers for that frame.
                try
                {
                    if (k.f6Key.wasPressedThisFrame) ScoutReport();
                    if (k.f7Key.wasPressedThisFrame) ScoutPositions();
                    if (k.f8Key.wasPressedThisFrame) ScoutSpawnBoss();
                    if (k.f9Key.wasPressedThisFrame) ScoutFreezeScale();
                }
                catch (Exception e) { Log.Error("[SCOUT] key handler: " + e.GetType().Name + ": " + e.Message); }
            }

            // Delayed steps
            if (_presetApplyAt > 0 && Time.time >= _presetApplyAt)
            {
                // The deadline is cleared before the step runs, so the step fires exactly once. A
                // value of -1 means "not scheduled", because any real deadline (Time.time + 2) is
                // positive.
                _presetApplyAt = -1f;
                ScoutApplyPreset();
            }
            if (_hierarchyLogAt > 0 && Time.time >= _hierarchyLogAt)
            {
                _hierarchyLogAt = -1f;
                ScoutLogRig();
            }
            if (_testFrozen && _testHead != null)
            {
                try
                {
                    // With ScoutHeadAngle 35, the head swings from -35° to +35°. The factor 0.6
                    // makes a full cycle last 2π / 0.6, about 10.5 s.
                    float a = Mathf.Sin(Time.time * 0.6f) * _scoutHeadAngle.Value;
                    _testHead.localRotation = _testHeadBase * Quaternion.AngleAxis(a, HeadAxis());
                }
                catch { _testHead = null; }
            }
        }

        /// <summary>
        /// Logs three independent sections, each in its own try block, so a failure in one does not
        /// stop the others. The preset section returns early with a warning when no costume
        /// database can be reached.
        /// </summary>
        private void ScoutReport()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            try
            {
                int n = SceneManager.sceneCount;
                for (int i = 0; i < n; i++)
                {
                    // Puts a separator before every scene name except the first.
                    sb.Append(i == 0 ? "" : ", ");
                    sb.Append(SceneManager.GetSceneAt(i).name);
                }
                Log.Msg("[SCOUT] Loaded scenes (" + n + "): " + sb + ". Active: " + SceneManager.GetActiveScene().name);
            }
            catch (Exception e) { Log.Warning("[SCOUT] scenes: " + e.Message); }

            try
            {
                GameManagerNew gm = SafeGetGameManager();
                if (gm != null)
                    Log.Msg("[SCOUT] Mode=" + gm.ActiveGameMode?.ModeType + ", State=" + gm.CurrentState + ", Type=" + gm.CurrentGameType);
            }
            catch { }

            try
            {
                // The database comes from whichever ActorCostume Unity returns first. With no
                // actor in the scene, the warning below is logged instead.
                Il2Cpp.ActorCostume any = UnityEngine.Object.FindObjectOfType<Il2Cpp.ActorCostume>();
                Il2CppCostumes.CostumePresetDatabase db = any != null ? any.CostumePresetDatabase : null;
                Il2CppSystem.Collections.Generic.List<Il2CppCostumes.CostumePresetDatabase.CostumePreset> presets =
                    db != null ? db.CostumePresets : null;
                if (presets == null) { Log.Warning("[SCOUT] No CostumePresetDatabase found (spawn into a match first)."); return; }

                List<string> names = new List<string>();
                List<string> dino = new List<string>();
                for (int i = 0; i < presets.Count; i++)
                {
                    string n = null;
                    // Each entry is read in its own try, so an entry that throws or has no name is
                    // skipped and the rest are still listed.
                    try { n = presets[i]?.CostumeSaveEntry?.Name; } catch { }
                    if (string.IsNullOrEmpty(n)) continue;
                    names.Add(n);
                    string l = n.ToLowerInvariant();
                    // Case-insensitive substring check against six name fragments; a name matching
                    // any of them goes into the shortlist.
                    if (l.Contains("dino") || l.Contains("rex") || l.Contains("saur") || l.Contains("lizard") || l.Contains("croc") || l.Contains("dragon"))
                        dino.Add(n);
                }
                Log.Msg("[SCOUT] Costume presets (" + names.Count + "): " + string.Join(" | ", names));
                Log.Msg(dino.Count > 0
                    ? "[SCOUT] Dinosaur-like presets: " + string.Join(" | ", dino)
                    : "[SCOUT] No dinosaur-like preset names found. Check the full list above.");
            }
            catch (Exception e) { Log.Warning("[SCOUT] presets: " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// Logs Camera.main's position and facing, then every actor whose IsAI is false, numbered
        /// from 1 in the order FindObjectsOfType returns them.
        /// </summary>
        private void ScoutPositions()
        {
            try
            {
                Camera cam = Camera.main;
                if (cam != null)
                    Log.Msg("[SCOUT] Camera pos=" + Fmt(cam.transform.position) + " forward=" + Fmt(cam.transform.forward));
            }
            catch { }

            int pi = 0;
            foreach (Actor a in UnityEngine.Object.FindObjectsOfType<Actor>())
            {
                try
                {
                    if (a == null || a.IsAI) continue;
                    pi++;
                    // An empty name makes FindBone use its head-name heuristic.
                    Transform head = FindBone(a.transform, "");
                    string spos = head != null ? Fmt(head.position) : "n/a";
                    // The paste string uses the head position when a head was found and the root
                    // position otherwise. For example, a head at (1.234, 5.6, -7) gives
                    // "1.23,5.60,-7.00", which TryParseVector reads back for ScoutPosition.
                    Log.Msg("[SCOUT] Player " + pi + ": root=" + Fmt(a.transform.position) + " head=" + spos +
                        "  (paste as ScoutPosition: \"" + Cfg(head != null ? head.position : a.transform.position) + "\")");
                }
                catch { }
            }
            if (pi == 0) Log.Msg("[SCOUT] No human players found.");
        }

        /// <summary>
        /// Spawns the test boss, but only when the network server is active here. The spawn-list
        /// index comes from the wave 6 medium index setting, not from a scouting setting.
        /// </summary>
        private void ScoutSpawnBoss()
        {
            if (!NetworkServerActive())
            {
                Log.Warning("[SCOUT] Not host; cannot spawn.");
                return;
            }
            GBServerItemSpawner spawner = UnityEngine.Object.FindObjectOfType<GBServerItemSpawner>();
            Il2CppGB.Data.Loading.SpawnList list = GetSpawnList();
            if (spawner == null || list == null) { Log.Warning("[SCOUT] Spawner/SpawnList unavailable (start a match first)."); return; }

            int idx = _w6MediumIndex.Value;
            // Instance IDs taken before the spawn let the new actor be found afterwards as the
            // first AI actor whose ID is not in this set. If several new AI actors appear, the
            // first one FindObjectsOfType yields is taken.
            HashSet<int> before = SnapshotActorIds();
            try
            {
                // A throw anywhere in this block, including from the index lookup, is logged and
                // ends the method before any boss search.
                Il2CppGB.Data.Loading.SpawnList.SpawnInfo info = list.Spawnables[idx];
                NetSpawnObjectMessage msg = new NetSpawnObjectMessage(idx, GetSpawnPosition(info.Offset), false);
                // The spawn request, built for the chosen entry at the spawn position for that
                // entry's offset, is passed with the host connection to the spawner's request
                // handler, wrapped in InvokeWithAuthBypass.
                InvokeWithAuthBypass(() => spawner.ReceiveSpawnActorRequest(msg, GetHostConnection()));
            }
            catch (Exception e) { Log.Error("[SCOUT] spawn threw: " + e.Message); return; }

            // The previous reference is cleared first. If no new AI actor is found, _testBoss
            // stays null and F9 answers "Press F8 first".
            _testBoss = null;
            foreach (Actor a in UnityEngine.Object.FindObjectsOfType<Actor>())
                if (a != null && !before.Contains(a.GetInstanceID()) && a.IsAI) { _testBoss = a; break; }
            if (_testBoss == null) { Log.Warning("[SCOUT] Spawn produced no AI actor."); return; }
            // Clears the freeze flag and head bone, so a sweep left from an earlier test boss
            // stops.
            _testFrozen = false; _testHead = null;

            // Apply the preset shortly after the rig has been built, and log the
            // hierarchy a few seconds later so we can see the head bone.
            _presetApplyAt = Time.time + 2f;
            // For example, pressing F8 at Time.time 100 applies the preset at 102 and logs the rig
            // at 106. Pressing F8 again before then replaces both deadlines, so only the newest
            // boss gets them.
            _hierarchyLogAt = Time.time + 6f;
            Log.Msg("[SCOUT] Test boss spawned at " + Fmt(_testBoss.transform.position) + ". Applying preset in 2 s, rig log in 6 s.");
        }

        /// <summary>
        /// Uses the ScoutCostumePreset name when it is set. Otherwise it uses the first preset
        /// whose name contains "dino", a narrower test than F6's six-fragment shortlist. The preset
        /// is applied as a coroutine started on the costume component.
        /// </summary>
        private void ScoutApplyPreset()
        {
            try
            {
                if (_testBoss == null) return;
                ActorCostume costume = _testBoss.CostumeCompRef;
                if (costume == null) { Log.Warning("[SCOUT] Test boss has no ActorCostume."); return; }

                string name = _scoutPreset.Value;
                if (string.IsNullOrEmpty(name))
                {
                    Il2CppSystem.Collections.Generic.List<Il2CppCostumes.CostumePresetDatabase.CostumePreset> presets =
                        costume.CostumePresetDatabase?.CostumePresets;
                    if (presets != null)
                    {
                        // The loop ends as soon as a name has been picked.
                        for (int i = 0; i < presets.Count && string.IsNullOrEmpty(name); i++)
                        {
                            string n = presets[i]?.CostumeSaveEntry?.Name;
                            if (!string.IsNullOrEmpty(n) && n.ToLowerInvariant().Contains("dino")) name = n;
                        }
                    }
                }
                if (string.IsNullOrEmpty(name)) { Log.Warning("[SCOUT] No preset chosen (set ScoutCostumePreset from the F6 list)."); return; }

                costume.StartCoroutine(costume.ApplyCostumePreset(name));
                Log.Msg("[SCOUT] ApplyCostumePreset(\"" + name + "\") started on the test boss.");
            }
            catch (Exception e) { Log.Error("[SCOUT] apply preset: " + e.GetType().Name + ": " + e.Message); }
        }

        private void ScoutLogRig()
        {
            try
            {
                if (_testBoss == null) return;
                // These counts pass true, so they include components on inactive children.
                int rb = _testBoss.gameObject.GetComponentsInChildren<Rigidbody>(true).Length;
                int col = _testBoss.gameObject.GetComponentsInChildren<Collider>(true).Length;
                int ren = _testBoss.gameObject.GetComponentsInChildren<Renderer>(true).Length;
                Log.Msg("[SCOUT] Test boss rig: " + rb + " rigidbodies, " + col + " colliders, " + ren + " renderers. Hierarchy:");
                int lines = 0;
                LogTree(_testBoss.transform, 0, ref lines);
                // Resolves the head bone the same way F9 will, so the logged candidate is the bone
                // F9 would turn.
                Transform h = FindBone(_testBoss.transform, _scoutHeadBone.Value);
                Log.Msg("[SCOUT] Head bone candidate: " + (h != null ? h.name : "none found"));
            }
            catch (Exception e) { Log.Error("[SCOUT] rig log: " + e.Message); }
        }

        /// <summary>
        /// Depth-first, parent-before-child log with two spaces of indent per depth level. The
        /// checks run on entry: nodes deeper than 14 are skipped, and once lines passes 400 nothing
        /// more is logged, so at most 401 lines appear.
        /// </summary>
        private static void LogTree(Transform t, int depth, ref int lines)
        {
            if (t == null || lines > 400 || depth > 14) return;
            bool hasBody = t.GetComponent<Rigidbody>() != null;
            Log.Msg("[SCOUT]   " + new string(' ', depth * 2) + t.name + (hasBody ? "  [Rigidbody]" : ""));
            lines++;
            for (int i = 0; i < t.childCount; i++) LogTree(t.GetChild(i), depth + 1, ref lines);
        }

        /// <summary>
        /// Makes every rigidbody kinematic and disables every collider, including those on inactive
        /// children. It then sets position (only when ScoutPosition parses), replaces the rotation
        /// with a pure yaw about world up, and sets a uniform scale.
        /// </summary>
        private void ScoutFreezeScale()
        {
            if (_testBoss == null) { Log.Warning("[SCOUT] Press F8 first."); return; }
            try
            {
                int rb = 0, col = 0;
                foreach (Rigidbody r in _testBoss.gameObject.GetComponentsInChildren<Rigidbody>(true)) { r.isKinematic = true; rb++; }
                foreach (Collider c in _testBoss.gameObject.GetComponentsInChildren<Collider>(true)) { c.enabled = false; col++; }

                Transform t = _testBoss.transform;
                Vector3 pos;
                if (TryParseVector(_scoutPosition.Value, out pos)) t.position = pos;
                t.rotation = Quaternion.AngleAxis(_scoutYaw.Value, Vector3.up);
                // Scale is clamped to at least 0.1; for example, ScoutScale 0 gives 0.1 on every
                // axis.
                t.localScale = Vector3.one * Mathf.Max(0.1f, _scoutScale.Value);

                _testHead = FindBone(t, _scoutHeadBone.Value);
                // The base rotation is captured after the root has been rotated and scaled.
                if (_testHead != null) _testHeadBase = _testHead.localRotation;
                // The sweep starts on the next UpdateScouting call.
                _testFrozen = true;

                Log.Msg("[SCOUT] Frozen " + rb + " rigidbodies, disabled " + col + " colliders, scale x" + _scoutScale.Value + ", "
                    + "pos=" + Fmt(t.position) + ", yaw=" + _scoutYaw.Value + ". Head bone: " + (_testHead != null ? _testHead.name : "none")
                    + " turning on local " + _scoutHeadAxis.Value + ". Does it hold its shape, and does the head turn correctly?");
            }
            catch (Exception e) { Log.Error("[SCOUT] freeze/scale: " + e.GetType().Name + ": " + e.Message); }
        }

        // Finds a transform by exact name; if exact is empty, the first transform
        // (depth-first) whose name suggests the head.
        private static Transform FindBone(Transform root, string exact)
        {
            // A null root gives null.
            if (root == null) return null;
            Stack<Transform> stack = new Stack<Transform>();
            // Children are pushed in index order, so the last child is popped first. "First" in
            // heuristic mode means first in this reversed depth-first order.
            stack.Push(root);
            Transform guess = null;
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                string n = t.name ?? "";
                if (!string.IsNullOrEmpty(exact))
                {
                    // In exact mode the first name-equal transform is returned at once.
                    if (n == exact) return t;
                }
                else if (guess == null)
                {
                    string l = n.ToLowerInvariant();
                    // Heuristic mode keeps the first name containing "head" that contains neither
                    // "headwear" nor "hat", but the walk still visits the whole tree.
                    if (l.Contains("head") && !l.Contains("headwear") && !l.Contains("hat")) guess = t;
                }
                for (int i = 0; i < t.childCount; i++) stack.Push(t.GetChild(i));
            }
            // With an exact name and no match, the result is null; the head heuristic is not used
            // as a fallback.
            return string.IsNullOrEmpty(exact) ? guess : null;
        }

        /// <summary>
        /// Maps the ScoutHeadAxis setting to a local axis. Input is trimmed and lowercased, so " X
        /// " gives right; null, "y" or any other text gives up.
        /// </summary>
        private Vector3 HeadAxis()
        {
            string s = (_scoutHeadAxis.Value ?? "y").Trim().ToLowerInvariant();
            if (s == "x") return Vector3.right;
            if (s == "z") return Vector3.forward;
            return Vector3.up;
        }

        private static bool NetworkServerActive()
        {
            // A throw while reading NetworkServer.active counts as "not the server".
            try { return NetworkServer.active; } catch { return false; }
        }

        /// <summary>
        /// Needs exactly three comma-separated parts, each parsed with the invariant culture, so
        /// the decimal mark is always ".". For example, "1.5, 2, -3" parses, while "1,5,2,3" has
        /// four parts and fails. On failure v stays Vector3.zero and false is returned.
        /// </summary>
        private static bool TryParseVector(string s, out Vector3 v)
        {
            v = Vector3.zero;
            if (string.IsNullOrWhiteSpace(s)) return false;
            string[] p = s.Split(',');
            if (p.Length != 3) return false;
            float x, y, z;
            if (!float.TryParse(p[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out x)) return false;
            if (!float.TryParse(p[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out y)) return false;
            if (!float.TryParse(p[2].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out z)) return false;
            v = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Log format with two decimals, brackets and spaces. The invariant culture keeps "." as
        /// the decimal mark.
        /// </summary>
        private static string Fmt(Vector3 v)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", v.x, v.y, v.z);
        }

        /// <summary>
        /// Same two-decimal values without brackets or spaces, matching what TryParseVector
        /// accepts. A comma decimal mark from the current culture would break its comma split.
        /// </summary>
        private static string Cfg(Vector3 v)
        {
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:F2},{1:F2},{2:F2}", v.x, v.y, v.z);
        }

    }

    /// <summary>
    /// Hooks shaped for Harmony (__instance and __result parameters) that hand the map menu over to
    /// the mod instance.
    /// </summary>
    internal static class LabyrinthPatches
    {
        public static void UpdateMapListPostfix(MenuHandlerMaps __instance)
        {
            var mod = Wave5Mod.Instance;
            if (mod == null) return;
            // Adds the Labyrinth entry first and decorates its label second, in that order, on
            // every list update.
            mod.AddLabyrinthToList(__instance);
            mod.DecorateLabyrinthLabel(__instance);
        }

        public static void SelectedLevelsPostfix(MenuHandlerMaps __instance, Il2CppSystem.Collections.Generic.List<string> __result)
        {
            // __result is the list the patched method returned; it is passed on together with the
            // menu.
            Wave5Mod.Instance?.FixSelectedLevels(__instance, __result);
        }

        /// <summary>
        /// As a Harmony prefix, returning false skips the original start method. Without a mod
        /// instance it returns true, so the start goes ahead unchanged.
        /// </summary>
        public static bool BlockStartPrefix()
        {
            var mod = Wave5Mod.Instance;
            return mod == null || mod.AllowStart();
        }
    }

    internal static class LabyrinthLoadingPatch
    {
        /// <summary>
        /// Runs after the patched load-screen method and passes its handler on; it does nothing
        /// when no mod instance exists.
        /// </summary>
        public static void Postfix(Il2CppGB.Core.Loading.LoadScreenDisplayHandler __instance)
        {
            Wave5Mod.Instance?.OnLoadSubTitle(__instance);
        }
    }
}
