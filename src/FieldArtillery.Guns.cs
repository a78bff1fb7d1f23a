/*
 * Registers towable bolt-throwing guns with the Gunworks framework when the plugin loads, and
 * changes how their shots look and sound in flight. ShotPresentation patches Gunworks' internal
 * flight class so that a gun's projectile is drawn as a cloned mesh, and so that cannon hits spawn
 * a particle burst. It reaches that class's private fields through reflection handles, which Apply
 * must set before any shot is drawn. SurtlingHarvest lets a tool strike trees or rocks and tags
 * the material drops those strikes spawn with the striker's id. A later Collect call then moves
 * the tagged drops into a cargo inventory and the player's own inventory, limited by the weight
 * the player can still carry.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Gunworks;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    [BepInEx.BepInPlugin("solrenia.fieldartillery", "Gunnr", "1.3.1")]
    [BepInEx.BepInDependency("ralbevik.gunworks", "0.1.0")]
    [BepInEx.BepInDependency("ralbevik.maxim", "0.2.0")]
    public sealed class Plugin : BepInEx.BaseUnityPlugin
    {
        private const string PluginId = "solrenia.fieldartillery";
        /// <summary>
        /// These prefab names double as registration keys, and SetVanillaAudio switches on them to
        /// pick replacement audio.
        /// </summary>
        internal const string Ballista = "solrenia_flint_ballista";
        internal const string Polybolos = "solrenia_bronze_polybolos";

        /// <summary>
        /// The host and the ammo spec are built first because the Apply calls and every gun
        /// registration take the host, and both bolt throwers feed from the same ammo instance.
        /// </summary>
        private void Awake()
        {
            // The host is given the directory that holds the plugin assembly, taken from
            // Info.Location.
            var host = new FolderHost(PluginId, Logger, System.IO.Path.GetDirectoryName(Info.Location));
            // Cost is a delegate that returns a "Item:count" list, so the recipe string is
            // produced when it is called rather than fixed here.
            var ammo = new AmmoSpec
            {
                Prefab = "solrenia_light_ammo", Name = "Flint Bolt",
                Description = "A flint-tipped bolt for the Ballista and Polybolos.", Look = "BoltIron",
                Model = "light-ammo", Icon = "light-ammo", Weight = 0.1f, MaxStack = 100,
                Station = "piece_workbench", Cost = () => "Wood:10,Flint:10"
            };
            GunworksIntegration.Apply(PluginId, host, ammo);
            ShotPresentation.Apply(PluginId, Logger);
            CarriageControls.Apply(PluginId);
            CarriageLoading.Apply(PluginId);
            TowableArt.Apply(PluginId);
            HandheldArsenal.Apply(PluginId, host);
            SurtlingTools.Apply(PluginId, host);
            FarmWagons.Apply(PluginId, host);

            // The ballista spec stays in a local so that the polybolos and the later registrations
            // can reuse its parts; the Tints dictionary in particular is one shared instance.
            var ballista = new MountedGun
            {
                Prefab = Ballista, Keys = Ballista, Name = "Flint Ballista",
                Description = "Tow into position. Take the grips to aim, or load at the side.",
                Icon = "flint-ballista", Category = Piece.PieceCategory.Crafting, Station = "piece_workbench",
                Cost = () => "Wood:24,Flint:8,LeatherScraps:4",
                Health = 380f,
                Tints = new Dictionary<string, Color>
                {
                    ["weathered_pine"] = new Color32(135, 86, 52, 255), ["tarred_oak"] = new Color32(94, 65, 44, 255),
                    ["wheel_oak"] = new Color32(112, 84, 55, 255), ["worked_ash"] = new Color32(167, 122, 73, 255),
                    ["hemp"] = new Color32(161, 127, 72, 255), ["dark_iron"] = new Color32(89, 91, 85, 255),
                    ["chipped_flint"] = new Color32(107, 139, 132, 255), ["aged_bronze"] = new Color32(155, 109, 58, 255),
                    ["rubber"] = new Color32(51, 48, 45, 255)
                },
                Build = builder => BuildBoltThrower(builder, "launcher"),
                Carriage = new CarriageSpec
                {
                    Mass = 56f, WheelRadius = 0.56f, Wheel = new Vector3(0.91f, 0.56f, 0.1f),
                    WheelModel = "wheel", Hitch = new Vector3(0, 0.62f, -1.66f),
                    CenterOfMass = new Vector3(0, 0.4f, 0f)
                },
                Traverse = new TraverseSpec { Up = 26f, Down = 12f, Side = 42f, Speed = 115f },
                Fire = new FireSpec
                {
                    RoundsPerMinute = () => 18f, Range = 55f, Spread = 0f, MovingSpread = 0f
                },
                Round = new RoundSpec
                {
                    Damage = () => 500f, Speed = 48f, Gravity = 10f, PushForce = 2.5f, DentChance = 0f,
                    TracerLength = 1.55f, TracerWidth = 0.045f, CoreWidth = 0.013f,
                    Glow = new Color(0.26f, 0.19f, 0.12f), Core = new Color(0.7f, 0.6f, 0.44f)
                },
                Feed = new FeedSpec
                {
                    Item = ammo, RoundsPerItem = 1, Most = 1, Noun = "bolt", Nouns = "bolts",
                    EmptyHint = "Empty. Reload at the side of the ballista."
                },
                Sounds = new SoundSpec
                {
                    Shot = "ballista-release", Tail = "ballista-tail", Voices = 2, MaxDistance = 36f
                }
            };
            Guns.Register(host, ballista);
            // The polybolos reuses the ballista's tints, carriage, traverse, colours and sounds,
            // but is built at the forge and fires at 115 rounds per minute, about 0.52 s between
            // shots.
            Guns.Register(host, new MountedGun
            {
                Prefab = Polybolos, Keys = Polybolos, Name = "Bronze Polybolos",
                Description = "Towable repeating ballista. Press fire for each bolt.", Icon = "polybolos",
                Category = ballista.Category, Station = "forge",
                Cost = () => "Bronze:8,RoundLog:16,LeatherScraps:6",
                Health = 540f, Tints = ballista.Tints,
                Build = builder => BuildBoltThrower(builder, "polybolos"), Carriage = ballista.Carriage, Traverse = ballista.Traverse,
                Fire = new FireSpec { RoundsPerMinute = () => 115f, Range = 45f, Spread = 0.24f, MovingSpread = 0.6f },
                Round = new RoundSpec
                {
                    Damage = () => 150f, Speed = 43f, Gravity = 10f, PushForce = 1.2f, DentChance = 0f,
                    TracerLength = 1.35f, TracerWidth = 0.04f, CoreWidth = 0.012f, Glow = ballista.Round.Glow, Core = ballista.Round.Core
                },
                Feed = new FeedSpec
                {
                    Item = ammo, RoundsPerItem = 1, Most = 6, Noun = "bolt", Nouns = "bolts",
                    EmptyHint = "Empty. Refill the hopper from the side."
                },
                Sounds = ballista.Sounds
            });

            // The remaining guns, registered by other classes, are handed the same tint dictionary
            // and build category.
            IronCannon.Register(host, ballista.Tints, ballista.Category);
            LateArsenal.Register(host, ballista.Tints, ballista.Category);

            Logger.LogInfo("Registered all seven Field Artillery tiers with Gunworks.");
        }

        /// <summary>
        /// Builds the model hierarchy for both bolt throwers. A launcherModel of "polybolos"
        /// selects the polybolos platform and bolt; any other value gets "carriage" and
        /// "loaded-bolt".
        /// </summary>
        private static void BuildBoltThrower(GunBuilder builder, string launcherModel)
        {
            Transform root = builder.Root;
            string platformModel = launcherModel == "polybolos" ? "polybolos-carriage" : "carriage";
            builder.Part(root, platformModel, Vector3.zero);
            builder.Swivel = builder.Point(root, "swivel", new Vector3(0, 1.46f, 0));
            // The barrel point is created under the root at the swivel's local position, so it
            // sits where the swivel sits without being its child; the grips, by contrast, hang
            // from the swivel.
            builder.Barrel = builder.Point(root, "barrel", builder.Swivel.localPosition);
            builder.Part(builder.Barrel, launcherModel, Vector3.zero);
            string boltModel = launcherModel == "polybolos" ? "poly-bolt" : "loaded-bolt";
            // The bolt is offset 0.08 below the barrel origin. It serves as the loaded-bolt visual
            // on the gun and, through SetModel, as the template cloned for every bolt in flight.
            Transform bolt = builder.Part(builder.Barrel, boltModel, Vector3.down * 0.08f);
            ArtMaterials.Apply(builder.Host, bolt);
            root.gameObject.AddComponent<LoadedBoltVisual>().Initialize(bolt.gameObject);
            // The cannon flag is false, so DrawModel aligns in-flight copies by the bolt mesh's
            // far z end rather than its centre, and turns off the tracer core and light.
            ShotPresentation.SetModel(root, bolt, false);
            builder.Muzzle = builder.Point(builder.Barrel, "muzzle", new Vector3(0, 0.2f, 1.13f));
            builder.Seat = builder.Point(root, "seat", new Vector3(0, 0.05f, -0.97f));
            // Three box colliders form the deck, plus two crosspieces at z = ±0.68.
            builder.Solid(root, new Vector3(0, 0.57f, 0), new Vector3(1.5f, 0.3f, 1.49f));
            builder.Solid(root, new Vector3(0, 0.235f, -0.68f), new Vector3(1.02f, 0.37f, 0.12f));
            builder.Solid(root, new Vector3(0, 0.235f, 0.68f), new Vector3(1.02f, 0.37f, 0.12f));
            // The tow handle sits at nearly the same point as the carriage hitch, (0, 0.62,
            // -1.66).
            builder.Handle(root, new Vector3(0, 0.62f, -1.65f), new Vector3(0.65f, 0.27f, 0.3f));
            builder.GripsAt(builder.Swivel, new Vector3(0, -0.05f, -0.82f), new Vector3(0.6f, 0.34f, 0.45f));
            // The loading slot is offset to one side (x = 0.73), which matches the "load at the
            // side" hints in the specs.
            builder.SlotAt(root, new Vector3(0.73f, 1.2f, 0.19f), new Vector3(0.34f, 0.46f, 0.42f));
        }
    }

    /// <summary>
    /// Each gun that uses a custom projectile mesh carries one of these components, holding its
    /// template and cannon flag. The static members hold reflection handles and logging state that
    /// every gun shares.
    /// </summary>
    public sealed class ShotPresentation : MonoBehaviour
    {
        [SerializeField] private Transform template;
        [SerializeField] private bool cannon;
        /// <summary>
        /// These handles are filled by Apply. The postfixes dereference them without checks, so
        /// Apply must run before Gunworks draws any shot.
        /// </summary>
        private static System.Reflection.FieldInfo gunField, lineField, coreField, lightField, positionField, velocityField;
        private static BepInEx.Logging.ManualLogSource log;
        /// <summary>
        /// Ensures the audio replacement is logged once per session, not once per gun Awake.
        /// </summary>
        private static bool reportedAudio;

        internal static void SetModel(Transform root, Transform model, bool cannon)
        {
            var data = root.gameObject.AddComponent<ShotPresentation>();
            data.template = model;
            data.cannon = cannon;
        }

        /// <summary>
        /// Resolves Gunworks' internal Flight class and its non-public nested Round class, caches
        /// their field handles, and installs the postfixes. Passing true to GetType makes this
        /// throw if Flight is missing, rather than patching nothing.
        /// </summary>
        internal static void Apply(string id, BepInEx.Logging.ManualLogSource logger)
        {
            log = logger;
            var harmony = new Harmony(id);
            // A small local helper that patches owner.method with a postfix taken from this class
            // by name.
            void After(Type owner, string method, string postfix) => harmony.Patch(
                AccessTools.Method(owner, method),
                postfix: new HarmonyMethod(typeof(ShotPresentation), postfix));
            Type flightType = typeof(Gun).Assembly.GetType("Gunworks.Flight", true);
            Type roundType = flightType.GetNestedType("Round", System.Reflection.BindingFlags.NonPublic);
            gunField = AccessTools.Field(flightType, "gun");
            lineField = AccessTools.Field(roundType, "line");
            coreField = AccessTools.Field(roundType, "core");
            lightField = AccessTools.Field(roundType, "light");
            positionField = AccessTools.Field(roundType, "at");
            velocityField = AccessTools.Field(roundType, "velocity");
            After(flightType, "Draw", nameof(DrawModel));
            After(flightType, "Show", nameof(ShowModel));
            After(flightType, "Land", nameof(PlayImpact));
            After(typeof(Gun), "Awake", nameof(SetVanillaAudio));
        }

        /// <summary>
        /// A postfix on Gun.Awake that replaces a gun's firing clips with game audio for known
        /// prefab names. Any other prefab maps to null and keeps the Gunworks audio.
        /// </summary>
        private static void SetVanillaAudio(Gun __instance)
        {
            string sound = __instance.m_prefab switch
            {
                Plugin.Ballista or Plugin.Polybolos => "sfx_arbalest_fire",
                LateArsenal.Puckle => "sfx_firework_explode",
                LateArsenal.Pak => "sfx_staff_grenade_cast",
                _ => null
            };
            if (sound == null) return;
            // If the scene or sound prefab is not available yet, GameAudio returns an empty array
            // and the gun keeps its original clips.
            AudioClip[] clips = GameAudio(sound);
            AudioSource[] voices = __instance.m_voices;
            if (clips == null || clips.Length == 0 || voices == null) return;
            // Clips are handed out round robin. With 2 voices and 3 clips, the voices get clips 0
            // and 1; with 2 voices and 1 clip, both get clip 0.
            for (int i = 0; i < voices.Length; i++)
            {
                voices[i].clip = clips[i % clips.Length];
                voices[i].volume = 1f;
            }
            // The tail source is muted rather than replaced, so only the game clip is heard.
            if (__instance.m_tail != null) __instance.m_tail.volume = 0f;
            if (!reportedAudio)
            {
                reportedAudio = true;
                log.LogInfo("Using Valheim's stock Arbalest firing audio for bolt throwers.");
            }
        }

        /// <summary>
        /// Looks up a game prefab by name and returns its ZSFX clips with nulls removed. Otherwise
        /// it falls back to the clip of the first AudioSource found. It returns an empty array,
        /// never null, when nothing is found.
        /// </summary>
        private static AudioClip[] GameAudio(string name)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene == null ? null : scene.GetPrefab(name);
            if (prefab == null) return Array.Empty<AudioClip>();
            ZSFX zsfx = prefab.GetComponentInChildren<ZSFX>(true);
            AudioClip[] clips = zsfx?.m_audioClips?.Where(clip => clip != null).ToArray();
            if (clips != null && clips.Length != 0) return clips;
            AudioSource source = prefab.GetComponentInChildren<AudioSource>(true);
            return source != null && source.clip != null ? new[] { source.clip } : Array.Empty<AudioClip>();
        }

        /// <summary>
        /// A postfix on Flight.Draw. For guns that registered a template, it keeps a mesh clone
        /// posed on each round's line renderer. Guns without a ShotPresentation keep the plain
        /// Gunworks tracer.
        /// </summary>
        private static void DrawModel(object __instance, object round)
        {
            var gun = (Transform)gunField.GetValue(__instance);
            ShotPresentation data = gun == null ? null : gun.GetComponent<ShotPresentation>();
            if (data == null || data.template == null) return;
            var line = (LineRenderer)lineField.GetValue(round);
            if (line == null) return;
            // The clone is found by name under the line's transform, so it is created once per
            // line and then reused on every later draw.
            Transform model = line.transform.Find("Field Artillery projectile");
            if (model == null)
            {
                model = Instantiate(data.template.gameObject, line.transform).transform;
                model.name = "Field Artillery projectile";
            }
            Vector3 at = (Vector3)positionField.GetValue(round);
            Vector3 velocity = (Vector3)velocityField.GetValue(round);
            // Below a speed of 0.1 (squared 0.01), LookRotation has no usable direction, so the
            // model keeps its last pose.
            if (velocity.sqrMagnitude > 0.01f)
            {
                var rotation = Quaternion.LookRotation(velocity);
                // This requires the template's root object to have a MeshFilter with a mesh.
                Bounds bounds = model.GetComponent<MeshFilter>().sharedMesh.bounds;
                Vector3 rear = data.cannon ? bounds.center
                    : new Vector3(bounds.center.x, bounds.center.y, bounds.max.z);
                // Subtracting the rotated reference point puts that mesh point exactly on the
                // round. For a bolt with bounds max z of 0.9, the origin lands 0.9 behind the
                // round along its velocity, so the tip leads. A cannon ball is centred on the
                // round instead.
                model.SetPositionAndRotation(at - rotation * rear, rotation);
            }
            if (!model.gameObject.activeSelf) model.gameObject.SetActive(true);
            var light = (Light)lightField.GetValue(round);
            // Cannon shots keep a dim light at 0.65; for bolts the light is zeroed and the core
            // line disabled, leaving only the mesh and the outer line.
            if (light != null) light.intensity = data.cannon ? 0.65f : 0f;
            if (!data.cannon)
            {
                var core = (LineRenderer)coreField.GetValue(round);
                if (core != null) core.enabled = false;
            }
        }

        /// <summary>
        /// A postfix on Flight.Show. It only hides the clone; showing it again is left to
        /// DrawModel, which reactivates it on the next draw.
        /// </summary>
        private static void ShowModel(object round, bool on)
        {
            var line = (LineRenderer)lineField.GetValue(round);
            Transform model = line == null ? null : line.transform.Find("Field Artillery projectile");
            if (model != null && !on) model.gameObject.SetActive(false);
        }

        /// <summary>
        /// A postfix on Flight.Land that plays an impact effect for cannon guns only. It borrows a
        /// particle material from a game VFX prefab and returns quietly if the scene, prefab or
        /// material is missing.
        /// </summary>
        private static void PlayImpact(object __instance, RaycastHit hit)
        {
            var gun = (Transform)gunField.GetValue(__instance);
            ShotPresentation data = gun == null ? null : gun.GetComponent<ShotPresentation>();
            ZNetScene scene = ZNetScene.instance;
            if (data == null || !data.cannon || scene == null) return;
            GameObject source = scene.GetPrefab("vfx_BombBlob_explode_lava");
            if (source == null) return;
            ParticleSystemRenderer sourceRenderer = source.GetComponentInChildren<ParticleSystemRenderer>(true);
            if (sourceRenderer == null || sourceRenderer.sharedMaterial == null) return;
            var burst = new GameObject("Field Artillery cannon impact");
            // The burst is lifted 0.14 along the surface normal and faces out of it, so particles
            // spray away from the hit surface.
            burst.transform.position = hit.point + hit.normal * 0.14f;
            burst.transform.rotation = Quaternion.LookRotation(hit.normal);
            ParticleSystem system = burst.AddComponent<ParticleSystem>();
            // The new system is stopped and cleared first because Unity refuses to change duration
            // while a system is playing.
            system.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = system.main;
            main.loop = false;
            main.duration = 1f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 15f);
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.24f, 0.85f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.19f, 0.95f);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.47f, 0.12f), new Color(0.42f, 0.31f, 0.24f));
            main.gravityModifier = 0.65f;
            ParticleSystem.ShapeModule shape = system.shape;
            shape.shapeType = ParticleSystemShapeType.Hemisphere;
            shape.radius = 0.35f;
            ParticleSystem.EmissionModule emission = system.emission;
            emission.rateOverTime = 0f;
            // All 46 particles are emitted in one burst at t = 0. With a lifetime of at most 0.85
            // s, destroying the object after 1.3 s leaves time for every particle to finish.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)46) });
            burst.GetComponent<ParticleSystemRenderer>().sharedMaterial = sourceRenderer.sharedMaterial;
            system.Play();
            AudioClip[] blasts = GameAudio("sfx_bombdynamite_explosion");
            if (blasts.Length != 0)
                AudioSource.PlayClipAtPoint(blasts[UnityEngine.Random.Range(0, blasts.Length)], hit.point, 0.66f);
            UnityEngine.Object.Destroy(burst, 1.3f);
        }
    }

    /// <summary>
    /// Lets a tool damage trees and rocks directly and routes the resulting material drops to the
    /// player who struck.
    /// </summary>
    internal static class SurtlingHarvest
    {
        /// <summary>
        /// The ZDO key under which a drop stores the ZDOID of the player allowed to collect it.
        /// </summary>
        private const string CollectorKey = "solrenia.fieldartillery.harvest.collector";
        private const float CollectRadius = 15f;
        /// <summary>
        /// A marker hash placed in HitData.m_statusEffectHash so that BeginDrops can recognise hits
        /// made by Strike.
        /// </summary>
        private static readonly int ToolHit = "solrenia.fieldartillery.harvest.hit".GetStableHashCode();
        private static int hitMask;
        /// <summary>
        /// This is the game's own static list of live ItemDrops, read once by reflection; the same
        /// list object keeps changing as drops appear and disappear.
        /// </summary>
        private static List<ItemDrop> worldDrops;
        /// <summary>
        /// Non-None only while a patched damage method is handling a marked hit; TagDrop reads it
        /// then.
        /// </summary>
        private static ZDOID dropCollector;

        /// <summary>
        /// Wraps each resource type's damage RPC in a prefix and a finalizer. Only drops whose
        /// Awake runs inside that call are tagged. The finalizer restores the previous collector
        /// even if the RPC throws.
        /// </summary>
        internal static void Apply(Harmony harmony)
        {
            hitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece", "vehicle", "character", "character_net", "hitbox");
            worldDrops = (List<ItemDrop>)AccessTools.Field(typeof(ItemDrop), "s_instances").GetValue(null);
            var structureTypes = new[] { typeof(TreeBase), typeof(TreeLog), typeof(MineRock), typeof(MineRock5), typeof(Destructible) };
            foreach (var type in structureTypes)
                harmony.Patch(AccessTools.Method(type, type == typeof(MineRock) ? "RPC_Hit" : "RPC_Damage"),
                    new HarmonyMethod(typeof(SurtlingHarvest), nameof(BeginDrops)), finalizer: new HarmonyMethod(typeof(SurtlingHarvest), nameof(EndDrops)));
            harmony.Patch(AccessTools.Method(typeof(ItemDrop), "Awake"), postfix: new HarmonyMethod(typeof(SurtlingHarvest), nameof(TagDrop)));
        }

        /// <summary>
        /// Sphere-casts from the eye along the aim direction: radius 0.17 and range 3.2 for the
        /// saw, 0.13 and 3.35 otherwise. The nearest hit that is not the player's own collider
        /// decides the result. If that hit is not a resource, the search stops instead of looking
        /// past it.
        /// </summary>
        internal static bool FindTarget(Player player, bool saw, out IDestructible target, out RaycastHit contact)
        {
            Vector3 eye = player.GetEyePoint();
            Vector3 direction = player.GetAimDir(eye);
            foreach (RaycastHit hit in Physics.SphereCastAll(eye, saw ? 0.17f : 0.13f, direction, saw ? 3.2f : 3.35f, hitMask, QueryTriggerInteraction.Ignore).OrderBy(value => value.distance))
            {
                if (hit.collider.transform.IsChildOf(player.transform)) continue;
                target = AsResource(hit.collider, saw);
                if (target == null) break;
                contact = hit;
                return true;
            }
            target = null;
            contact = default(RaycastHit);
            return false;
        }

        /// <summary>
        /// The saw accepts a TreeBase or TreeLog and the pick a MineRock5 or MineRock; in each pair
        /// the first type checked wins. Both then fall back to a Destructible, rejecting any that
        /// also carries a Piece, WearNTear or Container on the same object.
        /// </summary>
        private static IDestructible AsResource(Collider collider, bool saw)
        {
            if (saw)
            {
                TreeBase tree = collider.GetComponentInParent<TreeBase>();
                if (tree != null) return tree;
                TreeLog log = collider.GetComponentInParent<TreeLog>();
                if (log != null) return log;
            }
            else
            {
                MineRock5 mine = collider.GetComponentInParent<MineRock5>();
                if (mine != null) return mine;
                MineRock rock = collider.GetComponentInParent<MineRock>();
                if (rock != null) return rock;
            }
            var destructible = collider.GetComponentInParent<Destructible>();
            if (destructible == null || destructible.GetComponent<Piece>() != null || destructible.GetComponent<WearNTear>() != null || destructible.GetComponent<Container>() != null)
                return null;
            string name = Utils.GetPrefabName(destructible.gameObject);
            // Name checks ignore case. The saw accepts tree-type destructibles and names ending in
            // _log, _log_half or _stub.
            if (saw)
                return destructible.m_destructibleType == DestructibleType.Tree || name.EndsWith("_log", StringComparison.OrdinalIgnoreCase)
                    || name.EndsWith("_log_half", StringComparison.OrdinalIgnoreCase) || name.EndsWith("_stub", StringComparison.OrdinalIgnoreCase)
                    ? destructible : null;
            GameObject spawned = destructible.m_spawnWhenDestroyed;
            // The pick accepts names starting with minerock, rock or stone, or a destructible that
            // spawns a MineRock5 when destroyed.
            return name.StartsWith("minerock", StringComparison.OrdinalIgnoreCase) || name.StartsWith("rock", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("stone", StringComparison.OrdinalIgnoreCase) || spawned != null && spawned.GetComponent<MineRock5>() != null
                ? destructible : null;
        }

        /// <summary>
        /// Builds a tier-5 hit from the player: 180 chop for the saw or 165 pickaxe otherwise, with
        /// the matching skill. It carries the ToolHit marker so that drops from this hit get
        /// tagged.
        /// </summary>
        internal static void Strike(Player player, bool saw, IDestructible target, RaycastHit contact)
        {
            var hit = new HitData { m_damage = saw ? new HitData.DamageTypes { m_chop = 180f } : new HitData.DamageTypes { m_pickaxe = 165f },
                m_hitCollider = contact.collider, m_dir = player.GetAimDir(player.GetEyePoint()), m_point = contact.point,
                m_toolTier = 5, m_hitType = HitData.HitType.PlayerHit, m_skill = saw ? Skills.SkillType.WoodCutting : Skills.SkillType.Pickaxes,
                m_statusEffectHash = ToolHit };
            hit.SetAttacker(player);
            target.Damage(hit);
        }

        /// <summary>
        /// Harmony binds hit by parameter name. The old collector goes into __state so that a
        /// nested damage call restores the outer value. An unmarked hit sets None, so its drops
        /// stay untagged.
        /// </summary>
        private static void BeginDrops(HitData hit, out ZDOID __state)
        {
            __state = dropCollector;
            dropCollector = hit?.m_statusEffectHash == ToolHit ? hit.m_attacker : ZDOID.None;
        }

        private static void EndDrops(ZDOID __state) => dropCollector = __state;

        /// <summary>
        /// Tags only non-quest Material drops whose network view is valid and owned here; only the
        /// owner writes the ZDO.
        /// </summary>
        private static void TagDrop(ItemDrop __instance, ZNetView ___m_nview)
        {
            ItemDrop.ItemData.SharedData item = __instance.m_itemData.m_shared;
            if (dropCollector.IsNone() || item.m_questItem || item.m_itemType != ItemDrop.ItemData.ItemType.Material
                || ___m_nview == null || !___m_nview.IsValid() || !___m_nview.IsOwner()) return;
            ___m_nview.GetZDO().Set(CollectorKey, dropCollector);
        }

        /// <summary>
        /// Moves this player's tagged drops within 15 m (squared 225) into the cargo first, then
        /// into the player's own inventory. It does nothing if the player has no ZDOID.
        /// </summary>
        internal static void Collect(Player player, Inventory cargo)
        {
            Vector3 center = player.transform.position;
            ZDOID id = player.GetZDOID();
            if (id.IsNone()) return;
            Inventory carried = player.GetInventory();
            // Iterating from the end keeps unvisited indices valid if a drop leaves the list
            // during the pass.
            for (int i = worldDrops.Count - 1; i >= 0; i--)
            {
                ItemDrop drop = worldDrops[i];
                if (drop == null || (drop.transform.position - center).sqrMagnitude > CollectRadius * CollectRadius) continue;
                var nview = drop.GetComponent<ZNetView>();
                if (nview == null || !nview.IsValid() || nview.GetZDO().GetZDOID(CollectorKey) != id) continue;
                // A drop owned elsewhere is only asked for ownership and skipped. It can be
                // collected on a later call once ownership arrives.
                if (!nview.IsOwner()) { drop.RequestOwn(); continue; }
                drop.Load();
                ItemDrop.ItemData item = drop.m_itemData;
                int total = item.m_stack;
                int inHauler = cargo == null ? 0 : Store(cargo, item, total);
                if (inHauler > 0) player.Message(MessageHud.MessageType.TopLeft, "Hauler + " + item.m_shared.m_name, inHauler, item.GetIcon());
                // For example, a stack of 30 weighing 15 is 0.5 each. With 4.2 capacity left,
                // byWeight is floor(8.4) = 8. If the hauler took 20, the pack takes min(8, 10) =
                // 8, leaving 2. A weightless item is limited only by the stack.
                float perUnit = total > 0 ? item.GetWeight(-1) / total : 0f;
                float backpackSpace = player.GetMaxCarryWeight() - carried.GetTotalWeight();
                int byWeight = perUnit > 0f ? Mathf.FloorToInt(Mathf.Max(0f, backpackSpace) / perUnit) : total;
                int inPack = Store(carried, item, Mathf.Min(byWeight, total - inHauler));
                if (inPack > 0) player.ShowPickupMessage(item, inPack);
                int remaining = total - inHauler - inPack;
                if (remaining <= 0) nview.Destroy();
                else
                {
                    // Leftovers lose their tag, so they are not retried and become ordinary drops;
                    // the stack is only rewritten when something was taken.
                    nview.GetZDO().Set(CollectorKey, ZDOID.None);
                    if (remaining < total) drop.SetStack(remaining);
                }
            }
        }

        /// <summary>
        /// Adds up to requested units of item to the inventory and returns how many went in, or 0
        /// when requested is zero or negative.
        /// </summary>
        internal static int Store(Inventory inventory, ItemDrop.ItemData item, int requested)
        {
            if (requested <= 0) return 0;
            ItemDrop.ItemData.SharedData shared = item.m_shared;
            // Capacity is the empty slots times the max stack plus free room in existing stacks.
            // For example, 2 empty slots with a max stack of 50 and 20 free in a partial stack
            // gives 120.
            int capacity = inventory.GetEmptySlots() * shared.m_maxStackSize + inventory.FindFreeStackSpace(shared.m_name, item.m_worldLevel);
            int amount = Mathf.Min(requested, capacity);
            if (amount <= 0) return 0;
            ItemDrop.ItemData copy = item.Clone();
            copy.m_stack = amount;
            copy.m_equipped = false;
            int before = inventory.CountItems(shared.m_name, item.m_quality, false);
            // If AddItem reports failure, the change in count gives the number actually added, so
            // partial adds are still reported.
            return inventory.AddItem(copy) ? amount : inventory.CountItems(shared.m_name, item.m_quality, false) - before;
        }
    }
}
