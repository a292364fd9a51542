/*
 * Checks the You Must Be Happy item through the World harness: each use hurts the player, presses
 * and waits, and the number of uses in one level decides whether the next level kills the player.
 * The Plugin.HappyDoomUses setting sets that number.
 */
using Xunit;

namespace LobCorpItems.Tests;

public class HappyTests
{
    /// <summary>
    /// Taking 30 damage first makes the heal visible: after each use, health must be back at its
    /// maximum.
    /// </summary>
    static string Use() => World.Play("hurt 30", "press", "wait 4.1");

    [Fact]
    public void ThirdUseInALevelIsTooHappyAndTheNextLevelTakesThePlayer()
    {
        World.Fresh("spawn You Must Be Happy", "grab You Must Be Happy");
        for (int i = 1; i <= 3; i++)
        {
            // Uses one and two print the happy message, and the third prints the too-happy one.
            Assert.Contains(i < 3 ? "Info: You are happy." : "Info: You are too happy.", Use());
            Assert.Equal(World.Me.playerHealth.maxHealth, World.Me.playerHealth.health);
        }

        // Death after the next level loads isn't immediate. There is none in the first 2.5 s, but
        // it comes within the following second.
        World.Play("level", "wait 2.5");
        Assert.False(World.Me.deadSet);
        Assert.Contains("Player dies.", World.Play("wait 1"));
        Assert.True(World.Me.deadSet);
    }

    [Fact]
    public void UsesCountAgainInEachLevelAndZeroIsNever()
    {
        World.Fresh("spawn You Must Be Happy", "grab You Must Be Happy");
        Use();
        Use();
        // A fresh level resets the count, so two uses before it and one after never add up to
        // three.
        World.Fresh("spawn You Must Be Happy", "grab You Must Be Happy");
        Use();
        Assert.DoesNotContain("dies", World.Play("level", "wait 5"));

        // The setting is shared by every test, so finally puts it back even when an assertion
        // fails.
        int at = Plugin.HappyDoomUses.Value;
        try
        {
            Plugin.HappyDoomUses.Value = 0;
            World.Fresh("spawn You Must Be Happy", "grab You Must Be Happy");
            Use();
            Use();
            Use();
            Assert.DoesNotContain("dies", World.Play("level", "wait 5"));
        }
        finally { Plugin.HappyDoomUses.Value = at; }
    }
}
