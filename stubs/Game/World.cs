// Stand-in for the game itself (not the real one): boots the persistent game objects, opens the lobby, runs local matches, and answers the host's commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Il2Cpp;
using Il2CppFemur;
using Il2CppGB.Core;
using Il2CppGB.Core.Loading;
using Il2CppGB.Game;
using Il2CppGB.Game.Data;
using Il2CppGB.Gamemodes;
using Il2CppGB.Networking.Components.Client;
using Il2CppGB.Networking.Components.Server;
using Il2CppGB.Networking.Objects;
using Il2CppGB.UI;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace GameStandIn
{
    public static class World
    {
        // The big on-screen message (GameModeUtils.SendMessage), as the player reads it.
        public static event Action<string> Screen;

        private static readonly List<(int Number, Actor Actor)> _beasts = new List<(int, Actor)>();
        private static readonly Dictionary<string, WavesData> _waves = new Dictionary<string, WavesData>();
        private static readonly List<Joint> _hits = new List<Joint>();
        private static int _nextNumber, _unloadIn;
        private static MapInfo _map;
        private static string _loadingTitle = "";

        internal static TMP_FontAsset BoldFont { get; private set; }
        internal static float GroundY => _map != null ? _map.Centre.y : 0f;

        // ---------------------------------------------------------------- boot

        public static void Boot()
        {
            _beasts.Clear(); _waves.Clear(); _hits.Clear(); _map = null; _loadingTitle = ""; _nextNumber = 0; _unloadIn = 0;
            LoadScreenDisplayHandler.Current = null;
            NetworkServer.Shutdown();
            SceneManager.LoadScene("Menu");
            Maps.CreateAssets();
            BoldFont = Maps.Bold;

            var global = new GameObject("Global");
            Object.DontDestroyOnLoad(global);
            global.AddComponent<Global>().SceneLoader = global.AddComponent<SceneLoader>();
            global.GetComponent<SceneLoader>().SpawnList = Maps.SpawnList;
            var manager = new GameObject("GlobalManager");
            Object.DontDestroyOnLoad(manager);
            manager.AddComponent<GlobalManager>();
            manager.AddComponent<WorldDriver>();
        }

        // ---------------------------------------------------------------- lobby

        public static string OpenLobby(string mode)
        {
            GameModeEnum m = ParseMode(mode);
            LeaveMatch();
            SceneManager.LoadScene("Lobby");
            var canvas = new GameObject("Canvas");
            canvas.AddComponent<Canvas>();
            ((RectTransform)canvas.transform).sizeDelta = new Vector2(1920f, 1080f);
            var modes = new GameObject("GamemodeMenu");
            modes.transform.SetParent(canvas.transform, false);
            modes.AddComponent<MenuHandlerGamemodes>().CurrentGamemode = m;
            var maps = new GameObject("MapMenu");
            maps.transform.SetParent(canvas.transform, false);
            MenuHandlerMaps handler = maps.AddComponent<MenuHandlerMaps>();
            var label = new GameObject("MapValue");
            label.transform.SetParent(maps.transform, false);
            TextMeshProUGUI text = label.AddComponent<TextMeshProUGUI>();
            text.font = BoldFont;
            text.alignment = TextAlignmentOptions.Center;
            text.rectTransform.sizeDelta = new Vector2(420f, 60f);
            handler.mapValueText = text;
            handler.UpdateMapList();
            return ShowLabel();
        }

        public static string MenuMove(int step)
        {
            MenuHandlerMaps h = Object.FindObjectOfType<MenuHandlerMaps>();
            if (h == null) return "";
            h.MenuMove(step);
            return ShowLabel();
        }

        public static bool StartFromMenu()
        {
            MenuHandlerMaps h = Object.FindObjectOfType<MenuHandlerMaps>();
            if (h == null || Loading) return false;
            h.StartGame();
            return Loading;
        }

        public static bool Loading => LoadScreenDisplayHandler.Current != null;

        public static string LoadingTitle => Loading ? LoadScreenDisplayHandler.Current.Drawn ?? _loadingTitle : _loadingTitle;

        internal static void NoteLoadingTitle(string text) { if (text != null) _loadingTitle = text; }

        internal static void FinishLoading(string level, GameModeEnum mode)
        {
            MapInfo m = Maps.Find(level);
            if (m != null) StartMatch(m, mode, 2);
        }

        // The map label, then every other text and image shown on the menu's canvas.
        public static string ShowLabel()
        {
            MenuHandlerMaps h = Object.FindObjectOfType<MenuHandlerMaps>();
            if (h == null) return "";
            var lines = new List<string>();
            TextMeshProUGUI label = h.mapValueText;
            if (label != null) lines.Add(label.text);
            Canvas canvas = h.GetComponentInParent<Canvas>();
            GameObject root = canvas != null ? canvas.gameObject : h.gameObject;
            foreach (TextMeshProUGUI t in root.GetComponentsInChildren<TextMeshProUGUI>())
                if (t != label && t.enabled && !string.IsNullOrEmpty(t.text)) lines.Add(t.text);
            foreach (Image img in root.GetComponentsInChildren<Image>())
                if (img.enabled && img.sprite != null) lines.Add("[image " + img.gameObject.name + "]");
            return string.Join("\n", lines);
        }

        // ---------------------------------------------------------------- matches

        public static void StartMatch(string map, string mode, int players)
        {
            MapInfo m = Maps.Find(map) ?? throw new ArgumentException("unknown map '" + map + "'");
            StartMatch(m, ParseMode(mode), players);
        }

        private static void StartMatch(MapInfo m, GameModeEnum mode, int players)
        {
            LeaveMatch();
            _map = m;
            SceneManager.LoadScene(m.Scene);
            Maps.BuildScene(m);
            var gmGo = new GameObject("GameManager");
            GameManagerNew gm = gmGo.AddComponent<GameManagerNew>();
            gm.CurrentGameType = GameManagerNew.GameType.Local;
            gm.CurrentState = GameManagerNew.GameState.GameStarted;
            GameMode gameMode = mode == GameModeEnum.Waves ? gmGo.AddComponent<GameMode_Waves>() : gmGo.AddComponent<GameMode>();
            gameMode.ModeType = mode;
            gm.ActiveGameMode = gameMode;
            NetworkServer.Listen();
            var net = new GameObject("NetworkManager");
            net.AddComponent<GBServerItemSpawner>();
            net.AddComponent<GBClientItemSpawnInterface>();
            new GameObject("InteractableObjectManager").AddComponent<InteractableObjectManager>();
            int count = Math.Max(1, players);
            for (int i = 0; i < count; i++)
            {
                Actor a = SpawnBeast(Maps.HumanPrefab, m.Centre + new Vector3((i - (count - 1) / 2f) * 1.5f, 0f, 0f), Quaternion.identity, false);
                a.gameObject.name = "Player " + (i + 1);
            }
            if (gameMode is GameMode_Waves waves) waves.Init();
            gm.CurrentState = GameManagerNew.GameState.Active;
        }

        // The game manager goes at once; the map stays a few frames more (the results) and then unloads.
        public static void EndMatch()
        {
            GameManagerNew gm = GameManagerNew.Instance;
            if (gm == null && _map == null) return;
            NetworkServer.Shutdown();
            if (gm != null) Object.DestroyImmediate(gm.gameObject);
            _unloadIn = 3;
        }

        internal static void Tick()
        {
            if (_unloadIn <= 0 || --_unloadIn > 0) return;
            LeaveMatch();
            SceneManager.LoadScene("Menu");
        }

        private static void LeaveMatch()
        {
            _unloadIn = 0;
            NetworkServer.Shutdown();
            Maps.RemoveNav();
            _beasts.Clear();
            _hits.Clear();
            _nextNumber = 0;
            _map = null;
        }

        internal static WavesData WavesForCurrentMap()
        {
            string id = _map != null ? _map.Id : "";
            if (!_waves.TryGetValue(id, out WavesData wd)) _waves[id] = wd = Maps.NewWaves();
            return wd;
        }

        // ---------------------------------------------------------------- spawning

        internal static Actor SpawnBeast(GameObject prefab, Vector3 position, Quaternion rotation, bool ai)
        {
            if (prefab == null || prefab.GetComponent<Actor>() == null) return null;
            GameObject go = Object.Instantiate(prefab, position, rotation);
            if (!go.activeSelf) go.SetActive(true);
            Actor a = go.GetComponent<Actor>();
            int index = _nextNumber++;
            a.ControlledBy = ai ? Actor.ControlledTypes.AI : Actor.ControlledTypes.Human;
            a.actorState = Actor.ActorState.Alive;
            NetBeast net = go.GetComponent<NetBeast>();
            if (net != null) net.colourIndex = index;
            Color c = BeastColours.ColourOf(index);
            a.UserSelectableColor = c;
            a.CostumeColor = c;
            a.primaryColor = c;
            _beasts.Add((index + 1, a));
            foreach (NameBarHandler bar in go.GetComponentsInChildren<NameBarHandler>(true)) bar.UpdateBeastInfo();
            return a;
        }

        internal static GameObject SpawnObject(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (prefab == null) return null;
            GameObject go = Object.Instantiate(prefab, position, rotation);
            if (!go.activeSelf) go.SetActive(true);
            return go;
        }

        private static IEnumerable<Actor> Living(bool ai)
            => _beasts.Select(b => b.Actor).Where(a => a != null && a.IsAI == ai && a.actorState != Actor.ActorState.Dead);

        internal static Vector3 PlayersCentre()
        {
            var feet = Living(false).Select(a => a.transform.position).ToList();
            if (feet.Count == 0) return _map != null ? _map.Centre : Vector3.zero;
            Vector3 sum = Vector3.zero;
            foreach (Vector3 p in feet) sum += p;
            return sum / feet.Count;
        }

        // A spot on the ground a few metres from the players.
        internal static Vector3 NearPlayers()
        {
            Vector3 c = PlayersCentre();
            float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f), r = UnityEngine.Random.Range(3f, 5f);
            return new Vector3(c.x + Mathf.Cos(angle) * r, GroundY, c.z + Mathf.Sin(angle) * r);
        }

        // ---------------------------------------------------------------- host commands

        public static int Kill(bool ai)
        {
            int n = 0;
            foreach (StatusHandeler sh in Object.FindObjectsOfType<StatusHandeler>())
            {
                Actor a = sh.actor;
                if (a == null || a.IsAI != ai || a.actorState != Actor.ActorState.Alive) continue;
                sh.Kill();
                if (a.actorState != Actor.ActorState.Alive) n++;
            }
            return n;
        }

        // The named object's joint carries the force for one frame.
        public static void Hit(string objectName, float newtons)
        {
            GameObject go = GameObject.Find(objectName);
            Joint j = go != null ? go.GetComponent<Joint>() : null;
            if (j == null) return;
            j.currentForce = new Vector3(newtons, 0f, 0f);
            _hits.Add(j);
        }

        internal static void ClearHits()
        {
            foreach (Joint j in _hits) if (j != null) j.currentForce = Vector3.zero;
            _hits.Clear();
        }

        public static void SetPaused(bool on)
        {
            GlobalManager gm = GlobalManager.I;
            if (gm != null) gm.paused = on;
            Time.timeScale = on ? 0f : 1f;
        }

        public static string ShowObjects(string root)
        {
            GameObject r = GameObject.Find(root);
            if (r == null) return "";
            var counts = new SortedDictionary<string, int>(StringComparer.Ordinal);
            foreach (Transform t in r.GetComponentsInChildren<Transform>(true))
            {
                if (t == r.transform) continue;
                counts.TryGetValue(t.name, out int n);
                counts[t.name] = n + 1;
            }
            return string.Join("\n", counts.Select(kv => kv.Key + " x" + kv.Value));
        }

        public static string ShowBeasts()
        {
            var lines = new List<string>();
            foreach (var (n, a) in _beasts)
            {
                if (a == null) continue;
                Vector3 c = Centre(a);
                lines.Add(string.Format(CultureInfo.InvariantCulture, "#{0} {1} {2} ({3:F2}, {4:F2}, {5:F2})", n, a.IsAI ? "ai" : "human",
                    a.actorState == Actor.ActorState.Alive ? "alive" : "dead", c.x, c.y, c.z));
            }
            return string.Join("\n", lines);
        }

        // Moves the whole body, every part by the same amount, so its centre lands on the point (at rest).
        public static void MoveBeast(int number, Vector3 point)
        {
            Actor a = _beasts.FirstOrDefault(b => b.Number == number).Actor;
            if (a == null) return;
            Rigidbody[] bodies = a.GetComponentsInChildren<Rigidbody>(true).ToArray();
            Vector3 delta = point - Centre(a);
            Vector3[] at = bodies.Select(b => b.position).ToArray();
            a.transform.position += delta;
            for (int i = 0; i < bodies.Length; i++)
            {
                bodies[i].position = at[i] + delta;
                bodies[i].velocity = Vector3.zero;
                bodies[i].angularVelocity = Vector3.zero;
            }
        }

        public static string ShowNameBars()
        {
            var lines = new List<string>();
            foreach (var (n, a) in _beasts)
            {
                NameBarHandler bar = a != null ? a.GetComponentInChildren<NameBarHandler>(true) : null;
                if (bar != null && bar.nameText != null) lines.Add("#" + n + " " + Drawn(bar.nameText.text));
            }
            return string.Join("\n", lines);
        }

        private static Vector3 Centre(Actor a)
        {
            Vector3 sum = Vector3.zero;
            int n = 0;
            foreach (Rigidbody rb in a.GetComponentsInChildren<Rigidbody>(true)) { sum += rb.position; n++; }
            return n > 0 ? sum / n : a.transform.position;
        }

        // ---------------------------------------------------------------- text

        internal static void RaiseScreen(string message) => Screen?.Invoke(Drawn(message));

        // Rich text as the player reads it: tags dropped, <noparse> content kept as written.
        internal static string Drawn(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var parts = Regex.Split(text, "(<noparse>.*?</noparse>)", RegexOptions.Singleline);
            return string.Concat(parts.Select(p => p.StartsWith("<noparse>") && p.EndsWith("</noparse>")
                ? p.Substring(9, p.Length - 19) : Regex.Replace(p, "<[^>]*>", "")));
        }

        internal static string Localise(string key) => Maps.Find(key)?.Title ?? key ?? "";
        internal static bool IsLevel(string id) => Maps.Find(id) != null;
        internal static IEnumerable<string> MapIdsFor(GameModeEnum mode) => Maps.All.Where(m => m.Modes.Contains(mode)).Select(m => m.Id);

        private static GameModeEnum ParseMode(string mode)
        {
            switch ((mode ?? "").Trim().ToLowerInvariant())
            {
                case "melee": return GameModeEnum.Melee;
                case "gang": return GameModeEnum.Gang;
                case "waves": return GameModeEnum.Waves;
                case "football": return GameModeEnum.Football;
                default: throw new ArgumentException("unknown mode '" + mode + "' (melee, gang, waves, football)");
            }
        }
    }

    // Engine-side upkeep: the ended match's map unloads; a hit's joint force lasts one frame.
    internal sealed class WorldDriver : MonoBehaviour
    {
        private void Update() => World.Tick();
        private void LateUpdate() => World.ClearHits();
    }
}
