/*
 * Builds and registers a small valuable made of a drum mesh and a dancer mesh, and at runtime
 * plays a looping tune while any player holds it. The host decides when play starts and stops, and
 * it sends that state to every client along with the elapsed play time, so all clients share one
 * heal window. While the tune plays, each client spins the dancer and switches to the fast tune
 * once the heal window has passed. Each client also heals and then hurts only its own local player
 * while that player is in range.
 */
namespace LobCorpItems;

using UnityEngine;
using REPOLib.Objects.Sdk;
using Photon.Pun;

/// <summary>Theresia: a music box that heals nearby players while held, then drains them.</summary>
internal class Theresia : MonoBehaviour
    {
        internal const string LootName = "Valuable Theresia";
        internal const string DisplayName = "Theresia";
        const string Mesh = "theresia";
        const string DancerMesh = "theresia_dancer";
        const string Music = "theresia_music";
        const string MusicFast = "theresia_music_fast";
        /// <summary>
        /// Scales the model and both collider boxes alike.
        /// </summary>
        const float Size = 1.25f;
        const float DrumHeight = 0.175f;
        const float DrumWidth = 0.264f;
        const float DrumDepth = 0.24f;
        const float DancerHeight = 0.317f;

        PhysGrabObject grab;
        PhotonView view;
        Transform dancer;
        AudioSource music;
        bool playing;
        float played;
        float owed;

        internal static void BuildAndRegister()
        {
            var go = Loot.CloneValuable(Loot.Small, LootName, out var mat, out var box);
            Loot.LookLike(go, Loot.SolidSmall, ref mat);
            Loot.Feel(go, "Light", "Strong");

            var model = new GameObject("Theresia Model") { layer = go.layer };
            model.transform.SetParent(go.transform, false);
            model.transform.localScale = Vector3.one * Size;
            Part(model.transform, "Theresia Box", Mesh, mat, go.layer);
            Part(model.transform, "Theresia Dancer", DancerMesh, mat, go.layer).transform.localPosition = Vector3.zero;
            // The drum box is centred at half the drum height (0.0875 = 0.175 / 2), so its base
            // sits at the origin. The dancer box below it is centred at 0.175 + 0.317 / 2 =
            // 0.3335, so it rests on top of the drum. Both are multiplied by Size.
            Loot.FitBox(box, new Bounds(new Vector3(0, 0.0875f, 0) * Size, new Vector3(DrumWidth, DrumHeight, DrumDepth) * Size));
            // A second box covers the dancer.
            Loot.AddBox(box, new Bounds(new Vector3(0, 0.3335f, 0) * Size, new Vector3(0.12f, DancerHeight, 0.05f) * Size));

            Loot.SetValue(go, ValuableVolume.Type.Medium, Plugin.TheresiaValueMin.Value, Plugin.TheresiaValueMax.Value, DisplayName);
            go.AddComponent<Theresia>();
            Loot.Register(go, Plugin.TheresiaSpawns.Value);
        }

        /// <summary>
        /// Adds a child mesh whose material uses a mipmapped RGBA32 copy of the
        /// "&lt;mesh&gt;_albedo" palette. The dancer part also gets a flat grey tint from config
        /// and zero smoothness.
        /// </summary>
        static GameObject Part(Transform parent, string name, string mesh, Material baseMat, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = Assets.LoadMesh(mesh);
            var palette = Assets.LoadPalette(mesh + "_albedo");
            var tex = new Texture2D(palette.width, palette.height, TextureFormat.RGBA32, true)
            {
                name = palette.name, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 4
            };
            tex.SetPixels32(palette.GetPixels32());
            // Apply(true) builds the mip levels for the copied pixels, which trilinear filtering
            // samples.
            tex.Apply(true);
            var mat = Assets.MakeMaterial(baseMat, name, tex, 0.1f);
            if (mat.HasProperty("_FresnelAmount")) mat.SetFloat("_FresnelAmount", 0f);
            if (mesh == DancerMesh)
            {
                // The dancer: configured brightness, no specular.
                var lift = new Color(Plugin.TheresiaDancerBrightness.Value, Plugin.TheresiaDancerBrightness.Value, Plugin.TheresiaDancerBrightness.Value);
                foreach (var colorProp in new[] { "_BaseColor", "_Color", "_AlbedoColor" })
                    if (mat.HasProperty(colorProp)) mat.SetColor(colorProp, lift);
                foreach (var smoothProp in new[] { "_Smoothness", "_Glossiness" })
                    if (mat.HasProperty(smoothProp)) mat.SetFloat(smoothProp, 0f);
            }
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            return go;
        }

        /// <summary>
        /// The child path must match the names given in BuildAndRegister, or the dancer stays null
        /// and does not spin.
        /// </summary>
        void Start()
        {
            grab = GetComponent<PhysGrabObject>();
            view = GetComponent<PhotonView>();
            dancer = transform.Find("Theresia Model/Theresia Dancer");

            // The tune is audible 4 units beyond the heal range. It starts paused at zero, so it
            // stays silent until PlayRPC unpauses it.
            music = Assets.Loop(Assets.LoadSound(Music), transform, Plugin.TheresiaVolume.Value, Plugin.TheresiaRange.Value + 4f);
            music.time = 0f;
            music.Pause();
        }

        void Update()
        {
            if (grab && grab.grabbedLocal && ItemInfoUI.instance)
                ItemInfoUI.instance.ItemInfoText(null, DisplayName, false);

            // The host decides when the music plays: while anyone holds it.
            if (SemiFunc.IsMasterClientOrSingleplayer())
            {
                var carried = grab && grab.playerGrabbing.Count > 0;
                // playing only changes inside PlayRPC, so the host sends once per change and not
                // every frame.
                if (carried != playing)
                {
                    if (SemiFunc.IsMultiplayer()) view.RPC("PlayRPC", RpcTarget.All, carried, played);
                    else PlayRPC(carried, played);
                }
            }

            if (!playing) return;
            played += Time.deltaTime;
            // Nothing here resets played, so the heal window is used up across every hold. Once it
            // has been spent, every later hold goes straight to draining.
            var heal = played < Plugin.TheresiaHealSeconds.Value;

            // Fast version: faster music and faster spin.
            var speed = Plugin.TheresiaSpin.Value * (heal ? 1f : Plugin.TheresiaDrainSpin.Value);
            if (dancer) dancer.Rotate(0f, speed * Time.deltaTime, 0f, Space.Self);

            if (music)
                Tune(heal ? Music : MusicFast);

            // Heal then slow drain while in range and alive. Everyone's client runs its own.
            if (!SemiFunc.RunIsLevel() && !SemiFunc.RunIsShop())
                return;
            var player = PlayerAvatar.instance;
            if (!player || player.isDisabled || !player.playerHealth) return;
            // Compares squared distances. Leaving range clears owed, so a partial point does not
            // carry over to the next approach.
            if ((player.transform.position - transform.position).sqrMagnitude > Plugin.TheresiaRange.Value * Plugin.TheresiaRange.Value)
            {
                owed = 0f;
                return;
            }
            // At 3 points per second and 60 fps, owed grows by about 0.05 each frame and reaches 1
            // after about 20 frames. One point is then applied and the fraction is kept.
            owed += (heal ? Plugin.TheresiaHealPerSecond.Value : Plugin.TheresiaDrainPerSecond.Value) * Time.deltaTime;
            if (owed < 1f) return;
            var points = Mathf.FloorToInt(owed);
            owed -= points;

            if (heal) player.playerHealth.Heal(points, false);
            else player.playerHealth.Hurt(points, false, -1, false);
        }

        void Tune(string name)
        {
            // Returns early when the wanted clip is already loaded, so the swap only happens once
            // per phase.
            if (music.clip && music.clip.name == name) return;
            var clip = Assets.LoadSound(name);
            // Keep the same relative position in the song.
            var progress = music.clip ? music.time / music.clip.length : 0f;
            music.clip = clip;
            music.time = Mathf.Clamp(progress * clip.length, 0f, clip.length - 0.05f);
            if (playing) music.Play();
        }

        [PunRPC]
        void PlayRPC(bool on, float playedSoFar)
        {
            playing = on;
            played = playedSoFar;
            owed = 0f;
            if (!music) return;
            if (on) music.UnPause();
            else music.Pause();
        }
    }
