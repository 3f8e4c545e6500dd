// The rules, branches and error paths the jobs rest on, one rule (or one group of cases) a test.
using System.Globalization;
using System.Text.RegularExpressions;
using Il2CppGB.Data.Loading;
using Il2CppGB.Game.Data;
using MelonLoader;
using UnityEngine;
using Xunit;
namespace Wave5Mod.Tests;

/// <summary>
/// Checks single rules of the mod, mostly by calling its static and instance methods by name
/// through HostRun.Call and reading or setting its fields with Get and Set, so a test can reach one
/// branch without playing a whole round. Settings text given to each HostRun turns features and
/// limits on. Entry and Bonus read live preference entries, the latter from the settings objects of
/// the bonus maps. Where a rule needs the world, short command scripts first start a match, place
/// the player, or let time pass.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Bronze on every melee map, which the labyrinth needs before it can be started.
    /// </summary>
    private const string AllBronze = "StarsData = \"melee/rooftop=1;melee/grind=1;melee/incinerator=1;melee/subway=1\"";
    /// <summary>
    /// Static helpers are called on this type, instance methods on run.Mod.
    /// </summary>
    private static readonly Type ModT = typeof(global::Wave5Mod.Wave5Mod);

    private static MelonPreferences_Entry<T> Entry<T>(HostRun run, string field) => run.Get<MelonPreferences_Entry<T>>(field);
    // A setting of one of the mod's bonus maps (_bLab, _bStadium).
    private static MelonPreferences_Entry<string> Bonus(HostRun run, string map, string field)
    {
        // A bonus map's settings are public fields of an object held in a mod field, so they are
        // read by reflection from that object's runtime type.
        object b = run.Get<object>(map);
        return (MelonPreferences_Entry<string>)b.GetType().GetField(field).GetValue(b);
    }

    [Fact]
    public void TimingHelpersParseAndFormat()
    {
        // ParseTimes drops entries that are not numbers or are negative and sorts the rest
        // ascending, so "30, 10, x, -5" gives 10 and 30; null gives a single 0.
        Assert.Equal(new[] { 10f, 30f }, (float[])HostRun.Call(ModT, "ParseTimes", "30, 10, x, -5"));
        Assert.Equal(new[] { 0f }, (float[])HostRun.Call(ModT, "ParseTimes", new object[] { null }));
        // FormatTime writes m:ss.ff and adds hours from an hour on: 75.5 gives 1:15.50 and 3725
        // gives 1:02:05.00, while a negative time shows as zero.
        Assert.Equal("1:15.50", HostRun.Call(ModT, "FormatTime", 75.5f));
        Assert.Equal("1:02:05.00", HostRun.Call(ModT, "FormatTime", 3725f));
        Assert.Equal("0:00.00", HostRun.Call(ModT, "FormatTime", -3f));
    }

    [Fact]
    public void FailedSpawnsInARowAbortTheWaveAndReArm()
    {
        // With MutantChance 1 every attempt is a mutant, and with the limit at 2 the second
        // failure in a row aborts the wave, so a third is never counted.
        using var run = new HostRun("MaxConsecutiveMutantFailures = 2\nMutantChance = 1.0");
        var h = ((MelonMod)run.Mod).HarmonyInstance;
        // Without this prefix the test expects each spawn to yield no new AI actor.
        h.Unpatch(HarmonyLib.AccessTools.Method(typeof(Il2CppGB.Networking.Components.Server.GBServerItemSpawner), "AuthenticateRequest"),
            HarmonyLib.HarmonyPatchType.Prefix, h.Id);
        string log = run.Run("match roof melee\nkey space\nwait 6");
        Assert.Contains("Mutant spawn produced no new AI actor (invoked=True, consecutive failures=1)", log);
        Assert.Contains("consecutive failures=2)", log);
        Assert.Contains("Wave 5 ABORTED: 2 consecutive enemy spawns failed", log);
        Assert.DoesNotContain("consecutive failures=3", log);
        // An abort lets Space start Wave 5 again in the same match, and ending the match aborts
        // that wave.
        log = run.Run("key space\nend");
        Assert.Contains("Wave 5 STARTED", log);
        Assert.Contains("Wave 5 ABORTED: the match ended", log);
    }

    [Fact]
    public void WavesBeastTypeIsResolvedByOverrideOrByPrefabName()
    {
        using var run = new HostRun();
        // beastTypePref holds small, medium, and big at indices 0, 1, and 2; spawn list entry 0 is
        // named 'big' and entry 1 'giant'.
        var wd = ScriptableObject.CreateInstance<WavesData>();
        foreach (string n in new[] { "small", "medium", "big" }) wd.beastTypePref.Add(new GameObject(n));
        var list = ScriptableObject.CreateInstance<SpawnList>();
        list.Spawnables = new[]
        {
            new SpawnList.SpawnInfo { Type = SpawnList.SpawnType.Actor, Item = new GameObject("big") },
            new SpawnList.SpawnInfo { Type = SpawnList.SpawnType.Actor, Item = new GameObject("giant") },
        };
        int Resolve(int index, int overrideType) => (int)HostRun.Call(ModT, "ResolveBeastType", wd, list, index, overrideType, "mutant");
        // An override inside the list wins (1), but an override past its three entries gives -1.
        Assert.Equal(1, Resolve(0, 1));
        Assert.Equal(-1, Resolve(0, 3));
        // With no override, entry 0's prefab name 'big' is found at beastTypePref[2] and logged.
        Assert.Equal(2, Resolve(0, -1));
        Assert.Contains("Waves mode: mutant = beastTypePref[2] ('big').", run.Output);
        // A name missing from beastTypePref ('giant'), an index past the spawn list, and a
        // negative index all give -1.
        Assert.Equal(-1, Resolve(1, -1));
        Assert.Equal(-1, Resolve(2, -1));
        Assert.Equal(-1, Resolve(-1, -1));
    }

    [Fact]
    public void ARepeatedBeginMessageStartsWaveFiveOnce()
    {
        using var run = new HostRun();
        Assert.Contains("Extended waves ARMED", run.Run("match roof waves\nkey space"));
        // After arming, _w5Marker holds the game's message that marks the start of Wave 5.
        string marker = run.Get<string>("_w5Marker");
        int from = run.Lines.Count;
        // Any other wave message must add no log line.
        HostRun.Call(run.Mod, "OnGameWaveMessage", "<noparse>WAVE 1</noparse>");
        Assert.Equal(from, run.Lines.Count);
        // The marker starts the timer; the same marker half a second later must neither reset
        // _timerStart nor log a second start.
        HostRun.Call(run.Mod, "OnGameWaveMessage", marker);
        float started = run.Get<float>("_timerStart");
        run.Run("wait 0.5");
        HostRun.Call(run.Mod, "OnGameWaveMessage", marker);
        Assert.Equal(started, run.Get<float>("_timerStart"));
        Assert.Single(run.Lines.Skip(from), l => l.Contains("the game began Wave 5"));
    }

    [Fact]
    public void WavesModeWithoutIntegrationSpawnsThroughTheGameMode()
    {
        // With integration off, Space starts Wave 5 itself even in Waves mode, spawning from the
        // game's WavesData list; beast type 0 picks its first entry, and nothing is armed.
        using var run = new HostRun("WavesModeIntegration = false\nWavesModeBeastType = 0\nTargetMutants = 2\nMutantChance = 1.0");
        string log = run.Run("match roof waves\nkey space\nwait 5");
        Assert.Contains("Wave 5 STARTED. Mode=Waves", log);
        Assert.Contains("WavesData.beastTypePref (3 entries)", log);
        Assert.Matches(@"Wave 5: Mutant 1/2 spawned \('actor_humanoidSmallEctomorph", log);
        Assert.Matches(@"Wave 5: Mutant 2/2 spawned \('actor_humanoidSmallEctomorph", log);
        Assert.DoesNotContain("ARMED", log);
    }

    [Fact]
    public void BossProfilesParseAndSerialise()
    {
        using var run = new HostRun();
        Type bp = HostRun.ModType("BossProfile");
        object Parse(string s) => HostRun.Call(bp, "Parse", s);
        // A profile is eight |-separated fields: three position numbers, two numbers, then six
        // single numbers; Serialize must give the same text back.
        const string full = "1.5,-2,3.25|0,-1|13|12|5.5|3|-4|-180";
        Assert.Equal(full, HostRun.Call(Parse(full), "Serialize"));
        string prefs = run.Run("show prefs");
        // Every map=profile entry of the default Wave7Profiles must parse.
        string all = Regex.Match(prefs, "Wave7Profiles = \"([^\"]*)\"").Groups[1].Value;
        string[] maps = all.Split(';');
        Assert.True(maps.Length > 20);
        foreach (string m in maps) Assert.NotNull(Parse(m.Substring(m.IndexOf('=') + 1)));
        // Seven or nine fields, a field that is not a number, a two-number position, and a
        // one-number second group are all rejected with null.
        Assert.Null(Parse("1,2,3|0,1|1|2|3|4|5"));
        Assert.Null(Parse("1,2,3|0,1|1|2|3|4|5|6|7"));
        Assert.Null(Parse("1,2,3|0,1|1|x|3|4|5|6"));
        Assert.Null(Parse("1,2|0,1|1|2|3|4|5|6"));
        Assert.Null(Parse("1,2,3|0|1|2|3|4|5|6"));
        // An empty position field is accepted as a profile without an anchor, and it serializes
        // back with the field still empty.
        object open = Parse("|0,1|0|5|4|0|6|0");
        Assert.False((bool)bp.GetField("HasAnchor").GetValue(open));
        Assert.Equal("|0,1|0|5|4|0|6|0", HostRun.Call(open, "Serialize"));
    }

    [Fact]
    public void FireballArcsOverAWallItCannotFlyThrough()
    {
        using var run = new HostRun();
        run.Run("match roof melee");
        // The cube at x 110, 0.5 thick and 10 deep along z, stands between the start at x 100 and
        // the target at x 120, both at height 40.
        Vector3 from = new Vector3(100f, 40f, 0f), target = new Vector3(120f, 40f, 0f);
        GameObject wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
        wall.transform.position = new Vector3(110f, 40f, 0f);
        wall.transform.localScale = new Vector3(0.5f, 3f, 10f);
        // args[3] receives the boost and args[4] whether a launch was found, both written back by
        // the reflection call.
        object[] args = { from, target, 0, 0f, false };
        var v = (Vector3)HostRun.Call(run.Mod, "SolveLaunch", args);
        float boost = (float)args[3];
        Assert.True((bool)args[4]);
        Assert.True(boost > 0f, "boost " + boost);
        Assert.True(Physics.Raycast(from, Vector3.right, 20f));
        // The planned parabola, sampled as the mod does, passes over the wall and lands on the target.
        float g = Entry<float>(run, "_w7Gravity").Value, T = 20f / Entry<float>(run, "_w7Speed").Value * (1f + boost);
        Vector3 prev = from;
        for (int i = 1; i <= 14; i++)
        {
            float t = T * i / 14f;
            Vector3 p = from + v * t + Vector3.down * (0.5f * g * t * t);
            Assert.False(Physics.Raycast(prev, (p - prev).normalized, (p - prev).magnitude), "segment " + i);
            prev = p;
        }
        // After the last of the 14 samples the ball must be within 0.01 of the target.
        Assert.True(Vector3.Distance(prev, target) < 0.01f);

        // Shifted 30 along z the path passes well clear of the wall's half-depth of 5, so no boost
        // is needed; the boost starts at 1 here, so reading 0 shows that SolveLaunch wrote it.
        object[] open = { from + new Vector3(0f, 0f, 30f), target + new Vector3(0f, 0f, 30f), 0, 1f, false };
        HostRun.Call(run.Mod, "SolveLaunch", open);
        Assert.Equal(0f, (float)open[3]);
        Assert.True((bool)open[4]);
    }

    [Fact]
    public void MilestonesAnnounceEachMarkOnceInOrder()
    {
        using var run = new HostRun();
        run.Run("match roof melee");
        // int.MaxValue stands for "nothing announced yet" in the mod's _lastAnnounced field.
        run.Set("_lastAnnounced", int.MaxValue);
        List<string> Screen(float remaining)
        {
            int from = run.Lines.Count;
            HostRun.Call(run.Mod, "AnnounceMilestones", remaining);
            return run.Lines.Skip(from).Where(l => l.StartsWith("[screen]")).ToList();
        }
        // At 200 seconds left only the 4:00 mark has passed, so it is shown once and a repeat call
        // shows nothing; dropping to 9 seconds shows every later mark once, in descending order.
        Assert.Equal(new[] { "[screen] 4:00 LEFT" }, Screen(200f));
        Assert.Empty(Screen(200f));
        Assert.Equal(new[] { "[screen] 3:00 LEFT", "[screen] 2:00 LEFT", "[screen] 1:00 LEFT", "[screen] 30 SECONDS LEFT", "[screen] 10 SECONDS LEFT" },
            Screen(9f));
    }

    [Fact]
    public void WaveSevenHoldsWhilePausedAndFailsWhenThePlayersDie()
    {
        using var run = new HostRun("Wave7DurationSeconds = 20.0\nDebugKillAllKey = true");
        string before = run.Run("match roof melee\nkey v\nkey v\nwait 2");
        Assert.Contains("Wave 7 STARTED", before);
        // While paused no countdown line may be drawn, and the log must say the countdown holds.
        string paused = run.Run("pause on\nwait 3");
        Assert.DoesNotContain("[gui]", paused);
        Assert.Contains("the countdown holds", paused);
        string resumed = run.Run("pause off\nwait 1");
        Assert.Contains("Wave 7: resumed.", resumed);
        // Turns the m:ss of the first or last Wave 7 countdown line into seconds, so 0:17 gives
        // 17.
        int Secs(string log, bool last)
        {
            var ms = Regex.Matches(log, @"\[gui\] WAVE 7\s+(\d+):(\d\d)");
            var m = last ? ms[ms.Count - 1] : ms[0];
            return int.Parse(m.Groups[1].Value) * 60 + int.Parse(m.Groups[2].Value);
        }
        // The time left after resuming may be at most one second below the time left before the
        // pause.
        Assert.True(Secs(resumed, false) >= Secs(before, true) - 1, resumed);
        // Once every player dies, Wave 7 must fail, with no completion and no gold star anywhere
        // in the output.
        string log = run.Run("kill players\nwait 1");
        Assert.Contains("Wave 7 FAILED: every player died.", log);
        Assert.Contains("[screen] WAVE 7 FAILED", log);
        Assert.DoesNotContain("Wave 7 COMPLETED", log);
        Assert.DoesNotContain("gold star", run.Output);
    }

    [Fact]
    public void StarsAreFoundByLooseNamesWithinTheirCategory()
    {
        // Stars are kept per category/map key and looked up by loose map names.
        using var run = new HostRun("StarsData = \"melee/crystalmine=1;waves/rooftop=2;melee/box=4;melee/clocktower=5\"");
        int Stars(string cat, string map) => (int)HostRun.Call(run.Mod, "LookupStars", cat, map);
        // Case and hyphens are set aside, and a longer name may contain the key ('Crystal-Mines'
        // finds crystalmine), but only within the same category.
        Assert.Equal(1, Stars("melee", "Crystal-Mines"));
        Assert.Equal(0, Stars("waves", "Crystal-Mines"));
        Assert.Equal(2, Stars("waves", "Roof-Top"));
        // Three-letter names match only exactly: 'boxes' does not find box and 'tow' does not find
        // clocktower, while 'Tower' does; an empty name finds nothing.
        Assert.Equal(4, Stars("melee", "Box"));
        Assert.Equal(0, Stars("melee", "boxes"));
        Assert.Equal(0, Stars("melee", "tow"));
        Assert.Equal(5, Stars("melee", "Tower"));
        Assert.Equal(0, Stars("melee", ""));
    }

    [Fact]
    public void TheLabyrinthUnlocksOnlyWithBronzeOnEveryMap()
    {
        // Bronze counts from any category: grind has it only under waves, incinerator's 3 includes
        // it, and subway's 6 shows a grey star, so three of four maps count.
        using var run = new HostRun("StarsData = \"melee/rooftop=1;waves/grind=1;melee/incinerator=3;melee/subway=6\"");
        const string Lock = "[image Wave5Mod_LabLock]";
        string log = run.Run("lobby melee\nprev");
        Assert.Contains(Lock, log);
        Assert.Contains("<color=#CD7F32>3</color> / 4", log);
        Assert.Contains("<color=#4A4A4A>★</color> <color=#8A8A8A>Subway</color>", log);
        // The stars dictionary is live, and the next lobby refresh picks up changes made to it.
        var stars = run.Get<Dictionary<string, int>>("_stars");
        stars["waves/subway"] = 1;
        Assert.DoesNotContain(Lock, run.Run("next\nprev"));
        stars.Remove("waves/subway");
        stars.Remove("melee/subway");
        Assert.Contains("start refused", run.Run("next\nprev\nstart"));
        // An Unlock value of " Always ", with spaces and a capital, must still unlock with no
        // bronze on subway.
        Bonus(run, "_bLab", "Unlock").Value = " Always ";
        Assert.DoesNotContain(Lock, run.Run("next\nprev"));
        Assert.True((bool)HostRun.Call(run.Mod, "Unlocked", run.Get<object>("_bLab")));
    }

    [Fact]
    public void LabyrinthOriginsOfTheOldFormatAreMeasuredAgain()
    {
        const string Go = "lobby melee\nprev\nstart\nwait 1";
        // An origin without the v2,c ending must be measured again and replaced in the prefs, and
        // the room must not be placed at 1,2,3.
        using (var run = new HostRun(AllBronze + "\nLabyrinthOrigin = \"rooftop=1,2,3,90\""))
        {
            string log = run.Run(Go);
            Assert.Contains("Labyrinth: first build on 'rooftop' - room origin saved as rooftop=", log);
            Assert.DoesNotContain("rooftop=1,2,3,90", File.ReadAllText(run.PrefsPath));
            Assert.DoesNotContain("at (1.00, 2.00, 3.00)", log);
        }
        // A v2,c origin is used as it stands, facing 180 degrees.
        using (var run = new HostRun(AllBronze + "\nLabyrinthOrigin = \"rooftop=-3.5,0,10.1,180,v2,c\""))
        {
            string log = run.Run(Go);
            Assert.DoesNotContain("first build", log);
            Assert.Contains("Labyrinth: room built on 'rooftop' at (-3.50, 0.00, 10.10), facing 180°", log);
        }
    }

    [Fact]
    public void LabyrinthDoorsPitAndRailingFollowTheirBounds()
    {
        using var run = new HostRun(AllBronze + "\nLabyrinthOrigin = \"rooftop=-3.5,0,10.1,180,v2,c\"\nVerboseLogging = true");
        // Neither the 5000 hit soon after the build nor the 1000 hit later may count; the next
        // 5000 hit counts as 1/4.
        string log = run.Run("lobby melee\nprev\nstart\nwait 1\nhit PitFence_Front_0 5000\nwait 3.5\nhit PitFence_Front_0 1000\nwait 1");
        Assert.Contains("room built", log);
        Assert.DoesNotContain("railing hit", log);
        Assert.Contains("railing hit 1/4", run.Run("hit PitFence_Front_0 5000"));

        // Door indices wrap around four doors: -1 gives door 3 and 5 gives door 1.
        object Door(int d) => HostRun.Call(run.Mod, "LabyrinthDoorSpawn", d, false);
        Assert.Equal(Door(3), Door(-1));
        Assert.Equal(Door(1), Door(5));
        Assert.NotEqual(Door(0), Door(1));

        // Local (x, y, z) is world (-3.5 - x, y, 10.1 - z).
        Vector3 World(float x, float y, float z) => new Vector3(-3.5f - x, y, 10.1f - z);
        var at = Regex.Match(run.Run("show beasts"), @"#1 human alive \(([-\d.]+), ([-\d.]+), ([-\d.]+)\)");
        Vector3 pos = new Vector3(Num(at.Groups[1].Value), Num(at.Groups[2].Value), Num(at.Groups[3].Value));
        // Walk moves the player to a point in straight steps of at most 4 units, each followed by
        // a 0.1-second wait, so a 9-unit walk takes 3 steps.
        string Walk(Vector3 to)
        {
            var cmds = new List<string>();
            int steps = (int)Math.Ceiling(Vector3.Distance(pos, to) / 4f);
            for (int i = 1; i <= steps; i++)
            {
                Vector3 p = Vector3.Lerp(pos, to, (float)i / steps);
                cmds.Add(string.Format(CultureInfo.InvariantCulture, "move 1 {0} {1} {2}\nwait 0.1", p.x, p.y, p.z));
            }
            pos = to;
            return run.Run(string.Join("\n", cmds));
        }
        // Local (5.2, -1, 4.75) is world (-8.7, -1, 5.35), beside the pit, so standing there must
        // keep the player alive; moving to local x 4.8 enters the pit, which must kill the player.
        Walk(World(5.2f, pos.y, 4.75f));
        log = Walk(World(5.2f, -1f, 4.75f)) + run.Run("wait 1\nshow beasts");
        Assert.DoesNotContain("toxic pit", log);
        Assert.Matches(@"#1 human alive \(-8\.70, -1\.00, 5\.35\)", log);
        log = Walk(World(4.8f, -1f, 4.75f)) + run.Run("wait 0.5\nshow beasts");
        Assert.Contains("Labyrinth: player fell in the toxic pit.", log);
        Assert.Contains("#1 human dead", log);
    }

    /// <summary>
    /// Uses the invariant culture, so "3.50" parses the same on any machine.
    /// </summary>
    private static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    [Fact]
    public void StadiumSizesItsPitchAndSortsTheStandsBySide()
    {
        using var run = new HostRun("StadiumStandIn = \"courtyard\"");
        Assert.Contains("Stadium: built over 'courtyard' - pitch 19.5 x", run.Run("lobby football\nprev\nstart\nwait 1"));
        // _stSide holds one renderer list per side, in the order near, far, left, right, matching
        // the names below.
        var sides = run.Get<List<Renderer>[]>("_stSide");
        var root = GameObject.Find("Wave5Mod_Stadium");
        string[] names = { "Stand_Near", "Stand_Far", "Stand_Left", "Stand_Right" };
        for (int s = 0; s < 4; s++)
        {
            var stands = root.GetComponentsInChildren<Renderer>(true).Where(r => r.gameObject.name == names[s]).ToList();
            Assert.NotEmpty(stands);
            // Each stand must be listed under its own side only, and never under the other three.
            for (int o = 0; o < 4; o++)
                Assert.Equal(o == s ? stands.Count : 0, stands.Count(r => sides[o].Contains(r)));
        }
        // The two STADIUM boards must belong to no side list.
        var ads = root.GetComponentsInChildren<Il2CppTMPro.TextMeshPro>(true).Where(t => t.text == "<b>STADIUM</b>").ToList();
        Assert.Equal(2, ads.Count);
        Assert.All(ads, t => Assert.DoesNotContain(sides, l => l.Contains(t.GetComponent<Renderer>())));

        // Switching StandIn back to pitch must rebuild the Stadium at the next start, 31.5 m long.
        Bonus(run, "_bStadium", "StandIn").Value = "pitch";
        Assert.Contains("Stadium: built over 'pitch' - pitch 31.5 x", run.Run("end\nwait 1\nlobby football\nprev\nstart\nwait 1"));
    }
}
