// Stand-in for MelonLoader's loader and the game loop (not the real one): loads the mod named by [MelonInfo] and runs its frames.
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace MelonLoader
{
    public sealed class MelonStandInLoader : IDisposable
    {
        private readonly Action<string> _output;
        private bool _disposed;

        public string GameDir { get; }
        public string PreferencesPath { get; }
        public MelonMod Mod { get; private set; }
        public MelonInfoAttribute Info { get; private set; }

        // Opens <gameDir>/UserData/MelonPreferences.cfg afresh; output gets every printed line.
        public MelonStandInLoader(string gameDir, Action<string> output)
        {
            _output = output;
            GameDir = Path.GetFullPath(gameDir);
            PreferencesPath = Path.Combine(GameDir, "UserData", "MelonPreferences.cfg");
            MelonPreferences.Open(PreferencesPath);
        }

        public MelonMod Load(string assemblyPath) => Load(Assembly.LoadFrom(Path.GetFullPath(assemblyPath)));

        public MelonMod Load(Assembly assembly)
        {
            if (Mod != null) throw new InvalidOperationException("A mod is already loaded.");
            Info = assembly.GetCustomAttribute<MelonInfoAttribute>()
                ?? throw new InvalidOperationException(assembly.GetName().Name + " has no [assembly: MelonInfo].");
            var mod = (MelonMod)Activator.CreateInstance(Info.SystemType, true);
            mod.LoggerInstance = new MelonLogger.Instance(Info.Name, _output);
            mod.HarmonyInstance = new HarmonyLib.Harmony(Info.Author + "." + Info.Name);
            Mod = mod;
            Call(mod.OnInitializeMelon);
            StandInEngine.SceneLoaded += OnSceneLoaded;
            return mod;
        }

        // One frame, in Unity's order with MelonLoader's callbacks before each engine pass.
        public void Frame(float dt = 0.05f)
        {
            StandInEngine.BeginFrame(dt);
            if (Mod != null) Call(Mod.OnUpdate);
            StandInEngine.RunUpdates();
            if (Mod != null) Call(Mod.OnFixedUpdate);
            StandInEngine.RunFixedUpdates();
            if (Mod != null) Call(Mod.OnLateUpdate);
            StandInEngine.RunLateUpdates();
            if (Mod != null) Call(Mod.OnGUI);
            StandInEngine.EndFrame();
        }

        private void OnSceneLoaded(Scene scene)
        {
            Call(() => Mod.OnSceneWasLoaded(scene.buildIndex, scene.name));
        }

        // As MelonLoader does, an exception in a callback is logged and the game goes on.
        private void Call(Action callback)
        {
            try { callback(); }
            catch (Exception e) { Mod.LoggerInstance.Error(e.ToString()); }
        }

        // Shutdown: preferences saved, the mod's patches taken off, the engine and the categories forgotten.
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            StandInEngine.SceneLoaded -= OnSceneLoaded;
            try
            {
                MelonPreferences.Save();
                Mod?.HarmonyInstance.UnpatchAll(Mod.HarmonyInstance.Id); // only this mod's patches
            }
            finally
            {
                StandInEngine.Reset();
                MelonPreferences.Forget();
            }
        }
    }
}
