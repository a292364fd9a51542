/*
 * Checks the four shop items through World commands: what each does when worn, held or kept in the
 * inventory, its timed warnings and deaths, and how its changes to max health, grab strength,
 * energy or regen are undone at death, when taken off or when leaving a level. Helpers read the
 * player's health and controller, the single instance of a component, the heart's looping beat and
 * a sap-drinking loop. Tests that change shared state, such as max health or the current level,
 * restore it in finally.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace LobCorpItems.Tests;

// The shop items, bought and spawned by their REPOLib names: Luminous Bracelet, The Heart of
// Aspiration, Notes from a Crazed Researcher and Giant Tree Sap.
public class ShopTests
{
    static PlayerHealth Health => World.Me.playerHealth;
    static PlayerController Body => PlayerController.instance;
    /// <summary>
    /// Fails unless exactly one such component exists in the world.
    /// </summary>
    static T Only<T>() where T : Component => World.All<T>().Single();

    // ---------------------------------------------------------------- Luminous Bracelet

    [Fact]
    public void TheBraceletIsWornOnTheWristRaisesMaxHealthAndHealsInWholePoints()
    {
        World.Fresh("hurt 40", "spawn LuminousBracelet", "grab LuminousBracelet");
        string put = World.Play("press", "wait 0.5", "status");
        Assert.Contains("Info: It heals every wound.", put);
        Assert.Contains("arm [mesh_arm_l]", put);
        // Worn from 60 health, the bracelet gives 115 max health and 69 health.
        Assert.Matches(@"health 69/115, .*worn \[[^\]]*Luminous Bracelet \(worn\)", put);
        LuminousBracelet b = Only<LuminousBracelet>();
        // While worn, its model and its lights are off, and it can't be grabbed.
        Assert.All(b.transform.Find("Luminous Bracelet Model").GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
        Assert.All(b.GetComponentsInChildren<Light>(true), l => Assert.False(l.enabled));
        Assert.Contains("can't be grabbed", World.Play("grab LuminousBracelet"));

        // 2.4 every 3 s from putting it on: 2, then 2 (0.8 owed), then 3.
        World.Play("wait 2.6");
        // The fraction carries over. 2.4 pays 2 and leaves 0.4; 0.4 + 2.4 = 2.8 pays 2 and leaves
        // 0.8; 0.8 + 2.4 = 3.2 pays 3.
        Assert.Equal(71, Health.health);
        World.Play("wait 3");
        Assert.Equal(73, Health.health);
        World.Play("wait 3");
        Assert.Equal(76, Health.health);
    }

    [Fact]
    public void FullHealthAfterTheGraceKillsWithWarningsAndAnyHurtStartsItAgain()
    {
        World.Fresh("spawn LuminousBracelet", "grab LuminousBracelet", "press");
        Assert.DoesNotContain("warm", World.Play("wait 50.5"));
        Assert.Contains("Info: The bracelet is warm.", World.Play("wait 1"));       // 15 + 36 s
        Assert.DoesNotContain("crawling", World.Play("wait 14"));
        Assert.Contains("Info: It keeps healing. Your skin is crawling.", World.Play("wait 1"));   // 15 + 51 s

        // A hurt at 66.5 s is a break: healed back at 69 s, the 60 s start again.
        Assert.DoesNotContain("dies", World.Play("hurt 1", "wait 10"));
        // Healing back to full at 69 s restarts the count, so death falls at 129 s, inside the 2 s
        // after 128.5 s.
        Assert.Equal(115, Health.health);
        Assert.DoesNotContain("dies", World.Play("wait 52"));
        string died = World.Play("wait 2");
        Assert.Contains("Info: It shall not forgive greed.", died);
        Assert.Contains("Player dies.", died);
        // The death takes away the 15 bonus and makes the bracelet collidable again.
        Assert.Equal(100, Health.maxHealth);
        Assert.True(Only<LuminousBracelet>().GetComponentsInChildren<Collider>(true).All(c => c.enabled));
    }

    [Fact]
    public void HoldingInteractWithEmptyHandsTakesItOffOrKillsIfHurt()
    {
        World.Fresh("spawn LuminousBracelet", "grab LuminousBracelet", "press", "spawn Severed Arm", "wait 0.2", "grab Severed Arm");
        Assert.DoesNotContain("Luminous Bracelet (worn)", World.Play("hold 1.5", "drop"));       // not with a thing in hand
        Assert.Equal(115, Health.maxHealth);

        // With empty hands a 1.1 s hold takes it off: health drops to 100/100, and the bracelet
        // lies 0.2 to 1 in front.
        string off = World.Play("hold 1.1", "wait 1", "status");
        Assert.Matches(@"health 100/100, .*worn \[\]", off);
        LuminousBracelet b = Only<LuminousBracelet>();
        Assert.InRange(b.transform.position.z, 0.2f, 1f);
        Assert.Equal(new[] { "Glow" }, b.GetComponentsInChildren<Light>(true).Where(l => l.enabled).Select(l => l.name));      // its own light, not the health pack's
        Assert.Contains("Holding Item LuminousBracelet", World.Play("grab LuminousBracelet"));

        World.Play("press", "wait 0.2", "hurt 20");
        // Taking it off while hurt kills the player and removes the bonus.
        string died = World.Play("hold 1.1");
        Assert.Contains("Info: It was taken off before the healing was done.", died);
        Assert.Contains("Player dies.", died);
        Assert.Equal(100, Health.maxHealth);
    }

    [Fact]
    public void TheBraceletDropsWhenItsWearerDiesAndIsOnlyPutOnInALevel()
    {
        World.Fresh("shop", "spawn LuminousBracelet", "grab LuminousBracelet", "press", "wait 0.5");
        // In the shop, a press leaves it held rather than worn, and max health unchanged.
        Assert.Contains("holding Item LuminousBracelet", World.Play("status"));
        Assert.Equal(100, Health.maxHealth);
        try
        {
            World.Fresh("spawn LuminousBracelet", "grab LuminousBracelet", "press", "wait 0.5", "hurt 200", "wait 1");
            LuminousBracelet b = Only<LuminousBracelet>();
            Assert.True(b.GetComponentsInChildren<Collider>(true).All(c => c.enabled));
            // Dropped at death, it falls to the floor, with y at 0 to two decimals.
            Assert.Equal(0f, b.transform.position.y, 2);
            Assert.DoesNotContain("Luminous Bracelet (worn)", World.Play("status"));
        }
        finally { Health.maxHealth = 100; }     // a death the bracelet didn't cause leaves its bonus; a new level in the game resets it
    }

    // ---------------------------------------------------------------- The Heart of Aspiration

    static AudioSource Beat => Only<Aspiration>().GetComponentsInChildren<AudioSource>(true).Single(a => a.loop);

    [Fact]
    public void TheHeartLendsStrengthFromTheInventoryAndLettingGoTooSoonKills()
    {
        World.Fresh("spawn HeartOfAspiration", "wait 0.1");
        Assert.Equal(1f, Beat.pitch);
        Assert.Contains("Info: The Heart of Aspiration - Don't let go: 30", World.Play("grab HeartOfAspiration", "wait 0.1"));
        Assert.Equal(2f, Beat.pitch);

        Assert.Contains("Info: Its heartbeat runs into your arms.", World.Play("pocket HeartOfAspiration", "wait 0.1"));
        // In the inventory it raises grab strength to 1.6, and taking it out brings it back to 1.
        Assert.Equal(1.6f, World.Me.physGrabber.grabStrength, 3);
        World.Play("unpocket HeartOfAspiration", "wait 0.1");
        Assert.Equal(1f, World.Me.physGrabber.grabStrength, 3);

        // After 3.5 s held, the countdown shows 27, and a drop at that point kills.
        Assert.Contains("Info: The Heart of Aspiration - Don't let go: 27", World.Play("wait 3.5"));
        string died = World.Play("drop", "wait 1");
        Assert.Contains("Info: Excessive aspiration brings about frenzy. Its beat stops yours.", died);
        Assert.Contains("Player dies.", died);
    }

    [Fact]
    public void LettingGoIsSafeOnlyOnceBothTheHoldAndTheLevelHaveLasted()
    {
        // Late in the level, a short hold still kills.
        World.Fresh("wait 31", "spawn HeartOfAspiration", "grab HeartOfAspiration", "wait 10");
        Assert.Contains("Player dies.", World.Play("drop", "wait 1"));

        // A gap under 0.75 s is no letting go; the countdown goes on from where it was.
        World.Fresh("wait 31", "spawn HeartOfAspiration", "grab HeartOfAspiration", "wait 10", "drop", "wait 0.5");
        string back = World.Play("grab HeartOfAspiration", "wait 0.5");
        // Held 10 s, dropped for 0.5 s, then 0.5 s more makes 11 s counted, so 30 − 11 = 19
        // remain.
        Assert.Contains("Don't let go: 19", back);
        Assert.DoesNotContain("dies", back);
        // After 20.5 s more, both the hold and the level have lasted long enough, so the drop is
        // harmless.
        Assert.DoesNotContain("dies", World.Play("wait 20.5", "drop", "wait 1"));
        Assert.False(World.Me.deadSet);

        // In the inventory when its carrier dies: the strength goes with them.
        World.Fresh("spawn HeartOfAspiration", "grab HeartOfAspiration", "pocket HeartOfAspiration", "wait 0.1", "hurt 200", "wait 1");
        Assert.Equal(1f, World.Me.physGrabber.grabStrength, 3);

        // Outside a level letting go is harmless.
        World.Play("shop", "spawn HeartOfAspiration", "grab HeartOfAspiration", "wait 1");
        Assert.DoesNotContain("dies", World.Play("drop", "wait 1"));
    }

    // ---------------------------------------------------------------- Notes from a Crazed Researcher

    [Fact]
    public void EachNotesInTheInventoryAddsEnergyAndPuttingThemDownTooSoonKills()
    {
        World.Fresh("spawn CrazedResearcherNotes", "grab CrazedResearcherNotes");
        // The notes are an Aspiration too, so Only<Aspiration> finds them, and holding them plays
        // the page sound.
        Assert.True(Only<Aspiration>().transform.Find("LobCorpItems Sound notes_page").GetComponent<AudioSource>().isPlaying);
        Assert.Contains("Info: Your thoughts race. You could run forever.", World.Play("pocket CrazedResearcherNotes", "wait 0.1"));
        Assert.Equal(80f, Body.EnergyStart);
        World.Play("spawn CrazedResearcherNotes 0.5", "grab CrazedResearcherNotes", "look down", "wait 0.1", "pocket CrazedResearcherNotes", "look ahead", "wait 0.1");
        // Each notes in the inventory adds 40 to a start energy of 40: 80 with one, 120 with two.
        Assert.Equal(120f, Body.EnergyStart);

        Body.EnergyCurrent = 120f;      // rested
        World.Play("unpocket CrazedResearcherNotes", "wait 0.1");
        Assert.Equal(80f, Body.EnergyStart);
        // Taking one out cuts both start and current energy to 80, since current energy can't stay
        // above the new start.
        Assert.Equal(80f, Body.EnergyCurrent);

        string died = World.Play("drop", "wait 1");
        Assert.Contains("Info: You put them down before your yearning for knowledge was fulfilled.", died);
        Assert.Contains("Player dies.", died);
        Assert.Equal(40f, Body.EnergyStart);       // the dead carry nothing
    }

    // ---------------------------------------------------------------- Giant Tree Sap

    // Drinks until one takes root; what the drinks logged.
    static string DrinkUntilRoot()
    {
        string log = "";
        // The loop stops after 40 presses, so a run that never takes root ends, and the caller
        // then fails on the missing text.
        for (int i = 0; i < 40 && !log.Contains("takes root"); i++) log += World.Play("press");
        return log;
    }

    [Fact]
    public void SapHealsToFullThenRegensAndARootBurstsTheDrinker()
    {
        World.With("Near", 3f, 0f, near => World.With("Far", 6.5f, 0f, far =>
        {
            World.Fresh("hurt 50", "spawn GiantTreeSap", "grab GiantTreeSap");
            string drink = World.Play("press");
            Assert.Contains("Info: The sap is sweet. Your wounds close.", drink);
            Assert.Contains("drink 1 by Player, 0% chance; safe.", drink);
            // One drink heals from 50 back to 100, and after a 30 hurt the regen gains 10 in 5.2
            // s.
            Assert.Equal(100, Health.health);
            World.Play("hurt 30", "wait 5.2");
            Assert.Equal(80, Health.health);

            Assert.Contains("it takes root", DrinkUntilRoot());
            Assert.DoesNotContain("swells", World.Play("wait 19.9"));
            // The swelling comes 20 s after the root takes hold, and the drinker dies 2 s after
            // that.
            Assert.Contains("Info: Your skin swells.", World.Play("wait 0.2"));
            Assert.Contains("Can't move: input is disabled.", World.Play("move 1 0"));
            Assert.DoesNotContain("dies", World.Play("wait 1.8"));
            Assert.Contains("Player dies.", World.Play("wait 0.2"));
            // The burst takes 40 from the player at 3 and nothing from the one at 6.5.
            Assert.Equal(60, near.playerHealth.health);
            Assert.Equal(100, far.playerHealth.health);
        }));
    }

    [Fact]
    public void EachLaterDrinkIsLikelierToTakeRootUpToTheCapAndARootStartsAgain()
    {
        try
        {
            // Seed 11 gives a run of 40 drinks that reaches the 60% cap and includes at least one
            // root.
            World.Fresh("seed 11", "spawn GiantTreeSap", "grab GiantTreeSap");
            string log = string.Concat(Enumerable.Range(0, 40).Select(_ => World.Play("press")));
            var drinks = Regex.Matches(log, @"drink (\d+) by Player, (\d+)% chance; (safe|it takes root)").Select(m => m.Groups).ToList();
            Assert.Equal(40, drinks.Count);
            for (int i = 0; i < drinks.Count; i++)
            {
                int n = int.Parse(drinks[i][1].Value);
                // Drink numbers go up by one after a safe drink and start again at 1 after a root.
                Assert.Equal(i == 0 || drinks[i - 1][3].Value != "safe" ? 1 : int.Parse(drinks[i - 1][1].Value) + 1, n);
                // The chance is (n − 1) × 15, capped at 60. For example, drink 3 is 30%, and drink
                // 5 and every later one is 60%.
                Assert.Equal(System.Math.Min((n - 1) * 15, 60), int.Parse(drinks[i][2].Value));
            }
            Assert.Contains(drinks, d => d[2].Value == "60");
            Assert.Contains(drinks, d => d[3].Value != "safe");
        }
        finally { World.Play("shop"); }     // the regen ends outside a level
    }

    [Fact]
    public void TheRegenEndsAfterItsTimeAtDeathAndOnLeavingTheLevel()
    {
        World.Fresh("spawn GiantTreeSap", "grab GiantTreeSap", "press", "wait 58", "hurt 10", "wait 5");
        // Each tick heals 2, so the two ticks lift 90 to 94.
        Assert.Equal(94, Health.health);        // 58.97 s and 59.98 s, then no more

        World.Fresh("spawn GiantTreeSap", "grab GiantTreeSap", "press", "hurt 200", "wait 0.1");
        // A death ends the regen, so a 30 hurt in the next level stays.
        World.Fresh("hurt 30", "wait 3");
        Assert.Equal(70, Health.health);

        // Leaving for the shop ends the regen as well.
        World.Fresh("spawn GiantTreeSap", "grab GiantTreeSap", "press", "shop", "level", "hurt 30", "wait 3");
        Assert.Equal(70, Health.health);
    }
}
