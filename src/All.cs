/*
 * Adds two features. The first is a healing item built by cloning the small health pack prefab.
 * When the host handles a drink, it rolls a rising chance to schedule a delayed burst that kills
 * the drinker and damages players near them. The second is a static tracker for players who have
 * lost their arms: it hides their arm renderers, spawns two severed-arm valuables on the host, and
 * blocks grabbing and the flashlight. Drink, burst and warning effects reach clients through
 * master-only RPCs. The arm state lives in static collections that are cleared whenever the
 * LevelGenerator instance changes.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using REPOLib.Modules;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace LobCorpItems {
    /// <summary>
    /// The component is attached to the registered prefab, so every spawned copy keeps its own
    /// drink counter. Only the host's copy of that counter decides bursts.
    /// </summary>
    internal class GiantTreeSap : MonoBehaviour {
        internal const string PrefabName = "Item GiantTreeSap";
        internal const string DisplayName = "Giant Tree Sap";
        private const string Mesh = "sap";
        private const string DrinkSound = "sap_drink";
        private const string BurstSound = "sap_burst";
        private const string Splat = "bald_glow";
        private static readonly Color Green = new Color(0.45f, 0.85f, 0.25f);
        private PhysGrabObject grab;
        private PhotonView view;
        private ItemToggle toggle;
        /// <summary>
        /// Starts at 1 so the first drink has a (1 - 1) * step = 0% chance.
        /// </summary>
        private int drinks = 1;
        /// <summary>
        /// Built on first use by Hint and reused after that.
        /// </summary>
        private static string hint;

        /// <summary>
        /// Throws on any failure instead of registering a half-built item. The steps run in order:
        /// clone the base prefab, strip its health-pack behaviour, hide the inherited visuals, add
        /// the sap model, fit the collider and icon, then give the prefab a private Item and Value.
        /// The component is added before registration so the registered prefab carries it.
        /// </summary>
        internal static void BuildAndRegister() {
            GameObject basePrefab = Resources.Load<GameObject>("Items/Item Health Pack Small");
            if (!basePrefab) {
                throw new Exception("Base item \"Items/Item Health Pack Small\" not found. The game may have been updated.");
            }
            Item baseItem = basePrefab.GetComponent<ItemAttributes>()?.item;
            if (!baseItem) {
                throw new Exception("\"Items/Item Health Pack Small\" has no Item asset.");
            }
            GameObject prefab = Object.Instantiate(basePrefab, Loot.Holder(PrefabName).transform);
            prefab.name = PrefabName;
            // The material is read from the health pack's mesh before that component is destroyed;
            // otherwise the reference would be lost.
            Material basePaint = null;
            ItemHealthPack pack = prefab.GetComponent<ItemHealthPack>();
            if (pack) {
                if (pack.mesh) {
                    basePaint = pack.mesh.sharedMaterial;
                }
                if (pack.propLight && pack.propLight.lightComponent) {
                    pack.propLight.lightComponent.enabled = false;
                }
                // DestroyImmediate removes the component at once, so the later
                // GetComponentsInChildren calls in this method no longer see it.
                Object.DestroyImmediate(pack);
            }
            // If the pack gave no material, the first MeshRenderer's material is used instead.
            // Every inherited renderer is hidden either way, including the one whose material was
            // taken.
            foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true)) {
                if (!basePaint && r is MeshRenderer) {
                    basePaint = r.sharedMaterial;
                }
                r.enabled = false;
            }
            foreach (Light l in prefab.GetComponentsInChildren<Light>(true)) {
                l.enabled = false;
            }
            // The particle systems stay on the prefab, but playOnAwake is turned off so spawned
            // copies do not emit.
            foreach (ParticleSystem ps in prefab.GetComponentsInChildren<ParticleSystem>(true)) {
                ParticleSystem.MainModule main = ps.main;
                main.playOnAwake = false;
            }
            GameObject model = new GameObject("Giant Tree Sap Model") { layer = prefab.layer };
            model.transform.SetParent(prefab.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(Mesh);
            model.AddComponent<MeshRenderer>().sharedMaterial =
                Assets.MakeMaterial(basePaint, DisplayName, Assets.LoadPalette("sap_albedo"), 0.75f);
            // Each collider axis is 90% of the mesh size with a floor of 0.05. For example, a size
            // of (0.2, 0.04, 0.2) gives (0.18, 0.05, 0.18).
            Bounds bounds = Assets.LoadMesh(Mesh).bounds;
            Transform collider = prefab.transform.Find("Semi Box Collider");
            if (collider) {
                collider.localPosition = bounds.center;
                collider.localRotation = Quaternion.identity;
                collider.localScale = Vector3.Max(bounds.size * 0.9f, Vector3.one * 0.05f);
            }
            Loot.FrameIcon(prefab, bounds, 0f, 1.15f);

            // The Item asset is cloned so that edits here do not change the health pack's shared
            // asset.
            Item item = Object.Instantiate(baseItem);
            item.name = PrefabName;
            item.itemName = DisplayName;
            item.itemNameLocalized = null;
            item.description =
                "The sap of a nameless, gigantic tree on the edge of the world. Drink it and your wounds close."
                + " The tree simply reaps what it sows.";
            item.itemType = SemiFunc.itemType.healthPack;
            Value value = ScriptableObject.CreateInstance<Value>();
            value.name = "Value - Giant Tree Sap";
            // Both prices are divided by 4. Mathf.Max keeps the maximum from falling below the
            // minimum: a min of 2000 and a max of 1000 give 500 and 500.
            value.valueMin = Plugin.SapPriceMin.Value / 4f;
            value.valueMax = Mathf.Max(Plugin.SapPriceMin.Value, Plugin.SapPriceMax.Value) / 4f;
            item.value = value;
            // Keeps these runtime-created assets alive across scene loads.
            Object.DontDestroyOnLoad(item);
            Object.DontDestroyOnLoad(value);
            prefab.GetComponent<ItemAttributes>().item = item;

            prefab.AddComponent<GiantTreeSap>();
            // A null result from REPOLib is treated as a failed registration.
            if (Items.RegisterItem(prefab.GetComponent<ItemAttributes>()) == null) {
                throw new Exception("REPOLib refused to register it (see REPOLib errors above).");
            }
        }

        /// <summary>
        /// Caches the components that Update and Send rely on.
        /// </summary>
        private void Start() {
            grab = GetComponent<PhysGrabObject>();
            view = GetComponent<PhotonView>();
            toggle = GetComponent<ItemToggle>();
            NotValuableObject nv = GetComponent<NotValuableObject>();
            if (nv) {
                nv.hasHealth = false;
            }
        }

        /// <summary>
        /// True on the master client, or when there is no network session.
        /// </summary>
        private static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

        private static string Hint =>
            hint ?? (hint = "Giant Tree Sap - Drink <color=#FFFFFF>["
                + SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>");

        /// <summary>
        /// In multiplayer with a view, this sends to All, so the sender also runs the handler
        /// through Photon. Otherwise it calls the handler directly with a default
        /// PhotonMessageInfo. Any name other than "DrinkRPC" is routed to BurstRPC, with args[1]
        /// cast to Vector3.
        /// </summary>
        private void Send(string rpc, params object[] args) {
            if (GameManager.Multiplayer() && view) {
                view.RPC(rpc, RpcTarget.All, args);
                return;
            }
            if (rpc == "DrinkRPC") {
                DrinkRPC((int)args[0]);
            } else {
                BurstRPC((int)args[0], (Vector3)args[1]);
            }
        }

        /// <summary>
        /// Tell.Tick runs every frame on every client, before any early return.
        /// </summary>
        private void Update() {
            Tell.Tick();
            if (!grab) {
                return;
            }
            // The drink hint shows only to the local holder, and only while no Tell message is
            // showing.
            if (grab.grabbedLocal && ItemInfoUI.instance && Tell.ShowingNow == null) {
                ItemInfoUI.instance.ItemInfoText(null, Hint);
            }
            if (!IsHost || !toggle || !toggle.toggleState) {
                return;
            }
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(toggle.playerTogglePhotonID);
            // The toggle is switched off before the validity checks. A press by a dead or disabled
            // player, or one made outside a level, is therefore thrown away rather than retried.
            toggle.ToggleItem(false, -1);
            if (!player || player.isDisabled || player.deadSet || !player.photonView || !SemiFunc.RunIsLevel()) {
                return;
            }
            // With a step of 20 and a max of 60: drink 1 is 0%, drink 2 is 20%, drink 3 is 40%,
            // and drink 4 onward is 60%. Range(0, 100) returns 0–99, so 0% never bursts and 100%
            // always does.
            int chance = Mathf.Min((drinks - 1) * Plugin.SapChanceStep.Value, Plugin.SapChanceMax.Value);
            bool burst = UnityEngine.Random.Range(0, 100) < chance;
            Plugin.Log.LogInfo($"{DisplayName}: drink {drinks} by {player.name}, {chance}% chance; {(burst ? "it takes root" : "safe")}.");
            if (burst) {
                // drinks becomes 0 and is then incremented to 1, so this item's next drink starts
                // over at 0%. The heal below is still sent even when a burst has been planted.
                drinks = 0;
                Burster.Plant(player, this);
            }
            drinks++;
            Send(nameof(DrinkRPC), player.photonView.ViewID);
        }

        [PunRPC]
        public void DrinkRPC(int playerViewID, PhotonMessageInfo info = default) {
            if (GameManager.Multiplayer() && !SemiFunc.MasterOnlyRPC(info)) {
                return;
            }
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
            if (!player) {
                return;
            }
            Assets.Play(Assets.LoadSound(DrinkSound), player.transform, 0.8f * Plugin.SapVolume.Value, 10f);
            if (!player.isLocal || !player.playerHealth) {
                return;
            }
            PlayerHealth health = player.playerHealth;
            // Heals the gap to max health, clamped at 0. For example, 30 of 100 heals 70.
            health.Heal(Mathf.Max(0, health.maxHealth - health.health), true);
            Regen.Start(Plugin.SapRegenSeconds.Value);
            Tell.Local("The sap is sweet. Your wounds close.", 4f);
        }

        [PunRPC]
        public void BurstRPC(int playerViewID, Vector3 at, PhotonMessageInfo info = default) {
            if (GameManager.Multiplayer() && !SemiFunc.MasterOnlyRPC(info)) {
                return;
            }
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
            Effect(at);
            if (player && player.isLocal && !player.deadSet) {
                Regen.Stop();
                player.PlayerDeath(-1);
            }
            if (!IsHost) {
                return;
            }
            foreach (PlayerAvatar p in SemiFunc.PlayerGetList()) {
                // The drinker is skipped here because their own client kills them above.
                if (!p || p == player || p.deadSet || p.isDisabled || !p.playerHealth) {
                    continue;
                }
                if (Vector3.Distance(p.transform.position, at) > Plugin.SapBurstRange.Value) {
                    continue;
                }
                p.playerHealth.HurtOther(Plugin.SapBurstDamage.Value, Vector3.zero, false, -1, false);
            }
        }

        /// <summary>
        /// Called by Burster on the host. The effect is placed 0.8 units above the player's root.
        /// </summary>
        internal void Burst(PlayerAvatar p) {
            if (!p || !p.photonView) {
                return;
            }
            Send(nameof(BurstRPC), p.photonView.ViewID, p.transform.position + Vector3.up * 0.8f);
        }

        /// <summary>
        /// Builds a temporary object with a point light and a single 70-particle burst. Fade
        /// removes it afterward.
        /// </summary>
        private static void Effect(Vector3 at) {
            GameObject fx = new GameObject("Giant Tree Sap Burst");
            fx.transform.position = at;
            Assets.Play(Assets.LoadSound(BurstSound), fx.transform, 1f * Plugin.SapVolume.Value, 30f);
            Light light = fx.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = Green;
            light.range = 9f;
            light.intensity = 7f;
            ParticleSystem ps = fx.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared first, because Unity does not allow
            // main.duration to be set while a system is playing.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.duration = 0.3f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.3f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(2f, 7f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.45f);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(0.35f, 0.75f, 0.2f), new Color(0.2f, 0.5f, 0.12f));
            main.gravityModifier = 1.2f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 70) });
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.3f;
            ParticleSystem.ColorOverLifetimeModule over = ps.colorOverLifetime;
            over.enabled = true;
            Gradient grad = new Gradient();
            // The alpha falls from 1 to 0 over each particle's lifetime. The colour keys stay
            // white, so startColor supplies the tint.
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            over.color = grad;
            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = Fx.Mat(Splat);
            ps.Play();
            fx.AddComponent<Fade>();
        }
        /// <summary>
        /// Dims the light from 7 to 0 over the first second and destroys the object after 3
        /// seconds. That leaves time for the longest particle (a 0.3 s emit plus a 1.3 s lifetime)
        /// to finish.
        /// </summary>
        private class Fade : MonoBehaviour {
            private Light l;
            private float t;
            private void Start() { l = GetComponent<Light>(); }
            private void Update() {
                t += Time.deltaTime;
                if (l) { l.intensity = 7f * Mathf.Clamp01(1f - t / 1f); }
                if (t > 3f) { Destroy(gameObject); }
            }
        }

        /// <summary>
        /// A hidden, persistent singleton that heals the local player.
        /// </summary>
        private class Regen : MonoBehaviour {
            private static Regen instance;
            private float left;
            private float tick;
            private float owed;

            /// <summary>
            /// Overwrites the remaining time instead of adding to it, so drinking again restarts
            /// the window. The first heal comes one second after Start.
            /// </summary>
            internal static void Start(float seconds) {
                if (!instance) {
                    GameObject go = new GameObject("LobCorpItems Sap Regen");
                    DontDestroyOnLoad(go);
                    go.hideFlags = HideFlags.HideAndDontSave;
                    instance = go.AddComponent<Regen>();
                }
                instance.left = seconds;
                instance.tick = 1f;
            }

            internal static void Stop() {
                if (instance) {
                    instance.left = 0f;
                }
            }

            /// <summary>
            /// Stops for good if the local player is missing, dead, disabled or outside a level.
            /// </summary>
            private void Update() {
                if (left <= 0f) {
                    return;
                }
                PlayerAvatar p = PlayerAvatar.instance;
                if (!p || p.deadSet || p.isDisabled || !p.playerHealth || !SemiFunc.RunIsLevel()) {
                    left = 0f;
                    return;
                }
                left -= Time.deltaTime;
                tick -= Time.deltaTime;
                if (tick > 0f) {
                    return;
                }
                tick = 1f;
                PlayerHealth h = p.playerHealth;
                // Fractional rates build up in owed. At 0.5 per second, the first tick heals 0 and
                // the second heals 1. At full health, whole points are dropped rather than saved.
                // owed is never reset, so a leftover fraction carries into the next Start.
                owed += Plugin.SapRegenPerSecond.Value;
                int heal = Mathf.FloorToInt(owed);
                if (heal > 0 && h.health < h.maxHealth) {
                    owed -= heal;
                    h.Heal(heal, false);
                } else if (heal > 0) {
                    owed -= heal;
                }
            }
        }

        /// <summary>
        /// A host-side singleton that counts down each planted burst. Seed holds the target player,
        /// the sap item that fires the burst, the due time and whether the warning has been sent.
        /// </summary>
        private class Burster : MonoBehaviour {
            private class Seed {
                public PlayerAvatar p;
                public GiantTreeSap sap;
                public float at;
                public bool warned;
            }

            private static Burster instance;
            private readonly List<Seed> seeds = new List<Seed>();

            internal static void Plant(PlayerAvatar p, GiantTreeSap sap) {
                if (!instance) {
                    GameObject go = new GameObject("LobCorpItems Sap Burster");
                    DontDestroyOnLoad(go);
                    go.hideFlags = HideFlags.HideAndDontSave;
                    instance = go.AddComponent<Burster>();
                }
                // A player can have more than one pending seed.
                instance.seeds.Add(new Seed { p = p, sap = sap, at = Time.time + Plugin.SapBurstDelay.Value });
            }

            private void Update() {
                // Walks backwards so RemoveAt does not skip entries. A seed is dropped without
                // bursting if its player is dead or disabled, the sap item is destroyed, or the
                // run is no longer in a level.
                for (int i = seeds.Count - 1; i >= 0; i--) {
                    Seed s = seeds[i];
                    if (!s.p || s.p.deadSet || s.p.isDisabled || !s.sap || !SemiFunc.RunIsLevel()) {
                        seeds.RemoveAt(i);
                        continue;
                    }
                    // The warning goes out 2 seconds before the due time. If the delay is under 2
                    // seconds, it fires on the first frame.
                    if (!s.warned && Time.time >= s.at - 2f) {
                        s.warned = true;
                        s.sap.Panic(s.p);
                    }
                    if (Time.time < s.at) {
                        continue;
                    }
                    // The seed is removed before Burst runs, so each seed fires at most once.
                    seeds.RemoveAt(i);
                    s.sap.Burst(s.p);
                }
            }
        }

        /// <summary>
        /// Same routing as Send: an RPC to All in multiplayer with a view, otherwise a direct call.
        /// </summary>
        internal void Panic(PlayerAvatar p) {
            if (!p || !p.photonView) {
                return;
            }
            if (GameManager.Multiplayer() && view) {
                view.RPC(nameof(PanicRPC), RpcTarget.All, p.photonView.ViewID);
            } else {
                PanicRPC(p.photonView.ViewID);
            }
        }

        [PunRPC]
        public void PanicRPC(int playerViewID, PhotonMessageInfo info = default) {
            if (GameManager.Multiplayer() && !SemiFunc.MasterOnlyRPC(info)) {
                return;
            }
            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(playerViewID);
            if (!player || !player.isLocal) {
                return;
            }
            if (PlayerController.instance) {
                PlayerController.instance.InputDisable(2.5f);
            }
            Tell.Local("Your skin swells. Something green pushes up from inside.", 3f);
        }
    }

    internal class Limbs : MonoBehaviour {
        /// <summary>
        /// Names are matched exactly against transform names. Index 0 and index 1 double as the
        /// side numbers used by Sever and ArmRenderer.
        /// </summary>
        private static readonly string[] ArmRoots = {
            "Player Spring Impulse - Arm Left", "Player Spring Impulse - Arm Right"
        };

        /// <summary>
        /// handless holds players who currently lack arms. dead holds players who lost their arms,
        /// then died or were disabled, and are waiting for revival so their arms can be shown
        /// again.
        /// </summary>
        private static readonly HashSet<PlayerAvatar> handless = new HashSet<PlayerAvatar>();
        private static readonly HashSet<PlayerAvatar> dead = new HashSet<PlayerAvatar>();
        /// <summary>
        /// The arm renderers hidden for each player, used to show them again later.
        /// </summary>
        private static readonly Dictionary<PlayerAvatar, List<Renderer>> arms =
            new Dictionary<PlayerAvatar, List<Renderer>>();
        /// <summary>
        /// A change in LevelGenerator.Instance is treated as a new level and resets all tracking.
        /// </summary>
        private static LevelGenerator level;
        private static Limbs instance;
        private static PrefabRef armPrefab;
        internal const string ArmPrefabName = "Valuable Lob Corp Severed Arm";

        /// <summary>
        /// Clones a small valuable worth between 100 and 300. The model's MeshFilter and
        /// MeshRenderer are left without a mesh here. The registered reference is stored for Sever
        /// to spawn from.
        /// </summary>
        internal static void BuildAndRegister() {
            GameObject arm = Loot.CloneValuable(Loot.Small, ArmPrefabName,
                out Material paint, out BoxCollider box);
            Loot.Feel(arm, "Light++", "Strong", "Flesh Small");
            GameObject model = new GameObject("Arm Model") { layer = arm.layer };
            model.transform.SetParent(arm.transform, false);
            model.AddComponent<MeshFilter>();
            model.AddComponent<MeshRenderer>();
            Loot.SetValue(arm, ValuableVolume.Type.Small, 100, 300, "Severed Arm");
            arm.AddComponent<SeveredArm>().box = box;
            armPrefab = Loot.Register(arm, false);
        }

        /// <summary>
        /// Creates the persistent object that runs Update the first time it is needed. Only Sever
        /// calls this, so Update does not run before the first severing.
        /// </summary>
        private static Limbs Get() {
            if (!instance) {
                GameObject go = new GameObject("LobCorpItems Limbs");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Limbs>();
            }
            return instance;
        }

        /// <summary>
        /// On a level change, shows the flashlights and arm renderers of every tracked player
        /// again, then clears all three collections.
        /// </summary>
        private static void NewLevelCheck() {
            if (level == LevelGenerator.Instance) {
                return;
            }
            level = LevelGenerator.Instance;
            foreach (PlayerAvatar p in handless) {
                if (p && p.flashlightController) {
                    p.flashlightController.hideFlashlight = false;
                }
            }
            foreach (List<Renderer> renderers in arms.Values) {
                foreach (Renderer r in renderers) {
                    if (r) { r.enabled = true; }
                }
            }
            arms.Clear();
            handless.Clear();
            dead.Clear();
        }

        /// <summary>
        /// Returns false straight away when the set is empty. Otherwise it runs the level check
        /// first, so a previous level's state is never reported.
        /// </summary>
        internal static bool LocalHandless {
            get {
                if (handless.Count == 0) {
                    return false;
                }
                NewLevelCheck();
                PlayerAvatar me = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
                return me && handless.Contains(me);
            }
        }

        /// <summary>
        /// Adding to the HashSet ignores duplicates. A local player drops whatever they are
        /// holding.
        /// </summary>
        internal static void Sever(PlayerAvatar p) {
            if (!p) {
                return;
            }
            Get();
            NewLevelCheck();
            handless.Add(p);
            if (p.isLocal && p.physGrabber && p.physGrabber.grabbedPhysGrabObject) {
                p.physGrabber.ReleaseObject(p.physGrabber.grabbedPhysGrabObject.photonView.ViewID, 1f);
            }
            // A player who already has an entry returns early here, so a second Sever spawns no
            // extra arms.
            if (!p.playerAvatarVisuals || arms.ContainsKey(p)) {
                return;
            }
            List<Renderer> mine = new List<Renderer>();
            foreach (Transform child in p.playerAvatarVisuals.GetComponentsInChildren<Transform>(true)) {
                if (Array.IndexOf(ArmRoots, child.name) >= 0) {
                    mine.AddRange(child.GetComponentsInChildren<Renderer>(true));
                }
            }
            // Only the host spawns the two arms, one per side. Each spawn carries the player's
            // view ID and the side number as instantiation data.
            if (SemiFunc.IsMasterClientOrSingleplayer() && armPrefab != null) {
                for (int side = 0; side < 2; side++) {
                    MeshRenderer mesh = ArmRenderer(p, side);
                    // Falls back to one unit above the player's root when no arm mesh is found.
                    Vector3 at = mesh ? mesh.bounds.center : p.transform.position + Vector3.up;
                    Quaternion rot = mesh ? mesh.transform.rotation : p.transform.rotation;
                    GameObject stump = NetworkPrefabs.SpawnNetworkPrefab(armPrefab, at, rot, data: new object[] { p.photonView.ViewID, side });
                    if (stump) {
                        SeveredArm arm = stump.GetComponent<SeveredArm>();
                        if (arm) {
                            arm.Dress(p.photonView.ViewID, side);
                        }
                        Rigidbody rb = stump.GetComponent<Rigidbody>();
                        if (rb) {
                            // Side 0 is thrown toward the player's left and side 1 toward the
                            // right. Both get a sideways and an upward speed of 2.5–4 each, plus a
                            // random spin.
                            rb.linearVelocity = p.transform.right * (side == 0 ? -1f : 1f) * UnityEngine.Random.Range(2.5f, 4f)
                                + Vector3.up * UnityEngine.Random.Range(2.5f, 4f);
                            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 12f;
                        }
                    }
                }
            }
            arms[p] = mine;
            foreach (Renderer r in mine) {
                if (r) { r.enabled = false; }
            }
        }

        /// <summary>
        /// Returns the first MeshRenderer whose name starts with "mesh_arm" under the root for that
        /// side, or null if there is none. side must be 0 or 1.
        /// </summary>
        internal static MeshRenderer ArmRenderer(PlayerAvatar p, int side) {
            if (!p || !p.playerAvatarVisuals) {
                return null;
            }
            foreach (Transform child in p.playerAvatarVisuals.GetComponentsInChildren<Transform>(true)) {
                if (child.name != ArmRoots[side]) {
                    continue;
                }
                foreach (MeshRenderer r in child.GetComponentsInChildren<MeshRenderer>(true)) {
                    if (r.name.StartsWith("mesh_arm")) {
                        return r;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Runs in three phases. First, players in dead who are no longer dead or disabled get
        /// their arm renderers back. Second, handless players who have died or been disabled move
        /// into dead and get their flashlight back. Third, every remaining handless player has
        /// their renderers and flashlight hidden again each frame.
        /// </summary>
        private void Update() {
            NewLevelCheck();
            if (dead.Count > 0) {
                dead.RemoveWhere(p => !p);
                // Changes are gathered into a list first, because editing a HashSet while
                // enumerating it throws.
                List<PlayerAvatar> back = null;
                foreach (PlayerAvatar p in dead) {
                    if (!p.deadSet && !p.isDisabled) {
                        (back ?? (back = new List<PlayerAvatar>())).Add(p);
                    }
                }
                if (back != null) {
                    foreach (PlayerAvatar p in back) {
                        dead.Remove(p);
                        if (arms.TryGetValue(p, out List<Renderer> mine)) {
                            foreach (Renderer r in mine) {
                                if (r) { r.enabled = true; }
                            }
                        }
                        arms.Remove(p);
                    }
                }
            }
            if (handless.Count == 0) {
                return;
            }
            handless.RemoveWhere(p => !p);
            List<PlayerAvatar> gone = null;
            foreach (PlayerAvatar p in handless) {
                if (p.deadSet || p.isDisabled) {
                    (gone ?? (gone = new List<PlayerAvatar>())).Add(p);
                }
            }
            if (gone != null) {
                foreach (PlayerAvatar p in gone) {
                    handless.Remove(p);
                    // The arms stay hidden until revival, when the first phase shows them again.
                    dead.Add(p);
                    if (p.flashlightController) {
                        p.flashlightController.hideFlashlight = false;
                    }
                }
            }
            PlayerAvatar me = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            foreach (PlayerAvatar p in handless) {
                if (arms.TryGetValue(p, out List<Renderer> mine)) {
                    foreach (Renderer r in mine) {
                        if (r && r.enabled) { r.enabled = false; }
                    }
                }
                if (p.flashlightController) {
                    p.flashlightController.hideFlashlight = true;
                }
                // Refreshing a 0.5 s grab override every frame keeps grabbing disabled for the
                // local player for as long as they stay handless.
                if (p == me && p.physGrabber) {
                    p.physGrabber.OverrideGrabDisable(0.5f);
                }
            }
        }
    }
}
