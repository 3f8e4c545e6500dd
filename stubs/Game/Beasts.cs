// Stand-in for the game's beasts (not the real ones): actor, status (death path), body handler, costume, name bar, name utils, AI brain.
using System.Collections;
using System.Runtime.CompilerServices;
using GameStandIn;
using Il2Cpp;
using Il2CppCostumes;
using Il2CppFemur;
using Il2CppGB.Game;
using Il2CppGB.Gamemodes;
using Il2CppGB.Networking.Objects;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.AI;

namespace Il2CppFemur
{
    public class Actor : MonoBehaviour
    {
        public enum ActorState { Alive, Dying = 2, Dead }
        public enum ControlledTypes { Human, AI }

        public ControlledTypes ControlledBy;
        public ActorState actorState;
        public Color UserSelectableColor = Color.white;
        public Color CostumeColor = Color.white;
        public ActorCostume CostumeCompRef;
        private Color _primaryColor = Color.white;

        public bool IsAI => ControlledBy == ControlledTypes.AI;

        // The beast's colour: its costume is tinted with it.
        public Color primaryColor
        {
            get => _primaryColor;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                _primaryColor = value;
                if (CostumeCompRef != null) CostumeCompRef.UpdateCostumeTint(value);
            }
        }
    }

    // Life and death: every kill goes through TryKill, which refuses when the beast cannot die.
    public class StatusHandeler : MonoBehaviour
    {
        public Actor actor;
        public bool canDie = true;

        public void Kill() => TryKill();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryKill()
        {
            if (!canDie || actor == null || actor.actorState == Actor.ActorState.Dying || actor.actorState == Actor.ActorState.Dead) return false;
            actor.actorState = Actor.ActorState.Dying;
            return true;
        }

        private void Update()
        {
            // A dying beast is dead by its next update, and goes limp.
            if (actor == null || actor.actorState != Actor.ActorState.Dying) return;
            actor.actorState = Actor.ActorState.Dead;
            BodyHandeler bh = GetComponent<BodyHandeler>();
            if (bh != null && bh.agent != null) bh.agent.enabled = false;
        }
    }

    public class BodyHandeler : MonoBehaviour
    {
        public NavMeshAgent agent;

        // The agent is put back on the body (no path or velocity is modelled).
        public void ResetAgent()
        {
            if (agent != null) agent.Warp(transform.position);
        }
    }
}

namespace Il2CppCostumes
{
    public class CostumeSaveEntry : Il2CppSystem.Object
    {
        public string Name;
        public CostumeSaveEntry(string name) { Name = name; }
    }

    public class CostumePresetDatabase : ScriptableObject
    {
        public class CostumePreset : Il2CppSystem.Object
        {
            public CostumeSaveEntry CostumeSaveEntry;
        }

        public Il2CppSystem.Collections.Generic.List<CostumePreset> CostumePresets = new Il2CppSystem.Collections.Generic.List<CostumePreset>();

        public CostumeSaveEntry GetCostumeByPresetName(string name)
        {
            foreach (CostumePreset p in CostumePresets)
                if (p?.CostumeSaveEntry != null && p.CostumeSaveEntry.Name == name) return p.CostumeSaveEntry;
            return null;
        }
    }
}

namespace Il2Cpp
{
    // The outfit: presets load over a couple of frames, then the costume is put on and tinted.
    public class ActorCostume : MonoBehaviour
    {
        public CostumePresetDatabase CostumePresetDatabase;
        public CostumeSaveEntry SaveEntry;
        public string _costumePresetName = "";
        public string defaultPreset = "Default";
        private Actor _actor;

        private Actor Owner => _actor != null ? _actor : (_actor = GetComponent<Actor>());

        // A freshly spawned beast dresses in its default preset.
        private void Start()
        {
            if (SaveEntry == null && !string.IsNullOrEmpty(defaultPreset)) StartCoroutine(ApplyCostumePreset(defaultPreset));
        }

        public IEnumerator ApplyCostumePreset(string name)
        {
            yield return null;
            yield return null;
            CostumeSaveEntry entry = CostumePresetDatabase != null ? CostumePresetDatabase.GetCostumeByPresetName(name) : null;
            if (entry == null) yield break;
            _costumePresetName = name;
            SetCostume(entry);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCostume(CostumeSaveEntry entry)
        {
            SaveEntry = entry;
            if (entry != null) _costumePresetName = entry.Name;
            // Loading a costume re-tints the materials with the beast's colour.
            Actor a = Owner;
            SetCostumeTint(a != null ? a.primaryColor : Color.white);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCostumeTint(Color tint)
        {
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r.sharedMaterial == null || r.GetComponent<TMP_Text>() != null) continue;
                Material m = r.material;
                if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
                if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
            }
        }

        public void UpdateCostumeTint(Color c) => SetCostumeTint(c);
    }

    // The text over a beast: its name from GBUtils.GetName.
    public class NameBarHandler : MonoBehaviour
    {
        public Actor _CachedActorRef;
        public TMP_Text nameText;

        public void UpdateBeastInfo()
        {
            if (_CachedActorRef == null || nameText == null) return;
            nameText.text = Il2CppGB.Utils.GBUtils.GetName(_CachedActorRef.GetComponent<NetBeast>());
        }
    }
}

namespace GameStandIn
{
    // The beast colours, handed out in turn.
    public static class BeastColours
    {
        public static readonly string[] Names =
        {
            "Blue", "Red", "Green", "Yellow", "Purple", "Orange", "Cyan", "Pink",
            "White", "Black", "Brown", "Grey", "Lime", "Teal", "Maroon", "Navy",
        };
        private static readonly Color[] Colours =
        {
            new Color(0.2f, 0.4f, 1f), new Color(0.9f, 0.15f, 0.15f), new Color(0.2f, 0.75f, 0.25f), new Color(1f, 0.9f, 0.2f),
            new Color(0.6f, 0.25f, 0.85f), new Color(1f, 0.55f, 0.1f), new Color(0.2f, 0.9f, 0.9f), new Color(1f, 0.5f, 0.75f),
            new Color(0.95f, 0.95f, 0.95f), new Color(0.1f, 0.1f, 0.1f), new Color(0.5f, 0.3f, 0.15f), new Color(0.5f, 0.5f, 0.5f),
            new Color(0.6f, 1f, 0.2f), new Color(0f, 0.5f, 0.5f), new Color(0.5f, 0f, 0.1f), new Color(0f, 0.1f, 0.45f),
        };

        // Past the palette the names repeat with a number: "Blue 2".
        public static string NameOf(int index) => index < 0 ? "" : Names[index % Names.Length] + (index >= Names.Length ? " " + (index / Names.Length + 1) : "");
        public static Color ColourOf(int index) => Colours[(index < 0 ? 0 : index) % Colours.Length];
    }
}

namespace Il2CppGB.Utils
{
    public static class GBUtils
    {
        // A beast's name as its bar shows it: the colour name in its colour ("Blue Gang" in Gang mode).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetName(NetBeast beast)
        {
            if (beast == null) return "";
            Color c = BeastColours.ColourOf(beast.colourIndex);
            bool gang = GameManagerNew.Instance != null && GameManagerNew.Instance.ActiveGameMode != null
                && GameManagerNew.Instance.ActiveGameMode.ModeType == GameModeEnum.Gang;
            string hex = ((int)(c.r * 255)).ToString("X2") + ((int)(c.g * 255)).ToString("X2") + ((int)(c.b * 255)).ToString("X2");
            return "<color=#" + hex + ">" + ColourFromBeast(beast) + (gang ? " Gang" : "") + "</color>";
        }

        public static string ColourFromBeast(NetBeast beast) => beast == null ? "" : BeastColours.NameOf(beast.colourIndex);

        public static string RawTextWrap(string text) => "<noparse>" + text + "</noparse>";
    }
}

