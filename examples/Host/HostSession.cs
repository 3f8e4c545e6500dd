// The host's work: MelonLoader's part (the loader) and the player's part (typed commands onto the stand-in game).
using System;
using System.Globalization;
using System.IO;
using GameStandIn;
using MelonLoader;
using UnityEngine;

namespace Host
{
    public sealed class HostSession : IDisposable
    {
        /// <summary>
        /// Seconds of game time per frame. The wait command converts seconds to frames with it:
        /// "wait 1" gives Math.Round(1 / 0.05) = 20 frames.
        /// </summary>
        public const float Step = 0.05f;
        /// <summary>
        /// Printed whenever Run or Show returns false. That happens for an unknown word or for a
        /// known word whose argument guard fails.
        /// </summary>
        private const string Usage = "usage: lobby <melee|gang|waves|football> | next | prev | start | match <map> <mode> [players] | "
            + "key <name> | wait <seconds> | kill <ai|players> | hit <object> <newtons> | pause on|off | "
            + "show objects <root>|beasts|namebars|label|prefs | move <n> <x> <y> <z> | end | quit";

        private readonly Action<string> _output;
        private readonly MelonStandInLoader _loader;
        /// <summary>
        /// The last GUI label printed. A label that is redrawn with the same text every frame shows
        /// up only once, until its text changes.
        /// </summary>
        private string _lastGui;

        public bool Quit { get; private set; }
        public MelonStandInLoader Loader => _loader;

        public HostSession(string gameDir, Action<string> output)
        {
            _output = output;
            // Handlers are attached before Reset and Boot, so any screen or GUI text raised while
            // the world boots already reaches the output.
            World.Screen += OnScreen;
            StandInEngine.GuiLabel += OnGui;
            StandInEngine.Reset();
            World.Boot();
            _loader = new MelonStandInLoader(gameDir, output);
            // The mod is loaded only after the world has booted, so it starts against a world that
            // already exists.
            _loader.Load(Path.Combine(AppContext.BaseDirectory, "Wave5Mod.dll"));
        }

        private void OnScreen(string text) => _output("[screen] " + text);

        private void OnGui(string text)
        {
            if (text == _lastGui) return;
            _lastGui = text;
            _output("[gui] " + text);
        }

        public void Frames(int count)
        {
            // Each frame advances the loader by Step. A count of zero or less runs no frames.
            for (int i = 0; i < count; i++) _loader.Frame(Step);
        }

        public void Execute(string line)
        {
            // Everything from the first '#' onward is dropped. A line that holds only a comment or
            // blanks prints nothing.
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            line = line.Trim();
            if (line.Length == 0) return;
            _output("> " + line);
            // A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps
            // that runs of spaces leave behind.
            string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                // An exception from a command, such as Num's "not a number", is printed as an
                // error line and the session keeps running.
                if (!Run(a)) _output(Usage);
            }
            catch (Exception e) { _output("error: " + e.Message); }
        }

        private bool Run(string[] a)
        {
            // arg is null when only the command word was typed. The `when` guards then fail and
            // the switch falls through to default, which prints the usage.
            string arg = a.Length > 1 ? a[1] : null;
            switch (a[0])
            {
                case "quit": Quit = true; return true;
                case "lobby" when arg != null: Print(World.OpenLobby(arg)); return true;
                case "next": Print(World.MenuMove(+1)); return true;
                case "prev": Print(World.MenuMove(-1)); return true;
                case "start": Start(); return true;
                case "match" when a.Length >= 3:
                    // The player count defaults to 2. It is truncated, so "match roof melee 3.9"
                    // asks for 3 players.
                    World.StartMatch(a[1], a[2], a.Length > 3 ? (int)Num(a[3]) : 2);
                    Frames(5);
                    return true;
                case "key" when arg != null: StandInEngine.PressKey(arg); Frames(1); return true;
                // "wait 0.12" gives 0.12 / 0.05 = 2.4, which rounds to 2 frames. A negative wait
                // runs no frames.
                case "wait" when arg != null: Frames((int)Math.Round(Num(arg) / Step)); return true;
                case "kill" when arg == "ai" || arg == "players": _output("killed " + World.Kill(arg == "ai")); return true;
                case "hit" when a.Length == 3: World.Hit(a[1], Num(a[2])); Frames(1); return true;
                case "pause" when arg == "on" || arg == "off": World.SetPaused(arg == "on"); return true;
                case "move" when a.Length == 5:
                    World.MoveBeast((int)Num(a[1]), new Vector3(Num(a[2]), Num(a[3]), Num(a[4])));
                    return true;
                case "end": World.EndMatch(); Frames(1); return true;
                // With no second word, what is null and Show returns false, so the usage is
                // printed.
                case "show": return Show(arg, a.Length > 2 ? a[2] : null);
                default: return false;
            }
        }

        private bool Show(string what, string root)
        {
            switch (what)
            {
                case "objects" when root != null: Print(World.ShowObjects(root)); return true;
                case "beasts": Print(World.ShowBeasts()); return true;
                case "namebars": Print(World.ShowNameBars()); return true;
                case "label": Print(World.ShowLabel()); return true;
                case "prefs":
                    // Preferences are saved before the file is read, so the printed text includes
                    // values changed during this session.
                    MelonPreferences.Save();
                    Print(File.Exists(_loader.PreferencesPath) ? File.ReadAllText(_loader.PreferencesPath) : "(no settings file yet)");
                    return true;
                default: return false;
            }
        }

        // The game's own start and selected-levels calls; frames run while the loading screen is up.
        private void Start()
        {
            // Runs up to 2000 frames, which is 100 seconds at Step, while World.Loading holds. The
            // cap ends the loop even if loading never finishes.
            if (!World.StartFromMenu()) { _output("start refused"); return; }
            // shown starts as null, so the first loading title is always printed. After that a
            // title is printed only when it changes.
            string shown = null;
            for (int i = 0; i < 2000 && World.Loading; i++)
            {
                _loader.Frame(Step);
                if (World.LoadingTitle != shown) _output("[loading] " + (shown = World.LoadingTitle));
            }
        }

        private static float Num(string s)
        {
            // InvariantCulture makes "2.5" parse on every system locale, while "2,5" fails and
            // throws.
            if (float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) return f;
            throw new ArgumentException("not a number: " + s);
        }

        private void Print(string text)
        {
            // A null text prints one empty line. Trailing newlines are trimmed so no blank last
            // line appears, and '\r' is cut from each line so CRLF text prints cleanly.
            foreach (string l in (text ?? "").TrimEnd('\n', '\r').Split('\n')) _output(l.TrimEnd('\r'));
        }

        public void Dispose()
        {
            // The loader is disposed before the handlers are removed, so any text raised while it
            // shuts down is still printed.
            _loader.Dispose();
            World.Screen -= OnScreen;
            StandInEngine.GuiLabel -= OnGui;
        }
    }
}
