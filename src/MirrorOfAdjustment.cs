/*
 * Builds and registers a valuable mirror item and runs what happens when it is used. A player
 * holding it presses interact, and the request goes to the host. The host pools that player's
 * counts across thirteen upgrade kinds and deals the same total back out at random. The host then
 * sends every client the per-kind changes plus the old counts. Each client plays the sound,
 * freezes the target player's input for two seconds, applies the changes through PunManager after
 * a two-second wait and shows a particle burst, and only the target's own client shows the
 * summary. A host-side set, reset whenever a new level generator appears, marks who has used it
 * this level so that a repeat use shrinks the total.
 */
using BepInEx.Logging;
using Photon.Pun;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LobCorpItems
{
    // ============================== MIRROR OF ADJUSTMENT ==============================
    // Mirror of Adjustment (Valuable, Tall). Facing yourself takes all your upgrades and spreads the same
    // total again at random; facing it a second time in a level gives back less. 4s per-item cooldown.
    internal class MirrorOfAdjustment : MonoBehaviour
    {
        /// <summary>
        /// LootName is passed to the cloning helper, while DisplayName is passed to SetValue and
        /// names the model's material.
        /// </summary>
        internal const string LootName = "Valuable Mirror of Adjustment";
        internal const string DisplayName = "Mirror of Adjustment";
        private const string Mesh = "mirror", FaceSound = "mirror_face", ChangeSound = "mirror_change";

        // ----- upgrade dictionaries -----
        // name, count per player, host-side change, and a per-item cap (0 = none;
        // the Map Player Count upgrade is a single flag).
        private static readonly Kind[] Kinds =
        {
            new Kind { name = "Health",            count = s => s.playerUpgradeHealth,         apply = (p, id, n) => p.UpgradePlayerHealth(id, n) },
            new Kind { name = "Stamina",           count = s => s.playerUpgradeStamina,        apply = (p, id, n) => p.UpgradePlayerEnergy(id, n) },
            new Kind { name = "Extra Jump",        count = s => s.playerUpgradeExtraJump,      apply = (p, id, n) => p.UpgradePlayerExtraJump(id, n) },
            new Kind { name = "Tumble Launch",     count = s => s.playerUpgradeLaunch,         apply = (p, id, n) => p.UpgradePlayerTumbleLaunch(id, n) },
            new Kind { name = "Tumble Climb",      count = s => s.playerUpgradeTumbleClimb,    apply = (p, id, n) => p.UpgradePlayerTumbleClimb(id, n) },
            new Kind { name = "Tumble Wings",      count = s => s.playerUpgradeTumbleWings,    apply = (p, id, n) => p.UpgradePlayerTumbleWings(id, n) },
            new Kind { name = "Map Player Count",  count = s => s.playerUpgradeMapPlayerCount, apply = (p, id, n) => p.UpgradeMapPlayerCount(id, n), cap = 1 },
            new Kind { name = "Range",             count = s => s.playerUpgradeRange,          apply = (p, id, n) => p.UpgradePlayerGrabRange(id, n) },
            new Kind { name = "Sprint Speed",      count = s => s.playerUpgradeSpeed,          apply = (p, id, n) => p.UpgradePlayerSprintSpeed(id, n) },
            new Kind { name = "Strength",          count = s => s.playerUpgradeStrength,       apply = (p, id, n) => p.UpgradePlayerGrabStrength(id, n) },
            new Kind { name = "Throw",             count = s => s.playerUpgradeThrow,          apply = (p, id, n) => p.UpgradePlayerThrowStrength(id, n) },
            new Kind { name = "Crouch Rest",       count = s => s.playerUpgradeCrouchRest,     apply = (p, id, n) => p.UpgradePlayerCrouchRest(id, n) },
            new Kind { name = "Death Head Battery",count = s => s.playerUpgradeDeathHeadBattery, apply = (p, id, n) => p.UpgradeDeathHeadBattery(id, n) },
        };

        /// <summary>
        /// Each entry pairs a reader, which returns the per-player dictionary keyed by the player's
        /// id string, with a writer that takes PunManager, that id and a signed amount. cap limits
        /// how many points the shuffle may hand this kind.
        /// </summary>
        private struct Kind { public string name; public Func<StatsManager, Dictionary<string, int>> count; public Func<PunManager, string, int, int> apply; public int cap; }

        // Who has already faced it this level (host memory). A second time, part of the total is lost.
        // Cleared when a new level generates.
        private static readonly HashSet<string> faced = new HashSet<string>();
        /// <summary>
        /// Remembers which LevelGenerator instance the faced set belongs to, and FaceRPC compares
        /// it with the current one to know when to clear the set.
        /// </summary>
        private static LevelGenerator facedIn;

        internal static void BuildAndRegister()
        {
            Material baseMat;
            GameObject shell = Loot.CloneValuable(Loot.Big, LootName, out baseMat, out BoxCollider hitbox);
            Loot.Mass(shell, 3f); // a hand-held mirror, not a boulder

            GameObject model = new GameObject("Mirror Model") { layer = shell.layer };
            model.transform.SetParent(shell.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(Mesh);
            model.AddComponent<MeshRenderer>().sharedMaterial = Assets.MakeMaterial(baseMat, DisplayName, Assets.LoadTexture("mirror_albedo"), 0.6f);

            // The hitbox is reshaped to the mirror's tall frame, then a second, lower box offset
            // forward is added. Both are in the shell's local space.
            Loot.FitBox(hitbox, new Bounds(new Vector3(0f, 0.85f, -0.22f), new Vector3(0.96f, 1.69f, 0.45f)));
            Loot.AddBox(hitbox, new Bounds(new Vector3(0f, 0.42f, 0.2f), new Vector3(0.6f, 0.84f, 0.45f)));
            // Value range and spawn weight come from the plugin's config entries and are read
            // once, when the item is built.
            Loot.SetValue(shell, ValuableVolume.Type.Tall, Plugin.MirrorValueMin.Value, Plugin.MirrorValueMax.Value, DisplayName);
            shell.AddComponent<MirrorOfAdjustment>();
            Loot.Register(shell, Plugin.MirrorSpawns.Value);
        }

        private PhysGrabObject grab;
        private PhotonView view;
        /// <summary>
        /// Starting at -9 means Time.time - lastUse already exceeds the 4-second cooldown on the
        /// first frame, so the first press always goes through.
        /// </summary>
        private float lastUse = -9f;

        private void Start()
        {
            this.grab = this.GetComponent<PhysGrabObject>();
            this.view = this.GetComponent<PhotonView>();
        }

        private static string hint;

        /// <summary>
        /// Built on first use and cached, so the interact binding shown is the one in effect at
        /// that moment.
        /// </summary>
        private static string Hint => hint ?? (hint = "Mirror of Adjustment - Face yourself " +
            "<color=#FFFFFF>[" + SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>");

        private void Update()
        {
            // Keeps any timed message rewritten each frame. A non-null ShowingNow also keeps the
            // hint below from covering it.
            Tell.Tick();

            if (this.grab && this.grab.grabbedLocal && ItemInfoUI.instance && Tell.ShowingNow == null)
                ItemInfoUI.instance.ItemInfoText(null, Hint, false);

            // Every guard must pass: inside a level, held by this client, interact pressed this
            // frame, local avatar alive, and outside the 4-second per-item cooldown.
            if (!SemiFunc.RunIsLevel()) return;
            if (!this.grab || !this.grab.grabbedLocal) return;
            if (!SemiFunc.InputDown(InputKey.Interact)) return;
            if (!PlayerAvatar.instance || PlayerAvatar.instance.deadSet) return;
            if (Time.time - this.lastUse <= 4f) return;

            // The cooldown is stamped here on the presser's side, before the host answers, so a
            // request the host rejects still costs the 4 seconds.
            this.lastUse = Time.time;
            // -1 stands for no view. WhoIs turns it into null, and FaceRPC then does nothing.
            int viewId = PlayerAvatar.instance.photonView ? PlayerAvatar.instance.photonView.ViewID : -1;

            // In multiplayer the shuffle is done only by the master client. In single player, or
            // without a PhotonView, the method is called directly.
            if (SemiFunc.IsMultiplayer() && this.view)
                this.view.RPC("FaceRPC", RpcTarget.MasterClient, viewId);
            else
                this.FaceRPC(viewId);
        }

        [PunRPC]
        public void FaceRPC(int who)
        {
            // A copy of this RPC reaching a non-host is ignored, so counts are read and rerolled
            // in one place only.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;

            PlayerAvatar player = WhoIs(who);
            StatsManager stats = StatsManager.instance;
            if (!player || player.deadSet || !stats) return;
            // The player's id string keys both the upgrade dictionaries and the faced set. Without
            // one nothing can be read, so the request is dropped.
            string id = SemiFunc.PlayerGetSteamID(player);
            if (string.IsNullOrEmpty(id)) return;

            // A different LevelGenerator instance means a new level began, so last level's
            // visitors are forgotten before this use is recorded.
            if (facedIn != LevelGenerator.Instance) { faced.Clear(); facedIn = LevelGenerator.Instance; }
            // HashSet.Add returns false when the id is already present, which marks a repeat
            // within this level.
            bool again = !faced.Add(id);

            // current counts: the budget is how many upgrades they already have
            int[] before = new int[Kinds.Length];
            int total = 0;
            for (int i = 0; i < Kinds.Length; i++)
            {
                before[i] = Kinds[i].count(stats).GetValueOrDefault(id, 0);
                total += before[i];
            }
            // Example: 10 upgrades and a configured loss of 3 give a budget of 7. The floor of 0
            // stops a loss larger than the total from going negative.
            if (again) total = Mathf.Max(0, total - Plugin.MirrorRepeatLoss.Value); // a repeat visit loses some

            // distribute: random upgrades get a few points each until the budget is spent
            int[] after = new int[Kinds.Length];
            var open = new List<int>();
            for (int i = 0; i < Kinds.Length; i++) open.Add(i);

            int budget = total;
            // Each draw gives at most about a quarter of the total, so points spread over several
            // kinds. With a budget of 10, chunk is ceil(2.5) = 3, and each draw gives 1 to min(3,
            // remaining). A total of 0 gives chunk 1, but the loop never runs.
            int chunk = Mathf.Max(1, Mathf.CeilToInt(total / 4f));
            while (budget > 0 && open.Count > 0)
            {
                // The same kind can be drawn again and collect several chunks. The int overload of
                // Random.Range excludes its upper bound, hence the +1 on the next line.
                int i = open[UnityEngine.Random.Range(0, open.Count)];
                int give = UnityEngine.Random.Range(1, Mathf.Min(chunk, budget) + 1);
                // A capped kind's draw is trimmed to the room left, so Map Player Count ends at 0
                // or 1, and once full it leaves the open list. Uncapped kinds always stay open, so
                // the loop ends only when the budget reaches 0.
                if (Kinds[i].cap > 0) give = Mathf.Min(give, Kinds[i].cap - after[i]);
                after[i] += give;
                budget -= give;
                if (Kinds[i].cap > 0 && after[i] >= Kinds[i].cap) open.Remove(i);
            }

            // sent as changes against the current counts, not as absolute values
            int[] net = new int[Kinds.Length];
            // Example: Health 3 before and 1 after gives -2 for that kind.
            for (int i = 0; i < Kinds.Length; i++) net[i] = after[i] - before[i];

            // RpcTarget.All includes the host, so the host runs AdjustRPC the same way every
            // client does.
            if (SemiFunc.IsMultiplayer() && this.view)
                this.view.RPC("AdjustRPC", RpcTarget.All, who, id, net, before, again);
            else
                this.AdjustRPC(who, id, net, before, again);
        }

        [PunRPC]
        public void AdjustRPC(int who, string id, int[] delta, int[] before, bool again)
        {
            PlayerAvatar player = WhoIs(who);
            // Played at the mirror on every client, even when the player cannot be resolved.
            Assets.Play(Assets.LoadSound(FaceSound), this.transform, Plugin.MirrorVolume.Value, 12f);

            // the reflection takes hold, and you cannot move while it happens
            if (player && player.isLocal && PlayerController.instance)
                PlayerController.instance.InputDisable(2f);

            // The coroutine belongs to this mirror, so it stops if the mirror is destroyed during
            // the wait.
            this.StartCoroutine(this.Change(player, id, delta, before, again));
        }

        private IEnumerator Change(PlayerAvatar p, string id, int[] delta, int[] before, bool again)
        {
            // Matches the 2-second input lock in AdjustRPC, so the change lands as the freeze
            // ends.
            yield return new WaitForSeconds(2f);

            PunManager punManager = PunManager.instance;
            // Without PunManager nothing is applied, and no sound, burst or message follows
            // either.
            if (!punManager) yield break;

            // p is null if the avatar was gone when the RPC arrived. Then self is false and only
            // the shared effects run.
            bool self = p && p.isLocal;
            for (int i = 0; i < Kinds.Length && i < delta.Length; i++)
            {
                if (delta[i] == 0) continue;
                // losing max health: heal first, so the drop does not kill
                if (self && i == 0 && delta[i] < 0 && p.playerHealth) p.playerHealth.Heal(-20 * delta[i], false);
                // Each kind's writer gets the signed change for the player's id. Kinds with no
                // change were skipped above.
                Kinds[i].apply(punManager, id, delta[i]);
            }

            Assets.Play(Assets.LoadSound(ChangeSound), p ? p.transform : this.transform, Plugin.MirrorVolume.Value, 15f);
            // Raised 0.9 so the burst sits around the body rather than at the feet.
            if (p) Shimmer(p.transform.position + Vector3.up * 0.9f);

            // Only the player who faced the mirror gets the summary.
            if (!self) yield break;

            var gained = new List<string>();
            int wasTotal = 0, isTotal = 0;
            for (int i = 0; i < Kinds.Length && i < delta.Length; i++)
            {
                int was = before[i];
                int now = before[i] + delta[i];
                wasTotal += was; isTotal += now;
                // Each changed kind is listed as name and old→new, losses included, e.g. Strength
                // 2→0.
                if (was != now) gained.Add(string.Format("{0} {1}→{2}", Kinds[i].name, was, now));
            }

            // Both totals at 0 is checked first. Otherwise no listed change reads as unchanged,
            // and anything else counts as a change, even a shuffle that keeps the same sum.
            string text =
                wasTotal == 0 && isTotal == 0 ? "Nothing in you to change."
                : gained.Count == 0 ? "You look the same."
                : "You are someone else.";
            // The extra line appears only when the repeat penalty actually shrank the total.
            if (again && isTotal < wasTotal) text += " Less of you came back.";
            // Held for 7 seconds through Tell, so other writers to the info box cannot cover it.
            Tell.Local(text + (gained.Count > 0 ? "\n" + string.Join(", ", gained) : ""), 7f);
        }

        // A client-side effect: a soft pale pop with a ring of drifting sparkles.
        private static void Shimmer(Vector3 at)
        {
            var go = new GameObject("Mirror of Adjustment Shimmer");
            go.transform.position = at;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Unity does not allow the duration to be set while a system plays, so it is stopped
            // and cleared before setup.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            ParticleSystem.MainModule m = ps.main;
            m.duration = 0.5f;
            m.loop = false;
            m.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.2f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.8f);
            m.startSize = new ParticleSystem.MinMaxCurve(0.25f, 0.6f);
            m.startColor = new ParticleSystem.MinMaxGradient(new Color(0.8f, 0.78f, 0.85f, 0.7f), new Color(0.45f, 0.4f, 0.5f, 0.5f));
            m.simulationSpace = ParticleSystemSimulationSpace.World;

            ParticleSystem.EmissionModule em = ps.emission;
            em.rateOverTime = 0f;
            // With no steady emission, one burst of 30 at time zero is the whole effect.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, 30) });

            ParticleSystem.ShapeModule sh = ps.shape;
            sh.shapeType = ParticleSystemShapeType.Sphere;
            sh.radius = 0.45f;

            ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
            vel.enabled = true;
            vel.orbitalY = new ParticleSystem.MinMaxCurve(2f, 3.5f); // they swirl

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = gradient;

            ps.GetComponent<ParticleSystemRenderer>().sharedMaterial = Fx.Mat("bald_glow");

            ps.Play();
            // Three seconds outlasts the 0.5 s duration plus the longest 1.2 s particle life, so
            // the object goes only after its last particle.
            Destroy(go, 3f);
        }

        private static PlayerAvatar WhoIs(int viewId)
        {
            // Negative ids never match a view, so they resolve to null without a lookup.
            if (viewId < 0) return null;
            PhotonView view = PhotonView.Find(viewId);
            // Null when the view is gone or does not sit on a player avatar.
            return view ? view.GetComponent<PlayerAvatar>() : null;
        }
    }
}
