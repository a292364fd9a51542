/*
 * Builds a tall two-door cabinet valuable. The client holding it can press interact to ask the
 * host to shut the local player inside. Once the host accepts, TakeRPC on every client records the
 * occupant, briefly opens the doors and turns off collisions between that player and the cabinet.
 * The occupant's own client pins them in place every frame. The host runs beats at a shrinking
 * interval, and each beat raises the value and tells the occupant's client to deal damage. When
 * the occupant dies, the host broadcasts DoneRPC and runs a coroutine that throws the head out.
 * The spitting flag keeps anyone new from entering until that finishes.
 */
namespace LobCorpItems;

using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Photon.Pun;
using REPOLib.Objects.Sdk;

/// <summary>
/// We Can Change Anything: a cabinet the holder can step into.
/// Its doors shut and it hurts whoever is inside on a quickening beat.
/// Each beat raises its value.
/// Once they die it throws their head out.
/// </summary>
internal class WeCanChangeAnything : MonoBehaviour
    {
        internal const string LootName = "Valuable We Can Change Anything";
        internal const string DisplayName = "We Can Change Anything";
        const string Left = "maiden_left";
        const string Right = "maiden_right";
        const string Albedo = "maiden_albedo";
        const string Bloody = "maiden_bloody";
        const string StartSound = "maiden_start";
        const string TickSound = "maiden_tick";
        const string GasSound = "maiden_gas";
        const string EndSound = "maiden_end";

        /// <summary>A touch above the floor.</summary>
        static readonly Vector3 Inside = new Vector3(0, 0.06f, 0);
        /// <summary>Door pivot offset along Z.</summary>
        const float HingeZ = 0.55f;
        const float OpenAngle = 100f;

        /// <summary>
        /// These static materials are shared by every instance and are set once in
        /// BuildAndRegister.
        /// </summary>
        static Material clean;
        static Material bloody;

        PhysGrabObject grab;
        PhotonView view;
        ValuableObject valuable;
        Transform leftDoor;
        Transform rightDoor;
        MeshRenderer[] doors;
        /// <summary>This loot's own colliders, so a victim cannot push it around.</summary>
        Collider[] mine;

        PlayerAvatar inside;
        /// <summary>Beats so far.</summary>
        int ticks;
        /// <summary>
        /// Time.time of the next beat. Only Turn, on the host, reads it.
        /// </summary>
        float nextTick;
        /// <summary>
        /// The current door angle in degrees, eased toward openTarget in Update.
        /// </summary>
        float open;
        float openTarget;
        float shutAt;
        /// <summary>Spitting the victim out.</summary>
        bool spitting;
        /// <summary>
        /// Once set, nothing here clears it, so the doors stay bloodied.
        /// </summary>
        bool isBloody;

        /// <summary>Cached hint text.</summary>
        static string hint;

        internal static void BuildAndRegister()
        {
            var go = Loot.CloneValuable(Loot.Big, LootName, out var mat, out var box);
            Loot.Mass(go, 5f);
            // These must be created before Door runs, because Door reads clean.
            clean = Assets.MakeMaterial(mat, DisplayName, Assets.LoadPalette(Albedo), 0.35f);
            // Bloodied doors use their own palette.
            bloody = Assets.MakeMaterial(mat, DisplayName + " Bloody", Assets.LoadPalette(Bloody), 0.45f);

            var model = new GameObject("Maiden Model") { layer = go.layer };
            model.transform.SetParent(go.transform, false);
            Door(model.transform, "Left Door", Left, go.layer);
            Door(model.transform, "Right Door", Right, go.layer);

            // The lower box is 0.9 tall and centred at 0.45, so it spans the floor up to 0.9. The
            // upper box spans 0.835 to 1.785 and overlaps it.
            Loot.FitBox(box, new Bounds(new Vector3(0, 0.45f, 0), new Vector3(0.78f, 0.9f, 0.78f)));
            // Second box for the upper part.
            Loot.AddBox(box, new Bounds(new Vector3(0, 1.31f, 0), new Vector3(1f, 0.95f, 1f)));

            Loot.SetValue(go, ValuableVolume.Type.VeryTall, Plugin.MaidenValueMin.Value, Plugin.MaidenValueMax.Value, DisplayName);
            go.AddComponent<WeCanChangeAnything>();
            Loot.Register(go, Plugin.MaidenSpawns.Value);
        }

        /// <summary>Door placed at the hinge offset.</summary>
        static void Door(Transform parent, string name, string mesh, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            // Both doors share the same hinge offset. Update turns them by opposite angles so they
            // swing apart.
            go.transform.localPosition = new Vector3(0, 0, HingeZ);
            go.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(mesh);
            go.AddComponent<MeshRenderer>().sharedMaterial = clean;
        }

        void Start()
        {
            grab = GetComponent<PhysGrabObject>();
            view = GetComponent<PhotonView>();
            valuable = GetComponent<ValuableObject>();
            var model = transform.Find("Maiden Model");
            leftDoor = model ? model.Find("Left Door") : null;
            rightDoor = model ? model.Find("Right Door") : null;
            // This collects both door renderers for the blood swap. When the model is missing, the
            // array is empty and the swap loop does nothing.
            doors = model ? model.GetComponentsInChildren<MeshRenderer>(true) : new MeshRenderer[0];
            mine = GetComponentsInChildren<Collider>(true);
        }

        /// <summary>
        /// The hint is built on first use and then reused, with the interact key's display text
        /// inserted.
        /// </summary>
        static string Hint => hint ?? (hint = DisplayName + " - Step inside <color=#FFFFFF>[" + SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>");

        static bool IsHost => SemiFunc.IsMasterClientOrSingleplayer();

        void Update()
        {
            Tell.Tick();
            // The grab hint is hidden while a Tell message is showing or someone is inside.
            if (grab && grab.grabbedLocal && ItemInfoUI.instance && Tell.ShowingNow == null && !inside)
                ItemInfoUI.instance.ItemInfoText(null, Hint, false);

            // Step inside: only the client holding it, in a level.
            if (!inside && SemiFunc.RunIsLevel() && grab && grab.grabbedLocal
                && SemiFunc.InputDown(InputKey.Interact) && PlayerAvatar.instance && !PlayerAvatar.instance.deadSet)
            {
                // An avatar without a photon view gives -1, which WhoIs turns into null, so
                // StepInRPC rejects it.
                var viewId = PlayerAvatar.instance.photonView ? PlayerAvatar.instance.photonView.ViewID : -1;
                // The request goes to the master client, so the host alone decides who gets in.
                if (SemiFunc.IsMultiplayer() && view) view.RPC("StepInRPC", RpcTarget.MasterClient, viewId);
                else StepInRPC(viewId);
            }

            // Doors swing toward their target and shut once the time is up.
            open = Mathf.MoveTowards(open, openTarget, Time.deltaTime * OpenAngle * 5f);
            // The doors move 500 degrees per second, so a full 100 degrees opening takes 0.2 s.
            // Once shutAt has passed, the target drops to 0 and they close.
            if (openTarget > 0 && Time.time >= shutAt) openTarget = 0;
            if (leftDoor) leftDoor.localRotation = Quaternion.Euler(0, open, 0);
            if (rightDoor) rightDoor.localRotation = Quaternion.Euler(0, -open, 0);

            if (!inside) return;
            // Who is inside dropped off or left the run.
            if (!inside.gameObject || (!inside.isActiveAndEnabled && !inside.deadSet)) { Let(); return; }

            // Hold moves the local PlayerController, so only the occupant's own client runs it.
            // The host alone runs the beats.
            if (inside.isLocal && !inside.deadSet) Hold();
            if (IsHost) Turn();
        }

        void FixedUpdate()
        {
            // Keep the victim in place.
            if (inside && inside.isLocal && !inside.deadSet) Hold();
        }

        /// <summary>Host: takes the player in if it is free.</summary>
        [PunRPC]
        public void StepInRPC(int who)
        {
            // The request is rejected while someone is inside, while the head is being thrown out,
            // or outside a level.
            if (!IsHost || inside || spitting || !SemiFunc.RunIsLevel()) return;
            var player = WhoIs(who);
            if (!player || player.deadSet || player.isDisabled) return;
            if (SemiFunc.IsMultiplayer() && view) view.RPC("TakeRPC", RpcTarget.All, who);
            else TakeRPC(who);
        }

        /// <summary>Eat once a beat.</summary>
        void Turn()
        {
            if (spitting) return;
            // The host detects the death here. Spit sets spitting before its first yield, so later
            // frames return at the check above.
            if (inside.deadSet) { StartCoroutine(Spit(inside)); return; }
            if (Time.time < nextTick) return;

            var n = ticks + 1;
            // The first beat comes 2 s after entry. Beat 1 sets a 1.9 s gap, beat 10 a 1.0 s gap,
            // and from beat 19 on the 0.1 s floor holds.
            nextTick = Time.time + Mathf.Max(0.1f, 2f - 0.1f * n);
            // Host raises the value.
            if (valuable)
            {
                // The rise compounds. At 10% per beat, 1000 becomes 1100 and then 1210. Setting
                // the original value as well makes the raised value the new base.
                var worth = valuable.dollarValueCurrent * (1f + Plugin.MaidenValuePerTick.Value / 100f);
                valuable.dollarValueOriginal = worth;
                valuable.dollarValueCurrent = worth;
                // Tell the other clients
                if (SemiFunc.IsMultiplayer()) valuable.photonView.RPC("DollarValueSetRPC", RpcTarget.Others, worth);
            }
            // Sent to all clients, the host included, so every client plays the beat sound.
            if (SemiFunc.IsMultiplayer() && view) view.RPC("TickRPC", RpcTarget.All, n);
            else TickRPC(n);
        }

        IEnumerator Spit(PlayerAvatar p)
        {
            spitting = true;
            if (SemiFunc.IsMultiplayer() && view) view.RPC("DoneRPC", RpcTarget.All);
            else DoneRPC();

            // The body goes down first.
            var until = Time.time + 3f;
            var head = p ? p.playerDeathHead : null;
            // Waits up to 3 s for the death head to be triggered and for its triggered timer to
            // run out, then waits 0.35 s more.
            while (Time.time < until && (!head || (!head.triggered || head.triggeredTimer > 0)))
            {
                yield return null;
                head = p ? p.playerDeathHead : null;
            }
            yield return new WaitForSeconds(0.35f);

            // Head is moved out in front, then given one kick.
            if (head && head.physGrabObject && head.physGrabObject.rb)
            {
                var pgo = head.physGrabObject;
                // -forward is also the side the mist appears on. The head is placed 1.1 up and
                // 0.75 out, facing away from the cabinet.
                var front = -transform.forward;
                pgo.Teleport(transform.position + Vector3.up * 1.1f + front * 0.75f, Quaternion.LookRotation(front));
                // Waits one physics step after the teleport before the impulse is applied.
                yield return new WaitForFixedUpdate();
                pgo.rb.AddForce((front + Vector3.up * 0.5f) * 4f, ForceMode.Impulse);
                pgo.rb.AddTorque(Random.onUnitSphere * 0.5f, ForceMode.Impulse);
            }

            // spitting stays set for another 1.5 s, which holds off new entries while the head
            // flies.
            yield return new WaitForSeconds(1.5f);
            spitting = false;
        }

        // Replicated

        /// <summary>Shuts the player inside.</summary>
        [PunRPC]
        public void TakeRPC(int who)
        {
            // Each client looks up the view id itself. An id it cannot resolve is ignored on that
            // client.
            var player = WhoIs(who);
            if (!player) return;
            inside = player;
            ticks = 0;
            nextTick = Time.time + 2f;
            // The doors open for 0.6 s as the player is taken in.
            Swing(0.6f);
            Assets.Play(Assets.LoadSound(StartSound), transform, Plugin.MaidenVolume.Value, 20f);
            Ignore(player, true);
            // Own client
            if (player.isLocal)
            {
                // Let go of it, or it would pull every move over.
                if (PhysGrabber.instance && PhysGrabber.instance.grabbed && grab && PhysGrabber.instance.grabbedPhysGrabObject == grab)
                    PhysGrabber.instance.ReleaseObject(grab.photonView ? grab.photonView.ViewID : -1, 0.5f);
                Tell.Local("It won't open.", 4f);
            }
        }

        /// <summary>One beat; the player inside is hurt on their own client.</summary>
        [PunRPC]
        public void TickRPC(int n)
        {
            // ticks follows the host's count rather than being counted locally.
            ticks = n;
            Assets.Play(Assets.LoadSound(TickSound), transform, Plugin.MaidenVolume.Value, 15f);
            if (inside && inside.isLocal && !inside.deadSet && inside.playerHealth)
            {
                // At least one point of damage is dealt even when the configured damage is zero or
                // negative.
                var hurt = Mathf.Max(1, Plugin.MaidenDamage.Value);
                inside.playerHealth.Hurt(hurt, false, -1, false);
            }
        }

        /// <summary>Done with them.</summary>
        [PunRPC]
        public void DoneRPC()
        {
            // The doors stay open for 2.2 s so the body and head can be seen.
            Swing(2.2f);
            Assets.Play(Assets.LoadSound(GasSound), transform, Plugin.MaidenVolume.Value, 20f);
            Assets.Play(Assets.LoadSound(EndSound), transform, Plugin.MaidenVolume.Value, 20f);
            if (!isBloody)
            {
                isBloody = true;
                // The bloody material is applied to both doors, and only the first time.
                foreach (var door in doors) if (door) door.sharedMaterial = bloody;
            }
            Mist();
            Let();
        }

        /// <summary>Drop whoever is in.</summary>
        void Let()
        {
            // Collisions are restored before the reference is cleared. The beat count is reset for
            // the next occupant.
            if (inside) Ignore(inside, false);
            inside = null;
            ticks = 0;
        }

        // Helpers.

        void Swing(float seconds)
        {
            // A later call replaces shutAt, so overlapping swings close at the latest requested
            // time.
            openTarget = OpenAngle;
            shutAt = Time.time + seconds;
        }

        /// <summary>Keeps the victim and itself from shoving each other around.</summary>
        void Ignore(PlayerAvatar p, bool on)
        {
            // This fallback covers Ignore running before Start has filled mine, for example when
            // TakeRPC arrives first.
            if (mine == null) mine = GetComponentsInChildren<Collider>(true);
            var theirs = new List<Collider>(p.GetComponentsInChildren<Collider>(true));
            // For the local player, colliders under PlayerController.instance are added to the
            // ones under the avatar.
            if (p.isLocal && PlayerController.instance)
                theirs.AddRange(PlayerController.instance.GetComponentsInChildren<Collider>(true));
            // Every pair of colliders is toggled, so the cost is the product of the two counts.
            foreach (var own in mine)
                foreach (var other in theirs)
                    if (own && other) Physics.IgnoreCollision(own, other, on);
        }

        /// <summary>Holds the body still on the floor inside.</summary>
        void Hold()
        {
            var player = PlayerController.instance;
            if (!player) return;
            // The 0.2 s disable is renewed every frame, so input stays off while the occupant is
            // held and returns shortly after release.
            player.InputDisable(0.2f);
            var at = transform.TransformPoint(Inside);
            player.transform.position = at;
            if (player.rb)
            {
                player.rb.position = at;
                // Zeroing the velocity each call keeps the body from drifting off the point.
                player.rb.linearVelocity = Vector3.zero;
            }
            var avatar = player.playerAvatarScript;
            if (avatar && avatar.rb)
            {
                avatar.rb.position = at;
                avatar.transform.position = at;
            }
        }

        /// <summary>
        /// Emits a single burst of 40 dark red particles that rise slowly and fade to transparent.
        /// The object is destroyed after 4 s, which is longer than the 1 s duration plus the
        /// longest 2.2 s particle lifetime.
        /// </summary>
        void Mist()
        {
            var go = new GameObject("We Can Change Anything Mist");
            go.transform.position = transform.position + Vector3.up * 0.9f - transform.forward * 0.4f;
            var sys = go.AddComponent<ParticleSystem>();
            // A new particle system may already be playing, and its duration cannot be changed
            // while it plays, so it is stopped and cleared first.
            sys.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = sys.main;
            main.duration = 1f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.3f, 1.4f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.5f, 1.1f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.75f, 0.03f, 0.04f, 0.55f), new Color(0.45f, 0.02f, 0.03f, 0.4f));
            main.gravityModifier = -0.05f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            var emission = sys.emission;
            emission.rateOverTime = 0f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 40) });

            var shape = sys.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.35f;

            var fade = sys.colorOverLifetime;
            fade.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            fade.color = gradient;

            go.GetComponent<ParticleSystemRenderer>().sharedMaterial = Fx.Mat("bald_glow");
            sys.Play();
            Destroy(go, 4f);
        }

        static PlayerAvatar WhoIs(int viewId)
        {
            // Negative ids give null. Otherwise the result is null when no view is found or the
            // view has no PlayerAvatar.
            if (viewId < 0) return null;
            var view = PhotonView.Find(viewId);
            return view ? view.GetComponent<PlayerAvatar>() : null;
        }

        void OnDestroy()
        {
            // Someone still held against the walls.
            if (inside) Ignore(inside, false);
        }
    }
