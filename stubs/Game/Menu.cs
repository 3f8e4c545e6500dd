// Stand-in for the game's lobby menus and level loading (not the real ones): map menu, mode menu, scene loader, loading screen, localised text.
using System.Runtime.CompilerServices;
using GameStandIn;
using Il2CppGB.Core;
using Il2CppGB.Data.Loading;
using Il2CppGB.Gamemodes;
using Il2CppTMPro;
using UnityEngine;

namespace Il2CppGB.UI
{
    public class MenuHandlerGamemodes : MonoBehaviour
    {
        public GameModeEnum CurrentGamemode;
    }

    // The lobby's map chooser: the maps of the current mode, the selected one, its title on the label.
    public class MenuHandlerMaps : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<string> mapList = new Il2CppSystem.Collections.Generic.List<string>();
        public int currentMapIndex;
        public TextMeshProUGUI mapValueText;

        private GameModeEnum Mode
        {
            get
            {
                MenuHandlerGamemodes g = FindObjectOfType<MenuHandlerGamemodes>();
                return g != null ? g.CurrentGamemode : GameModeEnum.Melee;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateMapList()
        {
            mapList.Clear();
            foreach (string id in World.MapIdsFor(Mode)) mapList.Add(id);
            if (currentMapIndex < 0 || currentMapIndex >= mapList.Count) currentMapIndex = 0;
            UpdateText();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateText()
        {
            if (mapValueText == null) return;
            mapValueText.text = currentMapIndex >= 0 && currentMapIndex < mapList.Count ? World.Localise(mapList[currentMapIndex]) : "";
        }

        public void MenuMove(int step)
        {
            int n = mapList.Count;
            if (n == 0) return;
            currentMapIndex = ((currentMapIndex + step) % n + n) % n;
            UpdateText();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Il2CppSystem.Collections.Generic.List<string> GetSelectedLevels()
        {
            var levels = new Il2CppSystem.Collections.Generic.List<string>();
            if (currentMapIndex >= 0 && currentMapIndex < mapList.Count) levels.Add(mapList[currentMapIndex]);
            return levels;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartGame()
        {
            Il2CppSystem.Collections.Generic.List<string> levels = GetSelectedLevels();
            if (levels == null || levels.Count == 0) return;
            Global.Instance?.SceneLoader?.LoadLevel(levels[0], Mode);
        }
    }
}

namespace Il2CppGB.Core.Loading
{
    // A text whose string comes from the localisation table by key; rewritten every frame while enabled.
    public class LocalizedText : MonoBehaviour
    {
        public string key = "";

        public void RefreshString()
        {
            TMP_Text t = GetComponentInChildren<TMP_Text>(true);
            if (t != null) t.text = World.Localise(key);
        }

        private void Update() => RefreshString();
    }

    public class SceneLoader : MonoBehaviour
    {
        public SpawnList SpawnList;

        // Puts up the loading screen for a level; the level loads when the screen is done.
        public void LoadLevel(string level, GameModeEnum mode)
        {
            if (!World.IsLevel(level) || LoadScreenDisplayHandler.Current != null) return;
            var go = new GameObject("LoadingScreen");
            DontDestroyOnLoad(go);
            go.AddComponent<Canvas>();
            var sub = new GameObject("SubTitle");
            sub.transform.SetParent(go.transform, false);
            var text = new GameObject("Text");
            text.transform.SetParent(sub.transform, false);
            TextMeshProUGUI tmp = text.AddComponent<TextMeshProUGUI>();
            tmp.font = World.BoldFont;
            var screen = go.AddComponent<LoadScreenDisplayHandler>();
            screen.level = level;
            screen.mode = mode;
            screen._subTitle = sub.AddComponent<LocalizedText>();
            LoadScreenDisplayHandler.Current = screen;
            screen.SelectSubTitle();
        }
    }

    // The loading screen: a subtitle with the level's title, up for some frames, then the level loads.
    public class LoadScreenDisplayHandler : MonoBehaviour
    {
        internal static LoadScreenDisplayHandler Current;

        public LocalizedText _subTitle;
        public string level;
        public GameModeEnum mode;
        public int framesShown = 10;
        private int _frames;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SelectSubTitle()
        {
            if (_subTitle == null) return;
            _subTitle.key = level;
            _subTitle.RefreshString();
        }

        internal string Drawn => _subTitle != null ? _subTitle.GetComponentInChildren<TMP_Text>(true)?.text : null;

        private void Update()
        {
            if (++_frames < framesShown) return;
            World.FinishLoading(level, mode);
            Destroy(gameObject);
        }

        private void LateUpdate() => World.NoteLoadingTitle(Drawn);

        private void OnDestroy() { if (ReferenceEquals(Current, this)) Current = null; }
    }
}
