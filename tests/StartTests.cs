/*
 * Boots the plugin once and checks what it registered with REPOLib: nine level valuables in a
 * fixed order, two prefabs registered only for spawning, and four shop items in any order, with no
 * failed registration in the log.
 */
using System.Linq;
using REPOLib.Modules;
using Xunit;

namespace LobCorpItems.Tests;

public class StartTests
{
    [Fact]
    public void StartRegistersEveryItemAsTheSettingsSay()
    {
        string log = World.Boot();

        var loot = Valuables.Registered.Select(v => v.name).ToArray();
        Assert.Equal(new[] { "Valuable OneBadManyGood", "Valuable Red Shoes", "Valuable Theresia", "Valuable Bald", "Valuable FleshIdol",
            "Valuable BackwardClock", "Valuable We Can Change Anything", "Valuable Mirror of Adjustment", "Valuable You Must Be Happy" }, loot);
        // Spawn-only prefabs are the keys under Valuables/ whose name, after the 10-character
        // prefix, is missing from the level loot.
        var spawnOnly = NetworkPrefabs.Registered.Keys.Where(k => k.StartsWith("Valuables/") && !loot.Contains(k.Substring(10)));
        Assert.Equal(new[] { "Valuables/Valuable Lob Corp Severed Arm", "Valuables/Valuable DontTouchMe" }, spawnOnly);
        Assert.Equal(new[] { "Item LuminousBracelet", "Item HeartOfAspiration", "Item CrazedResearcherNotes", "Item GiantTreeSap" }.OrderBy(n => n),
            Items.Registered.Select(i => i.item.name).OrderBy(n => n));
        Assert.DoesNotContain("Could not add", log);
        // The log must name Don't Touch Me as spawned only, which matches its absence from the
        // level loot.
        Assert.Contains("Registered Valuable DontTouchMe (spawned only).", log);
    }
}
