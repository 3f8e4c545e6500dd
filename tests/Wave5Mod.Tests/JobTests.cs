// One test a job, each through the loader, the host's commands and the stand-in game.
using Xunit;
namespace Wave5Mod.Tests;

/// <summary>
/// Drives the mod end to end: each test opens a HostRun with optional settings text in the same key
/// = value form that appears in the saved prefs, feeds it newline-separated commands (match, lobby,
/// key, wait, kill, hit, move, show, end) and checks the log text they return, the whole output and
/// the prefs file on disk. Because the settings are given before loading, a test can shorten waves
/// or switch debug keys on from the start. Each run is disposed by its using declaration when the
/// test ends.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Three mutants for Wave 5 and three enemies for Wave 6 keep each melee wave short, Wave 7 is
    /// off so a round ends after Wave 6, and the V key is enabled for the gang round further down.
    /// </summary>
    private const string ShortWaves = "TargetMutants = 3\nWave6TargetEnemies = 3\nWave7Enabled = false\nDebugKillAllKey = true";

    [Fact]
    public void LoadsThroughTheLoaderAndKeepsItsSettings()
    {
        using var run = new HostRun();
        // Loading alone, before any command, must print the ready line and patch
        // GBServerItemSpawner.AuthenticateRequest.
        Assert.Contains("[Wave Expansion] Loaded. Press Space during an active local round to start Wave 5", run.Output);
        Assert.Contains("Patched GBServerItemSpawner.AuthenticateRequest", run.Output);
        // Restart passes the saved settings text to the callback and is expected to reload with
        // what it returns; the default MutantSpawnIndex 9 becomes 11, and the reloaded mod must
        // both log index 11 and show 11 in its prefs.
        run.Restart(saved =>
        {
            Assert.Contains("[WaveExpansion]", saved);
            Assert.Contains("MutantSpawnIndex = 9", saved);
            return saved.Replace("MutantSpawnIndex = 9", "MutantSpawnIndex = 11");
        });
        Assert.Contains("Mutant idx=11", run.Output);
        Assert.Contains("MutantSpawnIndex = 11", run.Run("show prefs"));
    }

    [Fact]
    public void SpaceRunsWavesFiveAndSixInAMeleeRound()
    {
        using var run = new HostRun(ShortWaves);
        // With no match running, Space must refuse because the game manager instance is still
        // null.
        Assert.Contains("Wave 5 NOT started: GameManagerNew.Instance is null", run.Run("key space"));
        // On the roof in melee, Space starts Wave 5; each kill ai clears what has spawned so far,
        // and show namebars runs while Wave 6 enemies are up so their tier labels reach the log.
        string log = run.Run("match roof melee\nkey space\nwait 8\nkill ai\nwait 10\nkill ai\nwait 8\nshow namebars\nkill ai\nwait 8");
        Assert.Contains("[screen] WAVE 5", log);
        Assert.Contains("Wave 5: Mutant 3/3 spawned", log);
        Assert.Contains("[screen] WAVE 5 COMPLETED", log);
        Assert.Contains("Stars: bronze star earned (Wave 5, melee) for: melee/rooftop.", log);
        Assert.Contains("Confetti burst 4/4.", log);
        Assert.Contains("[screen] WAVE 6", log);
        // Wave 6 enemies carry a gold or silver tier, and their name bars must show the same kind
        // of label.
        Assert.Matches(@"Wave 6: \w+ \[(gold|silver)\] 1/3 spawned", log);
        Assert.Matches(@"#\d+ (Gold|Silver)", log);
        Assert.Contains("Stars: silver star earned (Wave 6, melee)", log);
        Assert.Contains("Stopped until the next round.", log);
        // The lobby test shows 7 with all three stars and 1 with bronze alone, so the stored 3
        // records the bronze and silver just earned on rooftop.
        Assert.Contains("StarsData = \"melee/rooftop=3\"", run.Run("show prefs"));

        // A second round on grind in gang mode: V kills the AI spawned so far, and a wave cleared
        // that way must earn no star.
        log = run.Run("end\nmatch grind gang\nkey space\nwait 6\nkey v\nwait 3");
        Assert.Contains("Wave 5 STARTED. Mode=Gang", log);
        Assert.Matches(@"\[DEBUG\] V pressed: killed [1-3] AI enemies", log);
        Assert.Contains("Stars: no star for Wave 5 (cleared with the debug key).", log);
    }

    [Fact]
    public void SpaceArmsExtendedWavesInWavesMode()
    {
        using var run = new HostRun(ShortWaves);
        // In Waves mode Space arms extended waves instead of starting one, lengthening the map's
        // two waves to four; the added waves are reported as Waves 5 and 6.
        string log = run.Run("match roof waves\nkey space");
        Assert.Contains("Extended waves ARMED (Waves mode). Map waves=2, now 4.", log);
        Assert.Contains("Waves mode: mutant = beastTypePref[2] ('actor_humanoidBigMutant').", log);
        // Kills with waits between them let the game run its own two waves and then the extended
        // ones.
        log = run.Run("wait 6\nkill ai\nwait 6\nkill ai\nwait 6\nkill ai\nwait 6\nkill ai\nwait 6");
        Assert.Contains("[screen] WAVE 2", log);
        Assert.Contains("Waves mode: the game began Wave 5 (target 3). Timer started.", log);
        Assert.Contains("Wave 5: 3/3 enemies spawned by the game.", log);
        Assert.Matches(@"Waves mode: Wave 5 COMPLETED\. Enemies=3/3, TIME \d:\d\d\.\d\d", log);
        Assert.Contains("Waves mode: Wave 6 COMPLETED.", log);
        Assert.Contains("Waves mode: extended waves finished", log);
        // The star must be written to the prefs file itself, not only kept in memory.
        Assert.Contains("melee/rooftop=3", File.ReadAllText(run.PrefsPath));
        // A new Waves match on the same map must remove the two waves added last time, leaving the
        // map's own two.
        Assert.Contains("removed 2 leftover extended wave(s) at Init; map has 2 waves.", run.Run("end\nmatch roof waves"));
    }

    [Fact]
    public void WaveSevenBossSurvivalAfterADoubleV()
    {
        // A 20-second Wave 7, the V key, and the tuning keys, so PageUp can save the boss
        // placement for this map.
        using var run = new HostRun("Wave7DurationSeconds = 20.0\nDebugKillAllKey = true\nWave7TuningKeys = true");
        // Pressing V twice jumps straight to Wave 7; kill ai right after must kill nothing,
        // because the boss cannot die.
        string log = run.Run("match roof melee\nkey v\nkey v\nkill ai\nshow namebars\nwait 3\nkey pageup");
        Assert.Contains("[DEBUG] V V: jumping straight to Wave 7.", log);
        Assert.Contains("Wave 7 STARTED [roof]: survive 20s.", log);
        Assert.Contains("Wave 7: boss skin 'Dinosaur' applying", log);
        Assert.Contains("Wave 7: boss is death-proof", log);
        Assert.Contains("killed 0", log);
        Assert.Contains("Godzilla", log);
        // The on-screen countdown starts just under the 20 seconds set above.
        Assert.Contains("[gui] WAVE 7   0:19", log);
        Assert.Contains("Wave 7 [roof] placement saved: height 6.0", log);
        // The saved roof profile holds the 6 logged as the placement height in its fifth
        // |-separated field.
        Assert.Contains("roof=-3.5,-1.4,4.1|0,-1|13|12|6|3|4|0", File.ReadAllText(run.PrefsPath));
        // Waiting the full 20 seconds must bring a fireball burst, the ten-second warning,
        // completion, and a gold star.
        log = run.Run("wait 20");
        Assert.Contains("Wave 7: fireball exploded at", log);
        Assert.Contains("[screen] 10 SECONDS LEFT", log);
        Assert.Contains("Wave 7 COMPLETED: survived 20s.", log);
        Assert.Contains("Stars: gold star earned (Wave 7, melee)", log);
        Assert.Contains("Wave 7 finished. Stopped until the next round.", log);

        // A bursting ball's glow fades from the brightness it flew with.
        object[] make = { UnityEngine.Vector3.zero, null };
        // make[1] is read back after the call as the ball's Light, the way an out argument's value
        // is copied back into the argument array of a reflection call.
        object ball = HostRun.Call(run.Mod, "MakeFireballObject", make);
        var glow = (UnityEngine.Light)make[1];
        Type fbType = HostRun.ModType("Fireball");
        // A Fireball record is built by hand, already exploding from the current time, and added
        // to the mod's live list, so UpdateFireballs treats it as a real burst.
        object fb = Activator.CreateInstance(fbType);
        fbType.GetField("Go").SetValue(fb, ball);
        fbType.GetField("Glow").SetValue(fb, glow);
        fbType.GetField("Exploding").SetValue(fb, true);
        fbType.GetField("ExplodeStart").SetValue(fb, UnityEngine.Time.time);
        ((System.Collections.IList)run.Get<object>("_fireballs")).Add(fb);
        // No time passes before the first update of the burst, so the glow must keep its flying
        // intensity rather than jump.
        float flying = glow.intensity;
        HostRun.Call(run.Mod, "UpdateFireballs");
        Assert.Equal(flying, glow.intensity);
    }

    [Fact]
    public void ScoutKeysReportSpawnAndFreezeATestBoss()
    {
        // Scout keys on, with the position and scale that the F8 test boss is expected to take.
        using var run = new HostRun("ScoutKeys = true\nScoutPosition = \"1,2,3\"\nScoutScale = 4.0");
        // In the lobby there is no costume database yet, so F6 must refuse.
        Assert.Contains("No CostumePresetDatabase found (spawn into a match first).", run.Run("lobby melee\nkey f6"));
        // F6 reports the mode and the presets, F7 prints the player's position in the
        // ScoutPosition format, the first F9 comes before F8 and is refused, and the F9 after F8
        // and a 7-second wait reports the boss at 1,2,3, scaled by 4.
        string log = run.Run("match roof melee\nkey f6\nkey f7\nkey f9\nkey f8\nwait 7\nkey f9");
        Assert.Contains("[SCOUT] Mode=Melee, State=Active, Type=Local", log);
        Assert.Contains("[SCOUT] Dinosaur-like presets: Dinosaur", log);
        Assert.Contains("(paste as ScoutPosition: \"-4.25,1.72,4.10\")", log);
        Assert.Contains("[SCOUT] Press F8 first.", log);
        Assert.Contains("[SCOUT] ApplyCostumePreset(\"Dinosaur\") started on the test boss.", log);
        Assert.Contains("[SCOUT] Head bone candidate: Head", log);
        Assert.Contains("scale x4, pos=(1.00, 2.00, 3.00), yaw=0. Head bone: Head", log);
    }

    [Fact]
    public void LobbyShowsStarsAndLocksTheLabyrinth()
    {
        // Rooftop holds 7 and grind holds 1; next and prev page through the melee maps, so each
        // map label is drawn at least once.
        using var run = new HostRun("StarsData = \"melee/rooftop=7;melee/grind=1\"");
        string log = run.Run("lobby melee\nnext\nnext\nprev\nprev\nprev");
        Assert.Contains("<alpha=#00>Roof<alpha=#FF> <color=#CD7F32>★</color><color=#C0C0C0>★</color><color=#FFD700>★</color>", log);
        Assert.Contains("<alpha=#00>Grind<alpha=#FF> <color=#CD7F32>★</color>\n", log);
        // A map with no stars entry, Incinerator, shows its name alone.
        Assert.Contains("\nIncinerator\n", log);
        // With bronze on only two of the four melee maps, the labyrinth entry stays locked and
        // start is refused.
        Assert.Contains("BRONZE STARS REQUIRED", log);
        Assert.Contains("<color=#CD7F32>2</color> / 4", log);
        Assert.Contains("<color=#CD7F32>★</color> <color=#FFFFFF>Grind</color>", log);
        Assert.Contains("[image Wave5Mod_LabLock]", log);
        Assert.Contains("start refused", run.Run("start"));

        // Picking Stadium in the football lobby must load its map 'pitch' under the Stadium title,
        // and a melee start after that must load under Roof.
        log = run.Run("lobby football\nprev\nstart\nwait 1\nend\nwait 1\nlobby melee\nstart");
        Assert.Contains("Stadium: the match begins on its stand-in map 'pitch'.", log);
        Assert.Contains("[loading] Stadium", log);
        Assert.Contains("[loading] Roof", log);

        // A loading screen put up for the picked Stadium before the start marks the match keeps its title.
        run.Run("lobby football\nprev");
        Il2CppGB.Core.Global.Instance.SceneLoader.LoadLevel("pitch", Il2CppGB.Gamemodes.GameModeEnum.Football);
        run.Run("wait 0.2");
        Assert.Equal("Stadium", GameStandIn.World.LoadingTitle);
    }

    [Fact]
    public void LabyrinthRoomIsBuiltPlayedAndRemoved()
    {
        // Bronze on all four melee maps unlocks the labyrinth, and an empty LabyrinthOrigin makes
        // the first build measure rooftop and save a room origin.
        using var run = new HostRun("StarsData = \"melee/rooftop=1;melee/grind=1;melee/incinerator=1;melee/subway=1\"\n"
            + "VerboseLogging = true\nLabyrinthOrigin = \"\"\nTargetMutants = 3");
        string log = run.Run("lobby melee\nprev\nshow label\nstart\nwait 1\nshow objects Wave5Mod_Labyrinth\nshow beasts");
        Assert.DoesNotContain("[image Wave5Mod_LabLock]", log);
        Assert.Contains("[loading] Labyrinth", log);
        Assert.Contains("Labyrinth: first build on 'rooftop' - room origin saved as rooftop=", log);
        Assert.Contains("Labyrinth: room built on 'rooftop'", log);
        Assert.Contains("Barrel_11 x1", log);
        Assert.Contains("Stair_Ramp x1", log);
        // show beasts must list the player as #1, alive at a fixed spot in the room.
        Assert.Matches(@"#1 human alive \(3\.50, 0\.\d\d, -0\.90\)", log);

        // Four hard hits on the front pit fence must count up to 4/4 on the railing, and the moves
        // then carry the player over the pit and down into it, where the pit must kill them.
        log = run.Run("key space\nwait 4\nshow beasts\nhit PitFence_Front_0 5000\nwait 1\nhit PitFence_Front_0 5000\nwait 1\n"
            + "hit PitFence_Front_0 5000\nwait 1\nhit PitFence_Front_0 5000\nwait 9\n"
            + "move 1 0 0.35 1.5\nwait 0.1\nmove 1 -3 0.35 3.5\nwait 0.1\nmove 1 -4.5 -1 5.35\nwait 1");
        Assert.Contains("Labyrinth: railing hit 4/4", log);
        Assert.Contains("Labyrinth: player fell in the toxic pit.", log);
        // The measured origin is saved ending in v2,c; RuleTests checks that an entry without that
        // ending is measured again.
        Assert.Contains("rooftop=-3.5,0,10.1,180,v2,c", File.ReadAllText(run.PrefsPath));
        log = run.Run("end\nwait 1");
        // Ending the match must take the room away.
        Assert.Contains("Labyrinth: room removed (match ended).", log);
    }

    [Fact]
    public void StadiumIsBuiltBetweenTheGoals()
    {
        using var run = new HostRun();
        // With default settings the Stadium is built over its base map 'pitch' and keeps that
        // map's goals.
        string log = run.Run("lobby football\nprev\nstart\nwait 1\nshow objects Wave5Mod_Stadium");
        Assert.Contains("Stadium: built over 'pitch' - pitch 31.5 x 20.8 m, goals kept from the base map", log);
        // show objects must list six far stands, four flood lights, and at least one net.
        Assert.Contains("Stand_Far x6", log);
        Assert.Contains("Flood_Light x4", log);
        Assert.Contains("Net x", log);
        log = run.Run("end\nwait 1");
        // Ending the match must remove the Stadium.
        Assert.Contains("Stadium: removed (match ended).", log);
    }
}
