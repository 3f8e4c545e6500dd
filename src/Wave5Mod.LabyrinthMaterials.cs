/*
 * Builds the labyrinth's look and geometry on top of whatever map is loaded. PickMaterials fills
 * two shared templates, an opaque surface material and a mist material, and leaves each one alone
 * once it is set. LabMat then clones the opaque template into named, cached materials, and the
 * Mat* helpers fix each surface's colour, texture, tiling and glow. HideStandIn switches off the
 * map's own visuals, colliders, loose physics and lights. ApplyLabyrinthEnv and
 * RestoreLabyrinthEnv swap the global lighting, fog and camera settings in and out as a pair. The
 * Prim family places primitives under _labT on _labStaticLayer, and they use the cached materials,
 * so PickMaterials should run before the first LabMat call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppFemur;
using Il2CppGB.Game;
using Il2CppInterop.Runtime;
using Il2CppTMPro;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// Materials are built from the loaded map's own shaders, so everything receives the map's lighting and fog.
namespace Wave5Mod
{
    public sealed partial class Wave5Mod : MelonMod
    {
        /// <summary>
        /// Each template is only searched for while its field is null, so a later call on another
        /// scene keeps the templates already picked.
        /// </summary>
        private void PickMaterials(Scene scene)
        {
            // Holds the chosen base material across the search stages that follow; it stays null
            // until a stage accepts a material.
            Material source = null;
            if (_labTemplate == null)
            {
                // First stage: look through every Actor's renderers, inactive ones included, for a
                // shader whose name contains "VinylOrMetal". The first match ends both loops.
                foreach (Actor actor in UnityEngine.Object.FindObjectsOfType<Actor>())
                {
                    // An exception from one actor is swallowed, so the scan goes on with the next
                    // actor.
                    try
                    {
                        foreach (Renderer rend in actor.gameObject.GetComponentsInChildren<Renderer>(true))
                        {
                            Material mat = rend != null ? rend.sharedMaterial : null;
                            if (mat != null && mat.shader != null)
                            {
                                if ((mat.shader.name ?? "").Contains("VinylOrMetal"))
                                {
                                    source = mat;
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    // The inner break only leaves the renderer loop; this one leaves the actor
                    // loop.
                    if (source != null)
                        break;
                }
            }

            // Second stage, reached only if no Actor matched: take an opaque-looking mesh material
            // from the scene itself.
            if (_labTemplate == null && source == null)
            {
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    // Once a root has given a material, the remaining roots are still iterated but
                    // skipped.
                    if (root == null || source != null)
                        continue;
                    foreach (MeshRenderer rend in root.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        try
                        {
                            Material mat = rend != null ? rend.sharedMaterial : null;
                            if (mat == null || mat.shader == null)
                                continue;
                            // The material needs a colour property and a main texture property
                            // under either naming, because LabMat writes both.
                            if (!mat.HasProperty("_Color") && !mat.HasProperty("_BaseColor"))
                                continue;
                            if (!mat.HasProperty("_MainTex") && !mat.HasProperty("_BaseMap"))
                                continue;
                            string shaderName = mat.shader.name ?? "";
                            // These checks are case-sensitive, so a shader named "particle" in
                            // lower case passes this filter.
                            if (shaderName.Contains("Transparent") || shaderName.Contains("Particle") || shaderName.Contains("UI") || shaderName.Contains("Sprite") || shaderName.Contains("Unlit"))
                                continue;
                            // Every accepted material overwrites source, and only a "GangBeasts"
                            // shader stops the loop early. So within the first root that has any
                            // acceptable material, the result is the first GangBeasts shader
                            // found, or else the last acceptable material in that root.
                            source = mat;
                            if (shaderName.Contains("GangBeasts"))
                                break;
                        }
                        catch
                        {
                        }
                    }
                }
            }

            // The mist template is picked from particle renderers. An additive shader is preferred
            // over a particle, transparent or fade one, and the first of each kind is kept.
            if (_labMistTemplate == null)
            {
                Material additive = null;
                Material transparent = null;
                foreach (GameObject root in scene.GetRootGameObjects())
                {
                    if (root == null)
                        continue;
                    foreach (ParticleSystemRenderer rend in root.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        try
                        {
                            Material mat = rend != null ? rend.sharedMaterial : null;
                            if (mat == null || mat.shader == null)
                                continue;
                            // The name is lower-cased, so these matches ignore case, unlike the
                            // opaque search above.
                            string shaderName = (mat.shader.name ?? "").ToLowerInvariant();
                            // A second additive material fails the null check and can still land
                            // in the else-branch as the transparent candidate if its name also
                            // contains one of those words.
                            if (shaderName.Contains("additive") && additive == null)
                            {
                                additive = mat;
                            }
                            else if (shaderName.Contains("particle") || shaderName.Contains("transparent") || shaderName.Contains("fade"))
                            {
                                if (transparent == null)
                                    transparent = mat;
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                Material mist = additive ?? transparent;
                if (mist != null)
                {
                    // The template is a copy, so later edits never touch the map's own material.
                    _labMistTemplate = new Material(mist);
                    try
                    {
                        // Marks the copy so that unloading unused assets does not free it between
                        // scenes. The call is wrapped in try because a failure here is not fatal.
                        _labMistTemplate.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    }
                    catch
                    {
                    }
                    Log.Msg("Labyrinth: acid mist uses shader '" + mist.shader.name + "'.");
                }
                else
                {
                    Log.Msg("Labyrinth: no see-through effect material on this map; the acid gets bubbles but no mist.");
                }
            }

            if (_labTemplate == null)
            {
                // Third stage: if nothing opaque was found, take the first material on any Actor
                // renderer, whatever its shader is.
                if (source == null)
                {
                    foreach (Actor actor in UnityEngine.Object.FindObjectsOfType<Actor>())
                    {
                        try
                        {
                            foreach (Renderer rend in actor.gameObject.GetComponentsInChildren<Renderer>(true))
                            {
                                if (rend != null && rend.sharedMaterial != null)
                                {
                                    source = rend.sharedMaterial;
                                    break;
                                }
                            }
                        }
                        catch
                        {
                        }
                        if (source != null)
                            break;
                    }
                }

                if (source != null)
                {
                    _labTemplate = new Material(source);
                }
                else
                {
                    // Last resort is the built-in Standard shader. If Shader.Find also returns
                    // null, _labTemplate stays null.
                    Shader standard = Shader.Find("Standard");
                    if (standard != null)
                        _labTemplate = new Material(standard);
                }

                if (_labTemplate != null)
                {
                    // Clears the detail texture slots inherited from the source material, so the
                    // map's normal, metal, occlusion or emission maps don't show through on
                    // labyrinth surfaces. HasProperty skips slots the shader lacks.
                    foreach (string texName in new[] { "_BumpMap", "_NormalMap", "_MetallicGlossMap", "_OcclusionMap", "_DetailAlbedoMap", "_DetailNormalMap", "_EmissionMap", "_ParallaxMap", "_SpecGlossMap", "_MaskMap" })
                    {
                        try
                        {
                            if (_labTemplate.HasProperty(texName))
                                _labTemplate.SetTexture(texName, (Texture)null);
                        }
                        catch
                        {
                        }
                    }
                    // Turns off the keywords that select shader variants sampling those cleared
                    // maps, without checking whether the shader uses them.
                    foreach (string keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_DETAIL_MULX2", "_PARALLAXMAP", "_SPECGLOSSMAP" })
                    {
                        try
                        {
                            _labTemplate.DisableKeyword(keyword);
                        }
                        catch
                        {
                        }
                    }
                    try
                    {
                        _labTemplate.hideFlags = HideFlags.DontUnloadUnusedAsset;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Switches off the map's own scene content in place rather than destroying it, and counts
        /// what changed for the log. Only enabled renderers, colliders and lights and non-kinematic
        /// bodies are touched, so a second call changes nothing and logs zeros.
        /// </summary>
        private void HideStandIn(Scene scene, bool football = false)
        {
            int renderers = 0;
            int colliders = 0;
            int lights = 0;
            int frozen = 0;
            foreach (GameObject root in scene.GetRootGameObjects())
            {
                if (root == null)
                    continue;

                // GetComponentsInChildren is called with true, so inactive objects are included
                // and can be hidden ahead of time.
                foreach (Renderer rend in root.GetComponentsInChildren<Renderer>(true))
                {
                    try
                    {
                        if (rend == null || !rend.enabled)
                            continue;
                        // Anything under an Actor or a Canvas stays visible, and so does text.
                        if (rend.GetComponentInParent<Actor>() != null || rend.GetComponentInParent<Canvas>() != null)
                            continue;
                        if (rend.GetComponent<TMP_Text>() != null)
                            continue;
                        // In football mode the ball keeps its renderers.
                        if (football && rend.GetComponentInParent<Il2Cpp.Football>() != null)
                            continue;
                        rend.enabled = false;
                        renderers++;
                    }
                    catch
                    {
                    }
                }

                foreach (Collider col in root.GetComponentsInChildren<Collider>(true))
                {
                    try
                    {
                        if (col == null || !col.enabled || col.GetComponentInParent<Actor>() != null)
                            continue;
                        if (football)
                        {
                            // In football mode, goal and ball colliders stay on. Goal renderers
                            // are not exempt, so goals are hidden like the rest while still
                            // colliding.
                            if (col.GetComponentInParent<FootballGoal>() != null || col.GetComponentInParent<Il2Cpp.Football>() != null)
                                continue;
                        }
                        col.enabled = false;
                        colliders++;
                    }
                    catch
                    {
                    }
                }

                foreach (Rigidbody body in root.GetComponentsInChildren<Rigidbody>(true))
                {
                    try
                    {
                        // Loose bodies are made kinematic rather than removed, so they stay where
                        // they are once their colliders are off.
                        if (body == null || body.isKinematic || body.GetComponentInParent<Actor>() != null)
                            continue;
                        if (football && body.GetComponentInParent<Il2Cpp.Football>() != null)
                            continue;
                        body.isKinematic = true;
                        frozen++;
                    }
                    catch
                    {
                    }
                }

                // The map's lights are only switched off outside football mode.
                if (!football)
                {
                    foreach (Light light in root.GetComponentsInChildren<Light>(true))
                    {
                        try
                        {
                            if (light != null && light.enabled && light.GetComponentInParent<Actor>() == null)
                            {
                                light.enabled = false;
                                lights++;
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }

            string label = football ? StadiumId : LabyrinthId;
            Log.Msg($"{label}: layers - beasts {_labBeastLayer}, room {_labStaticLayer}, props {_labDynLayer} (all collide with beasts).");
            Log.Msg($"{label}: hid the base map ({renderers} renderers, {colliders} colliders, {lights} lights, {frozen} loose props frozen).");
        }

        /// <summary>
        /// Switches the global render settings to a dark, foggy look and remembers the old values
        /// for RestoreLabyrinthEnv.
        /// </summary>
        private void ApplyLabyrinthEnv(Camera cam)
        {
            // Saves only when no change is outstanding. A repeated call would otherwise record the
            // labyrinth values as the originals.
            if (!_labEnvChanged)
            {
                _envAmbient = RenderSettings.ambientLight;
                _envAmbientMode = RenderSettings.ambientMode;
                _envFog = RenderSettings.fog;
                _envFogColor = RenderSettings.fogColor;
                _envFogDensity = RenderSettings.fogDensity;
                _envFogMode = RenderSettings.fogMode;
                _envPixelLights = QualitySettings.pixelLightCount;
                _envSkybox = RenderSettings.skybox;
                _envCam = cam;
                if (cam != null)
                {
                    _envCamFlags = cam.clearFlags;
                    _envCamBg = cam.backgroundColor;
                }
            }
            _labEnvChanged = true;
            try
            {
                RenderSettings.ambientMode = AmbientMode.Flat;
                RenderSettings.ambientLight = new Color(0.36f, 0.37f, 0.38f, 1f);
                // The fog density comes from _labFog, clamped to 0 through 0.1. For example, 0.25
                // becomes 0.1, and 0 or any negative value turns fog off altogether.
                float density = Mathf.Clamp(_labFog.Value, 0f, 0.1f);
                RenderSettings.fog = density > 0f;
                RenderSettings.fogMode = FogMode.Exponential;
                RenderSettings.fogDensity = density;
                RenderSettings.fogColor = new Color(0.05f, 0.08f, 0.05f, 1f);
                // Only raises the per-pixel light limit: 4 becomes 8, and 12 stays 12.
                QualitySettings.pixelLightCount = Mathf.Max(_envPixelLights, 8);
                RenderSettings.skybox = null;
                if (cam != null)
                {
                    // With the skybox removed, the camera clears to plain black behind the fog.
                    cam.clearFlags = CameraClearFlags.SolidColor;
                    cam.backgroundColor = Color.black;
                }
            }
            catch (Exception ex)
            {
                Log.Warning("Labyrinth: lighting setup: " + ex.Message);
            }
        }

        /// <summary>
        /// Undoes ApplyLabyrinthEnv and also restores the clear flags of the cameras kept in
        /// _envCamFlagsAll. The flag is reset first, so the next Apply saves fresh values.
        /// </summary>
        private void RestoreLabyrinthEnv()
        {
            _labEnvChanged = false;
            // Everything sits in one try, so an exception part-way skips the restores after it.
            // _envCam is still cleared afterwards.
            try
            {
                RenderSettings.ambientMode = _envAmbientMode;
                RenderSettings.ambientLight = _envAmbient;
                RenderSettings.fog = _envFog;
                RenderSettings.fogColor = _envFogColor;
                RenderSettings.fogDensity = _envFogDensity;
                RenderSettings.fogMode = _envFogMode;
                QualitySettings.pixelLightCount = _envPixelLights;
                RenderSettings.skybox = _envSkybox;
                RestoreFog();
                // Each entry pairs a camera with its saved clear flags. Cameras that have since
                // been destroyed are skipped by the null check.
                foreach (KeyValuePair<nint, KeyValuePair<Camera, CameraClearFlags>> entry in _envCamFlagsAll)
                {
                    try
                    {
                        if (entry.Value.Key != null)
                            entry.Value.Key.clearFlags = entry.Value.Value;
                    }
                    catch
                    {
                    }
                }
                _envCamFlagsAll.Clear();
                // The main camera is restored after the others, so its saved flags win if it is
                // also in the dictionary.
                if (_envCam != null)
                {
                    _envCam.clearFlags = _envCamFlags;
                    _envCam.backgroundColor = _envCamBg;
                }
            }
            catch
            {
            }
            _envCam = null;
        }

        /// <summary>
        /// Returns one material per name. The first call's arguments fix it, so a later call with
        /// the same name but other colours gets the cached one. A cached entry whose material or
        /// shader has since been destroyed fails Unity's null check and is rebuilt.
        /// </summary>
        private Material LabMat(string name, Color col, float metal = 0.1f, float smooth = 0.3f, Color? emit = null, Texture2D tex = null, Vector2? tiling = null)
        {
            if (_labMats.TryGetValue(name, out Material cached))
            {
                try
                {
                    if (cached != null && cached.shader != null)
                        return cached;
                }
                catch
                {
                }
            }

            // Cloning the template keeps the map's shader.
            Material mat = _labTemplate != null ? new Material(_labTemplate) : new Material(Shader.Find("Standard"));
            mat.name = "Labyrinth_" + name;
            // Both colour names are set because the template may use either convention.
            if (mat.HasProperty("_Color"))
                mat.SetColor("_Color", col);
            if (mat.HasProperty("_BaseColor"))
                mat.SetColor("_BaseColor", col);

            // A white texture by default lets the colour tint show unchanged.
            Texture2D mainTex = tex != null ? tex : Texture2D.whiteTexture;
            Vector2 scale = tiling ?? Vector2.one;
            foreach (string texName in new[] { "_MainTex", "_BaseMap" })
            {
                if (mat.HasProperty(texName))
                {
                    mat.SetTexture(texName, mainTex);
                    mat.SetTextureScale(texName, scale);
                }
            }

            if (mat.HasProperty("_Metallic"))
                mat.SetFloat("_Metallic", metal);
            if (mat.HasProperty("_Smoothness"))
                mat.SetFloat("_Smoothness", smooth);
            if (mat.HasProperty("_Glossiness"))
                mat.SetFloat("_Glossiness", smooth);

            // Emission is switched on only if some component is above 0. For example, MatRedLamp's
            // (4, 0.3, 0.25) has a maximum of 4, so emission is enabled, while a null emit becomes
            // black and turns it off. Components above 1 are allowed.
            if (mat.HasProperty("_EmissionColor"))
            {
                Color emission = emit ?? Color.black;
                if (emission.maxColorComponent > 0f)
                {
                    mat.EnableKeyword("_EMISSION");
                    mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                }
                else
                {
                    mat.DisableKeyword("_EMISSION");
                }
                mat.SetColor("_EmissionColor", emission);
            }

            try
            {
                mat.hideFlags = HideFlags.DontUnloadUnusedAsset;
            }
            catch
            {
            }
            // The indexer replaces any stale entry under the same name.
            _labMats[name] = mat;
            return mat;
        }

        private Material MatWall(Vector2 size)
        {
            // The size is part of the name, so walls of different sizes get their own tiling, with
            // the texture repeating every 4.5 units and at least once. For example, size (9, 3)
            // gives "wall9x3" and tiling (2, 1). Sizes that round to the same "0.#" text share the
            // first one's tiling.
            return LabMat($"wall{size.x:0.#}x{size.y:0.#}", new Color(0.3f, 0.31f, 0.32f), 0.45f, 0.35f, null, LabTextures.Wall(), new Vector2(Mathf.Max(1f, size.x / 4.5f), Mathf.Max(1f, size.y / 4.5f)));
        }

        private Material MatFloor(Vector2 size)
        {
            // Floors repeat every 3 units, with at least 1 repeat across and 0.5 along. For
            // example, size (6, 1.2) gives "floor6x1.2" and tiling (2, 0.5).
            return LabMat($"floor{size.x:0.#}x{size.y:0.#}", new Color(0.42f, 0.42f, 0.43f), 0.2f, 0.45f, null, LabTextures.Floor(), new Vector2(Mathf.Max(1f, size.x / 3f), Mathf.Max(0.5f, size.y / 3f)));
        }

        private Material MatGrate()
        {
            return LabMat("grate", new Color(0.55f, 0.55f, 0.55f), 0.6f, 0.4f, null, LabTextures.Grate(), new Vector2(1f, 1f));
        }

        private Material MatDarkMetal()
        {
            return LabMat("darkmetal", new Color(0.12f, 0.12f, 0.13f), 0.6f, 0.45f);
        }

        private Material MatYellow()
        {
            return LabMat("yellow", new Color(1f, 0.76f, 0.05f), 0.3f, 0.55f, new Color(0.08f, 0.06f, 0f));
        }

        private Material MatRedDoor()
        {
            return LabMat("door", new Color(0.85f, 0.06f, 0.05f), 0.2f, 0.55f, new Color(0.18f, 0.01f, 0.01f));
        }

        private Material MatRedLamp()
        {
            return LabMat("redlamp", new Color(1f, 0.1f, 0.1f), 0f, 0.6f, new Color(4f, 0.3f, 0.25f));
        }

        private Material MatWhiteLamp()
        {
            return LabMat("whitelamp", new Color(1f, 1f, 1f), 0f, 0.6f, new Color(3f, 3f, 2.8f));
        }

        private Material MatPipe()
        {
            return LabMat("pipe", new Color(0.36f, 0.4f, 0.38f), 0.85f, 0.65f);
        }

        private Material MatFanGlow()
        {
            return LabMat("fanglow", new Color(0.3f, 1f, 0.15f), 0f, 0.3f, new Color(0.9f, 2.6f, 0.35f));
        }

        private Material MatStripes()
        {
            return LabMat("stripes", Color.white, 0.2f, 0.4f, new Color(0.05f, 0.04f, 0f), LabTextures.Stripes(), new Vector2(1f, 1f));
        }

        private Material MatSignYellow()
        {
            return LabMat("signyellow", new Color(1f, 0.82f, 0.1f), 0.1f, 0.4f, new Color(0.1f, 0.08f, 0f), LabTextures.SignBorder());
        }

        private Material MatTrefoil()
        {
            return LabMat("trefoil", Color.white, 0.1f, 0.4f, new Color(0.08f, 0.06f, 0f), LabTextures.HazardTriangle());
        }

        private Material MatBarrel()
        {
            return LabMat("barrel", Color.white, 0.35f, 0.55f, new Color(0.05f, 0.04f, 0f), LabTextures.Barrel());
        }

        /// <summary>
        /// Also stores the glow colour and the material itself in fields. Because LabMat caches
        /// under "pool2", every call returns the same material and sets its emission map again.
        /// </summary>
        private Material MatPool()
        {
            _labPoolEmit = new Color(0.55f, 1.9f, 0.12f);
            Material mat = LabMat("pool2", Color.white, 0.1f, 0.95f, _labPoolEmit, LabTextures.Toxic(), new Vector2(1.5f, 1.2f));
            try
            {
                // Putting the toxic texture in the emission map makes the glow follow the pattern
                // rather than lighting the whole surface evenly.
                if (mat.HasProperty("_EmissionMap"))
                    mat.SetTexture("_EmissionMap", LabTextures.Toxic());
            }
            catch
            {
            }
            _labPoolMat = mat;
            return mat;
        }

        /// <summary>
        /// Position, rotation and scale are local to parent, because SetParent is called with
        /// worldPositionStays false.
        /// </summary>
        private GameObject Prim(PrimitiveType type, string name, Transform parent, Vector3 localPos, Vector3 scale, Material mat = null, bool walk = false, Quaternion? rot = null)
        {
            // CreatePrimitive adds a collider to the new object, which is why the non-walk branch
            // below has one to remove.
            GameObject go = GameObject.CreatePrimitive(type);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = rot ?? Quaternion.identity;
            go.transform.localScale = scale;
            go.layer = _labStaticLayer;

            Renderer rend = go.GetComponent<Renderer>();
            if (rend != null)
            {
                if (mat != null)
                    rend.sharedMaterial = mat;
                // Shadow casting is off for every generated piece.
                rend.shadowCastingMode = ShadowCastingMode.Off;
            }

            // Only a walk-flagged piece keeps its collider.
            if (!walk)
            {
                // DestroyImmediate removes the collider at once, so it never takes part in a
                // physics step.
                Collider col = go.GetComponent<Collider>();
                if (col != null)
                    UnityEngine.Object.DestroyImmediate(col);
            }
            return go;
        }

        /// <summary>
        /// Spans an axis-aligned box between two corners, and each axis of max must be at least
        /// that of min. For example, min (0,0,0) and max (4,3,0.2) give centre (2,1.5,0.1) and
        /// scale (4,3,0.2).
        /// </summary>
        private GameObject Box(string name, Vector3 min, Vector3 max, Material mat, bool walk = false, Transform parent = null)
        {
            return Prim(PrimitiveType.Cube, name, parent ?? _labT, (min + max) * 0.5f, max - min, mat, walk);
        }

        private GameObject Panel(string name, Vector3 centre, Vector2 size, Vector3 normal, Material mat, Transform parent = null)
        {
            // LookRotation can't use an up vector parallel to the facing direction, so floors and
            // ceilings switch to forward as up.
            Vector3 up = Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up;
            // The quad is turned so its visible face points along normal. It always gets walk
            // false, so a panel is never solid.
            return Prim(PrimitiveType.Quad, name, parent ?? _labT, centre, new Vector3(size.x, size.y, 1f), mat, false, Quaternion.LookRotation(-normal, up));
        }

        /// <summary>
        /// Adds a collider with no mesh. The size is given directly because the object keeps unit
        /// scale.
        /// </summary>
        private void Solid(string name, Vector3 min, Vector3 max)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(_labT, false);
            go.transform.localPosition = (min + max) * 0.5f;
            go.layer = _labStaticLayer;
            AddComp<BoxCollider>(go).size = max - min;
        }

        private GameObject Bar(string name, Vector3 a, Vector3 b, float thick, Material mat, bool walk = false, Transform parent = null)
        {
            Vector3 span = b - a;
            // Stretches a cube along the segment from a to b, with its local Z as the length. For
            // example, from (0,0,0) to (0,0,5) with thick 0.1 gives scale (0.1,0.1,5).
            return Prim(PrimitiveType.Cube, name, parent ?? _labT, (a + b) * 0.5f, new Vector3(thick, thick, span.magnitude), mat, walk, Quaternion.LookRotation(span.normalized, Vector3.up));
        }

        private GameObject Cyl(string name, Vector3 centre, float radius, float length, Vector3 axis, Material mat, bool collider = false)
        {
            // Unity's cylinder primitive stands along Y, 2 units tall and 1 unit across. That is
            // why height is halved and radius doubled: radius 0.3 and length 4 give scale
            // (0.6,2,0.6). It always parents to _labT.
            Quaternion rot = Quaternion.FromToRotation(Vector3.up, axis.normalized);
            return Prim(PrimitiveType.Cylinder, name, _labT, centre, new Vector3(radius * 2f, length * 0.5f, radius * 2f), mat, collider, rot);
        }
    }
}
