/*
 * Checks behaviour that needs a host run of its own or a shared plugin setting: a config edit read
 * at the next start, an item message keeping the info box, and where Don't Touch Me is placed,
 * either in a level or by its test hook. World.Host runs a host over a command script and a
 * settings folder and returns what it printed. Plugin.DtmChance is shared by all tests, so the
 * test that changes it sets it back to 0.25 in finally.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace LobCorpItems.Tests;

public class HostTests
{
    /// <summary>
    /// Replaces the value of one key inside the named [section], stopping at the next '['. The lazy
    /// match takes the first such key line after the header, ${1} keeps the header and the 'key = '
    /// text, and only the rest of that line is swapped. For example, in [Theresia], SpawnsInLevels
    /// becomes 'SpawnsInLevels = false'. With no match, Regex.Replace returns the text unchanged.
    /// </summary>
    static string Set(string config, string section, string key, string value)
        => Regex.Replace(config, $@"(\[{Regex.Escape(section)}\][^\[]*?\n{key} = )[^\n]*", "${1}" + value);

    [Fact]
    public void EditedSettingsAreReadAtTheNextStart()
    {
        string folder = Directory.CreateTempSubdirectory("lobcorp-settings").FullName;
        // Both runs use the same folder, so the second start reads the file the first one wrote.
        string first = World.Host("level\nstatus\n", folder);
        Assert.Contains("Registered Valuable Theresia (level loot).", first);
        Assert.Contains("  Valuable Theresia at", first);

        string path = Path.Combine(folder, "BepInEx", "config", "galletia.lobcorpitems.cfg");
        string config = Set(File.ReadAllText(path), "Theresia", "SpawnsInLevels", "false");
        // Volume is written as 5, but the file read after the second start must hold 1, so that
        // start is expected to write 1 back.
        File.WriteAllText(path, Set(config, "Theresia", "Volume", "5"));
        string second = World.Host("level\nstatus\n", folder);

        Assert.Contains("Registered Valuable Theresia (spawned only).", second);
        Assert.DoesNotContain("  Valuable Theresia at", second);
        Assert.Matches(@"\[Theresia\][^\[]*\nVolume = 1\n", File.ReadAllText(path));
        Assert.DoesNotContain("Error", second);
    }

    [Fact]
    public void AHeldMessageKeepsTheInfoBoxForItsSeconds()
    {
        // The happy message must keep the box through the 3 s wait. Theresia's info may only show
        // once 1.5 s more have passed.
        World.Fresh("spawn You Must Be Happy", "spawn Theresia 2.5", "grab You Must Be Happy", "wait 0.2");
        string told = World.Play("press", "grab Theresia", "wait 3");
        Assert.Contains("Info: You are happy.", told);
        Assert.DoesNotContain("Info: Theresia", told);
        Assert.Equal("You are happy.", ItemInfoUI.instance.text);

        Assert.Contains("Info: Theresia", World.Play("wait 1.5"));
        Assert.Equal("Theresia", ItemInfoUI.instance.text);
    }

    static void Chance(float chance) => Plugin.DtmChance.Value = chance;

    static DontTouchMe[] Boxes() => World.All<DontTouchMe>();

    [Fact]
    public void DontTouchMeTurnsUpAtAFreeSpotElseByAWalkwayElseNot()
    {
        World.Boot();
        try
        {
            // The level built by the next Fresh uses the chance set here.
            Chance(1f);
            Assert.Contains("Don't Touch Me turned up.", World.Fresh());
            Vector3 at = Boxes().Single().transform.position;
            // The box must stand on a valuable spot, matched on x and z alone. A squared distance
            // under 1e-4 means within 0.01 units.
            ValuableVolume spot = World.All<ValuableVolume>().Single(v => new Vector2(v.transform.position.x - at.x, v.transform.position.z - at.z).sqrMagnitude < 1e-4f);
            Assert.InRange(spot.VolumeType, ValuableVolume.Type.Small, ValuableVolume.Type.Big);

            // Every spot taken: it goes by a walkway, never in the start room or the truck.
            GameObject filler = Resources.Load<GameObject>("Valuables/02 Small/Valuable Museum Car");
            // A small valuable at every spot leaves none free before the placement step runs
            // again.
            foreach (ValuableVolume v in World.All<ValuableVolume>())
                UnityEngine.Object.Instantiate(filler, v.transform.position, Quaternion.identity);
            World.Play("wait 0.1");
            int before = Boxes().Length;
            // Running the level's done step again must add exactly one box, which now has no free
            // spot to use.
            LevelGenerator.Instance.GenerateDoneApply();
            Assert.Equal(before + 1, Boxes().Length);
            Vector3 placed = Boxes().Last().transform.position;
            LevelPoint near = LevelGenerator.Instance.LevelPathPoints.OrderBy(p => Vector3.Distance(p.transform.position, placed)).First();
            Assert.True(!near.inStartRoom && !near.Truck && Vector3.Distance(near.transform.position, placed) < 2f);

            // With a chance of 0 the level gets no box and says so.
            Chance(0f);
            Assert.Contains("Don't Touch Me isn't in this level", World.Fresh());
            Assert.Empty(Boxes());
        }
        finally { Chance(0.25f); }
    }

    [Fact]
    public void TheTestHookPutsDontTouchMeOnClearFloorInFrontOfThePlayer()
    {
        World.Fresh();
        // The hook returns a message rather than placing silently, and the box is expected 1.5
        // along z from the player.
        Assert.Equal("Placed Don't Touch Me 1.5 m away", DontTouchMe.SpawnForTest());
        World.Play("wait 0.5");
        Assert.Equal(1.5f, World.Near<DontTouchMe>().transform.position.z, 1);

        // After this move the hook must report no clear floor and place nothing.
        World.Play("move 0 -45", "wait 0.1");
        Assert.Equal("No clear floor in front of you for Don't Touch Me", DontTouchMe.SpawnForTest());
    }
}
