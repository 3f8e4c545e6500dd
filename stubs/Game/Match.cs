// Stand-in for the game's match side (not the real one): game manager, game modes (Waves plays its level's waves), spawn list, singletons, football, grabbables, scene fog.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameStandIn;
using Il2CppFemur;
using Il2CppGB.Core;
using Il2CppGB.Game.Data;
using Il2CppGB.Gamemodes;
using Il2CppGB.UI.Game;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Il2CppGB.Gamemodes
{
    public enum GameModeEnum { Melee, Gang, Waves, Football, Towerdefense }
}

namespace Il2CppGB.Game
{
    public class GameManagerNew : MonoBehaviour
    {
        public enum GameState { Loading, GameStarted, Active, GameOver = 4 }
        public enum GameType { Local, LocalServer }

        private static GameManagerNew _instance;
        public static GameManagerNew Instance => _instance == null ? null : _instance;

        public GameState CurrentState = GameState.Loading;
        public GameType CurrentGameType = GameType.Local;
        public GameMode ActiveGameMode;

        private void Awake() => _instance = this;
        private void OnDestroy() { if (ReferenceEquals(_instance, this)) _instance = null; }

        public void SpawnWinnerConfetti()
        {
            GameObject item = Global.Instance?.SceneLoader?.SpawnList?.WinItem;
            if (item != null) World.SpawnObject(item, World.PlayersCentre() + Vector3.up * 3f, Quaternion.identity);
        }
    }

    public class GameMode : MonoBehaviour
    {
        public GameModeEnum ModeType;
    }

    // Waves: after Init the level's waves are played in order; each begins with its message, its beasts
    // arrive a few a second, and when they are all dead the next one follows. After the last the match is over.
    public class GameMode_Waves : GameMode
    {
        private enum Phase { Between = 1, Spawning, Fighting, Done }

        public WavesData _waveInfomation;
        public int _roundCounter;
        private Phase _phase;
        private float _nextAt;
        private Wave _current;
        private readonly List<int> _queue = new List<int>();
        private readonly List<Actor> _beasts = new List<Actor>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Init()
        {
            ModeType = GameModeEnum.Waves;
            _waveInfomation = World.WavesForCurrentMap();
            _roundCounter = 0;
            _queue.Clear(); _beasts.Clear(); _current = null;
            _phase = Phase.Between;
            _nextAt = Time.time + 3f;
        }

        public void SpawnAdditionalDebugAI(int type) => SpawnType(type);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendMessage(string message, Vector2 offset, Color colour) => GameModeUtils.SendMessage(message, offset, colour);

        private Actor SpawnType(int type)
        {
            Il2CppSystem.Collections.Generic.List<GameObject> prefs = _waveInfomation != null ? _waveInfomation.beastTypePref : null;
            if (prefs == null || type < 0 || type >= prefs.Count || prefs[type] == null) return null;
            return World.SpawnBeast(prefs[type], World.NearPlayers(), Quaternion.identity, true);
        }

        private void Update()
        {
            GameManagerNew gm = GameManagerNew.Instance;
            if (gm == null || gm.CurrentState != GameManagerNew.GameState.Active || _waveInfomation == null || Time.time < _nextAt) return;
            switch (_phase)
            {
                case Phase.Between:
                    if (_roundCounter >= _waveInfomation.levelWaves.Count)
                    {
                        _phase = Phase.Done;
                        gm.CurrentState = GameManagerNew.GameState.GameOver;
                        return;
                    }
                    _current = _waveInfomation.levelWaves[_roundCounter];
                    _beasts.Clear(); _queue.Clear();
                    if (_current?.beasts != null) foreach (BeastSetup b in _current.beasts) if (b != null) _queue.Add(b.type);
                    if (_current != null) SendMessage(_current.beginCode, Vector2.zero, _current.beginColour);
                    _phase = Phase.Spawning;
                    break;
                case Phase.Spawning:
                    if (_queue.Count > 0)
                    {
                        Actor a = SpawnType(_queue[0]);
                        _queue.RemoveAt(0);
                        if (a != null) _beasts.Add(a);
                        _nextAt = Time.time + 0.4f;
                    }
                    if (_queue.Count == 0) _phase = Phase.Fighting;
                    break;
                case Phase.Fighting:
                    foreach (Actor a in _beasts) if (a != null && a.actorState != Actor.ActorState.Dead) return;
                    if (_current != null && !string.IsNullOrEmpty(_current.endCode)) SendMessage(_current.endCode, Vector2.zero, _current.endColour);
                    _roundCounter++;
                    _phase = Phase.Between;
                    _nextAt = Time.time + 2.5f;
                    break;
            }
        }
    }

    public class FootballGoal : MonoBehaviour
    {
    }
}

namespace Il2CppGB.Game.Data
{
    // A level's waves and the beast prefabs they pick from (kept between matches as level data).
    public class WavesData : ScriptableObject
    {
        public Il2CppSystem.Collections.Generic.List<Wave> levelWaves = new Il2CppSystem.Collections.Generic.List<Wave>();
        public Il2CppSystem.Collections.Generic.List<GameObject> beastTypePref = new Il2CppSystem.Collections.Generic.List<GameObject>();
    }

    public class Wave : Il2CppSystem.Object
    {
        public Il2CppSystem.Collections.Generic.List<BeastSetup> beasts = new Il2CppSystem.Collections.Generic.List<BeastSetup>();
        public string beginCode = "";
        public Color beginColour = Color.white;
        public string endCode = "";
        public Color endColour = Color.white;
    }

    public class BeastSetup : Il2CppSystem.Object
    {
        public int type;
    }
}

namespace Il2CppGB.UI.Game
{
    public static class GameModeUtils
    {
        // The big message in the middle of the screen.
        public static void SendMessage(string message, Vector2 offset, Color colour) => World.RaiseScreen(message);
    }
}

namespace Il2CppGB.Data.Loading
{
    public class SpawnList : ScriptableObject
    {
        public enum SpawnType { Actor, Object }

        public class SpawnInfo : Il2CppSystem.Object
        {
            public SpawnType Type;
            public GameObject Item;
            public Vector3 Offset;
            public bool RandomRotate;
        }

        public Il2CppReferenceArray<SpawnInfo> Spawnables = new Il2CppReferenceArray<SpawnInfo>(0);
        public GameObject WinItem;
    }
}

namespace Il2CppGB.Core
{
    public class Global : Il2Cpp.MonoSingleton<Global>
    {
        public Il2CppGB.Core.Loading.SceneLoader SceneLoader;
    }
}

namespace Il2Cpp
{
    public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
    {
        private static T _instance;

        public static T Instance
        {
            get
            {
                if (_instance == null) _instance = FindObjectOfType<T>();
                return _instance == null ? null : _instance;
            }
        }

        public static bool HasInstance() => Instance != null;
    }

    public class GlobalManager : MonoBehaviour
    {
        private static GlobalManager _i;
        public static GlobalManager I => _i == null ? (_i = FindObjectOfType<GlobalManager>()) : _i;
        public bool paused;
    }

    public class Football : MonoBehaviour { }

    public class InteractableObject : MonoBehaviour
    {
        public enum Priority { LOW, Prop, Trap }
        public enum Grab { BOTH = 3 }
        public enum Damage { WEAK = 1, STRONG }
    }

    // What a beast can grab on an object, and how it behaves.
    public class InteractableObjectData : ScriptableObject
    {
        public GameObject target;
        public Collider mainCollider;
        public InteractableObject.Priority priority;
        public InteractableObject.Grab grab;
        public InteractableObject.Damage damage;
        public Rigidbody body;

        public static InteractableObjectData CreateInstance(GameObject gameObject, Collider mainCollider, InteractableObject.Priority priority,
            InteractableObject.Grab grab, InteractableObject.Damage damage, bool isTwoHanded, Transform grabTransform, Rigidbody rigidbody,
            Il2CppReferenceArray<Collider> colliders, bool canBeThrown, bool isClimbable, bool isWeapon, bool isBreakable, Transform handPoint,
            bool snapToHand, bool ignoreGrabRotation, Transform leftHandPoint, Transform rightHandPoint, GameObject onGrabEffect, GameObject onReleaseEffect)
        {
            if (gameObject == null) return null;
            var data = CreateInstance<InteractableObjectData>();
            data.target = gameObject; data.mainCollider = mainCollider; data.priority = priority;
            data.grab = grab; data.damage = damage; data.body = rigidbody;
            return data;
        }
    }

    public class InteractableObjectManager : MonoSingleton<InteractableObjectManager>
    {
        private readonly List<InteractableObjectData> _data = new List<InteractableObjectData>();

        public void RegisterInteractableObjectData(InteractableObjectData data) { if (data != null && !_data.Contains(data)) _data.Add(data); }
        public void UnregisterInteractableData(InteractableObjectData data) => _data.Remove(data);
    }

    // The distance-fog pass of the renderer: it keeps the settings it draws with.
    public class OpaqueSurfaceFogRendererFeature : ScriptableObject
    {
        public OpaqueSurfaceFogSettings current;

        public struct OpaqueSurfaceFogSettings
        {
            public Color skyColor;
            public Color fogColor;
            public float fogLightScatterIntensity;
        }

        public void UpdateSettings(OpaqueSurfaceFogSettings settings) => current = settings;
    }

    public class OpaqueSurfaceFogSceneSettings : MonoBehaviour
    {
        public OpaqueSurfaceFogRendererFeature rendererFeature;
        public OpaqueSurfaceFogRendererFeature.OpaqueSurfaceFogSettings settings;
    }
}
