/*
 * Builds and registers a large valuable figure that has a looping hymn and a halo, holds it
 * hovering above whatever lies beneath it, and rewards a local player who kneels nearby. Only the
 * host, or single player, drives the hover in FixedUpdate: it pushes the rigidbody toward a target
 * height found by two raycasts and steers it upright. The kneel check runs in Update on every
 * client, for that client's own player. It counts crouched, downward-looking time within range,
 * then heals and refills energy. Tell keeps the reward message and the held name in the shared
 * info box.
 */
using System;
using UnityEngine;

namespace LobCorpItems
{
    // ============================== ONE SIN AND HUNDRED OF GOOD DEEDS ==============================
    // One Sin and Hundreds of Good Deeds (Valuable, Big). Levitates above the floor it rests on.
    // Kneel beside it (crouch and look down) long enough -> heal + full energy.
    internal class OneSin : MonoBehaviour
    {
        internal const string LootName = "Valuable OneBadManyGood";
        internal const string DisplayName = "One Sin and Hundreds of Good Deeds";
        private const string Mesh = "onesin", Halo = "onesin_halo", Hymn = "onesin_hymn", Confess = "onesin_confess";
        // Model scale, and the standing height of the scaled figure.
        private const float Size = 1.2f, Height = 1.3116f;
        // Height of the figure's centre above its feet.
        private const float Centre = 0.516f;
        private PhysGrabObject grab;
        /// <summary>
        /// Every collider on the item, inactive ones too, gathered once so the raycasts can skip
        /// her own body.
        /// </summary>
        private Collider[] mine;
        /// <summary>
        /// A random start phase so several copies do not bob in step.
        /// </summary>
        private float bobPhase;
        /// <summary>
        /// Seconds of unbroken kneeling. Any frame without kneeling resets it to zero.
        /// </summary>
        private float kneltFor;

        internal static void BuildAndRegister()
        {
            Material baseMat;
            GameObject shell = Loot.CloneValuable(Loot.Big, LootName, out baseMat, out BoxCollider hitbox);
            Loot.Feel(shell, "Medium", "Strong");

            GameObject model = new GameObject("One Sin Model") { layer = shell.layer };
            model.transform.SetParent(shell.transform, false);
            model.transform.localScale = Vector3.one * Size;
            model.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(Mesh);
            model.AddComponent<MeshRenderer>().sharedMaterial = Assets.MakeMaterial(baseMat, "One Sin", Assets.LoadPalette("onesin_albedo"), 0f);

            // Fresnel tint off: the figure reads as its own flat paint.
            Material figureMaterial = model.GetComponent<MeshRenderer>().sharedMaterial;
            // The property check leaves materials whose shader lacks that property untouched.
            if (figureMaterial.HasProperty("_FresnelAmount")) figureMaterial.SetFloat("_FresnelAmount", 0f);

            // the body
            Loot.FitBox(hitbox, new Bounds(Vector3.up * 0.42f * Size, new Vector3(0.56f, 0.62f, 0.60f) * Size));
            // the halo
            Loot.AddBox(hitbox, new Bounds(Vector3.up * 0.52f * Size + Vector3.back * 0.03f * Size, new Vector3(1.07f, 0.2f, 0.18f) * Size));
            // A thin post for the full scaled height, centred at half of it, so the hitbox reaches
            // the figure's top.
            Loot.AddBox(hitbox, new Bounds(Vector3.up * Height * 0.5f, new Vector3(0.24f * Size, Height, 0.12f * Size)));
            Loot.SetValue(shell, ValuableVolume.Type.Big, Plugin.OneSinValueMin.Value, Plugin.OneSinValueMax.Value, DisplayName);
            shell.AddComponent<OneSin>();
            Loot.Register(shell, Plugin.OneSinSpawns.Value);
        }

        private void Start()
        {
            this.grab = this.GetComponent<PhysGrabObject>();
            this.mine = this.GetComponentsInChildren<Collider>(true);
            this.bobPhase = UnityEngine.Random.Range(0f, 10f);
            // Started once per copy, at the item's position.
            Assets.Loop(Assets.LoadSound(Hymn), this.transform, Plugin.OneSinHymnVolume.Value, 12f);
            this.MakeHalo();
        }

        // A soft halo at the figure's centre that slowly grows and fades.
        private void MakeHalo()
        {
            var go = new GameObject("One Sin Halo");
            go.transform.SetParent(this.transform, false);
            go.transform.localPosition = Vector3.up * Centre;
            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // Stopped before setup because Unity rejects a duration change on a playing system.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var m = ps.main;
            // Prewarm makes the halo appear already mid-cycle on spawn instead of growing in from
            // nothing.
            m.loop = true; m.prewarm = true; m.duration = 6f;
            m.startLifetime = new ParticleSystem.MinMaxCurve(6f);
            m.startSpeed = new ParticleSystem.MinMaxCurve(0f);
            m.startSize = new ParticleSystem.MinMaxCurve(3.12f);
            m.startRotation = new ParticleSystem.MinMaxCurve(0f);
            m.maxParticles = 4; // one halo, no trailing petals or stars
            m.startColor = new Color(1f, 0.99f, 0.58f, 0.27f);
            // Local space keeps the rings centred on the figure as she moves.
            m.simulationSpace = ParticleSystemSimulationSpace.Local;
            m.playOnAwake = true;
            var e = ps.emission;
            e.enabled = true;
            // One particle a second with a 6-second life would mean six alive. The cap of 4 keeps
            // at most four overlapping rings.
            e.rateOverTime = new ParticleSystem.MinMaxCurve(1f);
            var sh = ps.shape;
            sh.enabled = false; // born at the body
            var sol = ps.sizeOverLifetime;
            sol.enabled = true;
            // Each ring grows from nothing to 73% of 3.12 by about half its life and reaches full
            // size at the end, while the alpha keys below fade it out by 98% of its life.
            sol.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.48f, 0.73f), new Keyframe(1f, 1f)));
            var col = ps.colorOverLifetime;
            col.enabled = true;
            var grad = new Gradient();
            grad.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.29f), new GradientAlphaKey(0.69f, 0.66f), new GradientAlphaKey(0f, 0.98f) });
            col.color = grad;
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.alignment = ParticleSystemRenderSpace.View;
            r.sharedMaterial = Fx.Mat(Halo);
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Caps a ring's on-screen size as a fraction of the view, so standing close does not
            // fill the screen.
            r.maxParticleSize = 5f;
            ps.Play();
        }

        /// <summary>
        /// Held counts any player grabbing, not just this client. InCart asks the impact detector
        /// whether she lies in a cart.
        /// </summary>
        private bool Held => this.grab && this.grab.playerGrabbing.Count > 0;
        private bool InCart => this.grab && this.grab.impactDetector && this.grab.impactDetector.inCart;

        // ----- levitation (host only). Holds her at the configured height above the ground below her, kept
        // under any ceiling, with a slight bob. While held she only has gravity overridden; in a cart or
        // kinematic she is left alone.
        private void FixedUpdate()
        {
            if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel()) return;
            if (!this.grab || !this.grab.rb) return;
            Rigidbody rb = this.grab.rb;
            // While anyone holds her, zero gravity is requested again every physics step and none
            // of the hover forces below are applied.
            if (this.Held) { this.grab.OverrideZeroGravity(0.2f); return; }
            if (rb.isKinematic || this.InCart) return;

            // Ground: ray down from a little up the body rather than from her feet.
            float ground = this.Nearest(rb.position + Vector3.up * 0.3f, Vector3.down, 3.5f, out bool found);
            if (!found) return;

            // Ceiling: ray up from mid-body.
            float ceiling = this.Nearest(rb.position + Vector3.up * Height * 0.5f, Vector3.up, 3f, out bool underCeiling);
            float hover = ground + Plugin.OneSinHover.Value;
            // Example: a ceiling at 3.0 over ground at 0 caps hover at 3.0 - 1.3116 - 0.1 =
            // 1.5884, so her top stays 0.1 below it.
            if (underCeiling) hover = Mathf.Min(hover, ceiling - Height - 0.1f);
            // In a low space the floor of ground + 0.05 wins over the ceiling cap. A ±0.05 sine
            // bob is then added, with a period of about 5.7 seconds.
            hover = Mathf.Max(hover, ground + 0.05f) + Mathf.Sin((Time.time + this.bobPhase) * 1.1f) * 0.05f;

            float error = hover - rb.position.y;
            // clamped proportional term with velocity damping, vertical only
            float vy = rb.linearVelocity.y;
            // Example: 0.5 below target and still gives 15 m/s² upward. The error is clamped to
            // ±0.8, so the spring part never exceeds 24, and 7 per m/s of vertical speed damps
            // overshoot.
            Vector3 up = Vector3.up * (Mathf.Clamp(error, -0.8f, 0.8f) * 30f - vy * 7f);
            // Physics.gravity points down, so subtracting it adds an equal upward push and leaves
            // the spring only the error to handle.
            if (rb.useGravity) up -= Physics.gravity; // cancel gravity
            rb.AddForce(up, ForceMode.Acceleration);
            Vector3 v = rb.linearVelocity; v.y = 0f;
            // Horizontal drift is damped separately, so she settles where she is left.
            rb.AddForce(-v * 2.5f, ForceMode.Acceleration);

            // Keep her upright.
            Vector3 uprightness = Vector3.Cross(rb.rotation * Vector3.up, Vector3.up);
            // The cross of her up and world up is an axis whose length grows with the tilt, so
            // this torque turns her back upright. The angular-velocity term stops her rocking.
            rb.AddTorque(uprightness * 25f - rb.angularVelocity * 4f, ForceMode.Acceleration);
        }

        // The nearest collider surface hit along a ray. Her own colliders and players are ignored, so a ray
        // from inside the body does not stop at her own hitbox.
        private float Nearest(Vector3 from, Vector3 dir, float range, out bool found)
        {
            // best stays 0 when no hit counts, so callers must check found.
            float best = 0f, bestDist = range;
            found = false;
            // RaycastAll results are unsorted, so every hit is checked and the closest surviving
            // one kept. Triggers are never returned.
            foreach (RaycastHit h in Physics.RaycastAll(from, dir, range, ~0, QueryTriggerInteraction.Ignore))
            {
                if (h.distance >= bestDist) continue;
                if (Array.IndexOf(this.mine, h.collider) >= 0) continue;
                // Players beside or under her are skipped, so they never become the ground or
                // ceiling she hovers against.
                if (h.collider.GetComponentInParent<PlayerAvatar>()) continue;
                if (h.collider.GetComponentInParent<PlayerController>()) continue;
                bestDist = h.distance; best = h.point.y; found = true;
            }
            return best;
        }

        private void Update()
        {
            Tell.Tick();

            // Kneeling beside her (crouched, looking down) long enough heals and refills energy.
            if (this.grab && this.grab.grabbedLocal && ItemInfoUI.instance && Tell.ShowingNow == null)
                ItemInfoUI.instance.ItemInfoText(null, DisplayName, false);

            if (!SemiFunc.RunIsLevel()) return;
            PlayerAvatar me = PlayerAvatar.instance;
            PlayerController ctrl = PlayerController.instance;
            // Falls back to Camera.main when CameraUtils has no instance.
            Camera lens = CameraUtils.Instance ? CameraUtils.Instance.MainCamera : Camera.main;
            bool kneeling = me && ctrl && lens && !me.isDisabled && !me.isTumbling
                && ctrl.Crouching && lens.transform.forward.y < -0.6f && this.Near(me.transform.position);
            if (!kneeling) { this.kneltFor = 0f; return; }

            this.kneltFor += Time.deltaTime;
            // Each copy keeps its own timer, so the reward needs a full stretch of kneeling beside
            // one figure.
            if (this.kneltFor < Plugin.OneSinKneelSeconds.Value) return;
            // Reset after paying out, so staying knelt repeats the reward once per full kneel
            // period.
            this.kneltFor = 0f;

            if (me.playerHealth) me.playerHealth.Heal(Plugin.OneSinHeal.Value, true);
            // Energy is set straight to its starting value, not added to.
            ctrl.EnergyCurrent = ctrl.EnergyStart;
            Assets.Play(Assets.LoadSound(Confess), this.transform, 0.8f, 12f);
            Tell.Local("Your sins are forgiven.");
        }

        private bool Near(Vector3 player)
        {
            // Measured from her centre along her own up axis, so a tilted figure still measures
            // from its body.
            Vector3 to = player - (this.transform.position + this.transform.up * Centre);
            float r = Plugin.OneSinRange.Value;
            // Horizontal reach is compared squared, avoiding a square root. Vertical reach is a
            // fixed 2.5 either way.
            return new Vector2(to.x, to.z).sqrMagnitude < r * r && Mathf.Abs(to.y) < 2.5f;
        }
    }
}
