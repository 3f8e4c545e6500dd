// Stand-in for the game's content (not the real one): map table and map scenes, beast and prop prefabs, spawn list, costumes, fonts, level waves.
using System.Collections.Generic;
using System.Linq;
using Il2Cpp;
using Il2CppCostumes;
using Il2CppFemur;
using Il2CppGB.Data.Loading;
using Il2CppGB.Game;
using Il2CppGB.Game.Data;
using Il2CppGB.Gamemodes;
using Il2CppGB.Networking.Objects;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.AI;

namespace GameStandIn
{
    // A map: its id in the menu, the scene it loads, its title, modes, where the players stand and how big the ground is.
    // The camera looks along -z; the ground ends Back metres behind the players, Front metres in front, HalfWidth to the sides.
    internal sealed class MapInfo
    {
        public string Id, Scene, Title;
        public GameModeEnum[] Modes;
        public Vector3 Centre;
        public float Back, Front, HalfWidth, GoalDistance;
        public bool Football => GoalDistance > 0f;
    }

    internal static class Maps
    {
        public const int BeastLayer = 9, GroundLayer = 10, PropLayer = 11, CameraLayer = 12;
        private static readonly GameModeEnum[] Fight = { GameModeEnum.Melee, GameModeEnum.Gang };
        private static readonly GameModeEnum[] FightWaves = { GameModeEnum.Melee, GameModeEnum.Gang, GameModeEnum.Waves };
        private static readonly GameModeEnum[] Ball = { GameModeEnum.Football };

        public static readonly MapInfo[] All =
        {
            Map("roof", "rooftop", "Roof", FightWaves, new Vector3(-3.5f, 0f, 4.1f), 13f, 12f, 12f),
            Map("grind", "grind", "Grind", FightWaves, new Vector3(0f, 0f, 3.75f), 10f, 10f, 10f),
            Map("incinerator", "incinerator", "Incinerator", FightWaves, new Vector3(-5f, 0f, -0.5f), 9f, 9f, 11f),
            Map("subway", "subway", "Subway", FightWaves, new Vector3(3.8f, 0f, -1.9f), 8f, 8f, 14f),
            Map("fans", "fans", "Fans", FightWaves, new Vector3(0f, 0f, 0f), 9f, 9f, 9f),
            Map("aquarium", "aquarium", "Aquarium", Fight, new Vector3(2.9f, 0f, -1.7f), 10f, 10f, 10f),
            Map("billboard", "billboard", "Billboard", Fight, new Vector3(1.5f, 0f, 0.6f), 8f, 8f, 12f),
            Map("lighthouse", "lighthouse", "Lighthouse", Fight, new Vector3(0f, 0f, 0f), 8f, 8f, 8f),
            Map("pitch", "pitch", "Pitch", Ball, Vector3.zero, 12f, 12f, 22f, 30f),
            Map("courtyard", "courtyard", "Courtyard", Ball, Vector3.zero, 9f, 9f, 15f, 18f),
        };

        private static MapInfo Map(string id, string scene, string title, GameModeEnum[] modes, Vector3 centre, float back, float front, float half, float goals = 0f)
            => new MapInfo { Id = id, Scene = scene, Title = title, Modes = modes, Centre = centre, Back = back, Front = front, HalfWidth = half, GoalDistance = goals };

        // By map id, else by scene name.
        public static MapInfo Find(string idOrScene)
        {
            string k = (idOrScene ?? "").Trim().ToLowerInvariant();
            return All.FirstOrDefault(m => m.Id == k) ?? All.FirstOrDefault(m => m.Scene == k);
        }

        public static GameObject HumanPrefab, SmallPrefab, MediumPrefab, BigPrefab;
        public static SpawnList SpawnList;
        public static TMP_FontAsset Bold;
        private static Material _scenery, _beastMat, _particles;
        private static Mesh _cube;
        private static OpaqueSurfaceFogRendererFeature _fog;
        private static CostumePresetDatabase _costumes;
        private static NavMeshData _nav;
        private static int _navHandle;

        // ---------------------------------------------------------------- assets (made once at boot)

        public static void CreateAssets()
        {
            Shader lit = Shader.Create("Scenery/Lit", "_Color", "_MainTex", "_Metallic", "_Glossiness", "_EmissionColor", "_BumpMap");
            Shader vinyl = Shader.Create("Beasts/VinylOrMetal", "_Color", "_BaseColor", "_MainTex", "_Metallic", "_Smoothness", "_EmissionColor");
            Shader additive = Shader.Create("Particles/Additive", "_TintColor", "_MainTex");
            _scenery = Mat(lit, "Scenery", new Color(0.55f, 0.55f, 0.58f));
            _beastMat = Mat(vinyl, "BeastVinyl", Color.white);
            _particles = new Material(additive) { name = "Steam" };
            _particles.SetColor("_TintColor", new Color(1f, 1f, 1f, 0.3f));
            // The mesh is given only a name and bounds, with no vertices or triangles. In Unity,
            // every prop and beast bone drawn with it therefore shows nothing on screen. The scene
            // boxes are different: they come from GameObject.CreatePrimitive, which gives them
            // Unity's built-in cube mesh.
            _cube = new Mesh { name = "Cube", bounds = new Bounds(Vector3.zero, Vector3.one) };
            Physics.IgnoreLayerCollision(BeastLayer, CameraLayer, true);
            Physics.IgnoreLayerCollision(PropLayer, CameraLayer, true);

            string ascii = new string(Enumerable.Range(32, 95).Select(i => (char)i).ToArray());
            TMP_FontAsset.Create("LiberationSans SDF", ascii);
            Bold = TMP_FontAsset.Create("Title Bold SDF", ascii + "★●");
            _fog = ScriptableObject.CreateInstance<OpaqueSurfaceFogRendererFeature>();
            _fog.name = "OpaqueSurfaceFog";

            _costumes = ScriptableObject.CreateInstance<CostumePresetDatabase>();
            _costumes.name = "CostumePresets";
            foreach (string n in new[] { "Default", "Chef", "Astronaut", "Knight", "Dinosaur", "Dragon", "Pirate", "Robot" })
                _costumes.CostumePresets.Add(new CostumePresetDatabase.CostumePreset { CostumeSaveEntry = new CostumeSaveEntry(n) });

            HumanPrefab = Beast("actor_humanoidPlayer", false, 1f);
            SmallPrefab = Beast("actor_humanoidSmallEctomorph", true, 0.8f);
            MediumPrefab = Beast("actor_humanoidMediumEctomorph", true, 1f);
            BigPrefab = Beast("actor_humanoidBigMutant", true, 1.3f);

            GameObject confetti = StandInEngine.CreateAsset("confetti");
            confetti.AddComponent<ParticleSystemRenderer>().sharedMaterial = _particles;
            confetti.AddComponent<TimedLife>();
            var entries = new List<SpawnList.SpawnInfo>();
            void Add(SpawnList.SpawnType type, GameObject item, float up, bool spin)
                => entries.Add(new SpawnList.SpawnInfo { Type = type, Item = item, Offset = new Vector3(0f, up, 0f), RandomRotate = spin });
            Add(SpawnList.SpawnType.Object, Prop("crate", new Vector3(0.8f, 0.8f, 0.8f)), 0.5f, true);
            Add(SpawnList.SpawnType.Object, Prop("barrel", new Vector3(0.6f, 0.9f, 0.6f)), 0.5f, true);
            Add(SpawnList.SpawnType.Object, Prop("traffic_cone", new Vector3(0.4f, 0.7f, 0.4f)), 0.5f, true);
            Add(SpawnList.SpawnType.Object, Prop("beach_ball", new Vector3(0.6f, 0.6f, 0.6f)), 0.5f, false);
            Add(SpawnList.SpawnType.Object, Prop("bench", new Vector3(1.8f, 0.5f, 0.5f)), 0.5f, true);
            Add(SpawnList.SpawnType.Object, Prop("dumpster", new Vector3(1.6f, 1.2f, 1f)), 0.8f, true);
            Add(SpawnList.SpawnType.Object, Prop("tyre", new Vector3(0.8f, 0.3f, 0.8f)), 0.5f, true);
            Add(SpawnList.SpawnType.Object, confetti, 2f, false);
            Add(SpawnList.SpawnType.Actor, MediumPrefab, 0f, false);
            Add(SpawnList.SpawnType.Actor, BigPrefab, 0f, false);
            Add(SpawnList.SpawnType.Object, Prop("pallet", new Vector3(1.2f, 0.15f, 1f)), 0.5f, true);
            Add(SpawnList.SpawnType.Object, Prop("television", new Vector3(0.7f, 0.5f, 0.4f)), 0.5f, true);
            SpawnList = ScriptableObject.CreateInstance<SpawnList>();
            SpawnList.name = "SpawnList";
            SpawnList.Spawnables = entries.ToArray();
            SpawnList.WinItem = confetti;
        }

        private static Material Mat(Shader s, string name, Color c)
        {
            var m = new Material(s) { name = name };
            m.SetColor("_Color", c);
            m.SetTexture("_MainTex", Texture2D.whiteTexture);
            return m;
        }

        // A level's own waves: two short ones, with the small, medium and big beasts to pick from.
        public static WavesData NewWaves()
        {
            var wd = ScriptableObject.CreateInstance<WavesData>();
            wd.name = "WavesData";
            wd.beastTypePref.Add(SmallPrefab);
            wd.beastTypePref.Add(MediumPrefab);
            wd.beastTypePref.Add(BigPrefab);
            wd.levelWaves.Add(NewWave("WAVE 1", "WAVE 1 CLEARED", 0, 0));
            wd.levelWaves.Add(NewWave("WAVE 2", "", 0, 1));
            return wd;
        }

        private static Wave NewWave(string begin, string end, params int[] types)
        {
            var w = new Wave { beginCode = begin, endCode = end, beginColour = Color.white, endColour = Color.green };
            foreach (int t in types) w.beasts.Add(new BeastSetup { type = t });
            return w;
        }

        // A beast: a root with the actor parts, a rig of rigidbody bones, a nav agent (AI) and a name bar.
        private static GameObject Beast(string name, bool ai, float size)
        {
            GameObject root = StandInEngine.CreateAsset(name);
            root.layer = BeastLayer;
            root.transform.localScale = Vector3.one * size;
            Actor actor = root.AddComponent<Actor>();
            actor.ControlledBy = ai ? Actor.ControlledTypes.AI : Actor.ControlledTypes.Human;
            // Bones are given root-relative spots; each hangs under its parent bone, unrotated and unscaled.
            var bones = new Dictionary<string, (Transform T, Vector3 At)>();
            void Bone(string n, string parent, Vector3 at, Vector3 box)
            {
                var go = new GameObject(n) { layer = BeastLayer };
                go.transform.SetParent(parent != null ? bones[parent].T : root.transform, false);
                go.transform.localPosition = at - (parent != null ? bones[parent].At : Vector3.zero);
                bones[n] = (go.transform, at);
                // No joint links a bone's Rigidbody to its parent bone. Unity simulates such child
                // Rigidbodies on their own, so under physics the transform hierarchy does not keep
                // the rig's bones together.
                go.AddComponent<Rigidbody>().mass = 4f;
                go.AddComponent<BoxCollider>().size = box;
                go.AddComponent<MeshFilter>().sharedMesh = _cube;
                MeshRenderer r = go.AddComponent<MeshRenderer>();
                r.sharedMaterial = _beastMat;
                r.localBounds = new Bounds(Vector3.zero, box);
            }
            Bone("Hips", null, new Vector3(0f, 0.95f, 0f), new Vector3(0.36f, 0.24f, 0.24f));
            Bone("Chest", "Hips", new Vector3(0f, 1.3f, 0f), new Vector3(0.46f, 0.44f, 0.3f));
            Bone("Head", "Chest", new Vector3(0f, 1.72f, 0f), new Vector3(0.34f, 0.36f, 0.34f));
            Bone("UpperArm_L", "Chest", new Vector3(-0.33f, 1.32f, 0f), new Vector3(0.13f, 0.34f, 0.13f));
            Bone("LowerArm_L", "UpperArm_L", new Vector3(-0.33f, 0.98f, 0f), new Vector3(0.12f, 0.34f, 0.12f));
            Bone("UpperArm_R", "Chest", new Vector3(0.33f, 1.32f, 0f), new Vector3(0.13f, 0.34f, 0.13f));
            Bone("LowerArm_R", "UpperArm_R", new Vector3(0.33f, 0.98f, 0f), new Vector3(0.12f, 0.34f, 0.12f));
            Bone("Thigh_L", "Hips", new Vector3(-0.12f, 0.62f, 0f), new Vector3(0.15f, 0.4f, 0.15f));
            Bone("Shin_L", "Thigh_L", new Vector3(-0.12f, 0.22f, 0f), new Vector3(0.13f, 0.42f, 0.13f));
            Bone("Thigh_R", "Hips", new Vector3(0.12f, 0.62f, 0f), new Vector3(0.15f, 0.4f, 0.15f));
            Bone("Shin_R", "Thigh_R", new Vector3(0.12f, 0.22f, 0f), new Vector3(0.13f, 0.42f, 0.13f));

            StatusHandeler status = root.AddComponent<StatusHandeler>();
            status.actor = actor;
            BodyHandeler body = root.AddComponent<BodyHandeler>();
            if (ai)
            {
                var nav = new GameObject("NavAgent");
                nav.transform.SetParent(root.transform, false);
                body.agent = nav.AddComponent<NavMeshAgent>();
            }
            ActorCostume costume = root.AddComponent<ActorCostume>();
            costume.CostumePresetDatabase = _costumes;
            actor.CostumeCompRef = costume;
            root.AddComponent<NetBeast>();
            var barGo = new GameObject("NameBar");
            barGo.transform.SetParent(root.transform, false);
            barGo.transform.localPosition = new Vector3(0f, 2.3f, 0f);
            NameBarHandler bar = barGo.AddComponent<NameBarHandler>();
            bar._CachedActorRef = actor;
            bar.nameText = barGo.AddComponent<TextMeshPro>();
            bar.nameText.font = Bold;
            return root;
        }

        private static GameObject Prop(string name, Vector3 size)
        {
            GameObject go = StandInEngine.CreateAsset(name);
            go.layer = PropLayer;
            go.AddComponent<BoxCollider>().size = size;
            go.AddComponent<MeshFilter>().sharedMesh = _cube;
            MeshRenderer r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = _scenery;
            r.localBounds = new Bounds(Vector3.zero, size);
            go.AddComponent<Rigidbody>().mass = 10f;
            return go;
        }

        // ---------------------------------------------------------------- map scenes

        public static void BuildScene(MapInfo m)
        {
            Vector3 c = m.Centre;
            float x0 = c.x - m.HalfWidth, x1 = c.x + m.HalfWidth, z0 = c.z - m.Back, z1 = c.z + m.Front;
            Box("Floor", new Vector3(x0, c.y - 1f, z0), new Vector3(x1, c.y, z1), GroundLayer);
            Box("Pillar", new Vector3(x1 - 2f, c.y, z0 + 1f), new Vector3(x1 - 1f, c.y + 4f, z0 + 2f), GroundLayer);
            Box("Vent", new Vector3(x0 + 1f, c.y, z1 - 3f), new Vector3(x0 + 3f, c.y + 1.2f, z1 - 1.5f), GroundLayer);
            Box("Sign", new Vector3(x0 + 1f, c.y + 3f, z0 + 0.5f), new Vector3(x0 + 5f, c.y + 5f, z0 + 0.7f), GroundLayer);
            Box("CameraBlocker", new Vector3(x0, c.y, z1), new Vector3(x1, c.y + 6f, z1 + 0.5f), CameraLayer).GetComponent<Renderer>().enabled = false;

            var sun = new GameObject("Sun");
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            Light light = sun.AddComponent<Light>();
            light.type = LightType.Directional;
            light.intensity = 1.1f;
            var lamp = new GameObject("Lamp");
            lamp.transform.position = c + new Vector3(0f, 5f, 0f);
            lamp.AddComponent<Light>().range = 15f;

            GameObject crate = Box("Crate", c + new Vector3(-4f, 0f, -3f), c + new Vector3(-3.2f, 0.8f, -2.2f), PropLayer);
            crate.AddComponent<Rigidbody>().mass = 10f;
            GameObject pigeon = Box("Pigeon", c + new Vector3(5f, 0f, 2f), c + new Vector3(5.25f, 0.25f, 2.25f), PropLayer);
            pigeon.AddComponent<Rigidbody>().mass = 0.4f;
            var steam = new GameObject("Steam");
            steam.transform.position = new Vector3(x0 + 2f, c.y + 1.2f, z1 - 2.2f);
            steam.AddComponent<ParticleSystemRenderer>().sharedMaterial = _particles;

            var fog = new GameObject("FogSettings").AddComponent<OpaqueSurfaceFogSceneSettings>();
            fog.settings = new OpaqueSurfaceFogRendererFeature.OpaqueSurfaceFogSettings
            {
                skyColor = new Color(0.55f, 0.7f, 0.9f), fogColor = new Color(0.6f, 0.7f, 0.8f), fogLightScatterIntensity = 0.5f,
            };
            fog.rendererFeature = _fog;

            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.AddComponent<Camera>();
            cam.transform.position = c + new Vector3(0f, 7f, 14f);
            cam.transform.rotation = Quaternion.LookRotation(c + Vector3.up - cam.transform.position, Vector3.up);

            _nav = new NavMeshData { name = m.Scene + " NavMesh", position = new Vector3((x0 + x1) / 2f, c.y, (z0 + z1) / 2f),
                sourceBounds = new Bounds(Vector3.zero, new Vector3(x1 - x0, 2f, z1 - z0)) };
            _navHandle = NavMesh.AddNavMeshDataTransformedInternal(_nav, _nav.position, _nav.rotation);

            if (!m.Football) return;
            GameObject ball = Box("Ball", c + new Vector3(-0.3f, 0f, 2.7f), c + new Vector3(0.3f, 0.6f, 3.3f), PropLayer);
            ball.AddComponent<Rigidbody>().mass = 0.5f;
            ball.AddComponent<Football>();
            for (int side = -1; side <= 1; side += 2) Goal(side, c + new Vector3(side * m.GoalDistance / 2f, 0f, 0f));
        }

        // A goal at the end of the pitch: posts and bar facing the middle, the mouth a trigger volume.
        private static void Goal(int side, Vector3 line)
        {
            var goal = new GameObject(side < 0 ? "Goal_West" : "Goal_East");
            goal.transform.position = line;
            goal.AddComponent<FootballGoal>();
            var mouth = new GameObject("GoalTrigger") { layer = PropLayer };
            mouth.transform.SetParent(goal.transform, false);
            mouth.transform.localPosition = new Vector3(side * 0.75f, 1f, 0f);
            BoxCollider trigger = mouth.AddComponent<BoxCollider>();
            trigger.size = new Vector3(1.5f, 2f, 3f);
            trigger.isTrigger = true;
            foreach (float z in new[] { -1.6f, 1.6f })
                Box("GoalPost", line + new Vector3(-0.1f, 0f, z - 0.1f), line + new Vector3(0.1f, 2.1f, z + 0.1f), GroundLayer).transform.SetParent(goal.transform, true);
            Box("GoalBar", line + new Vector3(-0.1f, 2f, -1.7f), line + new Vector3(0.1f, 2.2f, 1.7f), GroundLayer).transform.SetParent(goal.transform, true);
        }

        private static GameObject Box(string name, Vector3 min, Vector3 max, int layer)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = name;
            go.layer = layer;
            go.transform.position = (min + max) / 2f;
            go.transform.localScale = max - min;
            go.GetComponent<Renderer>().sharedMaterial = _scenery;
            return go;
        }

        public static void RemoveNav()
        {
            if (_navHandle != 0) NavMesh.RemoveNavMeshDataInternal(_navHandle);
            if (_nav != null) Object.DestroyImmediate(_nav);
            _nav = null;
            _navHandle = 0;
        }
    }

    // A short-lived effect (confetti): gone after a few seconds.
    internal sealed class TimedLife : MonoBehaviour
    {
        public float seconds = 4f;
        private void Start() => Destroy(gameObject, seconds);
    }
}
