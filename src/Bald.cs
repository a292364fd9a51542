/*
 * A small valuable that hovers, watches who wears hair cosmetics and takes them off.
 * BuildAndRegister builds the prefab once and fills the shared face materials. Each instance then
 * spends Update tracking every player's hair against the previous frame, shaving the local player
 * after they linger nearby, and letting the local holder shave everyone through an RPC. It also
 * fires shine bursts when someone loses their hair, fires a full radiance when the last hair goes,
 * and swaps the face and turns the model. On the master or in singleplayer, FixedUpdate uses
 * forces to hold the body a little above the floor.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace LobCorpItems {
	internal class Bald : MonoBehaviour {
		internal const string LootName = "Valuable Bald";
		internal const string DisplayName = "You're Bald...";
		const string Mesh = "bald";
		const string Sound = "bald_special";
		const string Sparkle = "bald_sparkle";
		const string Glow = "bald_glow";
		const float Radius = 0.17f;
		const float Height = 0.34f;

		enum Form {
			Bald,
			Balding,
			NotBald,
		}
		/// <summary>
		/// Indexed by the Form values, so faceMats built from this array can be picked with
		/// (int)form.
		/// </summary>
		static readonly string[] Faces = { "bald_bald", "bald_balding", "bald_notbald" };
		static readonly SemiFunc.CosmeticType[] HairTypes = {
			SemiFunc.CosmeticType.Hair,
			SemiFunc.CosmeticType.HairAndHat,
			SemiFunc.CosmeticType.HairShort,
		};
		/// <summary>
		/// Shared by every instance and filled only by BuildAndRegister; Update checks for null
		/// before using it.
		/// </summary>
		static Material[] faceMats;
		// Whose hair was on last frame, so a shave only burns when somebody actually got bald.
		readonly Dictionary<PlayerAvatar, bool> hadHair = new();

		PhysGrabObject grab;
		Collider[] mine;
		Transform model;
		MeshRenderer face;
		/// <summary>
		/// shaveTime counts seconds spent near with hair and drains at the same rate when that
		/// stops; spin is the idle yaw in degrees.
		/// </summary>
		float bobPhase, shaveTime, spin;
		/// <summary>
		/// started skips hair-loss and all-bald checks on the first Update, so a room that is
		/// already bald does not trigger them; wasAllBald detects the moment everyone becomes bald.
		/// </summary>
		bool started, wasAllBald, shavedSomeone;
		static bool IsHair(SemiFunc.CosmeticType t) => System.Array.IndexOf(HairTypes, t) >= 0;

		/// <summary>
		/// The child name "Bald Model" set here is what Start and later code find by name, so the
		/// two must match.
		/// </summary>
		internal static void BuildAndRegister() {
			var root = Loot.CloneValuable(Loot.Small, LootName, out var defaultMat, out var box);
			Loot.LookLike(root, Loot.SolidSmall, ref defaultMat);
			Loot.Feel(root, "Light", "Strong");
			faceMats = new Material[Faces.Length];
			for (int i = 0; i < Faces.Length; ++i) {
				var t = Assets.LoadTexture(Faces[i]);
				t.filterMode = FilterMode.Trilinear;
				t.anisoLevel = 4;
				faceMats[i] = Assets.MakeMaterial(defaultMat, "You're Bald " + Faces[i], t, 0.75f);
			}

			var model = new GameObject("Bald Model") { layer = root.layer };
			model.transform.SetParent(root.transform, false);
			model.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(Mesh);
			model.AddComponent<MeshRenderer>().sharedMaterial = faceMats[(int)Form.NotBald];

			// The box is centred one radius up; each side is 0.34 * 0.9 = 0.306.
			Loot.FitBox(box, new Bounds(new Vector3(0, Radius, 0), Vector3.one * Height * 0.9f));
			Loot.SetValue(root, ValuableVolume.Type.Small,
				Plugin.BaldValueMin.Value, Plugin.BaldValueMax.Value, DisplayName);
			root.AddComponent<Bald>();
			Loot.Register(root, Plugin.BaldSpawns.Value);
		}

		void Start() {
			grab = GetComponent<PhysGrabObject>();
			// Includes inactive colliders, so Nearest can skip every ray hit on this object's own
			// colliders.
			mine = GetComponentsInChildren<Collider>(true);
			model = transform.Find("Bald Model");
			face = model ? model.GetComponent<MeshRenderer>() : null;
			// A random phase keeps several of these from bobbing in step.
			bobPhase = Random.Range(0f, 10f);
		}

		// --- hair ---------------------------------------------------------

		static bool HasHair(PlayerAvatar p) {
			// The local player is read from MetaManager's equipped list; other players are read
			// from their avatar cosmetics.
			if (p.isLocal && MetaManager.instance)
				return MyHair().Count > 0;
			var pc = p.playerCosmetics;
			if (!pc || pc.cosmeticEquipped == null)
				return false;
			foreach (var c in pc.cosmeticEquipped)
				if (c && IsHair(c.type))
					return true;
			return false;
		}

		// The local list lives on MetaManager as indices into cosmeticAssets.
		static List<CosmeticAsset> MyHair() {
			var all = new List<CosmeticAsset>();
			var mm = MetaManager.instance;
			if (!mm)
				return all;
			// Indices outside cosmeticAssets are skipped rather than thrown on.
			foreach (int i in mm.cosmeticEquipped)
				if (i >= 0 && i < mm.cosmeticAssets.Count) {
					var asset = mm.cosmeticAssets[i];
					if (asset && IsHair(asset.type))
						all.Add(asset);
				}
			return all;
		}

		/// <summary>
		/// Only touches the local player's cosmetics: it unequips each hair asset, saves, then
		/// refreshes the local look.
		/// </summary>
		static void ShaveMe() {
			var mm = MetaManager.instance;
			if (!mm)
				return;
			foreach (var asset in MyHair())
				mm.CosmeticUnequip(asset, false, true);
			mm.Save();
			mm.CosmeticPlayerUpdateLocal(true, true);
			Tell.Local("You're bald!", 3);
		}

		// --- shaving --------------------------------------------------------

		// Any point from the player's feet up to head height counts.
		bool Near(PlayerAvatar p) {
			if (!p)
				return false;
			var f = p.transform.position;
			var m = Middle;
			// Measures to the closest point on a vertical segment from feet to 1.7 up. Example:
			// feet at y 0 and item at y 2.5 use y 1.7, so the gap is 0.8 vertically. With a range
			// of 1 the limit is 1.17.
			var head = new Vector3(f.x, Mathf.Clamp(m.y, f.y, f.y + 1.7f), f.z);
			float r = Plugin.BaldRange.Value + Radius;
			return (head - m).sqrMagnitude < r * r;
		}

		/// <summary>
		/// Roughly the centre of the model, one radius above its origin.
		/// </summary>
		Vector3 Middle => model ? model.position + Vector3.up * Radius : transform.position;

		static bool Alive(PlayerAvatar p) => p && !p.isDisabled && !p.deadSet;

		// --- the one-line look -----------------------------------------------

		static string Hint => hint ??= DisplayName + " - Bald is awesome! <color=#FFFFFF>[" +
			SemiFunc.InputDisplayReplaceTags("[interact]", "<u><b>", "</b></u>") + "]</color>";
		static string hint;

		/// <summary>
		/// calledUntil opens a 5 s window after EveryoneBaldRPC in which any hair loss counts at
		/// any distance; nextCall is the 3 s interact cooldown.
		/// </summary>
		float calledUntil, nextCall;

		void Update() {
			Tell.Tick();
			// The hint only shows while Tell has nothing on screen.
			if (grab && grab.grabbedLocal && ItemInfoUI.instance && Tell.ShowingNow == null)
				ItemInfoUI.instance.ItemInfoText(null, Hint, false);
			if (!SemiFunc.RunIsLevel())
				return;
			if (grab && grab.grabbedLocal && Time.time >= nextCall && PlayerController.instance
				&& PlayerController.instance.InputDisableTimer <= 0 && SemiFunc.InputDown(InputKey.Interact)) {
				nextCall = Time.time + 3;
				var view = GetComponent<PhotonView>();
				// RpcTarget.All also runs it on the sender; offline it is called directly.
				if (SemiFunc.IsMultiplayer() && view)
					view.RPC(nameof(EveryoneBaldRPC), RpcTarget.All);
				else
					EveryoneBaldRPC();
			}
			var players = SemiFunc.PlayerGetList();
			if (players == null)
				return;
			var me = PlayerAvatar.instance;
			bool shaving = Alive(me) && Near(me) && HasHair(me);
			// Example with BaldSeconds 3: two seconds near, then one away, leaves 1 s banked.
			shaveTime = shaving ? shaveTime + Time.deltaTime : Mathf.Max(0, shaveTime - Time.deltaTime);
			if (shaving && shaveTime >= Plugin.BaldSeconds.Value) {
				shaveTime = 0;
				ShaveMe();
			}
			bool anyHair = false, hairNear = false;
			PlayerAvatar closest = null;
			float best = float.MaxValue;
			foreach (var p in players) {
				if (!p)
					continue;
				bool hair = HasHair(p);
				// A loss counts only for a player seen with hair last frame who has none now, and
				// only if they are near or a call is active.
				if (started && hadHair.TryGetValue(p, out bool had) && had && !hair
					&& (Near(p) || Time.time < calledUntil)) {
					HeadShine(p, 1);
					shavedSomeone = true;
					Assets.Play(Assets.LoadSound(Sound), transform, Plugin.BaldVolume.Value, 15);
				}
				// Recorded for every player each frame, so next frame can compare.
				hadHair[p] = hair;
				if (hair) {
					anyHair = true;
					if (Alive(p)) {
						// Distance to the player's feet, used to pick the closest alive player
						// with hair for the model to face.
						float d = (p.transform.position - Middle).sqrMagnitude;
						if (Near(p))
							hairNear = true;
						if (d < best) {
							best = d;
							closest = p;
						}
					}
				}
			}
			// An empty list does not count as all bald.
			bool allBald = !anyHair && players.Count > 0;
			if (started && allBald && !wasAllBald)
				Radiance(players);
			wasAllBald = allBald;
			started = true;
			// The face shows Balding while a player with hair is in range. Otherwise it shows
			// NotBald if anyone still has hair or nobody has been shaved yet, and Bald after that.
			var form = hairNear ? Form.Balding : anyHair || !shavedSomeone ? Form.NotBald : Form.Bald;
			// Assigns only on change.
			if (face && faceMats != null && face.sharedMaterial != faceMats[(int)form])
				face.sharedMaterial = faceMats[(int)form];
			if (model) {
				Quaternion target;
				if (closest) {
					var look = closest.transform.position - model.position;
					look.y = 0;
					// Flattened to yaw only. Under 0.1 horizontally, the current rotation is kept
					// to avoid a degenerate look direction.
					target = look.sqrMagnitude > 0.01f ? Quaternion.LookRotation(look.normalized, Vector3.up) : model.rotation;
					// Turns the world rotation into one relative to the item, keeping only its
					// yaw, because it is applied as localRotation.
					target = Quaternion.Inverse(transform.rotation) * target;
					target = Quaternion.Euler(0, target.eulerAngles.y, 0);
				} else {
					// With no target the model idles at 20 degrees per second.
					spin += 20 * Time.deltaTime;
					target = Quaternion.Euler(0, spin, 0);
				}
				// Frame-rate independent easing: at 60 fps about 4.9% of the way per frame.
				model.localRotation = Quaternion.Slerp(model.localRotation, target, 1 - Mathf.Exp(-3 * Time.deltaTime));
			}
		}

		[PunRPC]
		public void EveryoneBaldRPC() {
			// This runs on every client, and each client only shaves its own local player. The
			// window lets each client count losses from others wherever they stand.
			calledUntil = Time.time + 5;
			shavedSomeone = true;
			Burst(transform, Vector3.up * Radius, 0.5f, 10, 1.6f, 4, 6);
			if (MyHair().Count > 0)
				ShaveMe();
		}

		// The top of the head - it is what the sparkles circle.
		static Transform Head(PlayerAvatar p) {
			var v = p ? p.playerAvatarVisuals : null;
			// Falls back to the avatar root when there is no head attach point; HeadShine then
			// raises the offset to 1.6.
			return v && v.attachPointTopHeadMiddle ? v.attachPointTopHeadMiddle : (p ? p.transform : null);
		}

		static void HeadShine(PlayerAvatar p, float strength) {
			var head = Head(p);
			if (!head)
				return;
			var at = head == p.transform ? Vector3.up * 1.6f : Vector3.up * 0.05f;
			Burst(head, at, 0.35f * strength, 7, 0.9f * strength, 2.5f * strength, 2.5f);
		}

		// One soft radiance: a shine over every head and the item, plus a glow and sparkles in
		// front of the camera, with a warm light over the scene.
		void Radiance(List<PlayerAvatar> players) {
			foreach (var p in players)
				if (p)
					HeadShine(p, 1.4f);
			Burst(transform, Vector3.up * Radius, 1.6f, 26, 5, 8, 12);
			var cam = CameraUtils.Instance ? CameraUtils.Instance.MainCamera : Camera.main;
			if (cam) {
				var g = new GameObject("You're Bald Radiance");
				g.transform.SetParent(cam.transform, false);
				g.transform.localPosition = Vector3.forward * 0.4f;
				Particles(g, Glow, 1, 0, 2.6f, 2.2f);
				Particles(g, Sparkle, 14, 0.35f, 0.12f, 1.8f);
				var l = g.AddComponent<Light>();
				l.type = LightType.Point;
				l.color = new Color(1f, 0.95f, 0.75f);
				l.range = 14;
				l.intensity = 4;
				g.AddComponent<Fade>().light = l;
				Object.Destroy(g, 3);
			}
			Assets.Play(Assets.LoadSound(Sound), transform, Plugin.BaldVolume.Value, 30);
			Tell.Local("Everyone is bald!", 3);
		}

		// The one burst everything uses: a glow puff at the centre plus sparkles that leave from
		// a sphere around it whose radius is spread, with a fading light.
		static void Burst(Transform parent, Vector3 local, float spread, int stars, float glowSize, float light, float lightRange) {
			var g = new GameObject("You're Bald Shine");
			g.transform.SetParent(parent, false);
			g.transform.localPosition = local;
			Particles(g, Glow, 1, 0, glowSize, 1.1f);
			Particles(g, Sparkle, stars, spread, 0.18f + spread * 0.12f, 1.4f);
			var l = g.AddComponent<Light>();
			l.type = LightType.Point;
			l.color = new Color(1f, 0.95f, 0.75f);
			l.range = lightRange;
			l.intensity = light;
			g.AddComponent<Fade>().light = l;
			Object.Destroy(g, 2.5f);
		}

		static void Particles(GameObject g, string tex, int count, float spread, float size, float life) {
			var host = new GameObject(tex);
			host.transform.SetParent(g.transform, false);
			var ps = host.AddComponent<ParticleSystem>();
			// A newly added system may already be playing, and Unity does not allow main.duration
			// to be changed while it plays, so it is stopped first.
			ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			var m = ps.main;
			m.loop = false;
			m.duration = 0.3f;
			m.playOnAwake = false;
			m.startLifetime = new ParticleSystem.MinMaxCurve(life * 0.7f, life);
			// With no spread the particles, used for the glow puff, stay still.
			m.startSpeed = spread > 0 ? new ParticleSystem.MinMaxCurve(0.02f, 0.15f) : new ParticleSystem.MinMaxCurve(0);
			m.startSize = new ParticleSystem.MinMaxCurve(size * 0.6f, size);
			m.startRotation = 0;
			m.startColor = Color.white;
			m.maxParticles = count;
			m.simulationSpace = ParticleSystemSimulationSpace.Local;
			var e = ps.emission;
			e.enabled = true;
			e.rateOverTime = 0;
			// With spread the count is split into two bursts; 7 gives 3 at 0 s and 4 at 0.25 s.
			e.SetBursts(spread > 0 ? new[] {
				new ParticleSystem.Burst(0, (short)(count / 2)),
				new ParticleSystem.Burst(0.25f, (short)(count - count / 2)),
			} : new[] { new ParticleSystem.Burst(0, (short)count) });
			var s = ps.shape;
			// Without spread the shape is off, so everything leaves from the centre; the radius
			// floor avoids a zero sphere.
			s.enabled = spread > 0;
			s.shapeType = ParticleSystemShapeType.Sphere;
			s.radius = Mathf.Max(spread, 0.01f);
			var size0 = ps.sizeOverLifetime;
			size0.enabled = true;
			// Each particle grows from nothing to full size by 20% of its life, then shrinks back
			// to nothing.
			size0.size = new ParticleSystem.MinMaxCurve(1, new AnimationCurve(
				new Keyframe(0, 0), new Keyframe(0.2f, 1), new Keyframe(1, 0)));
			var r = host.GetComponent<ParticleSystemRenderer>();
			r.renderMode = ParticleSystemRenderMode.Billboard;
			r.sharedMaterial = Fx.Mat(tex);
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			r.receiveShadows = false;
			r.maxParticleSize = 5;
			ps.Play();
		}

		bool Held => grab && grab.playerGrabbing.Count > 0;
		bool InCart => grab && grab.impactDetector && grab.impactDetector.inCart;

		// Floats it a little above the floor under it, kept clear of any ceiling above.
		void FixedUpdate() {
			// Only the master or singleplayer applies forces, and only in a level.
			if (!SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel() || !grab || !grab.rb)
				return;
			var rb = grab.rb;
			if (Held) {
				// While held, gravity is overridden and no hover is applied.
				grab.OverrideZeroGravity(0.2f);
				return;
			}
			if (rb.isKinematic || InCart)
				return;
			// Starts 0.2 above the origin so the ray can find the floor under a body resting on
			// it.
			float floor = Nearest(rb.position + Vector3.up * 0.2f, Vector3.down, 3.5f, out bool hasFloor);
			if (!hasFloor)
				return;
			float ceiling = Nearest(rb.position + Vector3.up * Height, Vector3.up, 3, out bool hasCeiling);
			float target = floor + Plugin.BaldHover.Value;
			if (hasCeiling)
				target = Mathf.Min(target, ceiling - Height - 0.1f);
			// Never below floor + 0.05, then a 0.06 bob with a period of about 4.8 s.
			target = Mathf.Max(target, floor + 0.05f) + Mathf.Sin((Time.time + bobPhase) * 1.3f) * 0.06f;
			float error = target - rb.position.y;
			float vy = rb.linearVelocity.y;
			// Spring-damper: the error is clamped to ±0.8, giving at most 24 m/s² up or down.
			// Example: 0.2 below and still gives 6 m/s² up.
			var force = Vector3.up * (Mathf.Clamp(error, -0.8f, 0.8f) * 30 - vy * 7);
			// Cancels gravity so the spring alone holds height, with zero net force at rest on
			// target.
			if (rb.useGravity)
				force -= Physics.gravity;
			rb.AddForce(force, ForceMode.Acceleration);
			var v = rb.linearVelocity;
			v.y = 0;
			// Horizontal drag stops drift; torque rights the model's up axis and damps spin.
			rb.AddForce(-v * 2.5f, ForceMode.Acceleration);
			var tilt = Vector3.Cross(rb.rotation * Vector3.up, Vector3.up);
			rb.AddTorque(tilt * 25 - rb.angularVelocity * 4, ForceMode.Acceleration);
		}

		/// <summary>
		/// RaycastAll is unordered, so the nearest valid hit is tracked by hand. It returns that
		/// hit's y, or 0 with found false.
		/// </summary>
		float Nearest(Vector3 from, Vector3 dir, float range, out bool found) {
			float y = 0, nearest = range;
			found = false;
			var hits = Physics.RaycastAll(from, dir, range, ~0, QueryTriggerInteraction.Ignore);
			foreach (var h in hits) {
				if (h.distance >= nearest || System.Array.IndexOf(mine, h.collider) >= 0)
					continue;
				// Never levitate off a player.
				if (h.collider.GetComponentInParent<PlayerAvatar>() || h.collider.GetComponentInParent<PlayerController>())
					continue;
				nearest = h.distance;
				y = h.point.y;
				found = true;
			}
			return y;
		}

		class Fade : MonoBehaviour {
			internal Light light;
			float start, t0;

			void Start() {
				t0 = Time.time;
				// Start runs after the caller has set intensity, so that value is the starting
				// point of a linear fade to zero over 2 s.
				start = light ? light.intensity : 0;
			}

			void Update() {
				if (light)
					light.intensity = start * Mathf.Clamp01(1 - (Time.time - t0) / 2);
			}
		}
	}
}
