using System;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace LobCorpItems
{
    // A valuable wall clock with a crank and four glass tubes. Each of the first four
    // cranks keeps one digit of the time it was turned at and lights a tube. The fifth
    // makes the tubes count down while energy gathers around the clock; then the
    // screen flashes and the level is changed. On the next level the player who wound
    // the clock dies, and that player's death head is hidden.
    internal class BackwardClock : MonoBehaviour
    {
        internal const string LootName = "Valuable BackwardClock";
        internal const string DisplayName = "Backward Clock";

        private const string Mesh = "clock";
        private const string CrankMesh = "clock_crank";
        private const string TubeMesh = "clock_tube";
        private const string Tick = "clock_tick";
        private const string Light = "clock_light";
        private const string Start_ = "clock_start";
        private const string Loop = "clock_loop";
        private const string Rewind = "clock_rewind";
        private const string Finish = "clock_finish";
        private const string Streak = "clock_streak";
        private const string FlashTex = "clock_flash";

        // Horizontal positions of the four tubes.
        private static readonly float[] TubeX = { 0.24f, 0.08f, -0.08f, -0.24f };

        /// <summary>
        /// There is one crank per tube, plus a fifth that starts the charge.
        /// </summary>
        private const int Cranks = 5;

        // Height of the tubes' base, in the model's own unit before it is scaled.
        private const float TubeFoot = 0.469f;

        // The model is built this much bigger than its meshes.
        private const float Scale = 2.5f;

        // Where the crank sits on the cabinet.
        private static readonly Vector3 Pivot = new Vector3(-0.434f, 0.27f, 0f);

        private PhysGrabObject grab;
        private PhotonView view;
        private Transform crank;
        private MeshRenderer[] tubes = new MeshRenderer[4];
        /// <summary>
        /// There are two quads per tube: front at i*2 and back at i*2+1.
        /// </summary>
        private MeshRenderer[] digits = new MeshRenderer[8];
        private Light[] glows = new Light[4];
        private Material glassMat;
        private Material litMat;
        private AudioSource tick;
        private AudioSource hum;

        // Crank state: the master client decides it, every client is told.
        private int turned;
        private bool charging;
        private bool spent;
        private float crankSpin;
        private float chargeStart;
        /// <summary>
        /// Starting at -9 keeps the 1.2 s cooldown from blocking a crank in the first seconds of
        /// play.
        /// </summary>
        private float lastCrank = -9f;
        private readonly int[] caught = new int[4];
        private int counter;
        private float counterAt;

        private static readonly Color Amber = new Color(1f, 0.62f, 0.2f);
        private ParticleSystem energy;
        private Light roomGlow;

        // --- Registration ---

        internal static void BuildAndRegister()
        {
            Material copied;
            BoxCollider box;
            GameObject item = Loot.CloneValuable(Loot.Big, LootName, out copied, out box);
            Loot.Mass(item, 5f);

            GameObject model = new GameObject("Backward Clock Model") { layer = item.layer };
            model.transform.SetParent(item.transform, false);
            model.transform.localScale = Vector3.one * Scale;

            Part(model.transform, "Cabinet", Mesh, copied, item.layer, 0.35f, Vector3.zero);
            Part(model.transform, "Crank", CrankMesh, copied, item.layer, 0.5f, Pivot);

            // One glass material shared by all four tubes.
            Material glass = Glass("Backward Clock Glass", Assets.LoadPalette(TubeMesh + "_albedo"), 0.22f, Color.black);
            for (int i = 0; i < 4; i++)
            {
                // With no base material, Part adds none, and the shared glass is set just below.
                GameObject tube = Part(model.transform, "Tube " + i, TubeMesh, null, item.layer, 0f,
                    new Vector3(TubeX[i], TubeFoot, 0f));
                tube.GetComponent<MeshRenderer>().sharedMaterial = glass;
            }

            // The cabinet's box, then a second one for the tubes above it.
            Loot.FitBox(box,
                new Bounds(new Vector3(0f, 0.22f, 0f) * Scale, new Vector3(0.9f, 0.44f, 0.43f) * Scale));
            Loot.AddBox(box,
                new Bounds(new Vector3(0f, 0.58f, 0f) * Scale, new Vector3(0.9f, 0.3f, 0.32f) * Scale));

            Loot.SetValue(item, ValuableVolume.Type.VeryTall,
                Plugin.ClockValueMin.Value, Plugin.ClockValueMax.Value, DisplayName);
            item.AddComponent<BackwardClock>();
            Loot.Register(item, Plugin.ClockSpawns.Value);
        }

        private static GameObject Part(Transform parent, string name, string mesh, Material baseMat,
            int layer, float smooth, Vector3 at)
        {
            GameObject o = new GameObject(name) { layer = layer };
            o.transform.SetParent(parent, false);
            o.transform.localPosition = at;
            o.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(mesh);
            MeshRenderer m = o.AddComponent<MeshRenderer>();
            if (baseMat) m.sharedMaterial = Assets.MakeMaterial(baseMat,
                "Backward Clock " + name, Assets.LoadPalette(mesh + "_albedo"), smooth);
            return o;
        }

        // A transparent Standard material for the glass tubes, emissive when a glow
        // color is given.
        private static Material Glass(string name, Texture2D tex, float alpha, Color glow)
        {
            Material m = new Material(Shader.Find("Standard"));
            m.name = name;
            m.mainTexture = tex;
            m.color = new Color(1f, 1f, 1f, alpha);
            // Mode 2 is the Standard shader's Fade mode. Setting _Mode alone does not switch it at
            // runtime, so the blend, keyword and queue settings below are what make it blend.
            m.SetFloat("_Mode", 2f);
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.DisableKeyword("_ALPHATEST_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.SetOverrideTag("RenderType", "Transparent");
            m.SetFloat("_Glossiness", 0.9f);
            m.SetFloat("_Metallic", 0f);
            // A black glow leaves emission off, as for the plain glass. The lit glass passes half
            // amber.
            if (glow.maxColorComponent > 0f)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", glow);
                // With no GI flags, the glow shows only on the material and adds nothing to global
                // illumination.
                m.globalIlluminationFlags = UnityEngine.MaterialGlobalIlluminationFlags.None;
            }
            m.renderQueue = 3000;
            return m;
        }

        // Finds the model's parts and gives each tube its digits and its light.
        private void Start()
        {
            grab = GetComponent<PhysGrabObject>();
            view = GetComponent<PhotonView>();

            Transform model = transform.Find("Backward Clock Model");
            crank = model ? model.Find("Crank") : null;
            for (int i = 0; i < 4; i++)
            {
                Transform t = model ? model.Find("Tube " + i) : null;
                // A missing tube leaves its entries null, and Show skips them.
                if (!t) continue;
                tubes[i] = t.GetComponent<MeshRenderer>();
                digits[i * 2] = DigitQuad(t, true);
                digits[i * 2 + 1] = DigitQuad(t, false);
                // A small light inside the tube, off until the tube is lit.
                Light l = new GameObject("Glow").AddComponent<Light>();
                l.transform.SetParent(t, false);
                l.transform.localPosition = new Vector3(0f, 0.09f, 0.08f);
                l.type = LightType.Point;
                l.color = Amber;
                l.range = 1.75f;
                l.intensity = 1.4f;
                l.enabled = false;
                glows[i] = l;
            }
            // All tubes share one glass material, so tube 0's is read back as the unlit material.
            // Without tube 0 there is none.
            glassMat = tubes[0] ? tubes[0].sharedMaterial : null;
            if (glassMat)
            {
                // The lit glass uses a plain amber texture.
                Texture2D tex = new Texture2D(4, 4);
                Color[] px = new Color[16];
                for (int i = 0; i < 16; i++) px[i] = new Color(1f, 0.72f, 0.36f);
                tex.SetPixels(px);
                tex.Apply();
                litMat = Glass("Backward Clock Lit Glass", tex, 0.38f, Amber * 0.5f);
            }
            // The tick is quiet; it is audible only close to the clock.
            tick = Assets.Loop(Assets.LoadSound(Tick), transform, Plugin.ClockVolume.Value * 0.6f, 8f);
            counterAt = Time.time;
            Show();
        }

        // A double-sided quad showing one digit on a tube. The mesh is made once and
        // shared by every quad on every clock.
        private static Mesh quad;
        private MeshRenderer DigitQuad(Transform tube, bool front)
        {
            if (!quad)
            {
                quad = new Mesh();
                quad.name = "Clock Digit";
                quad.vertices = new Vector3[]
                {
                    new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f),
                    new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f)
                };
                // U runs from 1 to 0 along x, so the digit reads the right way round from +Z. The
                // back quad is turned 180° to read right from the other side.
                quad.uv = new Vector2[] { new Vector2(1, 0), new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1) };
                // Each triangle is listed in both windings, so the quad is drawn from either side
                // without a two-sided shader.
                quad.triangles = new int[] { 0, 2, 1, 0, 3, 2, 0, 1, 2, 0, 2, 3 };
                quad.RecalculateNormals();
                quad.RecalculateBounds();
            }

            MeshFilter mesh = tube.GetComponent<MeshFilter>();
            // Sized to the tube's mesh.
            Bounds b = mesh && mesh.sharedMesh ? mesh.sharedMesh.bounds
                : new Bounds(new Vector3(0f, 0.08f, 0f), new Vector3(0.1f, 0.2f, 0.1f));
            // With a tube mesh 0.1 wide, the digit is 0.06 wide and 0.084 tall.
            float w = b.size.x * 0.6f, h = w * 1.4f;

            GameObject o = new GameObject("Digit") { layer = tube.gameObject.layer };
            o.transform.SetParent(tube, false);
            // The ±0.002 offset keeps the front and back quads apart in depth.
            o.transform.localPosition = new Vector3(b.center.x, 0.072f, front ? 0.002f : -0.002f);
            o.transform.localRotation = front ? Quaternion.identity : Quaternion.Euler(0f, 180f, 0f);
            o.transform.localScale = new Vector3(w, h, 1f);
            o.AddComponent<MeshFilter>().sharedMesh = quad;
            MeshRenderer m = o.AddComponent<MeshRenderer>();
            m.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Each digit quad starts hidden on digit 0 until Show lights it.
            m.sharedMaterial = Fx.Mat("clock_d0");
            m.enabled = false;
            return m;
        }

        // The item's info text: its name, with the crank count and the interact key
        // until all cranks are done.
        private static string Hint(int n)
        {
            return n >= Cranks
                ? DisplayName
                : DisplayName + string.Format(" - Crank ({0}/{1}) <color=#FFFFFF>[", n, Cranks)
                    + SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>";
        }

        private void Update()
        {
            Tell.Tick();
            Loot.HoldUpright(grab, 6f, -1f);

            // Fate is static, so on the level after a restart every clock counts as stopped and
            // cannot be cranked.
            bool ended = spent || Fate.ThisLevel;

            // The info text gives way to a message from Tell and is not shown while charging.
            if (grab && grab.grabbedLocal && ItemInfoUI.instance && Tell.ShowingNow == null && !charging)
                ItemInfoUI.instance.ItemInfoText(null,
                    ended ? DisplayName + " - It has stopped." : Hint(turned), false);

            if (!ended && !charging && SemiFunc.RunIsLevel() && grab && grab.grabbedLocal
                && SemiFunc.InputDown(InputKey.Interact) && PlayerAvatar.instance
                && !PlayerAvatar.instance.deadSet && Time.time - lastCrank > 1.2f)
            {
                lastCrank = Time.time;
                // An id of -1 gives a null cranker in WhoIs. Then Fate has no steamId and isMe is
                // false, so no one is killed or hidden.
                int id = PlayerAvatar.instance.photonView ? PlayerAvatar.instance.photonView.ViewID : -1;
                // In single player there is no master to ask, so the call is made directly.
                if (SemiFunc.IsMultiplayer() && view) view.RPC("CrankRPC", RpcTarget.MasterClient, id);
                else CrankRPC(id);
            }

            if (crank && crankSpin > 0f)
            {
                // The crank turns at most 400° a second, so one 360° turn takes 0.9 s. That is
                // shorter than the 1.2 s crank cooldown, and queued turns add up in crankSpin.
                float deg = Mathf.Min(crankSpin, 400f * Time.deltaTime);
                crank.Rotate(Vector3.right, -deg, Space.Self);
                crankSpin -= deg;
            }

            // The digits count down, slowly at first and faster as the charge goes on.
            float tickEvery = Mathf.Lerp(0.25f, 0.02f, (Time.time - chargeStart) / Plugin.ClockChargeSeconds.Value);
            if (charging && Time.time - counterAt > tickEvery)
            {
                counterAt = Time.time;
                // The counter runs down from the four kept digits and wraps from 0 to 9999.
                counter = counter <= 0 ? 9999 : counter - 1;
                Show();
            }

            if (charging) Charge();
        }

        // What the four tubes show: nothing once the clock is spent, the digits kept
        // by the cranks, or the counter while charging.
        private void Show()
        {
            bool ended = spent || Fate.ThisLevel;
            for (int i = 0; i < 4; i++)
            {
                if (!tubes[i]) continue;
                // The first `turned` tubes are lit; while charging, all four are.
                bool lit = !ended && (i < turned || charging);
                tubes[i].sharedMaterial = lit && litMat ? litMat : glassMat;
                if (glows[i]) glows[i].enabled = lit;
                int digit = charging
                    ? (counter / (int)Mathf.Pow(10, 3 - i)) % 10
                    : caught[i];
                for (int j = 0; j < 2; j++)
                {
                    MeshRenderer q = digits[i * 2 + j];
                    if (!q) continue;
                    q.enabled = lit;
                    if (lit) q.sharedMaterial = Fx.Mat("clock_d" + digit);
                }
            }
        }

        [PunRPC]
        public void CrankRPC(int who)
        {
            // Only the master acts on a crank. The checks drop cranks that arrive after the fifth
            // or while the clock is charging or stopped.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || spent || charging
                || Fate.ThisLevel || turned >= Cranks) return;
            int n = turned + 1;
            DateTime now = DateTime.Now;
            // The time comes from the master's clock and is sent to everyone, so every client
            // keeps the same digits. At 9:05 this is 905, and the first tube gets 0.
            int hhmm = now.Hour * 100 + now.Minute;
            if (SemiFunc.IsMultiplayer() && view) view.RPC("TurnedRPC", RpcTarget.All, n, who, hhmm);
            else TurnedRPC(n, who, hhmm);
        }

        [PunRPC]
        public void TurnedRPC(int n, int who, int hhmm)
        {
            // The master sends the count itself, not a step, so every client sets the same value
            // rather than adding to its own.
            turned = n;
            // Each of the first four cranks keeps one digit of the time it was turned at;
            // the last one starts the counter from those four digits.
            if (n >= 1 && n <= 4) caught[n - 1] = (hhmm / (int)Mathf.Pow(10, 4 - n)) % 10;
            if (n >= Cranks) counter = caught[0] * 1000 + caught[1] * 100 + caught[2] * 10 + caught[3];
            crankSpin += 360f;
            Assets.Play(Assets.LoadSound(Light), transform, Plugin.ClockVolume.Value, 14f);
            Show();
            if (n >= Cranks) StartCoroutine(Wind(who));
        }

        private System.Collections.IEnumerator Wind(int who)
        {
            charging = true;
            chargeStart = Time.time;
            PlayerAvatar cranker = WhoIs(who);
            // This is true only on the cranker's own client. Only that client shows the message
            // and, through Fate, kills its own player.
            bool me = cranker && cranker == PlayerAvatar.instance;
            if (me) Tell.Local("The hands begin to turn backwards.", 4f);

            Assets.Play(Assets.LoadSound(Start_), transform, Plugin.ClockVolume.Value, 30f);
            if (tick) tick.Stop();
            hum = Assets.Loop(Assets.LoadSound(Loop), transform, Plugin.ClockVolume.Value, 30f);
            yield return new WaitForSeconds(1.2f);

            Assets.Play(Assets.LoadSound(Rewind), transform, Plugin.ClockVolume.Value, 30f);
            Energy();
            float rest = Plugin.ClockChargeSeconds.Value - 1.2f;
            // Together the three waits give 1.2 + max(rest − 2.9, 0.5) + min(2.9, rest). With a 10
            // s charge, rest is 8.8 and the waits are 1.2, 5.9 and 2.9, which makes 10 s, with the
            // second rewind 2.9 s before the end. With a 3 s charge they come to 1.2 + 0.5 + 1.8 =
            // 3.5 s.
            yield return new WaitForSeconds(Mathf.Max(rest - 2.9f, 0.5f));
            Assets.Play(Assets.LoadSound(Rewind), transform, Plugin.ClockVolume.Value, 30f);
            yield return new WaitForSeconds(Mathf.Min(2.9f, rest));

            charging = false;
            spent = true;
            Fate.Begin(cranker, me);
            if (hum) hum.Stop();
            // The finish plays at the camera, so it is heard wherever the player is.
            Assets.Play(Assets.LoadSound(Finish), CameraT, Plugin.ClockVolume.Value, 10f);
            Screen.Flash();
            if (energy) energy.Stop();

            yield return new WaitForSeconds(1.6f);
            // Every client runs Wind, but only the master changes the level. It waits 1.6 s so the
            // flash can turn white first, and it skips the change if the run has already left the
            // level.
            if (SemiFunc.IsMasterClientOrSingleplayer() && RunManager.instance && SemiFunc.RunIsLevel())
            {
                Plugin.Log.LogInfo("Backward Clock: the level goes back to its start.");
                RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal);
            }
        }

        private static Transform CameraT
        {
            get
            {
                // The game's main camera is used when there is one, then Camera.main, otherwise
                // null.
                if (CameraUtils.Instance && CameraUtils.Instance.MainCamera)
                    return CameraUtils.Instance.MainCamera.transform;
                return Camera.main ? Camera.main.transform : null;
            }
        }

        private static PlayerAvatar WhoIs(int viewId)
        {
            if (viewId < 0) return null;
            PhotonView v = PhotonView.Find(viewId);
            return v ? v.GetComponent<PlayerAvatar>() : null;
        }

        // The charging energy: motes drift in and orbit around the clock, and a room
        // light is added that Charge() brightens as the charge goes on.
        private void Energy()
        {
            GameObject fx = new GameObject("Backward Clock Energy");
            fx.transform.SetParent(transform, false);
            fx.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            energy = fx.AddComponent<ParticleSystem>();
            // A new ParticleSystem starts playing, and Unity refuses to change duration while it
            // plays, so it is stopped first.
            energy.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = energy.main;
            main.duration = 30f;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 2.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.3f);
            main.startSize3D = true;
            main.startSizeX = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
            main.startSizeY = new ParticleSystem.MinMaxCurve(0.15f, 0.35f);
            main.startSizeZ = 1f;
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, 360f * Mathf.Deg2Rad);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.85f, 0.55f, 0.9f), new Color(1f, 0.95f, 0.85f, 0.6f));
            main.maxParticles = 600;
            // Motes are simulated in world space so they stay put if the clock is moved, while
            // their orbit and pull are computed around the clock.
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            var emission = energy.emission;
            emission.rateOverTime = new ParticleSystem.MinMaxCurve(20f);
            var shape = energy.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            // With thickness 0.4, motes spawn in a shell from 2.4 to 4 m out. The negative radial
            // speed pulls them in during their 1.4–2.6 s lifetime.
            shape.radius = 4f;
            shape.radiusThickness = 0.4f;
            // Orbiting while drifting in toward the clock.
            var vel = energy.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f);
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(1.2f, 2.2f);
            vel.radial = new ParticleSystem.MinMaxCurve(-1.2f, -0.4f);
            var rot = energy.rotationOverLifetime;
            rot.enabled = true;
            rot.z = new ParticleSystem.MinMaxCurve(-1.5f, 1.5f);
            // Fade in, then out.
            var col = energy.colorOverLifetime;
            col.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(
                new GradientColorKey[]
                {
                    new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f)
                },
                new GradientAlphaKey[]
                {
                    new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.25f), new GradientAlphaKey(0f, 1f)
                });
            col.color = g;
            var sr = fx.GetComponent<ParticleSystemRenderer>();
            sr.renderMode = ParticleSystemRenderMode.Billboard;
            sr.sharedMaterial = Fx.Mat(Streak);
            energy.Play();

            // The room light, brightened in Charge().
            roomGlow = new GameObject("Glow").AddComponent<Light>();
            roomGlow.transform.SetParent(fx.transform, false);
            roomGlow.type = LightType.Point;
            roomGlow.color = new Color(1f, 0.8f, 0.5f);
            roomGlow.range = 9f;
            // The light starts dark until Charge sets it. Charge finds roomGlow null for the first
            // 1.2 s, before Energy has run.
            roomGlow.intensity = 0f;
        }

        // Charge(): how far along the wait is runs 0..1, once per frame.
        private void Charge()
        {
            float p = Mathf.Clamp01((Time.time - chargeStart) / Plugin.ClockChargeSeconds.Value);

            if (energy)
            {
                // More motes the further along the charge is.
                var em = energy.emission;
                // Squaring p holds the rate low early: 20 motes a second at the start, 80 at half
                // and 260 at the end.
                em.rateOverTime = new ParticleSystem.MinMaxCurve(Mathf.Lerp(20f, 260f, p * p));
            }
            if (roomGlow)
            {
                // The light rises from 0.5 to 6 and flickers between 70% and 100%. At p = 0.5 it
                // is 3.25 times that flicker.
                roomGlow.intensity = Mathf.Lerp(0.5f, 6f, p) * (0.85f
                                                                + 0.15f * Mathf.Sin(Time.time * 23f));
            }
            if (hum)
            {
                // The hum rises in pitch.
                hum.pitch = 1f + p * 0.4f;
            }

            // The screen effects, judged against the local camera only: the closer
            // the clock, the stronger they are, and far away they are gone.
            Transform cam = CameraT;
            // Nearness is 1 at the clock and 0 at 12 m or more, so 6 m gives 0.5. The overlay
            // peaks at 0.55.
            float nearness = cam
                ? 1f - Mathf.Clamp01(Vector3.Distance(cam.position, transform.position) / 12f) : 0f;
            Screen.Energy(p * nearness * 0.55f);
            // This is a 1% chance each frame, so it depends on frame rate, about 0.6 glitches a
            // second at 60 fps.
            if (p > 0.6f && nearness > 0.3f && CameraGlitch.Instance && UnityEngine.Random.value < 0.01f)
                CameraGlitch.Instance.PlayShort();
        }

        // A screen overlay of scrolling streaks that shows the charge's energy, and
        // on the finish a flash that fades to white. One canvas is kept for the game.
        internal class Screen : MonoBehaviour
        {
            private static Screen instance;
            private RawImage streaks, white;
            private float flashAt = -1f, energy;

            private static Screen Get()
            {
                if (instance) return instance;
                // The canvas is not kept across loads, so the level change removes it and Get
                // builds a new one on next use.
                GameObject go = new GameObject("LobCorpItems Clock Screen");
                Canvas c = go.AddComponent<Canvas>();
                c.renderMode = RenderMode.ScreenSpaceOverlay;
                // The high sorting order draws it above overlay canvases with a lower order.
                c.sortingOrder = 29000;
                instance = go.AddComponent<Screen>();
                instance.streaks = Layer(go.transform, Assets.LoadTexture(FlashTex));
                instance.white = Layer(go.transform, Texture2D.whiteTexture);
                instance.streaks.color = new Color(1f, 1f, 1f, 0f);
                instance.white.color = new Color(1f, 0.97f, 0.9f, 0f);
                return instance;
            }

            private static RawImage Layer(Transform parent, Texture tex)
            {
                GameObject o = new GameObject(tex.name);
                o.transform.SetParent(parent, false);
                RawImage i = o.AddComponent<RawImage>();
                i.texture = tex;
                i.raycastTarget = false;
                RectTransform r = i.rectTransform;
                r.anchorMin = Vector2.zero;
                r.anchorMax = Vector2.one;
                r.offsetMin = r.offsetMax = Vector2.zero;
                return i;
            }

            internal static void Energy(float a)
            {
                Get().energy = a;
            }

            internal static void Flash()
            {
                Get().flashAt = Time.time;
            }

            private void Update()
            {
                float alpha = energy;
                float blind = 0f;
                if (flashAt >= 0f)
                {
                    float t = Time.time - flashAt;
                    // The streaks jump to 0.55 and are full by 0.3 s. The white layer starts at
                    // 0.3 s and is full at 1.4 s, before the level change at 1.6 s.
                    alpha = Mathf.Clamp01(0.55f + t * 1.5f);
                    blind = Mathf.Clamp01((t - 0.3f) / 1.1f);
                    // The player's input is held off while the flash plays.
                    if (t < 2f && PlayerController.instance)
                        PlayerController.instance.InputDisable(0.2f);
                }
                streaks.color = new Color(1f, 1f, 1f, alpha);
                white.color = new Color(1f, 0.97f, 0.9f, blind);
                // The streaks scroll, faster the brighter they are.
                Rect uv = streaks.uvRect;
                // The streaks scroll at 0.15 a second when hidden and 0.75 at full alpha.
                uv.x -= Time.deltaTime * (0.15f + alpha * 0.6f);
                uv.y += Time.deltaTime * 0.03f;
                streaks.uvRect = uv;
            }
        }

        // Kept across the level change. Once the next level is generated, the player
        // who wound the clock dies, unless already dead, and that player's death head
        // is hidden. It goes away when the level changes again, or when the new scene
        // turns out not to be a level.
        internal class Fate : MonoBehaviour
        {
            private static Fate instance;
            private string steamId;
            private bool isMe;
            private int startScene;
            private bool arrived;
            private float arrivedAt;
            private bool done;
            private int levelScene;

            internal static bool ThisLevel { get { return instance && instance.arrived; } }

            internal static void Begin(PlayerAvatar cranker, bool me)
            {
                if (instance) Destroy(instance.gameObject);
                GameObject go = new GameObject("LobCorpItems Clock Fate");
                DontDestroyOnLoad(go);
                instance = go.AddComponent<Fate>();
                instance.steamId = cranker ? cranker.steamID : null;
                instance.isMe = me;
                instance.startScene = SceneManager.GetActiveScene().handle;
            }

            private void Update()
            {
                int scene = SceneManager.GetActiveScene().handle;
                if (!arrived)
                {
                    // The handle changes when the next scene loads, so this waits until the old
                    // level is gone.
                    if (scene == startScene) return;
                    // The new level counts once its generation is done and it is a level.
                    if (!LevelGenerator.Instance || !LevelGenerator.Instance.Generated) return;
                    // If the run goes to a scene that is not a level, the fate is dropped and no
                    // one dies.
                    if (!SemiFunc.RunIsLevel()) { Destroy(gameObject); return; }
                    arrived = true;
                    arrivedAt = Time.time;
                    levelScene = scene;
                    return;
                }
                // Leaving the level where the fate took effect ends it.
                if (scene != levelScene) { Destroy(gameObject); return; }

                PlayerAvatar me = PlayerAvatar.instance;
                // This runs once, only on the cranker's client, 3 s after the new level is
                // generated and after the player has spawned. A player who is already dead gets no
                // message and no second death.
                if (isMe && !done && me && me.spawned && Time.time - arrivedAt > 3f)
                {
                    done = true;
                    if (!me.deadSet)
                    {
                        Tell.Local("You stayed behind.", 5f);
                        me.PlayerDeath(-1);
                    }
                }

                // Hide the death head of the player who wound the clock.
                if (GameDirector.instance)
                    foreach (PlayerAvatar p in GameDirector.instance.PlayerList)
                        if (p && p.deadSet && p.playerDeathHead
                            && (isMe ? p == me : !string.IsNullOrEmpty(steamId) && p.steamID == steamId)
                            && p.playerDeathHead.gameObject.activeSelf)
                            p.playerDeathHead.gameObject.SetActive(false);
            }

            private void OnDestroy()
            {
                // Begin destroys the old Fate and then assigns the new one, but Destroy only runs
                // at the end of the frame. This check keeps the old object's OnDestroy from
                // clearing the new instance.
                if (instance == this) instance = null;
            }
        }
    }
}
