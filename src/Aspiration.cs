/*
 * Builds two inventory items, a heart and a set of notes, by cloning the game's small health pack
 * prefab, removing its health pack behaviour and visuals, attaching embedded meshes and materials,
 * and registering the result through REPOLib. Each spawned item carries an Aspiration component
 * that joins the static All list; the heart animates a two-peak heartbeat in its own Update. One
 * hidden Ticker object walks All every frame: an equipped heart adds grab strength to its living
 * owner's grabber, and notes in the local player's inventory raise their starting energy.
 * Ticker.Judge times each local hold and kills the player who lets go unless the configured
 * seconds have passed both since taking the item and since the level began.
 */
using System;
using System.Collections.Generic;
using REPOLib.Modules;
using UnityEngine;

namespace LobCorpItems;

internal class Aspiration : MonoBehaviour
{
    /// <summary>
    /// Build, Start, Update and Judge all branch on this value.
    /// </summary>
    internal enum Kind { Heart, Notes }

    /// <summary>
    /// Used both as the cloned GameObject's name and as the Item asset's name.
    /// </summary>
    internal const string HeartPrefab = "Item HeartOfAspiration";
    internal const string NotesPrefab = "Item CrazedResearcherNotes";
    /// <summary>
    /// Also form the "&lt;name&gt; Model" child name that Build creates and Start looks up, so both
    /// sides stay in step through these constants.
    /// </summary>
    internal const string HeartName = "The Heart of Aspiration";
    internal const string NotesName = "Notes from a Crazed Researcher";

    /// <summary>
    /// Resource names; Assets appends ".mesh", ".adpcm" or ".pcm" when loading.
    /// </summary>
    private const string HeartMesh = "heart";
    private const string ClumpMesh = "heart_clump";
    private const string CoreMesh = "heart_core";
    private const string NotesMesh = "notes";
    private const string BeatSound = "heart_beat";
    private const string PageSound = "notes_page";
    private const string DeathSound = "bracelet_death";

    /// <summary>
    /// Shared by the core material, its point light and the pulsing emission in Update.
    /// </summary>
    private static readonly Color CoreGlow = new(1f, 0.16f, 0.14f);

    /// <summary>
    /// Serialized, so instances spawned from the registered prefab keep the kind set in Build.
    /// </summary>
    [SerializeField] internal Kind kind;

    internal PhysGrabObject grab;
    internal ItemEquippable equip;

    private Transform model;
    private Transform coreT;
    private Material coreMat;
    private Light glow;
    private AudioSource beat;
    /// <summary>
    /// Counts heartbeats; only its fractional part is used, as the position within the current
    /// beat.
    /// </summary>
    private float phase;

    /// <summary>
    /// Build throws on a missing base or a refused registration, so a failing heart also stops the
    /// notes from being built.
    /// </summary>
    internal static void BuildAndRegister()
    {
        Build(Kind.Heart);
        Build(Kind.Notes);
        Ticker.Ensure();
    }

    private static void Build(Kind kind)
    {
        var isHeart = kind == Kind.Heart;
        var prefab = isHeart ? HeartPrefab : NotesPrefab;
        var display = isHeart ? HeartName : NotesName;

        // Both checks throw instead of building an item from nothing.
        var template = Resources.Load<GameObject>("Items/Item Health Pack Small");
        if (!template) throw new Exception("Base item \"Items/Item Health Pack Small\" not found. The game may have been updated.");
        var baseItem = template.GetComponent<ItemAttributes>()?.item;
        if (!baseItem) throw new Exception("\"Items/Item Health Pack Small\" has no Item asset.");

        var obj = UnityEngine.Object.Instantiate(template, Loot.Holder(prefab).transform);
        obj.name = prefab;

        // Only a warning: the build goes on, but without ItemEquippable the item is never Equipped
        // and gives no boost.
        if (!obj.GetComponent<ItemEquippable>()) Plugin.Log.LogWarning($"{display}: its base has no inventory slot support; the boost needs it in the inventory.");

        // Grab the template's material before anything is destroyed.
        Material sharedMat = null;
        // The material is saved before the health pack component is removed, because the mesh
        // reference is reached through it.
        var hp = obj.GetComponent<ItemHealthPack>();
        if (hp)
        {
            if (hp.mesh) sharedMat = hp.mesh.sharedMaterial;
            if (hp.propLight && hp.propLight.lightComponent) hp.propLight.lightComponent.enabled = false;

            // DestroyImmediate because Destroy would defer removal to the end of the frame, after
            // RegisterItem has already seen the component.
            UnityEngine.Object.DestroyImmediate(hp);
        }

        // Falls back to the first MeshRenderer's material when the health pack gave none. The
        // template's renderers are hidden here, before the model child exists, so the new parts
        // stay visible.
        foreach (var r in obj.GetComponentsInChildren<Renderer>(true))
        {
            if (!sharedMat && r is MeshRenderer) sharedMat = r.sharedMaterial;
            r.enabled = false;
        }
        foreach (var l in obj.GetComponentsInChildren<Light>(true)) l.enabled = false;

        var toggle = obj.GetComponent<ItemToggle>();
        if (toggle) UnityEngine.Object.DestroyImmediate(toggle);

        // Particle systems stay on the prefab but no longer start by themselves.
        foreach (var ps in obj.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = ps.main;
            main.playOnAwake = false;
        }

        var model = new GameObject(display + " Model") { layer = obj.layer };
        model.transform.SetParent(obj.transform, false);
        if (isHeart)
        {
            // The core is opaque; the clump (queue 3000, alpha 0.8) draws before the outer skin
            // (queue 3001, configured opacity), so the skin always blends over the clump.
            Part(model.transform, "Core", CoreMesh, CoreMaterial(display));
            Part(model.transform, "Clump", ClumpMesh, SeeThrough($"{display} Clump", Assets.LoadPalette("heart_clump_albedo"), 0.8f, 3000, 0.10f));
            Part(model.transform, "Heart", HeartMesh, SeeThrough(display, Assets.LoadTexture("heart_albedo"),
                Plugin.HeartSkinOpacity.Value, 3001, 0.45f));

            // Start finds this light with GetComponentInChildren and pulses it with the beat.
            var lightGo = new GameObject("Glow");
            var lt = lightGo.transform;
            lt.SetParent(model.transform, false);
            lt.localPosition = new Vector3(0f, -0.01f, -0.12f);
            var glowLight = lightGo.AddComponent<Light>();
            glowLight.type = LightType.Point;
            glowLight.color = CoreGlow;
            glowLight.range = 1.2f;
            glowLight.intensity = 0.6f;
            glowLight.shadows = LightShadows.None;
        }
        else
        {
            // The notes copy the template's material through MakeMaterial; if sharedMat is still
            // null, a Standard material is made instead.
            Part(model.transform, "Pad", NotesMesh, Assets.MakeMaterial(sharedMat, display, Assets.LoadTexture("notes_albedo"), 0.1f));
        }

        // The collider's local scale is used as its size. The notes are flattened to 0.025 thick,
        // centred at 0.0125 so their base sits at zero; Vector3.Max then lifts that thickness to
        // 0.05, so the box spans -0.0125 to 0.0375.
        var target = obj.transform.Find("Semi Box Collider");
        if (target)
        {
            var mb = (isHeart ? Assets.LoadMesh(HeartMesh) : Assets.LoadMesh(NotesMesh)).bounds;
            var size = isHeart ? mb.size : new Vector3(mb.size.x, 0.025f, mb.size.z);
            var center = isHeart ? mb.center : new Vector3(mb.center.x, 0.0125f, mb.center.z);
            target.localPosition = center;
            target.localRotation = Quaternion.identity;
            target.localScale = Vector3.Max(size, Vector3.one * 0.05f);
        }

        Loot.FrameIcon(obj, isHeart ? Assets.LoadMesh(HeartMesh).bounds : Assets.LoadMesh(NotesMesh).bounds,
            isHeart ? 0f : 40f, 1.15f);

        // A copy of the Item asset is edited, so the template's own asset is left unchanged.
        var item = UnityEngine.Object.Instantiate(baseItem);
        item.name = prefab;
        item.itemName = display;
        item.itemNameLocalized = null;
        item.description = isHeart
            ? "A heart without an owner; it still beats. Keep it in your inventory and it lends you its strength. Never let it go too soon."
            : "Old notes in a mad researcher's hand. Keep them in your inventory and you'll never tire. Never put them down too soon.";
        item.itemType = SemiFunc.itemType.item_power_crystal;
        item.itemVolume = SemiFunc.itemVolume.small;
        // Config prices are divided by 4, and the maximum never drops below the minimum: min 400
        // and max 1200 give 100 to 300; min 2000 and max 1000 give 500 to 500.
        var value = ScriptableObject.CreateInstance<Value>();
        value.name = "Value - " + display;
        int vMin = isHeart ? Plugin.HeartPriceMin.Value : Plugin.NotesPriceMin.Value;
        int vMax = isHeart ? Plugin.HeartPriceMax.Value : Plugin.NotesPriceMax.Value;
        value.valueMin = vMin / 4f;
        value.valueMax = Mathf.Max(vMin, vMax) / 4f;
        item.value = value;
        // Both objects are created at runtime, so they are kept across scene loads.
        UnityEngine.Object.DontDestroyOnLoad(item);
        UnityEngine.Object.DontDestroyOnLoad(value);
        obj.GetComponent<ItemAttributes>().item = item;

        // Added before registration so the registered prefab carries the component and its kind.
        obj.AddComponent<Aspiration>().kind = kind;
        if (Items.RegisterItem(obj.GetComponent<ItemAttributes>()) == null)
            throw new Exception("REPOLib refused to register it (see REPOLib errors above).");
    }

    /// <summary>
    /// Each part takes its parent's layer and shares the cached mesh.
    /// </summary>
    private static void Part(Transform parent, string name, string mesh, Material mat)
    {
        var go = new GameObject(name) { layer = parent.gameObject.layer };
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(mesh);
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
    }

    // A half-transparent Standard material with explicit queues.
    private static Material SeeThrough(string name, Texture2D tex, float alpha, int queue, float smooth)
    {
        // Standard's blend mode is normally applied by its editor, so at runtime the blend states,
        // ZWrite and keywords are set by hand to match Fade (_Mode 2). With ZWrite off, the skin
        // does not hide the clump or core behind it.
        var m = new Material(Shader.Find("Standard"))
        {
            name = name,
            mainTexture = tex,
            color = new Color(1f, 1f, 1f, alpha)
        };
        m.SetFloat("_Mode", 2f);                 // Fade
        m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        m.SetInt("_ZWrite", 0);
        m.DisableKeyword("_ALPHATEST_ON");
        m.EnableKeyword("_ALPHABLEND_ON");
        m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        m.SetOverrideTag("RenderType", "Transparent");
        m.SetFloat("_Glossiness", smooth);
        m.SetFloat("_Metallic", 0f);
        m.renderQueue = queue;
        return m;
    }

    // The heart's core: solid and emissive.
    private static Material CoreMaterial(string display)
    {
        // The core is opaque and lit by emission, which Update raises and lowers with the beat.
        var m = new Material(Shader.Find("Standard"))
        {
            name = display + " Core",
            color = CoreGlow
        };
        m.EnableKeyword("_EMISSION");
        m.SetColor("_EmissionColor", CoreGlow * 3f);
        // The emission lights only the material itself and adds nothing to global illumination.
        m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
        return m;
    }

    private void Start()
    {
        grab = GetComponent<PhysGrabObject>();
        equip = GetComponent<ItemEquippable>();
        var nv = GetComponent<NotValuableObject>();
        if (nv) nv.hasHealth = false;

        model = transform.Find((kind == Kind.Heart ? HeartName : NotesName) + " Model");
        if (kind == Kind.Heart && model)
        {
            coreT = model.Find("Core");
            var cr = coreT ? coreT.GetComponent<MeshRenderer>() : null;
            // Each heart gets its own copy of the core material, so pulsing one heart's emission
            // leaves other hearts unchanged; OnDestroy destroys the copy.
            if (cr) { coreMat = new Material(cr.sharedMaterial); cr.sharedMaterial = coreMat; }
            glow = model.GetComponentInChildren<Light>(true);
            // A looping beat at 0.25 of the configured volume, heard up to 5 units away.
            beat = Assets.Loop(Assets.LoadSound(BeatSound), transform, 0.25f * Plugin.AspirationVolume.Value, 5f);
        }

        // Guards against duplicate entries in All.
        if (!All.Contains(this)) All.Add(this);
        Ticker.Ensure();
    }

    private void OnDestroy()
    {
        // Forget takes the strength bonus back from whichever grabber still holds it.
        All.Remove(this);
        Ticker.Forget(this);
        if (coreMat) Destroy(coreMat);
    }

    /// <summary>
    /// False when the object has no ItemEquippable.
    /// </summary>
    internal bool Equipped => equip && equip.isEquipped;
    internal PlayerAvatar Owner => Equipped ? equip.GetOwnerPlayerAvatar() : null;

    /// <summary>
    /// True while the local player holds the item in their hands, or while it sits equipped in the
    /// local player's inventory.
    /// </summary>
    internal bool MineNow => (grab && grab.grabbedLocal) || (Equipped && Owner && Owner.isLocal);

    private void Update()
    {
        // Called from every instance's Update on every frame.
        Tell.Tick();
        if (kind != Kind.Heart || !model) return;     // the notes have no life of their own

        // The beat doubles while anyone grabs the heart or it is equipped: one beat every 1.34 s
        // at rest, one every 0.67 s when held.
        float rate = (grab && grab.playerGrabbing.Count > 0) || Equipped ? 2f : 1f;
        phase += Time.deltaTime * rate / 1.34f;
        float pulse = phase % 1f;
        // Lub-dub: a tall beat and a smaller one, with a rest between.
        float s = Mathf.Exp(-Mathf.Pow((pulse - 0.05f) / 0.05f, 2f))
                + 0.6f * Mathf.Exp(-Mathf.Pow((pulse - 0.22f) / 0.05f, 2f));

        // The beat value is about 1 at the first peak (pulse 0.05) and 0.6 at the second (0.22).
        // At the first peak this gives scale 1.05, emission CoreGlow times 5.2 and light 1.1; at
        // rest, 1, 2.2 and 0.4.
        model.localScale = Vector3.one * (1f + 0.05f * s);
        if (coreMat) coreMat.SetColor("_EmissionColor", CoreGlow * (2.2f + 3f * s));
        if (glow) glow.intensity = 0.4f + 0.7f * s;

        if (beat)
        {
            // Pitch follows the rate so the sound keeps pace with the visual beat; the beat is
            // muted while equipped.
            beat.pitch = rate;
            beat.mute = Equipped;
        }
    }

    // The notes' page turn on pick-up.
    internal void Grabbed()
    {
        // Judge calls this at the start of a hold in the local player's hands; only the notes make
        // a sound.
        if (kind == Kind.Notes) Assets.Play(Assets.LoadSound(PageSound), transform, 0.7f * Plugin.AspirationVolume.Value, 8f);
    }

    internal static string Name(Kind k) => k == Kind.Heart ? HeartName : NotesName;

    internal static void Died(PlayerAvatar me, Kind k)
    {
        Assets.Play(Assets.LoadSound(DeathSound), me.transform, 0.8f * Plugin.AspirationVolume.Value, 20f);
    }

    /// <summary>
    /// The registry the Ticker walks; Start adds to it, OnDestroy removes from it, and the Ticker
    /// drops destroyed entries every frame.
    /// </summary>
    internal static readonly List<Aspiration> All = new();

    internal class Ticker : MonoBehaviour
    {
        private static Ticker instance;

        /// <summary>
        /// Keeps one hidden, persistent Ticker, and makes a new one if the old one has been
        /// destroyed.
        /// </summary>
        internal static void Ensure()
        {
            if (instance) return;
            var go = new GameObject("LobCorpItems Aspiration");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            instance = go.AddComponent<Ticker>();
        }

        /// <summary>
        /// Records which grabber currently has each heart's bonus, so the bonus is taken back from
        /// that grabber and only once.
        /// </summary>
        private static readonly Dictionary<Aspiration, PhysGrabber> strength = new();
        private static readonly Dictionary<Aspiration, float> mineSince = new();       // first moment of a hold
        private static readonly Dictionary<Aspiration, float> lastMine = new();        // last moment of a hold
        /// <summary>
        /// Starting at -999 means that, until a level is seen, the level-time part of the rule
        /// counts as long passed.
        /// </summary>
        private static float levelStart = -999f;                                       // when the current level began
        /// <summary>
        /// What is currently added to EnergyStart, so later changes are applied as a difference.
        /// </summary>
        private static float staminaGiven;                                             // extra starting stamina
        private static UnityEngine.Object level;                                       // the level the above belong to

        internal static void Forget(Aspiration a)
        {
            if (strength.TryGetValue(a, out var grabber) && grabber) grabber.grabStrength -= Bonus;
            strength.Remove(a);
            mineSince.Remove(a);
            lastMine.Remove(a);
        }

        private static float Bonus => 0.2f * Plugin.HeartStrength.Value;

        private void Update()
        {
            var current = LevelGenerator.Instance;
            // A new level is only taken once it has been generated, and that moment becomes
            // levelStart.
            if (current != level && current && current.Generated) { level = current; levelStart = Time.time; }
            All.RemoveAll(a => !a);

            float wantedStamina = 0f;
            foreach (var a in All)
            {
                var holder = a.Owner;

                if (a.kind == Kind.Heart)
                {
                    // A dead owner gives no grabber, so the bonus is withdrawn when the owner
                    // dies.
                    var grabber = holder && !holder.deadSet ? holder.physGrabber : null;
                    strength.TryGetValue(a, out var was);
                    // The bonus moves only when the grabber changes: a heart passed from A's
                    // inventory to B's subtracts Bonus from A and adds it to B.
                    if (was != grabber)
                    {
                        if (was) was.grabStrength -= Bonus;
                        if (grabber) grabber.grabStrength += Bonus;
                        if (grabber) strength[a] = grabber; else strength.Remove(a);
                        if (grabber && holder.isLocal) Tell.Local("Its heartbeat runs into your arms.", 3f);
                    }
                }
                else
                {
                    // Adds up over all notes held locally: two notes give twice NotesStamina.
                    if (holder && holder.isLocal && !holder.deadSet) wantedStamina += Plugin.NotesStamina.Value;
                }

                Judge(a);
            }

            var pc = PlayerController.instance;
            // Only the difference is applied: going from 0 to 20 adds 20 to EnergyStart; going
            // back to 0 subtracts 20, and current energy is clamped down to the new start.
            if (pc && !Mathf.Approximately(wantedStamina, staminaGiven))
            {
                pc.EnergyStart += wantedStamina - staminaGiven;
                if (wantedStamina > staminaGiven) Tell.Local("Your thoughts race. You could run forever.", 3f);
                pc.EnergyCurrent = Mathf.Min(pc.EnergyCurrent, pc.EnergyStart);
                staminaGiven = wantedStamina;
            }
            else if (!pc) staminaGiven = 0f;
        }

        private static void Judge(Aspiration a)
        {
            var me = PlayerAvatar.instance;
            // While the local player is dead or disabled, the hold records are dropped and nothing
            // is judged.
            if (!me || me.deadSet || me.isDisabled) { mineSince.Remove(a); lastMine.Remove(a); return; }

            bool mine = a.MineNow;
            float now = Time.time;
            if (mine)
            {
                // Marks the first frame of a hold; the page sound plays only when the hold starts
                // in the hands.
                if (!mineSince.ContainsKey(a))
                {
                    mineSince[a] = now;
                    if (a.grab && a.grab.grabbedLocal) a.Grabbed();
                }
                lastMine[a] = now;

                // A countdown shows only while the item is in the hands, no Tell message is
                // showing and a level is running. Both times must pass, so the larger remainder is
                // shown: with limit 60, a 10 s hold and 70 s into the level, max(50, -10) shows
                // 50.
                if (a.grab && a.grab.grabbedLocal && ItemInfoUI.instance && Tell.ShowingNow == null && SemiFunc.RunIsLevel())
                {
                    float limit = Plugin.AspirationSeconds.Value;
                    float left = Mathf.Max(limit - (now - mineSince[a]), limit - (now - levelStart));
                    if (left > 0f) ItemInfoUI.instance.ItemInfoText(null, string.Format("{0} - Don't let go: {1}", a.kind == Kind.Heart ? HeartName : NotesName, Mathf.CeilToInt(left)), false);
                }
                return;
            }

            // With no record, the item was never held or has already been judged.
            if (!lastMine.TryGetValue(a, out float putDown)) return;
            // A gap under 0.75 s, such as moving the item from the hands to the inventory, counts
            // as still holding it.
            if (now - putDown < 0.75f) return;     // passing it over is not putting it down

            float from = mineSince.TryGetValue(a, out var f) ? f : putDown;
            mineSince.Remove(a);
            lastMine.Remove(a);

            // Outside a level, letting go is forgiven and the records are already cleared.
            if (!SemiFunc.RunIsLevel()) return;
            var limit0 = Plugin.AspirationSeconds.Value;
            // Death unless both spans reach the limit: with limit 30, a 40 s hold let go 20 s into
            // the level still kills, since 20 is less than 30.
            if (putDown - from >= limit0 && putDown - levelStart >= limit0) return;

            Tell.Local(a.kind == Kind.Heart
                ? "Excessive aspiration brings about frenzy. Its beat stops yours."
                : "You put them down before your yearning for knowledge was fulfilled.", 5f);
            Died(me, a.kind);
            Plugin.Log.LogInfo($"{Name(a.kind)}: let go {putDown - from:0.0} s after taking it, {putDown - levelStart:0.0} s into the level; it kills.");
            me.PlayerDeath(-1);
        }
    }
}
