/*
 * Describes a Maxim machine gun for a Gunworks host and drives its loading animation. Define reads
 * cost, fire-rate, ammo and damage values from Settings and returns a MountedGun whose Build
 * callback assembles the parts, solids, handle, grips, slot, lamps and steam, then adds a
 * LoadShow. LoadShow animates a load once OnLoadShow starts it, and each Tick advances the strip
 * slide, the crank and the cocking sounds, then shows or hides the strip and box. Offsets from the
 * root are multiplied by Scale, while those under Barrel or Swivel are not.
 */
using System;
using System.Collections.Generic;
using Gunworks;
using UnityEngine;

namespace Belvodex.Maxim
{
    public static class MaximGun
    {
        const float Scale = 2.16f;
        /// <summary>
        /// Used in the belt description and as RoundsPerItem, so the text and the feed agree; Most
        /// = 1000 holds four full belts.
        /// </summary>
        const int Rounds = 250;

        /// <summary>
        /// Scaled heights of the swivel and gun parts above the root, e.g. Swivel.y = 0.33 × 2.16 =
        /// 0.7128.
        /// </summary>
        static readonly Vector3 Swivel = new Vector3(0f, 0.33f, 0f) * Scale;
        static readonly Vector3 Pin = new Vector3(0f, 0.45f, 0f) * Scale;

        public static MountedGun Define(IModHost host)
        {
            // Settings values are read once here, so each Define call captures the host's settings
            // at that time.
            Settings s = new Settings(host);
            return new MountedGun
            {
                Prefab = "bf_maxim",
                Keys = "bf_maxim",
                Name = "Maxim gun",
                Description = "The Soviet Maxim machine gun of 1910/30 on the wheeled mount of Sokolov."
                    + " Pull it by the trail.",
                Icon = "maxim",
                Station = "forge",
                Cost = s.GunCost,
                Scale = Scale,
                Tints = new Dictionary<string, Color> {
                    { "paint", new Color(0.62f, 0.72f, 0.36f) },
                    { "brass", new Color(1.6f, 1.25f, 0.55f) }
                },
                Build = Build,
                Carriage = new CarriageSpec
                {
                    Mass = 66f,
                    WheelMass = 4f,
                    WheelRadius = 0.16f * Scale,
                    Wheel = new Vector3(0.2525f, 0.16f, 0.08f) * Scale,
                    WheelModel = "maxim_wheel",
                    Hitch = new Vector3(0f, 0.05f, -1f) * Scale,
                    HitchHalf = 0.15f * Scale,
                    Hands = new Vector3(0f, 0.6f, 0f),
                    CenterOfMass = new Vector3(0f, -0.06f, -0.20f) * Scale
                },
                Traverse = new TraverseSpec
                {
                    Up = 20f,
                    Down = 15f,
                    Side = 180f,
                    Speed = 240f
                },
                Fire = new FireSpec
                {
                    RoundsPerMinute = s.RoundsPerMinute,
                    InfiniteAmmo = s.InfiniteAmmo,
                    Range = 250f
                },
                Round = new RoundSpec
                {
                    Damage = s.Damage,
                    Speed = 300f
                },
                Heat = new HeatSpec(),
                Feed = new FeedSpec
                {
                    Item = new AmmoSpec
                    {
                        Prefab = "bf_maxim_belt",
                        Name = "Maxim belt",
                        Description = "A canvas belt of " + Rounds + " rounds for the Maxim gun."
                            + " Load it at the slot on the right side of the gun.",
                        Look = "BoltIron",
                        Model = "maxim_belt",
                        Icon = "maxim_belt",
                        Weight = 10f,
                        MaxStack = 10,
                        Cost = s.BeltCost,
                        Station = "forge"
                    },
                    RoundsPerItem = Rounds,
                    Most = 1000,
                    Noun = "belt",
                    Nouns = "belts",
                    EmptyHint = "No rounds. Load a belt at the slot on the right of the gun"
                }
            };
        }

        /// <summary>
        /// Swivel and Barrel are assigned before the grips, slot, points and inner parts that are
        /// parented to them.
        /// </summary>
        static void Build(GunBuilder b)
        {
            Transform root = b.Root;

            b.Part(root, "maxim");
            b.Swivel = b.Part(root, "maxim_swivel", Swivel);
            // The gun part sits at Pin and carries the grips, slot, muzzle, glow, steam, crank and
            // strip.
            b.Barrel = b.Part(root, "maxim_gun", Pin);

            // One solid per box of the mesh file, each with its own rotation.
            foreach (Box box in Files.Mesh(b.Host, "maxim").boxes)
                b.Solid(root, box.center * Scale, box.size * Scale, box.rotation);

            // One more axis-aligned solid, added on top of the mesh boxes, centred 0.6 up and 0.3
            // forward before scaling.
            b.Solid(root, new Vector3(0f, 0.6f, 0.3f) * Scale,
                new Vector3(0.42f, 0.5f, 0.6f) * Scale, Quaternion.identity);

            b.Handle(root, new Vector3(0f, 0.16f, -0.72f) * Scale,
                new Vector3(0.42f, 0.32f, 1.04f) * Scale);

            // The grips, and the loading slot on the right side of the gun.
            b.GripsAt(b.Barrel, new Vector3(0f, 0.05f, -0.42f), new Vector3(0.30f, 0.32f, 0.40f));
            // Same height and depth as LoadShow.StripAt, but 0.055 further right in x.
            b.SlotAt(b.Barrel, new Vector3(0.16f, 0.10f, -0.07f),
                new Vector3(0.16f, 0.16f, 0.17f));

            b.Muzzle = b.Point(b.Barrel, "muzzle", new Vector3(0f, 0.07f, 0.565f));
            // -Swivel.y / Scale gives -0.33, the swivel's unscaled height, as the stand's vertical
            // offset under the swivel.
            b.Seat = b.Point(b.Swivel, "stand", new Vector3(0f, -Swivel.y / Scale, -0.7683333f));

            b.Flash = b.Lamp(b.Muzzle, new Color(1f, 0.75f, 0.4f), 6f, 4f);
            b.Glow = b.Lamp(b.Point(b.Barrel, "glow", new Vector3(0f, 0.07f, 0.49f)),
                new Color(1f, 0.25f, 0.05f), 3f, 0f);
            b.Steam = b.SteamAt(b.Point(b.Barrel, "steam", new Vector3(0f, 0.14f, 0.44f)));

            // Its public fields are all set below, before any Tick can read them.
            LoadShow show = root.gameObject.AddComponent<LoadShow>();
            show.m_crank = b.Inner(b.Barrel, "maxim_crank",
                new Vector3(0.085f, 0.07f, -0.39f));
            // The strip starts at StripAt, the same position Tick leaves it at when the slide
            // ends.
            show.m_strip = b.Inner(b.Barrel, "maxim_strip", LoadShow.StripAt);
            show.m_box = b.Inner(b.Swivel, "maxim_belt", new Vector3(0.24f, -Swivel.y / Scale, -0.07f),
                Quaternion.Euler(0f, 180f, 0f));
            // Both stay hidden until Tick sees the gun loaded or a load show running.
            show.m_strip.gameObject.SetActive(false);
            show.m_box.gameObject.SetActive(false);
            show.m_mech = b.Speaker(null, 30f);
            show.m_beltSound = b.Sound("belt");
            show.m_cockSound = b.Sound("cock");
        }
    }

    // Loading slides the belt strip in from the right, then turns the crank
    // two full turns with a cocking sound on each. Strip and box are shown
    // while loaded or loading.
    public class LoadShow : MonoBehaviour, IGunExtra
    {
        /// <summary>
        /// The strip's rest position; during a slide it starts StripTravel further along x, e.g. x
        /// = 0.355 at t = 0, and eases back to 0.105.
        /// </summary>
        public static readonly Vector3 StripAt = new Vector3(0.105f, 0.10f, -0.07f);
        const float StripTravel = 0.25f;
        const float SlideSeconds = 0.6f;
        const float TurnSeconds = 0.4f;

        public Transform m_crank;
        public Transform m_strip;
        public Transform m_box;
        public AudioSource m_mech;
        public AudioClip m_beltSound;
        public AudioClip m_cockSound;

        /// <summary>
        /// A negative start time marks no show running; Busy tests for it.
        /// </summary>
        float m_start = -1f;
        /// <summary>
        /// Counts cocking sounds already played in the current show, from 0 to 2.
        /// </summary>
        int m_cocks;

        public bool Busy { get { return m_start >= 0f; } }

        /// <summary>
        /// Calling this during a show restarts it from the beginning, with the sound count reset.
        /// </summary>
        public void OnLoadShow()
        {
            m_start = Time.time;
            m_mech.PlayOneShot(m_beltSound);
            m_cocks = 0;
        }

        public void Tick(bool loaded)
        {
            if (Busy)
            {
                float t = Time.time - m_start;
                float slide = Mathf.Clamp01(t / SlideSeconds);
                m_strip.localPosition = StripAt
                    + new Vector3(StripTravel * (1f - Mathf.SmoothStep(0f, 1f, slide)), 0f, 0f);
                // The crank waits for the slide, then turns -720 degrees, two full turns, over 0.8
                // s, so a show lasts 1.4 s.
                float turn = Mathf.Clamp01((t - SlideSeconds) / (TurnSeconds * 2f));
                m_crank.localRotation = Quaternion.Euler(
                    -720f * Mathf.SmoothStep(0f, 1f, turn), 0f, 0f);
                for (int i = m_cocks; i < 2; i++)
                {
                    // Each sound fires halfway through its turn, at t = 0.8 s and 1.2 s; one long
                    // frame can play both in the same Tick.
                    if (t >= SlideSeconds + i * TurnSeconds + TurnSeconds * 0.5f)
                    {
                        m_mech.PlayOneShot(m_cockSound);
                        m_cocks = i + 1;
                    }
                }
                // At 1.4 s the show ends; identity equals the -720 degree pose, so the crank does
                // not visibly jump.
                if (t >= SlideSeconds + TurnSeconds * 2f)
                {
                    m_start = -1f;
                    m_crank.localRotation = Quaternion.identity;
                }
            }
            bool on = loaded || Busy;
            // Only the strip's state is checked, since the strip and the box are always switched
            // together.
            if (m_strip.gameObject.activeSelf != on)
            {
                m_strip.gameObject.SetActive(on);
                m_box.gameObject.SetActive(on);
            }
        }
    }
}
