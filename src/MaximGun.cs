using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Belvodex.Maxim {
    // The wheeled Maxim gun piece, pulled by its trail like a cart,
    // and its place on the hammer.
    public static class Pieces {
        public const string Prefab = "bf_maxim";

        // The size of the models in the world.
        private const float Scale = 2.16f;
        // The wheels and the trail.
        private const float WheelRadius = 0.3456f;
        private const float TrailHalf = 0.32400003f;
        // The whole gun with its wheels.
        private const float Mass = 66f;
        private const float WheelMass = 4f;

        private static GameObject prefab;
        private static GameObject holder;
        // The hit effects of the round, from a vanilla round.
        public static EffectList HitEffects;
        // The tracer of the round and its white core.
        public static Material TracerMaterial, TracerCoreMaterial;
        // The dent of the rounds in the ground, a copy of the dig
        // of the iron pickaxe.
        private static GameObject dent;
        // The material of every slot of the model.
        private static Dictionary<string, Material> looks;

        public static void Unload() {
            // The gun leaves the hammer and everything built for it is
            // dropped, so that the next world builds it again.
            PieceTable hammer = Hammer(ObjectDB.instance);
            // The hammer may already be gone on unload; then there is nothing to remove.
            if (hammer != null && prefab != null)
                hammer.m_pieces.Remove(prefab);
            // A player left holding the placement ghost of the gun
            // gets a fresh ghost.
            Player me = Player.m_localPlayer;
            // The old ghost would still point at the destroyed prefab.
            if (me != null && me.m_placementGhost != null
                && me.m_placementGhost.name.StartsWith(Prefab))
                me.SetupPlacementGhost();
            // Destroying the holder also destroys the prefab, the round and the dent under it.
            if (holder != null) {
                Object.Destroy(holder);
                holder = null;
            }
            Ammo.Unload();
            dent = null;
            prefab = null;
            Models.Clear();
        }
        public static IEnumerable<GameObject> All
            => new GameObject[] { prefab, Ammo.Item }.Where(go => go != null);

        // The materials of the gun from the vanilla pieces.
        private static readonly (string Slot, string Piece, string Material)[]
            MaterialSources = {
            ("wood", "wood_beam", "woodwall"),
            ("iron", "woodiron_beam", "Ironbeam_mat"),
        };

        public static bool Ensure(IEnumerable<GameObject> vanilla) {
            // The gun is built only once; later calls reuse it until Unload clears the prefab.
            // A first call from the hammer has no round among its pieces, so a later call
            // takes the hit effects that are still missing.
            if (prefab != null) {
                if (HitEffects == null)
                    HitEffects = Bolt(vanilla.Where(go => go != null));
                return true;
            }
            // Names can repeat among the prefabs; grouping keeps the first of each name, so
            // ToDictionary does not throw on a duplicate.
            Dictionary<string, GameObject> pieces = vanilla
                .Where(go => go != null)
                .GroupBy(go => go.name)
                .ToDictionary(g => g.Key, g => g.First());
            // Moveable copies of the materials of the vanilla pieces.
            Dictionary<string, Material> mats
                = new Dictionary<string, Material>();
            foreach ((string slot, string piece, string material)
                     in MaterialSources) {
                Material src = pieces.TryGetValue(piece, out GameObject probe)
                    ? probe.GetComponentsInChildren<Renderer>(true)
                        .SelectMany(r => r.sharedMaterials)
                        .FirstOrDefault(m => m != null && m.name == material)
                    : null;
                // A missing material stops the build before the holder exists, so nothing is left
                // half made.
                if (src == null)
                    return false;
                mats[slot] = Moveable(src, slot);
            }
            // The olive of the painted metal.
            Material tint = new Material(mats["iron"]);
            tint.name = "maxim paint";
            tint.color = Olive;
            mats["paint"] = tint;
            // Brass, tinted over the iron.
            mats["brass"] = new Material(mats["iron"]) {
                name = "maxim brass",
                color = Brass,
            };
            // The materials are kept for the later ammo build in AddToHammer.
            looks = mats;
            pieces.TryGetValue("Cart", out GameObject cart);
            pieces.TryGetValue("forge", out GameObject forge);
            // HitEffects are taken before the round is built, since the round uses them.
            HitEffects = Bolt(pieces.Values);
            // The inactive holder for everything of the piece and
            // its rounds that the game instantiates later.
            holder = new GameObject("BelvodexMaximPrefabs");
            // The holder is inactive, so the prefabs under it do not run their Awake (Balance, the
            // cart and so on) until the game instantiates them.
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            // The round first, the belt of the piece carries it.
            Ammo.Ensure(pieces.Values, holder.transform, mats, Scale);
            pieces.TryGetValue("smelter", out GameObject smelter);
            prefab = Build(mats, cart, forge, smelter);
            MaximPlugin.Log.LogInfo("maxim gun piece built: " + Prefab + ", cart sound "
                + (cart != null ? "found" : "missing"));
            return true;
        }

        // The same material with the properties of a moveable
        // object.
        private static Material Moveable(Material source, string slot) {
            Material copy = new Material(source);
            copy.name = "maxim " + slot;
            foreach ((string name, float value) in new (string, float)[] {
                ("_MoveableObject", 1f),
                ("_TriplanarLocalPos", 1f),
                ("_ValueNoise", 0f),
                ("_ValueNoiseVertex", 0f),
                ("_RippleDistance", 0f),
            })
                if (copy.HasProperty(name))
                    copy.SetFloat(name, value);
            return copy;
        }

        // The hit effects of a vanilla bolt, else of an arrow.
        private static EffectList Bolt(IEnumerable<GameObject> vanilla) {
            Projectile[] rounds = vanilla.Select(go => go.GetComponent<Projectile>())
                .Where(p => p != null && p.m_hitEffects != null
                    && p.m_hitEffects.m_effectPrefabs.Length > 0)
                .ToArray();
            // A bolt is preferred, then an arrow. With neither, HitEffects stays null.
            Projectile bolt = rounds.FirstOrDefault(p => p.name.Contains("bolt") || p.name.Contains("arbalest"))
                ?? rounds.FirstOrDefault(p => p.name.Contains("arrow"));
            MaximPlugin.Log.LogInfo("maxim hit effects from " + (bolt != null ? bolt.name : "nothing"));
            return bolt?.m_hitEffects;
        }

        private static GameObject Build(Dictionary<string, Material> materials,
                                        GameObject cart, GameObject forge,
                                        GameObject smelter) {
            int layer = LayerMask.NameToLayer("vehicle");
            GameObject root = new GameObject(Prefab) { layer = layer };
            root.transform.SetParent(holder.transform, false);
            // The gun is saved with the world.
            root.AddComponent<ZNetView>().m_persistent = true;
            // The body of the gun carries all but the wheels, and the
            // balance rights it when it has tipped over.
            Rigidbody body = root.AddComponent<Rigidbody>();
            // The body takes the mass less the two wheels, so 66 - 2 × 4 = 58; with the wheels the
            // whole gun weighs 66, the same as the base mass given to the cart below.
            body.mass = Mass - WheelMass * 2f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            root.AddComponent<Balance>();
            ZSyncTransform nsync = root.AddComponent<ZSyncTransform>();
            nsync.m_syncPosition = true;
            nsync.m_syncRotation = true;
            nsync.m_syncBodyVelocity = true;
            // The model and its parts.
            Models.Model gun = Models.Load("maxim");
            Part(root.transform, "maxim", Vector3.zero,
                Quaternion.identity, materials);
            Transform swivel = Part(root.transform, "maxim_swivel",
                Swivel, Quaternion.identity, materials);
            Transform barrel = Part(root.transform, "maxim_gun",
                Pin, Quaternion.identity, materials);
            // Colliders over the boxes of the model.
            foreach (Models.Box box in gun.boxes)
                Collide(root.transform, box.center * Scale, box.size * Scale,
                    box.rotation).AddComponent<Inert>();
            // A block over the gun and the handle at the trail.
            Collide(root.transform, new Vector3(0f, 0.6f, 0.3f) * Scale,
                    new Vector3(0.42f, 0.5f, 0.6f) * Scale, Quaternion.identity)
                .AddComponent<Inert>();
            Collide(root.transform,
                    new Vector3(0f, 0.16f, -0.72f) * Scale,
                    new Vector3(0.42f, 0.32f, 1.04f) * Scale, Quaternion.identity)
                .AddComponent<Handle>();
            // The grips of the gun and the feed slot of the belt.
            GameObject grips = Spot(barrel, "grips",
                new Vector3(0f, 0.05f, -0.42f),
                new Vector3(0.30f, 0.32f, 0.40f));
            grips.AddComponent<Grips>();
            root.AddComponent<Feed>();
            Spot(barrel, "slot", new Vector3(0.16f, 0.10f, -0.07f),
                new Vector3(0.16f, 0.16f, 0.17f)).AddComponent<Slot>();
            // The mechanism.
            Gun mechanism = root.AddComponent<Gun>();
            mechanism.m_swivel = swivel;
            mechanism.m_barrel = barrel;
            mechanism.m_grips = grips.transform;
            mechanism.m_muzzle = Point(barrel, "muzzle", new Vector3(0f, 0.07f, 0.565f));
            // The crank and the strip on the barrel, the belt box on
            // the swivel, turned around.
            mechanism.m_crank = Inner(barrel, "maxim_crank",
                new Vector3(0.085f, 0.07f, -0.39f), Quaternion.identity,
                materials);
            mechanism.m_strip = Inner(barrel, "maxim_strip",
                new Vector3(0.105f, 0.10f, -0.07f), Quaternion.identity,
                materials);
            // The swivel part is scaled by Scale, so -Swivel.y / Scale = -0.33 in its local space
            // brings the belt box back down to the height of the root. The seat below uses the
            // same offset.
            mechanism.m_box = Inner(swivel, "maxim_belt",
                new Vector3(0.24f, -Swivel.y / Scale, -0.07f),
                Quaternion.Euler(0f, 180f, 0f), materials);
            mechanism.m_strip.gameObject.SetActive(false);
            mechanism.m_box.gameObject.SetActive(false);
            mechanism.m_seat = Point(swivel, "stand",
                new Vector3(0f, -Swivel.y / Scale, -0.7683333f));
            mechanism.m_flash = Lamp(mechanism.m_muzzle,
                new Color(1f, 0.75f, 0.40f), 6f, 4f);
            // The glow of the barrel near its front end.
            mechanism.m_glow = Lamp(Point(barrel, "glow", new Vector3(0f, 0.07f, 0.49f)),
                new Color(1f, 0.25f, 0.05f), 3f, 0f);
            mechanism.m_steam = Steam(smelter, Point(barrel, "steam",
                new Vector3(0f, 0.14f, 0.44f)));
            TracerMaterial = Tracer(new Color(4f, 1.5f, 0.35f, 1f));
            TracerCoreMaterial = Tracer(new Color(9f, 7f, 4f, 1f));
            // The speakers of the shots, the tail and the mechanism,
            // routed like the cart wheels.
            AudioSource cartSound = cart != null
                ? cart.GetComponentInChildren<Vagon>(true)?.m_wheelLoops
                    .FirstOrDefault(z => z != null)?.GetComponent<AudioSource>()
                : null;
            AudioClip shot = Sounds.Load("shot");
            mechanism.m_voices = Enumerable.Range(0, 4)
                .Select(_ => Speaker(root, shot, false, cartSound)).ToArray();
            // The shot voices, the tail and the mechanism are all extra AudioSources on the root.
            mechanism.m_tail = Speaker(root, Sounds.Load("tail"), false, cartSound);
            mechanism.m_mech = Speaker(root, null, false, cartSound);
            // The mechanism sound carries 30 metres, against 120 for the shots.
            mechanism.m_mech.maxDistance = 30f;
            mechanism.m_beltSound = Sounds.Load("belt");
            mechanism.m_cockSound = Sounds.Load("cock");

            // The two wheels, one hinge each at the sides.
            List<Rigidbody> wheels = new List<Rigidbody>();
            foreach (float side in new float[] { -1f, 1f }) {
                GameObject wheel = new GameObject("wheel") { layer = layer };
                wheel.transform.SetParent(root.transform, false);
                wheel.transform.localPosition = new Vector3(side * Wheel.x,
                    Wheel.y, Wheel.z);
                Rigidbody wheelBody = wheel.AddComponent<Rigidbody>();
                wheelBody.mass = WheelMass;
                wheelBody.interpolation = RigidbodyInterpolation.Interpolate;
                wheel.AddComponent<SphereCollider>().radius = WheelRadius;
                wheel.AddComponent<Inert>();
                HingeJoint hinge = wheel.AddComponent<HingeJoint>();
                hinge.connectedBody = body;
                hinge.axis = Vector3.right;
                Part(wheel.transform, "maxim_wheel", Vector3.zero,
                    side < 0f ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity,
                    materials);
                wheels.Add(wheelBody);
            }

            // The trail with its attach point where the hands take
            // the gun up, and the line points at its sides.
            Transform attach = Point(root.transform, "attach", TrailEnd);
            Vagon vagon = root.AddComponent<Vagon>();
            vagon.m_name = "Maxim gun";
            vagon.m_attachPoint = attach;
            vagon.m_attachOffset = Hands;
            vagon.m_detachDistance = 2f;
            vagon.m_lineAttachPoints0 = Point(root.transform, "line0",
                TrailEnd + new Vector3(-TrailHalf, 0f, 0f));
            vagon.m_lineAttachPoints1 = Point(root.transform, "line1",
                TrailEnd + new Vector3(TrailHalf, 0f, 0f));
            vagon.m_baseMass = Mass;
            vagon.m_wheels = wheels.ToArray();
            vagon.m_hoverOffset = 0.3f;

            // The line renderer the cart expects, hidden.
            LineRenderer line = root.AddComponent<LineRenderer>();
            line.positionCount = 3;
            line.startWidth = 0f;
            line.endWidth = 0f;
            line.enabled = false;
            // A copy of the wheel loop of the cart.
            Vagon cartVagon = cart != null ? cart.GetComponentInChildren<Vagon>(true) : null;
            ZSFX vagonLoop = cartVagon != null
                ? cartVagon.m_wheelLoops.FirstOrDefault(z => z != null) : null;
            if (vagonLoop != null) {
                GameObject loop = Object.Instantiate(vagonLoop.gameObject,
                    root.transform, false);
                // The wheel loop sits between the wheels, at axle height.
                loop.transform.localPosition = new Vector3(0f, Wheel.y, Wheel.z);
                vagon.m_wheelLoops = new[] { loop.GetComponent<ZSFX>() };
            } else
                vagon.m_wheelLoops = new ZSFX[0];

            Piece piece = root.AddComponent<Piece>();
            piece.m_name = "Maxim gun";
            piece.m_description = "The Soviet Maxim machine gun of 1910/30 on the wheeled mount of Sokolov. Pull it by the trail.";
            piece.m_icon = Models.Icon("maxim");
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_usage = Piece.UsageTagFlags.AnyUsage;
            piece.m_canBeRemoved = true;
            WearNTear wear = root.AddComponent<WearNTear>();
            wear.m_materialType = WearNTear.MaterialType.Iron;
            wear.m_supports = false;
            wear.m_noRoofWear = false;
            wear.m_noSupportWear = false;
            wear.m_staticPosition = false;
            wear.m_health = 1000f;
            // The place, hit and destroy effects of the forge.
            Piece forgePiece = forge != null ? forge.GetComponent<Piece>() : null;
            WearNTear forgeWear = forge != null
                ? forge.GetComponent<WearNTear>() : null;
            if (forgePiece != null)
                piece.m_placeEffect = forgePiece.m_placeEffect;
            if (forgeWear != null) {
                wear.m_destroyedEffect = forgeWear.m_destroyedEffect;
                wear.m_hitEffect = forgeWear.m_hitEffect;
            }
            return root;
        }

        // The dent of the round, a copy of the dig of the iron
        // pickaxe, made shallower and smaller.
        private static void EnsureDent(ObjectDB db) {
            // The dent is made once, and only after the holder exists, since it lives under it.
            if (dent != null || holder == null)
                return;
            GameObject dig = db.GetItemPrefab("PickaxeIron")
                ?.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_spawnOnHitTerrain;
            if (dig == null) {
                MaximPlugin.Log.LogWarning("the dig of the iron pickaxe was not found, "
                    + "the rounds make no dents");
                return;
            }
            dent = Object.Instantiate(dig, holder.transform, false);
            dent.name = Prefab + "_dent";
            foreach (TerrainOp op in dent.GetComponentsInChildren<TerrainOp>(true)) {
                TerrainOp.Settings settings = op.m_settings;
                // The raise is a quarter as strong and the radii are halved. The settings are
                // changed in place on the copy.
                settings.m_raiseDelta *= 0.25f;
                settings.m_raisePower *= 0.25f;
                settings.m_raiseRadius *= 0.5f;
                settings.m_smoothRadius *= 0.5f;
                settings.m_levelRadius *= 0.5f;
                settings.m_paintRadius *= 0.5f;
            }
            MaximPlugin.Log.LogInfo("maxim dents from " + dig.name + ", network object "
                + (dent.GetComponent<ZNetView>() != null ? "yes" : "no"));
        }

        // The dent of a strike.
        public static void Dent(Vector3 point, Player player) {
            // Without the pickaxe dig, strikes leave the ground alone.
            if (dent != null)
                Attack.SpawnOnHitTerrain(point, dent, player, 0f,
                    null, null, false);
        }

        // A child model of a part, at the scale of its parent.
        private static Transform Inner(Transform parent, string model,
                                       Vector3 at, Quaternion rotation,
                                       Dictionary<string, Material> materials) {
            Transform part = Part(parent, model, at, rotation, materials);
            // The parent part is already scaled by Scale. Left at Scale, the child would grow by
            // 2.16 twice, about 4.67 times.
            part.localScale = Vector3.one;
            return part;
        }

        // One model as a part, at its position and rotation.
        private static Transform Part(Transform parent, string model,
                                      Vector3 at, Quaternion rotation,
                                      Dictionary<string, Material> materials) {
            Models.Model part = Models.Load(model);
            GameObject go = new GameObject(model) {
                layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localRotation = rotation;
            go.transform.localScale = Vector3.one * Scale;
            go.AddComponent<MeshFilter>().sharedMesh = part.mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = part.slots
                .Select(slot => materials[slot]).ToArray();
            return go.transform;
        }

        // A named spot with a box collider of the given size.
        private static GameObject Spot(Transform parent, string name,
                                       Vector3 at, Vector3 size) {
            GameObject go = new GameObject(name) {
                layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        // A point light that stays off until the gun runs.
        private static Light Lamp(Transform at, Color color, float range,
                                  float intensity) {
            Light light = at.gameObject.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            light.intensity = intensity;
            light.shadows = LightShadows.None;
            light.enabled = false;
            return light;
        }

        // A copy of the smoke of the smelter at the barrel, in a
        // light colour and with no emission of its own.
        private static ParticleSystem Steam(GameObject smelter, Transform at) {
            ParticleSystem vanilla = smelter != null
                ? smelter.GetComponentsInChildren<ParticleSystem>(true)
                    .FirstOrDefault(p => p.name.ToLowerInvariant().Contains("smoke"))
                : null;
            if (vanilla == null) {
                MaximPlugin.Log.LogWarning("the smoke of the smelter was not found, "
                    + "the gun has no steam");
                return null;
            }
            GameObject copy = Object.Instantiate(vanilla.gameObject, at, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            copy.SetActive(true);
            ParticleSystem steam = copy.GetComponent<ParticleSystem>();
            var main = steam.main;
            main.startColor = new Color(0.95f, 0.95f, 0.95f, 0.7f);
            main.loop = true;
            main.playOnAwake = true;
            var emission = steam.emission;
            // Emission is zero, so the barrel gives no steam until the gun raises the rate;
            // looping and play on awake keep the system running for that.
            emission.rateOverTime = 0f;
            return steam;
        }

        // An additive particle material for the tracers.
        private static Material Tracer(Color color) {
            Shader shader = Shader.Find("Legacy Shaders/Particles/Additive")
                ?? Shader.Find("Sprites/Default");
            if (shader == null) {
                MaximPlugin.Log.LogWarning("no shader for the tracers was found, "
                    + "the rounds show no tracers");
                return null;
            }
            MaximPlugin.Log.LogInfo("maxim tracers drawn with " + shader.name);
            return new Material(shader) {
                name = "maxim tracer",
                color = color,
            };
        }

        // An extra speaker of the piece.
        private static AudioSource Speaker(GameObject root, AudioClip clip,
                                           bool loop, AudioSource like) {
            AudioSource s = root.AddComponent<AudioSource>();
            s.clip = clip;
            s.loop = loop;
            s.playOnAwake = false;
            s.spatialBlend = 1f;
            s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 4f;
            s.maxDistance = 120f;
            s.volume = 0.9f;
            // The mixer group of the cart wheels.
            if (like != null)
                s.outputAudioMixerGroup = like.outputAudioMixerGroup;
            return s;
        }

        // A collider block.
        private static GameObject Collide(Transform parent, Vector3 center,
                                          Vector3 size, Quaternion rotation) {
            GameObject go = new GameObject("collider") {
                layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = center;
            go.transform.localRotation = rotation;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        // A named empty point under a parent.
        private static Transform Point(Transform parent, string name, Vector3 at) {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            return go.transform;
        }

        // The build pieces of the hammer.
        private static PieceTable Hammer(ObjectDB db) {
            GameObject hammer = db != null ? db.GetItemPrefab("Hammer") : null;
            return hammer != null
                ? hammer.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_buildPieces
                : null;
        }

        // Puts the gun on the hammer with the forge as its station,
        // registers the round and sets the cost.
        public static void AddToHammer(ObjectDB db) {
            PieceTable table = Hammer(db);
            if (table == null)
                return;
            if (!Ensure(table.m_pieces)) {
                MaximPlugin.Log.LogError("the vanilla materials were not found, "
                    + "the maxim gun is not buildable");
                return;
            }
            Piece piece = prefab.GetComponent<Piece>();
            // The forge is looked up among the hammer's own pieces. If it is missing, the station
            // stays null.
            piece.m_craftingStation = table.m_pieces
                .Select(p => p.GetComponent<CraftingStation>())
                .FirstOrDefault(s => s != null && s.name == "forge");
            // The round may not exist yet if the scene built nothing. It is made here and handed
            // to the scene only when one is running.
            if (Ammo.Item == null && Ammo.Ensure(db.m_items, holder.transform,
                    looks, Scale) != null && ZNetScene.instance != null)
                MaximPlugin.Host.AddPrefabs(ZNetScene.instance, new[] { Ammo.Item });
            Ammo.Register(db, piece.m_craftingStation);
            EnsureDent(db);
            // The cost from the settings; an item that is not in the
            // game is left out with a log note.
            List<Piece.Requirement> cost = new List<Piece.Requirement>();
            // A repeated call rebuilds the cost from the settings as they are now.
            foreach ((string item, int amount) in Settings.Parse(Settings.GunCost)) {
                ItemDrop drop = db.GetItemPrefab(item)?.GetComponent<ItemDrop>();
                if (drop == null) {
                    MaximPlugin.Log.LogWarning("the item " + item
                        + " of the cost of the maxim gun was not found, it is left out");
                    continue;
                }
                cost.Add(new Piece.Requirement { m_resItem = drop, m_amount = amount, m_recover = true });
            }
            piece.m_resources = cost.ToArray();
            // Awake and CopyOtherDB both come here, so the gun is added only once.
            if (!table.m_pieces.Contains(prefab))
                table.m_pieces.Add(prefab);
            MaximPlugin.Log.LogInfo("maxim gun on the hammer, station "
                + (piece.m_craftingStation != null ? piece.m_craftingStation.name : "none"));
            // The build menu of the local player is refreshed so that
            // the gun shows at once.
            Player me = Player.m_localPlayer;
            if (me != null) {
                // A failure here only delays the gun showing in the menu.
                try {
                    me.UpdateKnownRecipesList();
                    me.UpdateAvailablePiecesList();
                } catch (System.Exception error) {
                    MaximPlugin.Log.LogWarning("the game could not look for new pieces, "
                        + "the maxim gun shows after the next change of the inventory: "
                        + error.Message);
                }
            }
        }

        /// <summary>
        /// All offsets here are in model units times Scale. Wheel is (0.5454, 0.3456, 0.1728); its
        /// height equals WheelRadius, so the wheel bottoms rest at the height of the root's origin.
        /// </summary>
        private static readonly Vector3 Wheel = new Vector3(0.2525f, 0.16f, 0.08f) * Scale;
        private static readonly Vector3 Swivel = new Vector3(0f, 0.33f, 0f) * Scale;
        private static readonly Vector3 Pin = new Vector3(0f, 0.45f, 0f) * Scale;
        /// <summary>
        /// TrailEnd lies 2.16 behind the root, and the line points sit TrailHalf = 0.324 (0.15 ×
        /// Scale) to either side of it.
        /// </summary>
        private static readonly Vector3 TrailEnd = new Vector3(0f, 0.05f, -1f) * Scale;
        private static readonly Vector3 Hands = new Vector3(0f, 0.6f, 0f);
        private static readonly Color Olive = new Color(0.62f, 0.72f, 0.36f);
        private static readonly Color Brass = new Color(1.6f, 1.25f, 0.55f);

        // Rights the gun when it has lain tipped over for a while and
        // nobody pulls it: it turns back upright and lifts a little.
        public class Balance : MonoBehaviour {
            private const float Tipped = 50f;
            private const float Wait = 1.5f;
            private const float TurnSpeed = 120f;
            private static readonly Vector3 Center = new Vector3(0f, -0.06f, -0.2f) * Scale;

            private Rigidbody m_body;
            private ZNetView m_nview;
            private Vagon m_vagon;
            private float m_tippedSince = -1f;

            private void Awake() {
                m_body = GetComponent<Rigidbody>();
                m_nview = GetComponent<ZNetView>();
                m_vagon = GetComponent<Vagon>();
                // The centre of mass sits low and toward the trail, which helps it stand on its
                // wheels.
                m_body.centerOfMass = Center;
                m_body.angularDamping = 2f;
            }

            private void FixedUpdate() {
                // Only the owner rights the gun, and never while it is pulled; either case
                // restarts the wait.
                if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()
                    || (m_vagon != null && m_vagon.IsAttached())) {
                    m_tippedSince = -1f;
                    return;
                }
                // The gun counts as tipped at 50 degrees or more from upright.
                if (Vector3.Angle(transform.up, Vector3.up) < Tipped) {
                    m_tippedSince = -1f;
                    return;
                }
                // The first tipped step only starts the clock. Righting begins after 1.5 seconds
                // in a row.
                if (m_tippedSince < 0f) {
                    m_tippedSince = Time.time;
                    return;
                }
                if (Time.time - m_tippedSince < Wait)
                    return;
                Vector3 forward = Vector3.ProjectOnPlane(transform.forward, Vector3.up);
                Quaternion upright = Quaternion.LookRotation(
                    forward.sqrMagnitude > 0.01f ? forward : Vector3.forward, Vector3.up);
                m_body.angularVelocity = Vector3.zero;
                // This turns at most 120 degrees a second, 2.4 per step at a 0.02 s step, and
                // lifts 0.5 metres a second so it does not grind into the ground.
                m_body.MoveRotation(Quaternion.RotateTowards(m_body.rotation, upright,
                    TurnSpeed * Time.fixedDeltaTime));
                m_body.MovePosition(m_body.position
                    + Vector3.up * 0.5f * Time.fixedDeltaTime);
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class RegisterPrefabs {
        /// <summary>
        /// Prefix: the gun and round are built before the scene's Awake indexes its prefabs, so
        /// they are among them.
        /// </summary>
        static void Prefix(ZNetScene __instance) {
            // With the materials missing, nothing is added and the gun is off for this scene.
            if (!Pieces.Ensure(__instance.m_prefabs)) {
                MaximPlugin.Log.LogError("the vanilla materials were not found, the maxim gun is off");
                return;
            }
            MaximPlugin.Host.AddPrefabs(__instance, Pieces.All);
        }
    }

    // The hammer of every object database, on its load and when it
    // copies another one.
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class OnHammer {
        /// <summary>
        /// Every new object database gets the gun, its round, the dent and the cost.
        /// </summary>
        static void Postfix(ObjectDB __instance) => Pieces.AddToHammer(__instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    static class OnCopiedHammer {
        /// <summary>
        /// A copied database loses the additions of the old one, so they are made again.
        /// </summary>
        static void Postfix(ObjectDB __instance) => Pieces.AddToHammer(__instance);
    }
}
