using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Il2CppFemur;
using Il2CppGB.Core.Loading;
using Il2CppGB.Game;
using Il2CppGB.Gamemodes;
using Il2CppGB.UI;
using Il2CppTMPro;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Wave5Mod
{
    public sealed partial class Wave5Mod : MelonMod
    {
        // Panel under the map's title listing the bronze stars still required; its font size follows the label's.
        private void UpdateLabyrinthPanel(TextMeshProUGUI label, bool unlocked, int earned)
        {
            // The panel and its text are made by MakeLabyrinthUi; until then there is nothing to
            // fill.
            if (!Alive(_labPanel) || _labPanelText == null) return;
            string star = StarGlyph(label);
            var sb = new System.Text.StringBuilder();
            // An unlocked map shows no panel, so the text is never built in that case.
            if (unlocked) { _labPanel.gameObject.SetActive(false); return; }
            sb.Append("<color=#DDDDDD><b>BRONZE STARS REQUIRED</b></color>\n");
            // _uiBonus is the bonus map DecorateLabyrinthLabel last decorated; the Labyrinth is
            // the fallback when none has been recorded.
            var map = _uiBonus ?? _bLab;
            // earned is counted by the caller with the same HasBronze test, so 2 of 3 requirements
            // met reads "2 / 3".
            sb.Append("<size=140%><b><color=#CD7F32>").Append(earned).Append("</color> / ")
              .Append(map.Requirements.Length).Append("</b></size>\n");
            sb.Append("<size=70%><color=#999999>").Append(map.HowTo).Append("</color></size>");
            foreach (var req in map.Requirements)
            {
                // Item1 of a requirement is the text shown; Item2 is the stage key passed to the
                // star lookup.
                bool have = HasBronze(map, req.Item2);
                sb.Append('\n');
                sb.Append(have ? "<color=#CD7F32>" : "<color=#4A4A4A>").Append(star).Append("</color> ");
                sb.Append(have ? "<color=#FFFFFF>" : "<color=#8A8A8A>").Append(req.Item1).Append("</color>");
            }
            // The size is the title's size times the setting, clamped to 0.2–2, and never under 8.
            // A title of 40 with 0.5 gives 20; a setting of 5 is clamped to 2, giving 80; a title
            // of 10 with 0.2 gives 2, raised to 8.
            _labPanelText.fontSize = Mathf.Max(8f, label.fontSize * Mathf.Clamp(_labPanelSize.Value, 0.2f, 2f));
            _labPanelText.text = sb.ToString();
            // Measured after the font size and text are set, so the box fits the new text.
            Vector2 size = _labPanelText.GetPreferredValues(_labPanelText.text);
            float pad = _labPanelText.fontSize * .8f;
            // Padding is 0.8 of a font size on each side and 0.7 above and below. At font 20 the
            // pad is 16, so 32 is added to the width and 22.4 to the height.
            _labPanel.sizeDelta = new Vector2(size.x + pad * 2f, size.y + pad * 1.4f);
            _labPanel.gameObject.SetActive(true);
            // The last sibling is drawn over the label's other siblings.
            _labPanel.SetAsLastSibling();
            // Placed at once, so the panel never shows a frame at its old position.
            FollowLabyrinthPanel();
        }

        /// <summary>
        /// Runs each frame: keeps the panel on the title while a bonus map is selected and hides
        /// the lock and panel once the menu moves to another map.
        /// </summary>
        private void TickLabyrinthUi()
        {
            // Nothing to do before a map menu has been decorated, or when neither UI object
            // exists.
            if (_labHandler == null || (!Alive(_labPanel) && !Alive(_labLock))) return;
            // The title is gone, so the menu has closed: the UI is hidden and the handler
            // forgotten until the next decoration.
            if (!Alive(_labLabel)) { HideLabyrinthUi(); _labHandler = null; return; }
            bool bonus = false;
            try
            {
                // An inactive menu counts as no bonus selection, so the UI is hidden.
                if (_labHandler != null && _labHandler.gameObject != null && _labHandler.gameObject.activeInHierarchy)
                {
                    var list = _labHandler.mapList;
                    int index = _labHandler.currentMapIndex;
                    // The index is range-checked because it can point outside the list while the
                    // list is being refilled.
                    bonus = list != null && index >= 0 && index < list.Count && IsBonusNorm(Norm(list[index]));
                }
            }
            catch { _labHandler = null; }
            if (!bonus) { HideLabyrinthUi(); return; }
            FollowLabyrinthPanel();
        }

        /// <summary>
        /// Puts the panel under the bottom of the title's text, turned like the title and scaled to
        /// match it.
        /// </summary>
        private void FollowLabyrinthPanel()
        {
            if (!Alive(_labPanel) || !Alive(_labLabel)) return;
            try
            {
                var offset = new Vector2(0f, -15f);
                // The setting holds "x,y". A third component of 0 is appended before
                // TryParseVector, and only x and y are used. If parsing fails, the default of 15
                // units below the title stays.
                var configured = (_labPanelOffset.Value ?? "").Trim();
                if (configured.Split(',').Length == 2) configured += ",0";
                if (TryParseVector(configured, out var c)) offset = new Vector2(c.x, c.y);
                var rect = _labLabel.rectTransform; var bounds = _labLabel.textBounds;
                // Bottom of this map's own title text, not just the preferred line height.
                var localPoint = new Vector3(bounds.center.x + offset.x, bounds.min.y + offset.y, 0f);
                // Empty text bounds, before TextMeshPro has laid out the text, fall back to the
                // bottom centre of the label's rect.
                if (bounds.size.x <= 0f) localPoint = new Vector3(rect.rect.center.x + offset.x, rect.rect.yMin + offset.y, 0f);
                // The point is in the label's local space, so TransformPoint turns it into a world
                // position for the panel.
                _labPanel.position = rect.TransformPoint(localPoint);
                _labPanel.rotation = rect.rotation;
                var parent = _labPanel.parent; var ls = rect.lossyScale;
                var ps = parent != null ? parent.lossyScale : Vector3.one;
                // The panel takes the label's world scale relative to its own parent. With the
                // label at lossy x 2 and the parent at 1, the local scale becomes 2. A parent
                // scale of 0 leaves the scale at 1.
                float factor = ps.x != 0f ? ls.x / ps.x : 1f;
                _labPanel.localScale = new Vector3(factor, factor, 1f);
            }
            catch { }
        }

        /// <summary>
        /// Draws a white 48×64 padlock once and caches it. The alpha is the coverage, so the Image
        /// colour tints the lock.
        /// </summary>
        private Sprite LockSprite()
        {
            if (_lockSprite != null) return _lockSprite;
            int w = 48, h = 64;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear; tex.wrapMode = TextureWrapMode.Clamp;
            var clear = new Color(1, 1, 1, 0);
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++)
            {
                // Rounded body, shackle above its top edge, then a keyhole punched through the body.
                float px = x + .5f, py = y + .5f;
                float cov = 0f;
                // The body is a rounded box: the pixel's distance to the rectangle x 9–39, y 8–32,
                // with a radius of 6. The +0.5 gives a one-pixel soft edge. For the pixel at (4.5,
                // 20.5) the distance is 4.5, so 6 − 4.5 + 0.5 = 2, clamped to full coverage.
                float arcX = Mathf.Clamp(px, 9f, 39f), arcY = Mathf.Clamp(py, 8f, 32f);
                cov = Mathf.Max(cov, Mathf.Clamp01(6f - Vector2.Distance(new Vector2(px, py), new Vector2(arcX, arcY)) + .5f));
                // The shackle is a band between radii 9.5 and 15.5 around (24, 46). Above that
                // centre it is an arc. Between y 36 and 46 it becomes two straight legs at the
                // same horizontal distances.
                float hx = px - 24f, hy = py - 46f;
                float hd = Mathf.Sqrt(hx * hx + hy * hy);
                if (hy >= 0f) cov = Mathf.Max(cov, Mathf.Clamp01(Mathf.Min(hd - 9.5f, 15.5f - hd)));
                else if (py > 36f) cov = Mathf.Max(cov, Mathf.Clamp01(Mathf.Min(Mathf.Abs(hx) - 9.5f, 15.5f - Mathf.Abs(hx))));
                // The keyhole is a circle with a squared radius of 20 (about 4.5) at (24, 23),
                // plus a slot 3.6 wide reaching down to y 13.
                float hole = (px - 24f) * (px - 24f) + (py - 23f) * (py - 23f);
                if (hole < 20f || (Mathf.Abs(px - 24f) < 1.8f && py < 23f && py > 13f)) cov = 0f;
                tex.SetPixel(x, y, cov <= 0f ? clear : new Color(1, 1, 1, cov));
            }
            // Apply uploads the pixels set above to the texture.
            tex.Apply();
            // The pivot is centred, at 100 pixels per unit.
            _lockSprite = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(.5f, .5f), 100f);
            // DontUnloadUnusedAsset keeps the cached texture and sprite from being unloaded as
            // unused assets while _lockSprite still refers to them.
            try { tex.hideFlags = HideFlags.DontUnloadUnusedAsset; _lockSprite.hideFlags = HideFlags.DontUnloadUnusedAsset; } catch { }
            return _lockSprite;
        }

        // ------------ bonus maps in the lobby ------------

        // The Labyrinth's settings and bonus-map entry; the Stadium's come from InitStadium. Then the
        // lobby's map list, selected levels and start are patched so both can be picked and started.
        private void InitLabyrinth(MelonPreferences_Category cat)
        {
            // Modes lists the lobby modes whose map list shows the Labyrinth. A bronze star in
            // either star category counts for a requirement.
            _bLab = new BonusMap
            {
                Id = LabyrinthId, Norm = LabyrinthNorm, Upper = "LABYRINTH",
                Modes = new[] { GameModeEnum.Melee, GameModeEnum.Gang, GameModeEnum.Waves },
                Requirements = LabyrinthRequirements, StarCategories = new[] { "melee", "waves" },
                HowTo = "Beat Wave 5 on each map below.",
            };
            _bLab.Enabled = cat.CreateEntry("LabyrinthEnabled", true, "Labyrinth", "Show the Labyrinth bonus map in the lobby's map list.");
            _bLab.Unlock = cat.CreateEntry("LabyrinthUnlock", "", "Labyrinth unlock",
                "Empty = unlocked by a bronze star on each listed map. 'always' = unlocked from the start.");
            _bLab.StandIn = cat.CreateEntry("LabyrinthStandIn", "rooftop", "Labyrinth base map", "The map the Labyrinth room is built over.");
            _labStandIn = _bLab.StandIn;
            _labPanelOffset = cat.CreateEntry("LabyrinthPanelOffset", "0,-15", "Requirements panel offset",
                "x,y offset of the requirements panel from the bottom of the map title.");
            _labPanelSize = cat.CreateEntry("LabyrinthPanelSize", 0.5f, "Requirements panel size", "Panel text size as a share of the map title's (0.2-2).");
            // InitLabyrinthRoom also patches the loading-screen title. InitStadium must assign
            // _bStadium before the array below is built.
            InitLabyrinthRoom(cat);
            InitStadium(cat);
            _bonusMaps = new[] { _bLab, _bStadium };
            try
            {
                // AccessTools.Method returns null for a method it can't find. Each patch is
                // applied only when its method was found, and the log line reports which ones
                // were.
                var update = HarmonyLib.AccessTools.Method(typeof(MenuHandlerMaps), "UpdateMapList");
                var selected = HarmonyLib.AccessTools.Method(typeof(MenuHandlerMaps), "GetSelectedLevels");
                var start = HarmonyLib.AccessTools.Method(typeof(MenuHandlerMaps), "StartGame");
                if (update != null) HarmonyInstance.Patch(update, postfix: new HarmonyLib.HarmonyMethod(typeof(LabyrinthPatches), nameof(LabyrinthPatches.UpdateMapListPostfix)));
                if (selected != null) HarmonyInstance.Patch(selected, postfix: new HarmonyLib.HarmonyMethod(typeof(LabyrinthPatches), nameof(LabyrinthPatches.SelectedLevelsPostfix)));
                if (start != null) HarmonyInstance.Patch(start, prefix: new HarmonyLib.HarmonyMethod(typeof(LabyrinthPatches), nameof(LabyrinthPatches.BlockStartPrefix)));
                Log.Msg($"Patched the lobby for the bonus maps (map list={update != null}, selected levels={selected != null}, start={start != null}).");
            }
            catch (Exception ex) { Log.Error("Bonus maps: lobby patch failed: " + ex); }
        }

        /// <summary>
        /// Unity's overloaded null test also treats destroyed objects as null; any exception from
        /// the check counts as not alive.
        /// </summary>
        private static bool Alive(UnityEngine.Object o)
        {
            try { return o != null; } catch { return false; }
        }

        /// <summary>
        /// Compares normalised names, so it needs _bonusMaps from InitLabyrinth and a name already
        /// passed through Norm.
        /// </summary>
        private bool IsBonusNorm(string norm)
        {
            foreach (var b in _bonusMaps) if (b.Norm == norm) return true;
            return false;
        }

        // The enabled bonus map the menu has selected, or null.
        private BonusMap SelectedBonus(MenuHandlerMaps h)
        {
            // A missing handler, a missing list or an index out of range gives no selection.
            var list = h != null ? h.mapList : null;
            int i = h != null ? h.currentMapIndex : -1;
            if (list == null || i < 0 || i >= list.Count) return null;
            string n = Norm(list[i]);
            // A disabled bonus map is never selected, even if its id is still in the list.
            foreach (var b in _bonusMaps) if (b.Enabled.Value && b.Norm == n) return b;
            return null;
        }

        /// <summary>
        /// LookupStars returns star flags for a category and stage. The lowest bit is tested as
        /// bronze, and a bronze in any listed category is enough.
        /// </summary>
        private bool HasBronze(BonusMap map, string stage)
        {
            foreach (string cat in map.StarCategories)
                if ((LookupStars(cat, stage) & 1) != 0) return true;
            return false;
        }

        /// <summary>
        /// "always", in any case and with spaces trimmed, unlocks at once. Any other value needs
        /// bronze on every requirement, and an empty requirement list counts as unlocked.
        /// </summary>
        private bool Unlocked(BonusMap map)
        {
            if (string.Equals((map.Unlock.Value ?? "").Trim(), "always", StringComparison.OrdinalIgnoreCase)) return true;
            foreach (var req in map.Requirements)
                if (!HasBronze(map, req.Item2)) return false;
            return true;
        }

        /// <summary>
        /// The lobby's chosen mode. Melee is the fallback when no mode menu is found or reading it
        /// throws.
        /// </summary>
        private static GameModeEnum LobbyMode()
        {
            try
            {
                var mg = UnityEngine.Object.FindObjectOfType<MenuHandlerGamemodes>();
                if (mg != null) return mg.CurrentGamemode;
            }
            catch { }
            return GameModeEnum.Melee;
        }

        // After the game fills the map list, each enabled bonus map whose modes allow the lobby's
        // mode is added at its end.
        internal void AddLabyrinthToList(MenuHandlerMaps h)
        {
            try
            {
                var list = h != null ? h.mapList : null;
                if (list == null) return;
                GameModeEnum mode = LobbyMode();
                foreach (var b in _bonusMaps)
                {
                    // Skipped when disabled or when the lobby mode is not in the map's modes, for
                    // example any mode other than Melee, Gang or Waves for the Labyrinth.
                    if (!b.Enabled.Value || Array.IndexOf(b.Modes, mode) < 0) continue;
                    bool listed = false;
                    // Compared by normalised name, so a list that already holds the map gets no
                    // second entry however often this runs.
                    for (int i = 0; i < list.Count; i++) if (Norm(list[i]) == b.Norm) listed = true;
                    if (listed) continue;
                    list.Add(b.Id);
                    // The set logs each map and mode pair once per session.
                    if (_loggedLobbyIds.Add("bonus/" + b.Norm + "/" + mode)) Log.Msg($"{b.Id}: added to the {mode} map list.");
                }
            }
            catch (Exception ex) { if (_verbose.Value) Log.Warning("Bonus maps: map list: " + ex.Message); }
        }

        // On a selected bonus map the title shows its name, with a lock and the requirements panel
        // while it is locked; on any other map both are hidden.
        internal void DecorateLabyrinthLabel(MenuHandlerMaps h)
        {
            try
            {
                BonusMap bonus = SelectedBonus(h);
                TextMeshProUGUI label = h != null ? h.mapValueText : null;
                if (bonus == null || label == null) { HideLabyrinthUi(); return; }
                // These are remembered for TickLabyrinthUi and UpdateLabyrinthPanel, which use
                // them on later frames.
                _labHandler = h; _labLabel = label; _uiBonus = bonus;
                // The title shows the bonus map's display name instead of its id.
                label.text = bonus.Upper;
                bool unlocked = Unlocked(bonus);
                int earned = 0;
                foreach (var req in bonus.Requirements) if (HasBronze(bonus, req.Item2)) earned++;
                // The lock has to exist before its visibility is set on the next lines.
                MakeLabyrinthUi(label);
                _labLock.gameObject.SetActive(!unlocked);
                UpdateLabyrinthPanel(label, unlocked, earned);
            }
            catch (Exception ex) { if (_verbose.Value) Log.Warning("Bonus maps: label: " + ex.Message); }
        }

        // The lock left of the title and the (hidden) requirements panel, made once per label.
        private void MakeLabyrinthUi(TextMeshProUGUI label)
        {
            Transform parent = label.transform.parent;
            // The lock is made once and reused while it lives. It is a sibling of the title, so it
            // moves with the menu.
            if (!Alive(_labLock))
            {
                var go = new GameObject("Wave5Mod_LabLock");
                go.transform.SetParent(parent, false);
                _labLock = AddComp<Image>(go);
                _labLock.sprite = LockSprite();
                _labLock.preserveAspect = true;
                _labLock.raycastTarget = false;
            }
            var rect = label.rectTransform;
            float size = label.fontSize;
            // The lock stands one font size left of the title text, centred on it.
            _labLock.transform.position = rect.TransformPoint(new Vector3(label.textBounds.min.x - size * 0.8f, label.textBounds.center.y, 0f));
            // The 0.75 to 1 box matches the 48×64 sprite.
            _labLock.rectTransform.sizeDelta = new Vector2(size * 0.75f, size);
            if (!Alive(_labPanel))
            {
                var panel = new GameObject("Wave5Mod_LabPanel");
                panel.transform.SetParent(parent, false);
                var bg = AddComp<Image>(panel);
                bg.color = new Color(0f, 0f, 0f, 0.8f);
                bg.raycastTarget = false;
                _labPanel = bg.rectTransform;
                var textGo = new GameObject("Wave5Mod_LabPanelText");
                textGo.transform.SetParent(panel.transform, false);
                _labPanelText = AddComp<TextMeshProUGUI>(textGo);
                // The panel uses the title's font, so the star glyph and the text render in the
                // same face.
                _labPanelText.font = label.font;
                _labPanelText.richText = true;
                _labPanelText.alignment = TextAlignmentOptions.Center;
                _labPanelText.raycastTarget = false;
                // The panel starts hidden; UpdateLabyrinthPanel shows it only while the map is
                // locked.
                panel.SetActive(false);
            }
        }

        private void HideLabyrinthUi()
        {
            if (Alive(_labLock)) _labLock.gameObject.SetActive(false);
            if (Alive(_labPanel)) _labPanel.gameObject.SetActive(false);
        }

        // Prefix on the start: a locked bonus map is refused; otherwise the match is marked as the
        // bonus map (or as none) before the levels are read.
        internal bool AllowStart()
        {
            BonusMap bonus = null;
            try
            {
                // The first map menu whose selection is an enabled bonus map decides; errors leave
                // no bonus.
                foreach (var h in UnityEngine.Object.FindObjectsOfType<MenuHandlerMaps>())
                    if (h != null && (bonus = SelectedBonus(h)) != null) break;
            }
            catch { }
            // A false return refuses the start. The log names each requirement that still lacks
            // bronze.
            if (bonus != null && !Unlocked(bonus))
            {
                var missing = new List<string>();
                foreach (var req in bonus.Requirements) if (!HasBronze(bonus, req.Item2)) missing.Add(req.Item1);
                Log.Warning($"{bonus.Id} is locked: it needs a bronze star on {string.Join(", ", missing)}. Not starting.");
                return false;
            }
            // Both flags are set on every allowed start, so a start on an ordinary map clears
            // them.
            LabyrinthMatch = bonus != null && bonus == _bLab;
            StadiumMatch = bonus != null && bonus == _bStadium;
            LabyrinthStandInUsed = StadiumStandInUsed = null;
            _labWarnedScene = _stWarnedScene = _stWarnedGoals = false;
            return true;
        }

        // Postfix on the selected-levels call: a bonus map's id becomes its stand-in map, the map
        // setting names (matched like scene names) or, when empty, the first map in the list.
        internal void FixSelectedLevels(MenuHandlerMaps h, Il2CppSystem.Collections.Generic.List<string> levels)
        {
            if (levels == null) return;
            for (int i = 0; i < levels.Count; i++)
            {
                string n = Norm(levels[i]);
                BonusMap bonus = null;
                // If several bonus maps share a normalised name, the last one wins.
                foreach (var b in _bonusMaps) if (b.Norm == n) bonus = b;
                if (bonus == null) continue;
                string want = Norm(bonus.StandIn.Value);
                // With a configured name, that raw value is used when no list entry matches. With
                // an empty one, level stays null and the first non-bonus map in the list matches
                // below.
                string level = want.Length > 0 ? bonus.StandIn.Value : null;
                var list = h != null ? h.mapList : null;
                for (int k = 0; list != null && k < list.Count; k++)
                {
                    string id = Norm(list[k]);
                    if (id.Length == 0 || IsBonusNorm(id)) continue;
                    // An entry matches when it equals the wanted name, contains it, or is
                    // contained in it and is at least 4 characters long. For example, wanting
                    // "rooftop" picks an entry normalised to "rooftopday".
                    if (want.Length == 0 || id == want || id.Contains(want) || (want.Contains(id) && id.Length >= 4)) { level = list[k]; break; }
                }
                // With no level found, the bonus id stays in the list and is only warned about.
                if (level == null) { Log.Warning($"{bonus.Id}: no base map to start on."); continue; }
                levels[i] = level;
                if (bonus == _bLab) LabyrinthStandInUsed = level; else StadiumStandInUsed = level;
                Log.Msg($"{bonus.Id}: the match begins on its stand-in map '{level}'.");
            }
        }

        // ------------ loading screen title ------------

        private void InitLabyrinthLoading()
        {
            try
            {
                // SelectSubTitle is looked up by name; if it is missing, the log reports false and
                // the title is left alone.
                var m = HarmonyLib.AccessTools.Method(typeof(LoadScreenDisplayHandler), "SelectSubTitle", null, null);
                if (m != null) HarmonyInstance.Patch(m,
                    postfix: new HarmonyLib.HarmonyMethod(typeof(LabyrinthLoadingPatch).GetMethod("Postfix")));
                Log.Msg("Labyrinth: patched loading screen title=" + (m != null) + ".");
            }
            catch (Exception ex) { Log.Warning("Labyrinth: loading screen patch failed: " + ex.Message); }
        }

        /// <summary>
        /// The loading-screen title. Match flags come first. Before they are set, the first map
        /// menu with an unlocked bonus selected supplies it. Null leaves the game's own title.
        /// </summary>
        private string BonusLoadingName()
        {
            if (StadiumMatch) return StadiumId;
            if (LabyrinthMatch) return LabyrinthId;
            try
            {
                var handlers = UnityEngine.Object.FindObjectsOfType<MenuHandlerMaps>();
                for (int i = 0; i < handlers.Count; i++)
                {
                    var h = handlers[i];
                    if (h == null) continue;
                    var bonus = SelectedBonus(h);
                    if (bonus != null && Unlocked(bonus)) return bonus.Id;
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Like BonusLoadingName, but without the lobby fallback: only a started bonus match has a
        /// name.
        /// </summary>
        private string MatchName()
        {
            if (StadiumMatch) return StadiumId;
            if (LabyrinthMatch) return LabyrinthId;
            return null;
        }

        internal void OnLoadSubTitle(LoadScreenDisplayHandler h)
        {
            // Remembered so TickLoadingTitle can keep writing the title after this call.
            _loadScreen = h;
            ApplyLoadTitle(BonusLoadingName());
        }

        // The update path re-sets the text every frame, so the chosen name has
        // to survive there, not just at the moment SelectSubTitle runs.
        private void TickLoadingTitle()
        {
            // A screen that has been destroyed, or that throws, is forgotten.
            if (_loadScreen == null) return;
            try
            {
                if (_loadScreen.gameObject == null) { _loadScreen = null; return; }
                var name = BonusLoadingName();
                // With no name, and the game's title never paused, nothing is touched. If the
                // title was paused, ApplyLoadTitle(null) gives it back.
                if (!_loadTitlePaused && name == null) return;
                ApplyLoadTitle(name);
            }
            catch { _loadScreen = null; }
        }

        private void ApplyLoadTitle(string name)
        {
            try
            {
                var lse = _loadScreen != null ? _loadScreen._subTitle : null;
                if (lse == null) return;
                // The localize-string component rewrites its text every frame, so it is paused
                // while the mod's title is shown; writing the text alone would only last one frame.
                if (name == null)
                {
                    // Restores the localising component and refreshes it once, so the game's own
                    // title returns.
                    if (_loadTitlePaused) { lse.enabled = true; _loadTitlePaused = false; lse.RefreshString(); }
                    return;
                }
                if (lse.enabled) lse.enabled = false;
                _loadTitlePaused = true;
                var text = lse.gameObject.GetComponentInChildren<TMP_Text>(true);
                // The text is written only when it differs.
                if (text != null && text.text != name) text.text = name;
            }
            catch (Exception ex) { if (_verbose.Value) Log.Warning("Labyrinth: loading title: " + ex.Message); }
        }

        private void InitLabyrinthRoom(MelonPreferences_Category cat)
        {
            // Each entry is map=x,y,z,yaw,v2, with an optional ",c" once the yaw is confirmed;
            // GetOrCreateOrigin reads and appends entries.
            _labOrigins = cat.CreateEntry("LabyrinthOrigin", "rooftop=-3.429,-0.137,10.122,181,v2,c",
                "Labyrinth origin (managed by the mod)",
                description: "Where the Labyrinth room is built on each stand-in map: map=x,y,z,yaw;... " +
                             "Worked out the first time you play it. Delete to re-centre.");
            _labBarrelMass = cat.CreateEntry("LabyrinthBarrelKg", 8f, "Labyrinth barrel weight",
                description: "Mass of each toxic barrel (kg). Lower = easier to pick up and throw.");
            _labRailHits = cat.CreateEntry("LabyrinthRailHits", 4, "Labyrinth railing hits",
                description: "How many solid hits (punches, slams, thrown barrels) a railing section takes before it breaks off.");
            _labRailHitForce = cat.CreateEntry("LabyrinthRailHitForce", 1500f, "Labyrinth railing hit force",
                description: "Force (newtons) that counts as one hit on a railing. Raise if leaning on rails wears them down; lower if punches don't register.");
            _labFog = cat.CreateEntry("LabyrinthFog", 0.008f, "Labyrinth fog",
                description: "Density of the greenish haze in the room. 0 = off.");
            InitLabyrinthLoading();
        }

        /// <summary>
        /// True while the room root exists and hasn't been destroyed.
        /// </summary>
        private bool LabyrinthBuilt { get { return _labRoot != null && SafeAlive(_labRoot); } }

        /// <summary>
        /// Reading transform on a destroyed object can throw, and that counts as not alive.
        /// </summary>
        private static bool SafeAlive(GameObject go)
        {
            try { return go != null && go.transform != null; } catch { return false; }
        }

        /// <summary>
        /// The per-frame driver for the room: it tears down, waits, builds, or animates it.
        /// </summary>
        private void TickLabyrinthRoom()
        {
            TickLoadingTitle();
            // Not a Labyrinth match: a leftover room is removed and the lighting and fog put back.
            if (!LabyrinthMatch)
            {
                if (LabyrinthBuilt) DestroyLabyrinth("Labyrinth no longer selected");
                if (_labEnvChanged) RestoreLabyrinthEnv();
                return;
            }
            // The manager is our lifetime signal: a scene that's merely late must not be mistaken
            // for the end of the match.
            GameManagerNew gm = null;
            try { gm = GameManagerNew.Instance; } catch { }
            if (gm == null)
            {
                if (LabyrinthBuilt) DestroyLabyrinth("match ended");
                if (_labEnvChanged) RestoreLabyrinthEnv();
                // The first frame without a manager starts a timer, and the room is removed at
                // once.
                if (_labGmMissingSince < 0f) { _labGmMissingSince = Time.unscaledTime; return; }
                // After 20 seconds of unscaled time with no manager, the match flag is dropped; a
                // manager that returns sooner resets the timer.
                if (Time.unscaledTime - _labGmMissingSince > 20f) { LabyrinthMatch = false; _labGmMissingSince = -1f; }
                return;
            }
            _labGmMissingSince = -1f;
            if (!LabyrinthBuilt)
            {
                // Navigation left from an earlier room is removed before a new build.
                if (_labNavHandles.Count > 0) RemoveLabyrinthNav();
                if (_labEnvChanged) RestoreLabyrinthEnv();
                // Build attempts are at most every 0.25 seconds; a failed build pushes the next
                // try 5 seconds out.
                if (Time.unscaledTime < _labNextTry) return;
                _labNextTry = Time.unscaledTime + 0.25f;
                TryBuildLabyrinth();
                return;
            }
            float dt = Time.deltaTime;
            foreach (var f in _labFans)
            {
                // Fans turn at 140 degrees a second about their own Y axis.
                try { if (f != null) f.Rotate(0f, 140f * dt, 0f, Space.Self); } catch { }
            }
            AnimateAcid(dt);
            TickRails();
            // The black background and fog are applied again every half second of unscaled time.
            if (Time.unscaledTime >= _labNextCamFix)
            {
                _labNextCamFix = Time.unscaledTime + 0.5f;
                BlackBackground();
                ApplyBlackFog();
            }
            UpdateSideVisibility();
            // While the yaw is unconfirmed, a true result from CheckCameraSide skips the actor
            // tick for this frame.
            if (!_labYawConfirmed && CheckCameraSide()) return;
            // Actors tick every 0.05 seconds of game time, so they stop while time scale is 0.
            if (Time.time < _labNextTick) return;
            _labNextTick = Time.time + 0.05f;
            TickLabyrinthActors();
        }

        private Scene FindStandInScene(out bool found)
        {
            found = false;
            string name = LabyrinthStandInUsed ?? _labStandIn?.Value;
            string wanted = Norm(name);
            Scene nothing = default(Scene);
            if (wanted.Length == 0) return nothing;
            int n = SceneManager.sceneCount;
            for (int i = 0; i < n; i++)
            {
                var s = SceneManager.GetSceneAt(i);
                string have = Norm(s.name);
                // Names under 3 characters are skipped. The loose match is the one
                // FixSelectedLevels uses, and the first loaded scene that matches is returned.
                if (have.Length < 3) continue;
                if (have == wanted || have.Contains(wanted) || (wanted.Contains(have) && have.Length >= 4))
                {
                    found = true;
                    return s;
                }
            }
            return nothing;
        }

        private void TryBuildLabyrinth()
        {
            Scene scene = FindStandInScene(out bool found);
            if (!found)
            {
                // The warning is shown once per match; AllowStart resets the flag.
                if (!_labWarnedScene)
                {
                    _labWarnedScene = true;
                    Log.Warning("Labyrinth: stand-in map '" + LabyrinthStandInUsed + "' is not the loaded scene; not building the room.");
                }
                return;
            }
            var humans = new List<Actor>();
            foreach (var a in UnityEngine.Object.FindObjectsOfType<Actor>())
            {
                try { if (a != null && !a.IsAI) humans.Add(a); }
                catch { }
            }
            Camera cam = null;
            try { cam = Camera.main; } catch { }
            // The build waits for at least one human actor and a main camera, since the origin and
            // layers are measured from them.
            if (humans.Count == 0 || cam == null) return;
            try
            {
                // IsBeastFloor uses this layer, so it is set before any ground is probed.
                _labBeastLayer = BeastLayer(humans);
                if (!GetOrCreateOrigin(scene, humans, cam, out Vector3 origin, out float yaw))
                    return;
                // Layers and materials are picked before any geometry is built with them.
                PickTemplateAndLayers(scene, origin, yaw, humans);
                HideStandIn(scene, false);
                ApplyLabyrinthEnv(cam);
                _labRoot = new GameObject("Wave5Mod_Labyrinth");
                try { SceneManager.MoveGameObjectToScene(_labRoot, scene); } catch { }
                _labT = _labRoot.transform;
                _labT.position = origin;
                _labT.rotation = Quaternion.Euler(0f, yaw, 0f);
                _labFans.Clear(); _labActors.Clear(); _labBubbles.Clear(); _labPuffs.Clear();
                _labRails.Clear(); _labRailLogs = 0;
                _fogApplied = false;
                foreach (var l in _labSide) l.Clear();
                // Every side starts marked as shown; UpdateSideVisibility changes that later.
                for (int i = 0; i < _labSideShown.Length; i++) _labSideShown[i] = true;
                _labHumansPlaced = 0;
                BuildShell();
                BuildPit();
                BuildCatwalkAndStairs();
                BuildDoors();
                BuildProps();
                BuildSigns();
                BuildLights();
                BuildAcidEffects();
                BuildExteriorShell();
                // These run after all geometry exists, because they work on what was built.
                ClassifySides();
                SeparateRails();
                RegisterStaticGrabs();
                BuildLabyrinthNav();
                EnsureLabyrinthBossProfile();
                _labBuiltAt = Time.time;
                // Camera samples restart for the new room.
                _labCamSum = Vector3.zero; _labCamSamples = 0;
                Log.Msg($"Labyrinth: room built on '{scene.name}' at {Fmt(origin)}, facing {yaw:F0}° "
                    + $"(static layer {_labStaticLayer}, props layer {_labDynLayer}, shader '"
                    + (_labTemplate != null && _labTemplate.shader != null ? _labTemplate.shader.name : "?") + "').");
                TickLabyrinthActors();
            }
            catch (Exception ex)
            {
                Log.Error($"Labyrinth: building the room failed: {ex}");
                // A partly built root is destroyed, and the next try waits 5 seconds.
                if (_labRoot != null) { try { UnityEngine.Object.Destroy(_labRoot); } catch { } }
                _labRoot = null;
                _labNextTry = Time.unscaledTime + 5f;
            }
        }

        private void DestroyLabyrinth(string why)
        {
            // Destroy errors are ignored, and the reference is cleared either way.
            try { if (_labRoot != null) UnityEngine.Object.Destroy(_labRoot); } catch { }
            _labRoot = null;
            RemoveLabyrinthNav();
            UnregisterGrabs();
            _labFans.Clear(); _labActors.Clear(); _labBubbles.Clear(); _labPuffs.Clear(); _labRails.Clear();
            foreach (var l in _labSide) l.Clear();
            Log.Msg("Labyrinth: room removed (" + why + ").");
        }

        // The layer most of the players' Rigidbodies sit on.
        private static int BeastLayer(List<Actor> humans)
        {
            // Each player Rigidbody votes for its layer. The strict comparison lets the first
            // layer reaching the top count win ties, and with no bodies the result is layer 0. For
            // example, 14 bodies on layer 8 and 2 on layer 0 give 8.
            var votes = new Dictionary<int, int>();
            foreach (var a in humans)
            {
                try
                {
                    foreach (var rb in a.gameObject.GetComponentsInChildren<Rigidbody>())
                    {
                        if (rb == null) continue;
                        int l = rb.gameObject.layer;
                        votes.TryGetValue(l, out int c);
                        votes[l] = c + 1;
                    }
                }
                catch { }
            }
            int best = 0, bestVotes = -1;
            foreach (var kv in votes) if (kv.Value > bestVotes) { best = kv.Key; bestVotes = kv.Value; }
            return best;
        }

        /// <summary>
        /// True when the physics matrix lets the player layer collide with the given layer; an
        /// error counts as colliding.
        /// </summary>
        private bool HitsBeasts(int layer)
        {
            try { return !Physics.GetIgnoreLayerCollision(_labBeastLayer, layer); }
            catch { return true; }
        }

        /// <summary>
        /// A ground hit must be solid, not part of an actor, and on a layer the players collide
        /// with.
        /// </summary>
        private bool IsBeastFloor(RaycastHit h)
        {
            try
            {
                if (h.collider == null || h.collider.isTrigger) return false;
                if (h.collider.GetComponentInParent<Actor>() != null) return false; // a human, not ground
                return HitsBeasts(h.collider.gameObject.layer);
            }
            catch { return false; }
        }

        private static float LowestBodyY(Actor a)
        {
            float best = float.MaxValue;
            try
            {
                // The body's own Rigidbodies hang below the Actor's pivot.
                foreach (var rb in a.gameObject.GetComponentsInChildren<Rigidbody>())
                    if (rb != null && rb.position.y < best) best = rb.position.y;
            }
            catch { }
            // An actor with no Rigidbodies falls back to its transform height.
            if (best != float.MaxValue) return best;
            return a.transform.position.y;
        }

        // ---- one-time centring ----

        // Reads this map's saved origin, or measures one from the players and the camera and saves it.
        private bool GetOrCreateOrigin(Scene scene, List<Actor> humans, Camera cam,
                                       out Vector3 origin, out float yaw)
        {
            origin = Vector3.zero; yaw = 0f;
            string key = Norm(scene.name);
            // saved format: "map=x,y,z,yaw,v2" with an optional ",c" once the yaw is confirmed
            var kept = new List<string>();
            bool usable = false;
            // Entries are split on ';'. Ones with no '=' or an empty map name are dropped. Ones
            // with fewer than five fields, or without "v2" as the fifth, are also left out of
            // kept.
            foreach (var raw in (_labOrigins.Value ?? "").Split(';'))
            {
                int eq = raw.IndexOf('=');
                if (eq <= 0) continue;
                var parts = raw.Substring(eq + 1).Split(',');
                if (parts.Length < 5 || parts[4].Trim() != "v2") continue;   // old geometry: drop and re-measure
                kept.Add(raw);
                // Only the first valid entry for this map is read; other maps' entries are kept
                // unchanged.
                if (usable || Norm(raw.Substring(0, eq)) != key) continue;
                if (!float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float ox) ||
                    !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float oy) ||
                    !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float oz) ||
                    !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float oyaw))
                    continue;
                origin = new Vector3(ox, oy, oz); yaw = oyaw;
                // A sixth field of "c" marks the yaw as already confirmed.
                _labYawConfirmed = parts.Length >= 6 && parts[5].Trim() == "c";
                usable = true;
            }
            if (usable) return true;
            // No usable entry: the setting is rewritten with only the kept entries.
            _labOrigins.Value = string.Join(";", kept);
            // A saved profile under the Labyrinth's name is removed and saved when present.
            if (_profiles.Remove(LabyrinthNorm)) SaveProfiles();
            // The ground is the highest beast surface under the players that is no more than
            // half a metre above their lowest body part.
            Vector3 centroid = Vector3.zero; int n = 0; float feetY = float.MaxValue;
            foreach (var h in humans) { centroid += ActorCentre(h); n++; feetY = Mathf.Min(feetY, LowestBodyY(h)); }
            centroid /= Mathf.Max(1, n);
            float groundY = float.NaN;
            foreach (var h in humans)
            {
                // Each player is probed from 0.5 m above its centre, casting 30 m down.
                var hits = Physics.RaycastAll(ActorCentre(h) + Vector3.up * 0.5f, Vector3.down, 30f);
                for (int i = 0; i < hits.Count; i++)
                {
                    var hit = hits[i];
                    if (!IsBeastFloor(hit)) continue;
                    // Hits more than 0.5 m above the lowest body part are skipped. The highest
                    // remaining hit across all players is the ground.
                    if (hit.point.y > feetY + 0.5f) continue; // obstruction, not the floor
                    if (float.IsNaN(groundY) || hit.point.y > groundY) groundY = hit.point.y;
                }
            }
            // With no floor hit, the ground is taken as 0.15 m below the lowest body part.
            if (float.IsNaN(groundY)) groundY = feetY - 0.15f;
            Log.Msg($"Labyrinth: players' feet at y {feetY:F2}, ground found at y {groundY:F2} (beast layer {_labBeastLayer}).");
            // The room faces the camera's heading, its origin 6 m behind the players' centre.
            Vector3 facing = cam.transform.forward;
            facing.y = 0f;
            // A camera looking almost straight down gives no heading, so world forward is used.
            if (facing.sqrMagnitude < 0.01f) facing = Vector3.forward;
            // The yaw is rounded to whole degrees.
            yaw = Mathf.Round(Quaternion.LookRotation(facing.normalized, Vector3.up).eulerAngles.y);
            Quaternion turn = Quaternion.Euler(0f, yaw, 0f);
            // The origin lies 6 m back along the facing, at ground height. At yaw 90 the offset
            // rotates to (6, 0, 0), so the origin's x is the centroid's x minus 6.
            origin = new Vector3(centroid.x, groundY, centroid.z) - turn * new Vector3(0f, 0f, 6f);
            var inv = CultureInfo.InvariantCulture;
            // Invariant culture with up to three decimals, and no ",c"; the yaw is marked
            // unconfirmed.
            string entry = $"{key}={origin.x.ToString("0.###", inv)},{origin.y.ToString("0.###", inv)},{origin.z.ToString("0.###", inv)},{yaw.ToString("0", inv)},v2";
            _labOrigins.Value = string.IsNullOrEmpty(_labOrigins.Value) ? entry : _labOrigins.Value + ";" + entry;
            // Saved at once, so a later session reuses the same origin.
            try { MelonPreferences.Save(); } catch { }
            _labYawConfirmed = false;
            Log.Msg($"Labyrinth: first build on '{scene.name}' - room origin saved as {entry}.");
            return true;
        }

        /// <summary>
        /// Picks the static layer for room geometry and the dynamic layer for props. The result is
        /// cached per scene name; on a repeat only the materials are picked again.
        /// </summary>
        private void PickTemplateAndLayers(Scene scene, Vector3 origin, float yaw, List<Actor> humans)
        {
            string key = Norm(scene.name);
            if (_labLayersFor == key && _labStaticLayer >= 0 && _labDynLayer >= 0)
            {
                PickMaterials(scene);
                return;
            }
            _labStaticLayer = -1; _labDynLayer = -1;
            // Static layer: the highest beast floor under the first player that stands on one.
            for (int i = 0; i < humans.Count; i++)
            {
                float best = float.NegativeInfinity;
                var hits = Physics.RaycastAll(ActorCentre(humans[i]) + Vector3.up * 0.5f, Vector3.down, 30f);
                for (int k = 0; k < hits.Count; k++)
                {
                    var h = hits[k];
                    if (IsBeastFloor(h) && h.point.y > best) { best = h.point.y; _labStaticLayer = h.collider.gameObject.layer; }
                }
                if (_labStaticLayer >= 0) break;
            }
            // The door point is 6 m ahead of the origin, at the players' centre on a fresh
            // measurement.
            Vector3 doorPoint = origin + Quaternion.Euler(0f, yaw, 0f) * new Vector3(0f, 0f, 6f);
            if (_labStaticLayer < 0)
            {
                // Casts from 3 m above the door point, 20 m down, and takes the first floor hit in
                // the array RaycastAll returns.
                var hits = Physics.RaycastAll(doorPoint + Vector3.up * 3f, Vector3.down, 20f);
                for (int k = 0; k < hits.Count; k++)
                {
                    var h = hits[k];
                    if (!IsBeastFloor(h)) continue;
                    _labStaticLayer = h.collider.gameObject.layer;
                    break;
                }
            }
            // Fallbacks: layer 0 if the players collide with it, then the first of 32 layers they
            // collide with, then 0.
            if (_labStaticLayer < 0 && HitsBeasts(0)) _labStaticLayer = 0;
            // Otherwise the first layer the beasts collide with.
            for (int l = 0; l < 32 && _labStaticLayer < 0; l++)
                if (HitsBeasts(l)) _labStaticLayer = l;
            if (_labStaticLayer < 0) _labStaticLayer = 0;
            var roots = scene.GetRootGameObjects();
            // The dynamic layer comes from the first non-kinematic, non-actor Rigidbody whose
            // layer collides with both the players and the static layer. The outer loop stops once
            // one is found.
            for (int r = 0; r < roots.Count && _labDynLayer < 0; r++)
            {
                var root = roots[r];
                if (root == null) continue;
                var rbs = root.GetComponentsInChildren<Rigidbody>(true);
                for (int i = 0; i < rbs.Count; i++)
                {
                    var rb = rbs[i];
                    try
                    {
                        if (rb == null || rb.isKinematic) continue;
                        if (rb.GetComponentInParent<Actor>() != null) continue;
                        int l = rb.gameObject.layer;
                        if (!HitsBeasts(l) || Physics.GetIgnoreLayerCollision(l, _labStaticLayer)) continue;
                        _labDynLayer = l;
                        break;
                    }
                    catch { }
                }
            }
            // With no such Rigidbody, props share the static layer.
            if (_labDynLayer < 0) _labDynLayer = _labStaticLayer;
            _labLayersFor = key;
            PickMaterials(scene);
        }
    }
}
