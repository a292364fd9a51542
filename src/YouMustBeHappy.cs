/*
 * A small valuable that, held by the local player in a level, turns an Interact press into a full
 * heal and an energy refill. BuildAndRegister clones a small vanilla valuable, gives it the model,
 * hitbox and value range, attaches this component and registers it with its spawn setting. In
 * multiplayer a use reaches every client through UseRPC; alone, UseRPC is called directly. Every
 * client counts uses per user's view ID for the current level generator, but only the user's own
 * client heals them. The use that brings the count to exactly HappyDoomUses also starts Doom, a
 * kept object that kills that player a few seconds after the next level is generated.
 */
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LobCorpItems
{
    // ============================== YOU MUST BE HAPPY ==============================
    // You Must Be Happy (Valuable, Small). Using it heals you to full and refills your energy. Use it
    // TooHappyAt times in one level and you are too happy: the next level takes you a few seconds in.
    // 4s per-item cooldown.
    internal class YouMustBeHappy : MonoBehaviour
    {
        internal const string LootName = "Valuable You Must Be Happy";
        internal const string DisplayName = "You Must Be Happy";
        private const string Mesh = "happy", UseSound = "happy_use";

        // Uses this level, by the user's view ID. Cleared when a new level generates.
        private static readonly Dictionary<int, int> uses = new Dictionary<int, int>();
        /// <summary>
        /// The generator the counts belong to. The first use under a different
        /// LevelGenerator.Instance clears them, so the reset happens on that use, not at the load.
        /// </summary>
        private static LevelGenerator usedIn;

        internal static void BuildAndRegister()
        {
            Material paint;
            GameObject shell = Loot.CloneValuable(Loot.Small, LootName, out paint, out BoxCollider hitbox);

            GameObject model = new GameObject("You Must Be Happy Model") { layer = shell.layer };
            model.transform.SetParent(shell.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(Mesh);
            model.AddComponent<MeshRenderer>().sharedMaterial = Assets.MakeMaterial(paint, DisplayName, Assets.LoadPalette("happy_albedo"), 0.3f);

            // A 0.24 m cube whose centre sits 0.12 m up, so its bottom rests at the shell's
            // origin.
            Loot.FitBox(hitbox, new Bounds(new Vector3(0f, 0.12f, 0f), new Vector3(0.24f, 0.24f, 0.24f)));
            Loot.SetValue(shell, ValuableVolume.Type.Small, Plugin.HappyValueMin.Value, Plugin.HappyValueMax.Value, DisplayName);
            shell.AddComponent<YouMustBeHappy>();
            Loot.Register(shell, Plugin.HappySpawns.Value);
        }

        private PhysGrabObject grab;
        private PhotonView view;
        /// <summary>
        /// Starts at -9 so the first press is never inside the 4 s cooldown: at Time.time 0, 0 -
        /// (-9) = 9.
        /// </summary>
        private float lastUse = -9f;

        private void Start()
        {
            this.grab = this.GetComponent<PhysGrabObject>();
            this.view = this.GetComponent<PhotonView>();
        }

        private static string hint;

        /// <summary>
        /// Built on the first read and reused every frame after.
        /// </summary>
        private static string Hint => hint ?? (hint = DisplayName + " - Use " +
            "<color=#FFFFFF>[" + SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>");

        private void Update()
        {
            Tell.Tick();

            // Shown every frame while the item is held locally, unless a Tell message is showing.
            if (this.grab && this.grab.grabbedLocal && ItemInfoUI.instance && Tell.ShowingNow == null)
                ItemInfoUI.instance.ItemInfoText(null, Hint, false);

            if (!SemiFunc.RunIsLevel()) return;
            if (!this.grab || !this.grab.grabbedLocal) return;
            if (!SemiFunc.InputDown(InputKey.Interact)) return;
            if (!PlayerAvatar.instance || PlayerAvatar.instance.deadSet) return;
            // The cooldown is per item, and a press 4 s or sooner after the last is ignored.
            // Presses at 10 s and 14 s give one use; presses at 10 s and 14.1 s give two.
            if (Time.time - this.lastUse <= 4f) return;

            // Set before the use is sent, so a press in the next frames can't send a second one.
            this.lastUse = Time.time;
            int viewId = PlayerAvatar.instance.photonView ? PlayerAvatar.instance.photonView.ViewID : -1;

            // The RPC reaches every client, the sender included. Both paths therefore count and
            // heal the same way.
            if (SemiFunc.IsMultiplayer() && this.view)
                this.view.RPC("UseRPC", RpcTarget.All, viewId);
            else
                this.UseRPC(viewId);
        }

        [PunRPC]
        public void UseRPC(int who)
        {
            // The sound plays on every client, before any check on the player.
            Assets.Play(Assets.LoadSound(UseSound), this.transform, Plugin.HappyVolume.Value, 12f);

            PlayerAvatar player = SemiFunc.PlayerAvatarGetFromPhotonID(who);
            if (!player) return;
            if (usedIn != LevelGenerator.Instance) { uses.Clear(); usedIn = LevelGenerator.Instance; }
            // Every client keeps the count, but only the user's own client acts on it below.
            int used = uses[who] = uses.GetValueOrDefault(who, 0) + 1;

            // the user's own client makes them happy
            if (!player.isLocal || player.deadSet) return;
            // Heals only the missing amount; the Max keeps it at zero when health is above the
            // maximum.
            if (player.playerHealth) player.playerHealth.Heal(Mathf.Max(0, player.playerHealth.maxHealth - player.playerHealth.health), true);
            if (PlayerController.instance) PlayerController.instance.EnergyCurrent = PlayerController.instance.EnergyStart;

            // Only the use that makes the count equal the setting starts Doom. With a setting of
            // 3, the third use heals and dooms, and the fourth only heals; 0 or less never dooms.
            bool tooHappy = Plugin.HappyDoomUses.Value > 0 && used == Plugin.HappyDoomUses.Value;
            if (tooHappy)
            {
                Plugin.Log.LogInfo($"{DisplayName}: {player.name} used it {used} times this level; the next level takes them.");
                Doom.Begin();
            }
            Tell.Local(tooHappy ? "You are too happy. It can't last." : "You are happy.", 4f);
        }

        // Kept across the level change. A few seconds after the next level has generated and the
        // player has spawned, the one who was too happy dies, unless already dead. It is dropped if
        // the run goes somewhere that is not a level.
        internal class Doom : MonoBehaviour
        {
            private static Doom instance;
            /// <summary>
            /// The scene that is active at Begin; arrival waits until a different one is active.
            /// </summary>
            private int startScene;
            private bool arrived;
            private float arrivedAt;

            internal static void Begin()
            {
                // One doom at a time: a second Begin while one is waiting does nothing.
                if (instance) return;
                GameObject go = new GameObject("LobCorpItems Happy Doom");
                // Kept across the scene load, which would otherwise destroy it before the next
                // level.
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Doom>();
                instance.startScene = SceneManager.GetActiveScene().handle;
            }

            private void Update()
            {
                if (!arrived)
                {
                    // The order matters. The scene must have changed and the new level must be
                    // generated; only then is it checked to be a level. The shop or the lobby
                    // drops the doom.
                    if (SceneManager.GetActiveScene().handle == startScene) return;
                    if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return;
                    if (!SemiFunc.RunIsLevel()) { Destroy(gameObject); return; }
                    arrived = true;
                    arrivedAt = Time.time;
                    return;
                }

                PlayerAvatar me = PlayerAvatar.instance;
                // Waits until the player has spawned and more than 3 s have passed since arrival.
                if (!me || !me.spawned || Time.time - arrivedAt <= 3f) return;
                if (!me.deadSet)
                {
                    Tell.Local("You were too happy.", 5f);
                    me.PlayerDeath(-1);
                }
                Destroy(gameObject);
            }

            private void OnDestroy()
            {
                // Clears only the slot this instance holds.
                if (instance == this) instance = null;
            }
        }
    }
}
