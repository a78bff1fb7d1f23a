/*
 * Builds effect prefabs at runtime and plays them through two Harmony patches: a smoke, spark and
 * sound report for each listed gun, replacement reload sounds for some weapons, and two impact
 * effect lists. Build creates every template under the given holder and fills the lookup tables
 * that PlayShot and ReplaceReloadSound read, so shots and reloads fall back to vanilla behaviour
 * until Build has run. Shot and impact templates get a ZNetView and are collected in Prefabs,
 * which callers read through NetworkPrefabs. Reload templates are local only.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    /// <summary>
    /// Replacement shot, reload and impact effects for handheld guns.
    /// </summary>
    internal static class HandheldFeedback
    {
        /// <summary>
        /// Per-gun tuning: the sound prefab name, its pitch and volume, the maximum smoke particle
        /// size, the cone angle in degrees shared by the smoke and spark bursts, and the spark
        /// count.
        /// </summary>
        private sealed class Report
        {
            public readonly string Sound;
            public readonly float Pitch, Volume, Smoke, Cone;
            public readonly int Sparks;
            public Report(string Sound, float Pitch, float Volume, float Smoke, float Cone, int Sparks) { this.Sound = Sound; this.Pitch = Pitch; this.Volume = Volume; this.Smoke = Smoke; this.Cone = Cone; this.Sparks = Sparks; }
        }

        /// <summary>
        /// Keys must equal a weapon's drop prefab name, because PlayShot looks guns up by that
        /// name. Build turns each entry into one "&lt;key&gt;_report" template.
        /// </summary>
        private static readonly Dictionary<string, Report> Reports = new Dictionary<string, Report>
        {
            ["solrenia_bronze_handcannon"] = new Report("sfx_bombdynamite_explosion", .94f, .82f, .33f, 25f, 9),
            ["solrenia_iron_flintlock"] = new Report("sfx_firework_explode", .89f, .63f, .30f, 18f, 7),
            ["solrenia_iron_blunderbuss"] = new Report("sfx_bombdynamite_explosion", 1.12f, .76f, .39f, 29f, 13),
            ["solrenia_silver_revolver"] = new Report("sfx_firework_explode", 1.28f, .44f, .15f, 17f, 5),
            ["solrenia_silver_breechloading_rifle"] = new Report("sfx_firework_explode", 1.15f, .61f, .21f, 12f, 7)
        };
        /// <summary>
        /// Each list wraps a single enabled impact prefab. Both stay null until Build has run.
        /// </summary>
        internal static EffectList BallImpact { get; private set; }
        internal static EffectList PelletImpact { get; private set; }
        private static readonly Dictionary<string, GameObject> ShotEffects = new Dictionary<string, GameObject>();
        /// <summary>
        /// Reload tables are keyed by the stable hash of the weapon id rather than the name, so
        /// remote players can be matched against the integer item hashes stored in their ZDO.
        /// </summary>
        private static readonly Dictionary<int, GameObject> ReloadStart = new Dictionary<int, GameObject>(), ReloadFinish = new Dictionary<int, GameObject>();
        /// <summary>
        /// Holds only networked templates. Its count also serves as Build's already-built flag.
        /// </summary>
        private static readonly List<GameObject> Prefabs = new List<GameObject>();
        internal static IEnumerable<GameObject> NetworkPrefabs { get { return Prefabs; } }

        internal static void Apply(Harmony harmony)
        {
            // The postfix adds effects after the vanilla projectile code has run.
            harmony.Patch(AccessTools.Method(typeof(Attack), "ProjectileAttackTriggered"), postfix: new HarmonyMethod(typeof(HandheldFeedback), nameof(PlayShot)));
            // The prefix returns false once it spawns a replacement, which skips the vanilla
            // Effect so the stock reload sound does not play as well.
            harmony.Patch(AccessTools.Method(typeof(AnimationEffect), "Effect"), prefix: new HarmonyMethod(typeof(HandheldFeedback), nameof(ReplaceReloadSound)));
        }

        /// <summary>
        /// Later calls return at the first line, because the first call always adds at least one
        /// networked shot template.
        /// </summary>
        internal static void Build(ZNetScene scene, Transform holder)
        {
            if (Prefabs.Count > 0) return;
            // Materials are borrowed from vanilla effect prefabs by exact material name. A missing
            // material is null, and every burst that needs it is then skipped.
            Material powder = ParticleMaterial(scene.GetPrefab("vfx_FireballHit"), "smoke");
            Material sparks = ParticleMaterial(scene.GetPrefab("vfx_HitSparks"), "gnista");
            Material dust = ParticleMaterial(scene.GetPrefab("vfx_clubhit"), "dust_particle");
            foreach (KeyValuePair<string, Report> item in Reports)
            {
                Report report = item.Value;
                GameObject effect = CreateEffect(holder, item.Key + "_report", 2.1f);
                // Falls back through two other vanilla sounds if the listed prefab is absent.
                // AddSound adds nothing if all three are missing.
                GameObject sound = scene.GetPrefab(report.Sound) ?? scene.GetPrefab("sfx_staff_grenade_cast") ?? scene.GetPrefab("sfx_club_hit");
                // A spread of 54 makes AddSound pick the larger 3.4 minimum distance.
                AddSound(effect, sound, report.Pitch, report.Volume, 54f);
                if (powder) AddBurst(effect, "Powder smoke", powder, report.Smoke, report.Cone, 12, new Color(.58f, .54f, .48f, .88f), .59f, 2.6f, false);
                // Sparks use the glowing path: positive gravity so they fall, and a size curve
                // that shrinks them.
                if (sparks) AddBurst(effect, "Powder sparks", sparks, .043f, report.Cone, report.Sparks, new Color(1f, .55f, .26f, .88f), .095f, 6.1f, true);
                ShotEffects.Add(item.Key, effect);
            }

            GameObject reloadSound = scene.GetPrefab("sfx_grapplinghook_reload");
            // Reload templates are not networked. They are registered only if AddSound actually
            // attached a ZSFX, so a missing sound prefab leaves that weapon on its vanilla reload
            // sound. A duplicate id would throw in Dictionary.Add.
            void AddReload(string id, float startPitch, float startVolume, GameObject latchSound, float endPitch, float endVolume)
            {
                GameObject start = CreateEffect(holder, id + "_reload_start", 1.5f, false), finish = CreateEffect(holder, id + "_reload_finish", 1.5f, false);
                AddSound(start, reloadSound, startPitch, startVolume, 22f);
                AddSound(finish, latchSound, endPitch, endVolume, 17f);
                if (start.GetComponentInChildren<ZSFX>(true)) ReloadStart.Add(id.GetStableHashCode(), start);
                if (finish.GetComponentInChildren<ZSFX>(true)) ReloadFinish.Add(id.GetStableHashCode(), finish);
            }
            GameObject metalLatch = scene.GetPrefab("sfx_build_hammer_metal"), timberLatch = scene.GetPrefab("sfx_build_hammer_wood");
            AddReload("solrenia_flint_light_repeater", 1.07f, .56f, timberLatch, 1.30f, .37f);
            AddReload("solrenia_bronze_repeating_crossbow", .96f, .64f, metalLatch, 1.13f, .47f);
            AddReload("solrenia_iron_blunderbuss", .83f, .42f, timberLatch, .89f, .33f);
            AddReload("solrenia_silver_breechloading_rifle", 1.18f, .53f, metalLatch, 1.34f, .45f);

            // Both impact templates are networked, unlike the reload ones.
            GameObject ball = CreateEffect(holder, "solrenia_handheld_ball_impact", 1.35f), pellet = CreateEffect(holder, "solrenia_handheld_pellet_impact", 1.15f);
            if (dust)
            {
                AddBurst(ball, "Impact dust", dust, .23f, 70f, 7, new Color(.67f, .59f, .46f, .81f), .31f, 2f, false);
                AddBurst(pellet, "Pellet dust", dust, .13f, 65f, 4, new Color(.70f, .62f, .48f, .72f), .25f, 1.75f, false);
            }
            AddSound(ball, scene.GetPrefab("sfx_club_hit"), 1.19f, .45f, 25f);
            // The last argument caps pellet hits at two overlapping sources, so a spread of many
            // pellets does not stack many sounds.
            AddSound(pellet, scene.GetPrefab("sfx_club_hit"), 1.38f, .30f, 20f, 2);
            BallImpact = Effects(ball); PelletImpact = Effects(pellet);
        }

        /// <summary>
        /// Wraps one prefab as a single enabled entry of a fresh EffectList.
        /// </summary>
        private static EffectList Effects(GameObject prefab)
        {
            EffectList result = new EffectList();
            result.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = prefab, m_enabled = true } };
            return result;
        }

        /// <summary>
        /// The object stays inactive while components are added and is activated only at the end.
        /// TimedDestruction is set to start on Awake, so each activated copy destroys itself after
        /// lifetime seconds and takes ownership first if needed.
        /// </summary>
        private static GameObject CreateEffect(Transform holder, string name, float lifetime, bool networked = true)
        {
            GameObject effect = new GameObject(name); effect.SetActive(false); effect.transform.SetParent(holder, false);
            if (networked) { effect.AddComponent<ZNetView>(); Prefabs.Add(effect); }
            TimedDestruction timeout = effect.AddComponent<TimedDestruction>(); timeout.m_timeout = lifetime; timeout.m_triggerOnAwake = true; timeout.m_forceTakeOwnershipAndDestroy = true; effect.SetActive(true);
            return effect;
        }
        /// <summary>
        /// Searches every particle renderer, inactive ones included, and returns the first non-null
        /// shared material whose name matches exactly. The result is null for a null prefab or when
        /// nothing matches.
        /// </summary>
        private static Material ParticleMaterial(GameObject prefab, string material) { return prefab == null ? null : prefab.GetComponentsInChildren<ParticleSystemRenderer>(true).Select(renderer => renderer.sharedMaterial).FirstOrDefault(entry => entry != null && entry.name == material); }
        /// <summary>
        /// Emits one non-looping burst of count particles at time zero, with no continuous rate.
        /// For the shot smoke (size .33, lifetime .59) particles start .18–.33 in size and live
        /// .31–.59 s. The cone radius is min(.055, .33*.22=.073) = .055.
        /// </summary>
        private static void AddBurst(GameObject parent, string name, Material material, float size, float cone, int count, Color color, float lifetime, float speed, bool glowing)
        {
            GameObject child = new GameObject(name); child.transform.SetParent(parent.transform, false);
            ParticleSystem system = child.AddComponent<ParticleSystem>();
            ParticleSystem.MainModule main = system.main; main.duration = lifetime; main.loop = false; main.playOnAwake = true; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.startLifetime = new ParticleSystem.MinMaxCurve(lifetime * .52f, lifetime); main.startSize = new ParticleSystem.MinMaxCurve(size * .55f, size); main.startSpeed = new ParticleSystem.MinMaxCurve(speed * .33f, speed); main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f); main.startColor = color; main.gravityModifier = new ParticleSystem.MinMaxCurve(glowing ? .45f : -.1f);
            ParticleSystem.EmissionModule emission = system.emission; emission.rateOverTime = new ParticleSystem.MinMaxCurve(0f); emission.SetBursts(new[] { new ParticleSystem.Burst(0f, count) });
            ParticleSystem.ShapeModule shape = system.shape; shape.shapeType = ParticleSystemShapeType.Cone; shape.angle = cone; shape.radius = Mathf.Min(.055f, size * .22f); shape.radiusThickness = 1f;
            // Colour stays white, so tint comes only from startColor. Alpha falls from 1 to .76 by
            // 30% of life, then to 0.
            ParticleSystem.ColorOverLifetimeModule colour = system.colorOverLifetime; colour.enabled = true; Gradient gradient = new Gradient(); gradient.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) }, new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(.76f, .30f), new GradientAlphaKey(0, 1) }); colour.color = gradient;
            // Glowing particles shrink from .9 to .23 of their start size. Smoke grows from .48 to
            // 1.32.
            ParticleSystem.SizeOverLifetimeModule grow = system.sizeOverLifetime; grow.enabled = true; grow.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(new Keyframe(0, glowing ? .9f : .48f), new Keyframe(1, glowing ? .23f : 1.32f)));
            child.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        }
        /// <summary>
        /// Takes the non-null clips of the reference's ZSFX, or else the single clip of its
        /// AudioSource. It returns without creating a child when there are none, including when
        /// reference is null.
        /// </summary>
        private static void AddSound(GameObject effect, GameObject reference, float pitch, float volume, float spread, int maxConcurrent = 0)
        {
            ZSFX zsfx = reference?.GetComponentInChildren<ZSFX>(true); AudioSource source = zsfx?.GetComponent<AudioSource>() ?? reference?.GetComponentInChildren<AudioSource>(true);
            AudioClip[] clips = zsfx?.m_audioClips?.Where(clip => clip != null).ToArray()?.Length > 0 ? zsfx.m_audioClips.Where(clip => clip != null).ToArray() : (source?.clip ? new[] { source.clip } : null);
            if (clips == null) return;
            GameObject child = new GameObject("Valheim " + reference.name); child.transform.SetParent(effect.transform, false);
            // maxDistance equals spread. Only spreads of 50 or more, which here means the 54 used
            // for shot reports, get the 3.4 minimum distance.
            AudioSource audio = child.AddComponent<AudioSource>(); audio.playOnAwake = false; audio.outputAudioMixerGroup = source?.outputAudioMixerGroup; audio.spatialBlend = 1f; audio.rolloffMode = AudioRolloffMode.Logarithmic; audio.minDistance = spread >= 50f ? 3.4f : 1.4f; audio.maxDistance = spread; audio.dopplerLevel = 0f; audio.reverbZoneMix = .85f;
            // Pitch varies ±3% and volume 92–100%. For example, pitch .94 gives .912–.968.
            ZSFX player = child.AddComponent<ZSFX>(); player.m_audioClips = clips; player.m_minPitch = pitch * .97f; player.m_maxPitch = pitch * 1.03f; player.m_minVol = volume * .92f; player.m_maxVol = volume; player.m_hash = effect.name.GetStableHashCode(); player.m_maxConcurrentSources = maxConcurrent;
        }
        /// <summary>
        /// Harmony fills the triple-underscore parameters from the Attack instance's private fields
        /// of those names. Weapons whose drop prefab name is not in ShotEffects get only vanilla
        /// behaviour.
        /// </summary>
        private static void PlayShot(ItemDrop.ItemData ___m_weapon, Humanoid ___m_character)
        {
            string id = ___m_weapon?.m_dropPrefab?.name;
            if (id == null || !ShotEffects.TryGetValue(id, out GameObject prefab)) return;
            Transform muzzle = Utils.FindChild(___m_character.GetVisual().transform, "Field Artillery muzzle");
            // Without a child named "Field Artillery muzzle" in the visual, the effect spawns .68
            // units ahead of the eye point.
            Vector3 position = muzzle ? muzzle.position : ___m_character.GetEyePoint() + ___m_character.transform.forward * .68f;
            Vector3 direction = ___m_character.GetAimDir(position);
            // Facing the aim direction points the burst cones forward along the shot.
            Object.Instantiate(prefab, position, Quaternion.LookRotation(direction));
        }
        /// <summary>
        /// Acts only on animation events whose object parameter is named sfx_reload_start or
        /// sfx_reload_done. Every failed lookup returns true, which leaves the vanilla effect in
        /// place.
        /// </summary>
        private static bool ReplaceReloadSound(AnimationEffect __instance, AnimationEvent e)
        {
            Dictionary<int, GameObject> effects;
            switch (e.objectReferenceParameter?.name)
            {
                case "sfx_reload_start": effects = ReloadStart; break;
                case "sfx_reload_done": effects = ReloadFinish; break;
                default: return true;
            }
            Player player = __instance.GetComponentInParent<Player>(); if (player == null) return true;
            ZNetView network = player.GetComponent<ZNetView>(); if (network == null || !network.IsValid()) return true;
            GameObject effect;
            if (network.IsOwner())
            {
                // With no weapon equipped the hash is 0, which matches no entry unless a weapon id
                // happens to hash to 0.
                int hash = player.GetCurrentWeapon()?.m_dropPrefab?.name.GetStableHashCode() ?? 0;
                if (!effects.TryGetValue(hash, out effect)) return true;
            }
            else
            {
                // Remote characters have no local weapon object, so the right-hand item hash is
                // tried first, then the left.
                ZDO data = network.GetZDO();
                if (!effects.TryGetValue(data.GetInt(ZDOVars.s_rightItem), out effect) && !effects.TryGetValue(data.GetInt(ZDOVars.s_leftItem), out effect)) return true;
            }
            // The spawn point is the child named by the event's string parameter, else the effect
            // root, else this object.
            Transform point = string.IsNullOrEmpty(e.stringParameter) ? null : Utils.FindChild(__instance.transform, e.stringParameter);
            point = point ?? __instance.m_effectRoot ?? __instance.transform;
            Object.Instantiate(effect, point.position, point.rotation);
            return false;
        }
    }
}
