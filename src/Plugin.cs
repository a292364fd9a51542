/*
 * Sets up the mod when BepInEx loads it. Awake stores the logger, binds every tunable setting from
 * the plugin's config file into static entries that the rest of the assembly reads, applies the
 * Harmony patches held in Patches, and then runs each item's BuildAndRegister in turn. Each
 * builder is wrapped by Try, so an exception while adding one item is logged and the remaining
 * items are still added. The order matters: Log must be set before Try can report anything, and
 * every entry is bound before any patch or builder runs. The plugin declares a hard dependency on
 * REPOLib, so BepInEx will not load it without that plugin.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace LobCorpItems
{
    /// <summary>
    /// BepInEx takes the id, name and version from this attribute. Only the id comes from a
    /// constant; the name and version are literals, so a change to Name or Version below also means
    /// editing this line.
    /// </summary>
    [BepInPlugin(Guid, "LobCorpItems", "0.12.4")]
    [BepInDependency("REPOLib", BepInDependency.DependencyFlags.HardDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the plugin id in the attribute and as the Harmony instance id in Awake.
        /// BepInEx names the plugin's config file after this id, so changing it starts a fresh file
        /// and leaves users' saved settings behind.
        /// </summary>
        public const string Guid = "galletia.lobcorpitems";
        public const string Name = "LobCorpItems";
        public const string Version = "0.12.4";

        /// <summary>
        /// Assigned at the start of Awake from the plugin's own logger and null before then. It is
        /// static so that Try and other types in the assembly can log without holding a Plugin
        /// instance.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// Every config entry is a static field, so other types in the assembly read the current
        /// setting through its Value. Each one stays null until Awake binds it, and reading Value
        /// before that throws a NullReferenceException.
        /// </summary>
        internal static ConfigEntry<bool> OneSinSpawns;
        internal static ConfigEntry<int> OneSinValueMin;
        internal static ConfigEntry<int> OneSinValueMax;
        internal static ConfigEntry<float> OneSinHover;
        internal static ConfigEntry<float> OneSinRange;
        internal static ConfigEntry<float> OneSinKneelSeconds;
        internal static ConfigEntry<int> OneSinHeal;
        /// <summary>
        /// Declared among the One Sin fields, but Awake binds it under the We Can Change Anything
        /// section beside the other Maiden settings.
        /// </summary>
        internal static ConfigEntry<int> MaidenDamage;
        internal static ConfigEntry<float> OneSinHymnVolume;

        internal static ConfigEntry<bool> ShoesSpawn;
        internal static ConfigEntry<int> ShoesValueMin;
        internal static ConfigEntry<int> ShoesValueMax;
        internal static ConfigEntry<float> ShoesFit;
        internal static ConfigEntry<float> ShoesDelayMin;
        internal static ConfigEntry<float> ShoesDelayMax;
        internal static ConfigEntry<float> ShoesSightRange;
        internal static ConfigEntry<float> ShoesMutterMin;
        internal static ConfigEntry<float> ShoesMutterMax;

        internal static ConfigEntry<bool> TheresiaSpawns;
        internal static ConfigEntry<int> TheresiaValueMin;
        internal static ConfigEntry<int> TheresiaValueMax;

        internal static ConfigEntry<bool> BaldSpawns;
        internal static ConfigEntry<int> BaldValueMin;
        internal static ConfigEntry<int> BaldValueMax;
        internal static ConfigEntry<float> BaldRange;
        internal static ConfigEntry<float> BaldSeconds;
        internal static ConfigEntry<float> BaldHover;
        internal static ConfigEntry<float> BaldVolume;

        /// <summary>
        /// Don't Touch Me gets no spawn toggle and no value pair here. It has only a chance clamped
        /// to 0–1 and two unranged integer blast settings.
        /// </summary>
        internal static ConfigEntry<float> DtmChance;
        internal static ConfigEntry<int> DtmBlastSpots;
        internal static ConfigEntry<int> DtmBlastDamage;

        internal static ConfigEntry<bool> IdolSpawns;
        internal static ConfigEntry<int> IdolValueMin;
        internal static ConfigEntry<int> IdolValueMax;
        internal static ConfigEntry<float> IdolPrayDamage;
        internal static ConfigEntry<float> IdolHealPerSecond;
        internal static ConfigEntry<float> IdolVolume;

        /// <summary>
        /// The bracelet, the heart and notes pair, and the sap bind PriceMin and PriceMax entries.
        /// The level valuables bind ValueMin and ValueMax instead.
        /// </summary>
        internal static ConfigEntry<float> BraceletHealAmount;
        internal static ConfigEntry<float> BraceletHealSeconds;
        internal static ConfigEntry<float> BraceletGraceSeconds;
        internal static ConfigEntry<float> BraceletGreedSeconds;
        internal static ConfigEntry<float> BraceletVolume;
        internal static ConfigEntry<int> BraceletBonus;
        internal static ConfigEntry<int> BraceletPriceMin;
        internal static ConfigEntry<int> BraceletPriceMax;

        internal static ConfigEntry<int> HeartPriceMin;
        internal static ConfigEntry<int> HeartPriceMax;
        internal static ConfigEntry<int> NotesPriceMin;
        internal static ConfigEntry<int> NotesPriceMax;
        internal static ConfigEntry<int> HeartStrength;
        internal static ConfigEntry<float> NotesStamina;
        internal static ConfigEntry<float> AspirationSeconds;
        internal static ConfigEntry<float> AspirationVolume;
        internal static ConfigEntry<float> HeartSkinOpacity;

        internal static ConfigEntry<int> SapPriceMin;
        internal static ConfigEntry<int> SapPriceMax;
        internal static ConfigEntry<int> SapChanceStep;
        internal static ConfigEntry<int> SapChanceMax;
        internal static ConfigEntry<int> SapBurstDamage;
        internal static ConfigEntry<float> SapRegenPerSecond;
        internal static ConfigEntry<float> SapRegenSeconds;
        internal static ConfigEntry<float> SapBurstDelay;
        internal static ConfigEntry<float> SapBurstRange;
        internal static ConfigEntry<float> SapVolume;

        internal static ConfigEntry<bool> ClockSpawns;
        internal static ConfigEntry<int> ClockValueMin;
        internal static ConfigEntry<int> ClockValueMax;
        internal static ConfigEntry<float> ClockChargeSeconds;
        internal static ConfigEntry<float> ClockVolume;

        /// <summary>
        /// Theresia's behaviour settings are declared here, apart from its spawn and value fields
        /// above. Awake binds all of them under the same Theresia section, so they appear together
        /// in the config file.
        /// </summary>
        internal static ConfigEntry<float> TheresiaRange;
        internal static ConfigEntry<float> TheresiaHealSeconds;
        internal static ConfigEntry<float> TheresiaHealPerSecond;
        internal static ConfigEntry<float> TheresiaDrainPerSecond;
        internal static ConfigEntry<float> TheresiaSpin;
        internal static ConfigEntry<float> TheresiaDrainSpin;
        internal static ConfigEntry<float> TheresiaVolume;
        internal static ConfigEntry<float> TheresiaDancerBrightness;

        internal static ConfigEntry<bool> MaidenSpawns;
        internal static ConfigEntry<int> MaidenValueMin;
        internal static ConfigEntry<int> MaidenValueMax;
        internal static ConfigEntry<float> MaidenValuePerTick;
        internal static ConfigEntry<float> MaidenVolume;

        internal static ConfigEntry<bool> MirrorSpawns;
        internal static ConfigEntry<int> MirrorValueMin;
        internal static ConfigEntry<int> MirrorValueMax;
        internal static ConfigEntry<int> MirrorRepeatLoss;
        internal static ConfigEntry<float> MirrorVolume;

        internal static ConfigEntry<bool> HappySpawns;
        internal static ConfigEntry<int> HappyValueMin;
        internal static ConfigEntry<int> HappyValueMax;
        internal static ConfigEntry<int> HappyDoomUses;
        internal static ConfigEntry<float> HappyVolume;

        /// <summary>
        /// Unity calls this once when BepInEx creates the plugin component. Everything the mod adds
        /// starts from here, in a fixed order: logger, config, patches, then item builders.
        /// </summary>
        void Awake()
        {
            // Set before anything else because Try writes its errors through Log. If it came
            // later, a failing builder would hit a null logger instead of being reported.
            Log = Logger;

            // Config.Bind finds the section and key in the plugin's config file. If the key is
            // absent, it writes the default and the description there, and it returns the entry
            // either way. The section and key strings are a setting's identity. Renaming one, such
            // as Youre Bald or Dont Touch Me, strands the value a user saved under the old name
            // and falls back to the default.
            OneSinSpawns = Config.Bind("One Sin and Hundreds of Good Deeds", "SpawnsInLevels", true,
                "Levels can place him like any other valuable. Takes effect after a restart.");
            // ValueMin and ValueMax are plain ints with no acceptable range attached, so whatever
            // integer the config file holds is returned as is.
            OneSinValueMin = Config.Bind("One Sin and Hundreds of Good Deeds", "ValueMin", 4000,
                "Lowest value. Takes effect after a restart.");
            OneSinValueMax = Config.Bind("One Sin and Hundreds of Good Deeds", "ValueMax", 6000,
                "Highest value. Takes effect after a restart.");
            OneSinHover = Config.Bind("One Sin and Hundreds of Good Deeds", "HoverHeight", 1.05f,
                "How high above the floor his lowest point floats (metres). He is about 1.1 m tall.");
            OneSinRange = Config.Bind("One Sin and Hundreds of Good Deeds", "Range", 3f,
                "How close you must be to confess (metres).");
            OneSinKneelSeconds = Config.Bind("One Sin and Hundreds of Good Deeds", "ConfessSeconds", 6f,
                "How long you must crouch and look down for each confession; keep kneeling to confess again.");
            OneSinHeal = Config.Bind("One Sin and Hundreds of Good Deeds", "Heal", 5,
                "Health restored by a confession (stamina is refilled too).");
            // Passing an AcceptableValueRange inside a ConfigDescription makes BepInEx clamp the
            // stored value. A hand-edited 1.5 is read back as 1, and -0.2 as 0.
            OneSinHymnVolume = Config.Bind("One Sin and Hundreds of Good Deeds", "HymnVolume", 0.6f,
                new ConfigDescription("Volume of his hymn.", new AcceptableValueRange<float>(0f, 1f)));

            ShoesSpawn = Config.Bind("The Red Shoes", "SpawnsInLevels", true,
                "Levels can place them like any other valuable. Takes effect after a restart.");
            ShoesValueMin = Config.Bind("The Red Shoes", "ValueMin", 1500,
                "Lowest value. Takes effect after a restart.");
            ShoesValueMax = Config.Bind("The Red Shoes", "ValueMax", 3000,
                "Highest value. Takes effect after a restart.");
            // A description ending in an ellipsis carries on in the next entry's description. The
            // min and max read as one sentence across two keys in the config file.
            ShoesDelayMin = Config.Bind("The Red Shoes", "ChooseAfterMin", 60f,
                "Seconds after someone first sees them before they choose a wearer: at least this...");
            ShoesDelayMax = Config.Bind("The Red Shoes", "ChooseAfterMax", 150f,
                "...and at most this.");
            ShoesSightRange = Config.Bind("The Red Shoes", "SightRange", 15f,
                "How far away a player can be and still count as having seen them (metres).");
            ShoesMutterMin = Config.Bind("The Red Shoes", "SpeakEveryMin", 45f,
                "While wearing them, the wearer says something every this many seconds at least...");
            ShoesMutterMax = Config.Bind("The Red Shoes", "SpeakEveryMax", 90f,
                "...and at most this.");
            // Bound last in its section, so it follows the timing entries in the config file even
            // though its field is declared before them.
            ShoesFit = Config.Bind("The Red Shoes", "FitOnFoot", 1.15f,
                "How big the worn shoes are against the player's foot (1 = the foot's own size).");

            TheresiaSpawns = Config.Bind("Theresia", "SpawnsInLevels", true,
                "Levels can place it like any other valuable. Takes effect after a restart.");
            TheresiaValueMin = Config.Bind("Theresia", "ValueMin", 2000,
                "Lowest value. Takes effect after a restart.");
            TheresiaValueMax = Config.Bind("Theresia", "ValueMax", 3500,
                "Highest value. Takes effect after a restart.");
            TheresiaRange = Config.Bind("Theresia", "HearingRange", 8f,
                "How close a player must be to be touched by its tune (metres).");
            TheresiaHealSeconds = Config.Bind("Theresia", "KindSeconds", 30f,
                "For how many seconds of playing, in all, the tune heals; after that it harms.");
            TheresiaHealPerSecond = Config.Bind("Theresia", "HealPerSecond", 2f,
                "Health given each second while it heals.");
            TheresiaDrainPerSecond = Config.Bind("Theresia", "DrainPerSecond", 6f,
                "Health taken each second once it harms.");
            TheresiaSpin = Config.Bind("Theresia", "DancerSpin", 90f,
                "How fast the ballerina turns (degrees a second).");
            TheresiaDrainSpin = Config.Bind("Theresia", "HarmSpinMultiplier", 3f,
                "Once the tune harms, she turns this many times faster.");
            // The lower bound here is 0.2, not 0. An entry of 0.1 in the file is clamped up to
            // 0.2, and anything above 1 is clamped down to 1.
            TheresiaDancerBrightness = Config.Bind("Theresia", "DancerBrightness", 0.85f,
                new ConfigDescription("How bright the ballerina's marble is (1 = as painted; lower if she glares under a flashlight). Takes effect after a restart.",
                    new AcceptableValueRange<float>(0.2f, 1f)));
            TheresiaVolume = Config.Bind("Theresia", "Volume", 0.7f,
                new ConfigDescription("Volume of the tune.", new AcceptableValueRange<float>(0f, 1f)));

            BaldSpawns = Config.Bind("Youre Bald", "SpawnsInLevels", true,
                "Levels can place it like any other valuable. Takes effect after a restart.");
            BaldValueMin = Config.Bind("Youre Bald", "ValueMin", 800,
                "Lowest value. Takes effect after a restart.");
            BaldValueMax = Config.Bind("Youre Bald", "ValueMax", 1600,
                "Highest value. Takes effect after a restart.");
            // A float in metres with no range attached. The file accepts any float, including zero
            // or negative values, without clamping.
            BaldRange = Config.Bind("Youre Bald", "TouchRange", 0.35f,
                "How close a player with hair (a hat, or anything on the top of the head) must come, all but touching it, for it to start on them (metres from its surface).");
            BaldSeconds = Config.Bind("Youre Bald", "SecondsToBald", 5f,
                "How long near it, with hair, before the hair is gone. It really comes off your saved cosmetics.");
            BaldHover = Config.Bind("Youre Bald", "Hover", 1.1f,
                "How high it floats above the floor (metres).");
            BaldVolume = Config.Bind("Youre Bald", "Volume", 0.8f,
                new ConfigDescription("Volume of its sound.", new AcceptableValueRange<float>(0f, 1f)));

            // Unlike the valuables, this is a fraction from 0 to 1 rather than a spawn toggle.
            // With the default of 0.25, a level gets it one time in four on average, and values
            // outside the range are clamped.
            DtmChance = Config.Bind("Dont Touch Me", "ChancePerLevel", 0.25f,
                new ConfigDescription("Chance it turns up in a level (it isn't loot: it takes no valuable's place and is worth nothing).",
                    new AcceptableValueRange<float>(0f, 1f)));
            // Both blast settings are plain ints without ranges, unlike the chance above them.
            DtmBlastSpots = Config.Bind("Dont Touch Me", "BlastSpots", 14,
                "How many places round the level the everywhere-blast also goes off, besides every player and monster.");
            DtmBlastDamage = Config.Bind("Dont Touch Me", "BlastDamage", 75,
                "Damage its explosions do to players (a grenade does 75).");

            // The Flesh Idol repeats the valuable pattern of a spawn toggle and an unranged value
            // pair, then adds per-second rates and a volume clamped to 0–1.
            IdolSpawns = Config.Bind("Flesh Idol", "SpawnsInLevels", true,
                "Levels can place it like any other valuable. Takes effect after a restart.");
            IdolValueMin = Config.Bind("Flesh Idol", "ValueMin", 3000,
                "Lowest value. Takes effect after a restart.");
            IdolValueMax = Config.Bind("Flesh Idol", "ValueMax", 6000,
                "Highest value. Takes effect after a restart.");
            IdolPrayDamage = Config.Bind("Flesh Idol", "PrayDamagePerSecond", 0.8f,
                "Health the one praying loses each second (it can kill them).");
            IdolHealPerSecond = Config.Bind("Flesh Idol", "HealPerSecond", 3f,
                "Health everyone else gains each second, once the prayer passes 20 seconds.");
            IdolVolume = Config.Bind("Flesh Idol", "Volume", 0.8f,
                new ConfigDescription("Volume of its heartbeat.", new AcceptableValueRange<float>(0f, 1f)));

            ClockSpawns = Config.Bind("Backward Clock", "SpawnsInLevels", true,
                "Levels can place it like any other valuable. Takes effect after a restart.");
            ClockValueMin = Config.Bind("Backward Clock", "ValueMin", 2500,
                "Lowest value. Takes effect after a restart.");
            ClockValueMax = Config.Bind("Backward Clock", "ValueMax", 5000,
                "Highest value. Takes effect after a restart.");
            ClockChargeSeconds = Config.Bind("Backward Clock", "WindSeconds", 8f,
                "How long it winds back, after the fourth turn, before everyone goes back to the start of the level.");
            ClockVolume = Config.Bind("Backward Clock", "Volume", 0.8f,
                new ConfigDescription("Volume of its sounds.", new AcceptableValueRange<float>(0f, 1f)));

            // Shop prices, like the valuables' values, are unranged ints bound as a min and max
            // pair.
            BraceletPriceMin = Config.Bind("Luminous Bracelet", "PriceMin", 4000,
                "Lowest price in the shop, in dollars as the shop shows them.");
            BraceletPriceMax = Config.Bind("Luminous Bracelet", "PriceMax", 6000,
                "Highest price in the shop.");
            BraceletBonus = Config.Bind("Luminous Bracelet", "MaxHealthBonus", 15,
                "Extra max health while it's worn (Lob Corp: Fortitude +15).");
            BraceletHealAmount = Config.Bind("Luminous Bracelet", "HealAmount", 2.4f,
                "Health it gives back each time, while the wearer is hurt (Lob Corp: 2.4).");
            BraceletHealSeconds = Config.Bind("Luminous Bracelet", "HealSeconds", 3f,
                "Seconds between heals (Lob Corp: 3).");
            BraceletGraceSeconds = Config.Bind("Luminous Bracelet", "GraceSeconds", 15f,
                "Seconds after putting it on before full health starts to count against the wearer (Lob Corp: 15).");
            BraceletGreedSeconds = Config.Bind("Luminous Bracelet", "GreedSeconds", 60f,
                "Seconds at full health, without a break, before it kills the wearer (Lob Corp: 60).");
            // From this section on, volumes accept 0 to 2, so a setting of 1.5 is kept as is. The
            // volumes bound earlier, for One Sin, Theresia, Bald, the Idol and the Clock, clamp at
            // 1.
            BraceletVolume = Config.Bind("Luminous Bracelet", "Volume", 1f,
                new ConfigDescription("Loudness of its sounds.", new AcceptableValueRange<float>(0f, 2f)));

            // One section holds two items: the heart and the notes share it, with Heart or Notes
            // prefixed to their price keys. KeepSeconds and Volume have no prefix and are shared
            // by both.
            HeartPriceMin = Config.Bind("Heart of Aspiration and Crazed Researcher Notes", "HeartPriceMin", 2500,
                "Lowest price of the Heart of Aspiration in the shop, in dollars as the shop shows them.");
            HeartPriceMax = Config.Bind("Heart of Aspiration and Crazed Researcher Notes", "HeartPriceMax", 4000,
                "Highest price of the Heart of Aspiration.");
            NotesPriceMin = Config.Bind("Heart of Aspiration and Crazed Researcher Notes", "NotesPriceMin", 2500,
                "Lowest price of the Notes from a Crazed Researcher.");
            NotesPriceMax = Config.Bind("Heart of Aspiration and Crazed Researcher Notes", "NotesPriceMax", 4000,
                "Highest price of the Notes from a Crazed Researcher.");
            HeartStrength = Config.Bind("Heart of Aspiration and Crazed Researcher Notes", "HeartStrength", 3,
                "Strength the heart lends while it's in your inventory, in strength upgrades.");
            NotesStamina = Config.Bind("Heart of Aspiration and Crazed Researcher Notes", "NotesStamina", 40f,
                "Stamina the notes lend while they're in your inventory (a stamina upgrade is 10).");
            AspirationSeconds = Config.Bind("Heart of Aspiration and Crazed Researcher Notes", "KeepSeconds", 30f,
                "Let go of either within this many seconds of entering the level, or of picking it up, and it kills you.");
            // The range runs from 0.3 to 1. A file value of 0 is read as 0.3, so the skin can
            // never be set fully clear.
            HeartSkinOpacity = Config.Bind("Heart of Aspiration and Crazed Researcher Notes", "HeartSkinOpacity", 0.75f,
                new ConfigDescription("How solid the heart's outer skin is; lower shows more of the dark clump and the glow inside. Takes effect after a restart.",
                    new AcceptableValueRange<float>(0.3f, 1f)));
            AspirationVolume = Config.Bind("Heart of Aspiration and Crazed Researcher Notes", "Volume", 1f,
                new ConfigDescription("Loudness of their sounds.", new AcceptableValueRange<float>(0f, 2f)));

            SapPriceMin = Config.Bind("Giant Tree Sap", "PriceMin", 2000,
                "Lowest price in the shop, in dollars as the shop shows them.");
            SapPriceMax = Config.Bind("Giant Tree Sap", "PriceMax", 3500,
                "Highest price in the shop.");
            SapRegenPerSecond = Config.Bind("Giant Tree Sap", "RegenPerSecond", 2f,
                "After the full heal, health given back each second (Lob Corp: about 10 of an agent's much larger health).");
            SapRegenSeconds = Config.Bind("Giant Tree Sap", "RegenSeconds", 60f,
                "For how long it keeps healing (Lob Corp: 60).");
            // The step and the cap are plain ints in percent. By the descriptions' reckoning with
            // the defaults, the first drink from a sap is safe. Later drinks rise by 15 to 15, 30,
            // 45 and 60 percent, and the chance then stays at the cap of 60.
            SapChanceStep = Config.Bind("Giant Tree Sap", "BurstChanceStep", 15,
                "Each drink from the same sap is this many percent likelier to take root than the one before; the first is safe (Lob Corp: 15).");
            SapChanceMax = Config.Bind("Giant Tree Sap", "BurstChanceMax", 60,
                "The chance never goes above this (Lob Corp: 60). It starts again from nothing once it has taken someone.");
            SapBurstDelay = Config.Bind("Giant Tree Sap", "BurstAfterSeconds", 22f,
                "Seconds after the drink before it bursts; the drinker freezes for the last 2 (Lob Corp: 20 + 2).");
            SapBurstRange = Config.Bind("Giant Tree Sap", "BurstRange", 6f,
                "How near other players must be to be hurt by the burst (metres).");
            SapBurstDamage = Config.Bind("Giant Tree Sap", "BurstDamage", 40,
                "Damage the burst does to other players near.");
            SapVolume = Config.Bind("Giant Tree Sap", "Volume", 1f,
                new ConfigDescription("Loudness of its sounds.", new AcceptableValueRange<float>(0f, 2f)));

            // We Can Change Anything binds its spawn, value and per-turn settings here. Its damage
            // entry's field sits among the One Sin fields.
            MaidenSpawns = Config.Bind("We Can Change Anything", "SpawnsInLevels", true,
                "Levels can place it like any other valuable. Takes effect after a restart.");
            MaidenValueMin = Config.Bind("We Can Change Anything", "ValueMin", 1500,
                "Lowest value. Takes effect after a restart.");
            MaidenValueMax = Config.Bind("We Can Change Anything", "ValueMax", 3000,
                "Highest value. Takes effect after a restart.");
            MaidenValuePerTick = Config.Bind("We Can Change Anything", "ValuePercentPerTurn", 2f,
                "How much more it's worth, in percent, each time its screws turn on someone inside.");
            // The only integer entry with a range. A 0 in the file is clamped to 1, and 150 to
            // 100.
            MaidenDamage = Config.Bind("We Can Change Anything", "DamagePerTurn", 5,
                new ConfigDescription("Damage each turn of its screws does; the same every turn, the turns just come faster. At 5, a player with 100 health lasts 20 turns, about 19 seconds.", new AcceptableValueRange<int>(1, 100)));
            MaidenVolume = Config.Bind("We Can Change Anything", "Volume", 1f,
                new ConfigDescription("Loudness of its sounds.", new AcceptableValueRange<float>(0f, 2f)));

            // Mirror of Adjustment follows the same valuable pattern. RepeatLoss is a plain int
            // counted in upgrades, with no range attached.
            MirrorSpawns = Config.Bind("Mirror of Adjustment", "SpawnsInLevels", true,
                "Levels can place it like any other valuable. Takes effect after a restart.");
            MirrorValueMin = Config.Bind("Mirror of Adjustment", "ValueMin", 1500,
                "Lowest value. Takes effect after a restart.");
            MirrorValueMax = Config.Bind("Mirror of Adjustment", "ValueMax", 3000,
                "Highest value. Takes effect after a restart.");
            MirrorRepeatLoss = Config.Bind("Mirror of Adjustment", "RepeatLoss", 2,
                "Face it more than once in a level and you come out with this many fewer upgrades each time after the first (Lob Corp: 20 stat points).");
            MirrorVolume = Config.Bind("Mirror of Adjustment", "Volume", 1f,
                new ConfigDescription("Loudness of its sounds.", new AcceptableValueRange<float>(0f, 2f)));

            HappySpawns = Config.Bind("You Must Be Happy", "SpawnsInLevels", true,
                "Levels can place it like any other valuable. Takes effect after a restart.");
            HappyValueMin = Config.Bind("You Must Be Happy", "ValueMin", 1500,
                "Lowest value. Takes effect after a restart.");
            HappyValueMax = Config.Bind("You Must Be Happy", "ValueMax", 3000,
                "Highest value. Takes effect after a restart.");
            // A plain int with no range. The file value is passed through unchanged, and its
            // description gives 0 the meaning of never.
            HappyDoomUses = Config.Bind("You Must Be Happy", "TooHappyAt", 3,
                "Use it this many times in one level and you're too happy: the next level takes you a few seconds in. 0: never.");
            HappyVolume = Config.Bind("You Must Be Happy", "Volume", 1f,
                new ConfigDescription("Loudness of its sounds.", new AcceptableValueRange<float>(0f, 2f)));

            // Applies the Harmony patch methods declared on the Patches type under this plugin's
            // id. It runs after every Bind and before any builder.
            new Harmony(Guid).PatchAll(typeof(Patches));
            // Each builder runs inside Try, in this order. The string is only the name used in the
            // error message, and it need not match the config section, as "You're Bald..." against
            // "Youre Bald" shows. A builder that throws is logged, and the next one still runs.
            Try("One Sin and Hundreds of Good Deeds", OneSin.BuildAndRegister);
            Try("The Red Shoes", RedShoes.BuildAndRegister);
            Try("Theresia", Theresia.BuildAndRegister);
            Try("You're Bald...", Bald.BuildAndRegister);
            // Severed arms is built and registered like the others but has no section among the
            // config entries bound above.
            Try("Severed arms", Limbs.BuildAndRegister);
            Try("Don't Touch Me", DontTouchMe.BuildAndRegister);
            Try("Flesh Idol", FleshIdol.BuildAndRegister);
            Try("Backward Clock", BackwardClock.BuildAndRegister);
            Try("Luminous Bracelet", LuminousBracelet.BuildAndRegister);
            Try("The Heart of Aspiration and the Crazed Researcher's Notes", Aspiration.BuildAndRegister);
            Try("Giant Tree Sap", GiantTreeSap.BuildAndRegister);
            Try("We Can Change Anything", WeCanChangeAnything.BuildAndRegister);
            Try("Mirror of Adjustment", MirrorOfAdjustment.BuildAndRegister);
            Try("You Must Be Happy", YouMustBeHappy.BuildAndRegister);
        }

        /// <summary>
        /// Takes a display name used only in the log message and a parameterless action. It always
        /// returns normally, whether or not the action throws.
        /// </summary>
        private static void Try(string what, System.Action build)
        {
            try
            {
                build();
            }
            catch (Exception e)
            {
                // Exception.ToString, used by the interpolation, includes the exception's type,
                // message and stack trace. The catch takes any Exception, so every failure inside
                // a builder is logged here and does not stop Awake.
                Log.LogError($"Could not add {what}: {e}");
            }
        }
    }
}
