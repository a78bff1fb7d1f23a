/*
 * Adds eight handheld crossbows and guns, plus a bolt magazine, to the item database through
 * Harmony patches. It also tracks how many shots a repeating weapon has left in each item's custom
 * data. Apply installs the patches. The ObjectDB and ZNetScene postfixes clone stock arbalest,
 * wood and projectile prefabs into an inactive holder, cache them in Prefabs and Recipes, and add
 * them to each database they see, so repeat calls reuse one set of objects. Loading patches spend
 * a magazine and fill the chamber count, and attack patches lower it per shot. RecordShot and
 * KeepChamberReady share a per-player ShotState so a weapon with rounds left stays loaded.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Solrenia.FieldArtillery
{
    internal static class HandheldArsenal
    {
        /// <summary>
        /// Category strings that MakeAmmo writes onto ammo items and Build writes onto weapons, so
        /// a weapon and its ammo carry the same value.
        /// </summary>
        private const string BoltAmmo = "FieldArtillery bolts";
        private const string LightAmmo = "FieldArtillery light ammo";
        private const string HeavyAmmo = "FieldArtillery heavy ammo";
        /// <summary>
        /// Serves both as the magazine prefab id and as the Ammo marker of the two repeaters; Build
        /// clears the ammo type for those weapons, so their loading goes through the magazine
        /// patches instead.
        /// </summary>
        private const string Magazine = "solrenia_flint_bolt_magazine";
        private const string Revolver = "solrenia_silver_revolver";
        /// <summary>
        /// Custom-data keys for the chamber count: the revolver uses its own key, and every other
        /// multi-shot weapon uses the magazine key.
        /// </summary>
        private const string RevolverRounds = "solrenia.fieldartillery.revolver.rounds";
        private const string MagazineRounds = "solrenia.fieldartillery.magazine.rounds";
        private const int MagazineCapacity = 20;
        /// <summary>
        /// Set by Apply before any patch is installed, then used for icons, meshes, art and prefab
        /// registration.
        /// </summary>
        private static Gunworks.IModHost host;
        /// <summary>
        /// Inactive, persistent parent of every cloned prefab, created lazily by EnsureHolder.
        /// </summary>
        private static Transform holder;
        /// <summary>
        /// Bound to the private SetWeaponLoaded so ReadyExistingChambers can mark a weapon loaded
        /// without a reload.
        /// </summary>
        private static Action<Player, ItemDrop.ItemData> setLoaded;
        /// <summary>
        /// Built together by EnsureBullet; both stay null until a scene holding the stock
        /// black-metal bolt projectile is seen.
        /// </summary>
        private static GameObject bulletPrefab;
        private static GameObject pelletPrefab;
        private static Action<ObjectDB> updateRegisters;
        /// <summary>
        /// After Damage the values are push, reload time, projectile speed, spread and projectile
        /// lifetime, then cost, then the optional capacity, projectile count and stamina (defaults
        /// 1, 1 and 9). The light repeater, for example, holds 20 shots, fires one projectile and
        /// costs 4 stamina.
        /// </summary>
        private static readonly Weapon[] Weapons =
        {
            new("solrenia_flint_hunting_crossbow", "hunting-crossbow", "Flint Hunting Crossbow", "A simple hunting crossbow. Uses Flint or Bronze Bolts.", "piece_workbench", BoltAmmo, new HitData.DamageTypes { m_pierce = 65f }, 11f, 2.5f, 55f, 0.45f, 4f, new[] { ("Wood", 16), ("Flint", 6), ("LeatherScraps", 3) }),
            new("solrenia_flint_light_repeater", "flint-light-repeater", "Flint Light Repeating Crossbow", "A light crossbow. One Flint Bolt Magazine loads 20 low-damage shots.", "piece_workbench", Magazine, new HitData.DamageTypes { m_pierce = 14f }, 4f, 3.8f, 53f, 1.65f, 3f, new[] { ("Wood", 18), ("Flint", 10), ("LeatherScraps", 4), ("Resin", 4) }, MagazineCapacity, 1, 4f),
            new("solrenia_bronze_handcannon", "bronze-handcannon", "Bronze Hand Cannon", "A short-range shot with heavy blunt damage and strong knockback. Uses Heavy Ammo.", "forge", HeavyAmmo, new HitData.DamageTypes { m_blunt = 235f }, 88f, 3.25f, 37f, 2.3f, 0.53f, new[] { ("Bronze", 10), ("Wood", 8), ("LeatherScraps", 4) }),
            new("solrenia_bronze_repeating_crossbow", "bronze-repeating-crossbow", "Bronze Repeating Crossbow", "A reinforced crossbow. One Flint Bolt Magazine loads 20 shots.", "forge", Magazine, new HitData.DamageTypes { m_pierce = 34f }, 8f, 3.35f, 66f, 0.85f, 3.4f, new[] { ("Bronze", 12), ("FineWood", 12), ("LeatherScraps", 4) }, MagazineCapacity, 1, 5f),
            new("solrenia_iron_flintlock", "iron-flintlock", "Iron Flintlock Musket", "A deliberate long gun with a slow reload. Uses Light Ammo.", "forge", LightAmmo, new HitData.DamageTypes { m_pierce = 185f }, 17f, 3.7f, 88f, 0.55f, 3.4f, new[] { ("Iron", 14), ("RoundLog", 8), ("Flint", 4) }),
            new("solrenia_iron_blunderbuss", "iron-blunderbuss", "Iron Blunderbuss", "Fires six pellets in a wide spread at close range. Uses one Heavy Ammo per shot.", "forge", HeavyAmmo, new HitData.DamageTypes { m_pierce = 42f }, 8f, 3.8f, 60f, 12f, 0.31f, new[] { ("Iron", 14), ("RoundLog", 6), ("LeatherScraps", 5) }, 1, 6),
            new(Revolver, "silver-revolver", "Silver Percussion Revolver", "A quick sidearm with six shots per reload. Each shot uses Light Ammo.", "forge", LightAmmo, new HitData.DamageTypes { m_pierce = 70f }, 12f, 3.15f, 69f, 1.7f, 1.1f, new[] { ("Silver", 12), ("Iron", 6), ("FineWood", 4) }, 6, 1, 4.5f),
            new("solrenia_silver_breechloading_rifle", "silver-breechloading-rifle", "Silver Breechloading Rifle", "An accurate single-shot rifle with a quick reload. Uses Light Ammo.", "forge", LightAmmo, new HitData.DamageTypes { m_pierce = 215f }, 18f, 2.15f, 96f, 0.32f, 3.4f, new[] { ("Silver", 15), ("Iron", 8), ("FineWood", 10) })
        };
        /// <summary>
        /// Keyed by display name, because FindWeapon matches items through m_shared.m_name, which
        /// Build sets to Name; the names must stay distinct or ToDictionary throws during static
        /// initialization.
        /// </summary>
        private static readonly Dictionary<string, Weapon> WeaponByName = Weapons.ToDictionary(weapon => weapon.Name, weapon => weapon);
        private static readonly (string Item, int Amount)[] MagazineCost = { ("Wood", 10), ("Flint", 10), ("Feathers", 4), ("Resin", 2) };
        /// <summary>
        /// Holds built prefabs by id so every ObjectDB instance gets the same objects and nothing
        /// is cloned twice.
        /// </summary>
        private static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();
        private static readonly Dictionary<string, Recipe> Recipes = new Dictionary<string, Recipe>();
        /// <summary>
        /// Weak keys let a Player be collected without this table keeping it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, ShotState> Shots = new ConditionalWeakTable<Player, ShotState>();

        /// <summary>
        /// The delegates are bound before patching. Postfixes use Priority.Last, so they run after
        /// other postfixes on the same methods.
        /// </summary>
        public static void Apply(string id, Gunworks.IModHost modHost)
        {
            host = modHost;
            updateRegisters = AccessTools.MethodDelegate<Action<ObjectDB>>(AccessTools.Method(typeof(ObjectDB), "UpdateRegisters"));
            var harmony = new Harmony(id);
            void Post(Type type, string name, string method) =>
                harmony.Patch(AccessTools.Method(type, name), postfix: new HarmonyMethod(typeof(HandheldArsenal), method) { priority = Priority.Last });
            void Prefix(Type type, string name, string method) =>
                harmony.Patch(AccessTools.Method(type, name), prefix: new HarmonyMethod(typeof(HandheldArsenal), method));

            setLoaded = AccessTools.MethodDelegate<Action<Player, ItemDrop.ItemData>>(
                AccessTools.Method(typeof(Player), "SetWeaponLoaded"));
            Post(typeof(ObjectDB), "Awake", nameof(RegisterItems));
            Post(typeof(ObjectDB), "CopyOtherDB", nameof(RegisterItems));
            Post(typeof(ZNetScene), "Awake", nameof(RegisterScene));
            // SetWeaponLoaded also gets SpendMagazine as a prefix: the prefix takes a magazine,
            // the original marks the weapon loaded, and this postfix then fills the chambers.
            Post(typeof(Player), "SetWeaponLoaded", nameof(FillChambers));
            HandheldFeedback.Apply(harmony);
            Post(typeof(Projectile), "Setup", nameof(SetProjectileLifetime));
            // Only the six-parameter static tooltip overload is patched; ShowMagazineRounds binds
            // its crafting and appending arguments by name.
            harmony.Patch(AccessTools.Method(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) }),
                postfix: new HarmonyMethod(typeof(HandheldArsenal), nameof(ShowMagazineRounds)));
            Prefix(typeof(Player), "SetWeaponLoaded", nameof(SpendMagazine));
            Prefix(typeof(Attack), "UseAmmo", nameof(RequireMagazineRound));
            Prefix(typeof(Attack), "ProjectileAttackTriggered", nameof(RecordShot));
            Prefix(typeof(Player), "ResetLoadedWeapon", nameof(KeepChamberReady));
            Prefix(typeof(Player), "UpdateWeaponLoading", nameof(ReadyExistingChambers));
        }

        /// <summary>
        /// The projectiles are built first so that the RegisterItems call below can give the guns
        /// the ball and pellet prefabs, which an ObjectDB.Awake that ran before any scene could
        /// not.
        /// </summary>
        private static void RegisterScene(ZNetScene __instance)
        {
            EnsureBullet(__instance);
            if (ObjectDB.instance != null) RegisterItems(ObjectDB.instance);
            RegisterNetwork(__instance);
        }

        private static void RegisterItems(ObjectDB __instance)
        {
            // Weapons are cloned from the crossbow arbalest, falling back to the Arbalest id, and
            // the Hammer's build list supplies the crafting stations. If either is missing,
            // nothing is registered on this call and a later call retries.
            var template = __instance.GetItemPrefab("CrossbowArbalest") ?? __instance.GetItemPrefab("Arbalest");
            var hammer = __instance.GetItemPrefab("Hammer");
            if (template == null || hammer == null) return;
            if (ZNetScene.instance != null) EnsureBullet(ZNetScene.instance);
            var stations = hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;
            foreach (var weapon in Weapons)
            {
                // Each weapon is built once per id; later databases receive the cached prefab.
                if (!Prefabs.TryGetValue(weapon.Id, out var item))
                {
                    item = Build(__instance, template, weapon);
                    Prefabs.Add(weapon.Id, item);
                }
                if (!__instance.m_items.Contains(item)) __instance.m_items.Add(item);
                var data = item.GetComponent<ItemDrop>().m_itemData;
                // Magazine weapons take the iron bolt's projectile, when that item exists, because
                // their ammo type is left empty.
                if (weapon.Ammo == Magazine)
                {
                    if (__instance.GetItemPrefab("BoltIron")?.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile is { } stockBolt)
                        data.m_shared.m_attack.m_attackProjectile = stockBolt;
                }
                else if (!weapon.IsCrossbow && bulletPrefab != null)
                {
                    // The blunderbuss, the only weapon with more than one projectile (6), gets the
                    // smaller pellet. Trigger effects are cut down to the camera shake; filtering
                    // again on a later call gives the same result.
                    data.m_shared.m_attack.m_attackProjectile = weapon.Projectiles > 1 ? pelletPrefab : bulletPrefab;
                    data.m_shared.m_triggerEffect = new EffectList
                    {
                        m_effectPrefabs = data.m_shared.m_triggerEffect.m_effectPrefabs
                            .Where(effect => effect.m_prefab?.name == "fx_swing_camshake").ToArray()
                    };
                }
                RegisterRecipe(__instance, item, weapon.Station, weapon.Cost, stations);
            }

            var wood = __instance.GetItemPrefab("Wood");
            if (wood != null)
            {
                if (!Prefabs.TryGetValue(Magazine, out var magazine))
                {
                    magazine = CloneItem(wood, Magazine, out var shared);
                    shared.m_name = "Flint Bolt Magazine";
                    shared.m_description = "A twenty-bolt cylinder used by both repeating crossbows. One magazine is consumed when a reload finishes.";
                    shared.m_weight = 0.8f;
                    shared.m_maxStackSize = MagazineCapacity;
                    shared.m_icons = new[] { Gunworks.Files.Icon(host, "flint-bolt-magazine") };
                    HandheldArt.BuildMagazine(__instance, host, magazine);
                    Prefabs.Add(Magazine, magazine);
                }
                if (!__instance.m_items.Contains(magazine)) __instance.m_items.Add(magazine);
                RegisterRecipe(__instance, magazine, "piece_workbench", MagazineCost, stations);
            }
            // Refreshes the database's lookup registers after the additions above, before MakeAmmo
            // looks items up by id.
            updateRegisters(__instance);
            // "solrenia_light_ammo" is the Flint Bolt; the Light Ammo that the guns take is the Maxim's belt.
            MakeAmmo(__instance, "solrenia_light_ammo", BoltAmmo);
            MakeAmmo(__instance, "solrenia_bronze_bolt", BoltAmmo);
            MakeAmmo(__instance, "bf_maxim_belt", LightAmmo);
            MakeAmmo(__instance, "solrenia_heavy_ammo", HeavyAmmo);
            if (ZNetScene.instance != null) RegisterNetwork(ZNetScene.instance);
        }

        /// <summary>
        /// A recipe is cached only once its station and every resource item resolve. If either is
        /// missing, the method returns without caching, so a later database can try again; for
        /// example, if Resin isn't found, the light repeater gets no recipe on this pass.
        /// </summary>
        internal static void RegisterRecipe(ObjectDB db, GameObject item, string stationName, (string Item, int Amount)[] cost, List<GameObject> stations, int stationLevel = 1)
        {
            if (!Recipes.TryGetValue(item.name, out var recipe))
            {
                var station = stations.Find(piece => piece.name == stationName)?.GetComponent<CraftingStation>();
                var resources = cost.Select(entry => new Piece.Requirement
                {
                    m_resItem = db.GetItemPrefab(entry.Item)?.GetComponent<ItemDrop>(),
                    m_amount = entry.Amount,
                    m_recover = true
                }).ToArray();
                if (station == null || resources.Any(resource => resource.m_resItem == null)) return;
                recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + item.name;
                recipe.m_item = item.GetComponent<ItemDrop>();
                recipe.m_amount = 1;
                recipe.m_minStationLevel = stationLevel;
                recipe.m_craftingStation = station;
                recipe.m_resources = resources;
                Recipes.Add(item.name, recipe);
            }
            // The cached recipe is added to each database once, whichever instance it was built
            // with.
            if (!db.m_recipes.Contains(recipe)) db.m_recipes.Add(recipe);
        }

        /// <summary>
        /// Retypes an existing item, if present, as ammo of the given category and zeroes its own
        /// damage. Bolts keep their attack settings, while the other categories get a fresh Attack
        /// that drops whatever settings they had.
        /// </summary>
        private static void MakeAmmo(ObjectDB db, string id, string category)
        {
            var item = db.GetItemPrefab(id);
            if (item == null) return;
            var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Ammo;
            shared.m_ammoType = category;
            shared.m_damages = default;
            if (category != BoltAmmo) shared.m_attack = new Attack();
        }

        internal static void RefreshItems(ObjectDB db) => updateRegisters(db);

        /// <summary>
        /// The clone sits under the inactive holder, so it stays inactive. SharedData is copied
        /// shallowly through the protected MemberwiseClone, so edits such as the name leave the
        /// template alone, but reference fields like m_attack still point at the template's
        /// objects; Build clones m_attack for that reason. m_dropPrefab is pointed at the clone
        /// itself.
        /// </summary>
        internal static GameObject CloneItem(GameObject template, string id, out ItemDrop.ItemData.SharedData shared)
        {
            EnsureHolder();
            var item = UnityEngine.Object.Instantiate(template, holder, false);
            item.name = id;
            var data = item.GetComponent<ItemDrop>().m_itemData;
            shared = (ItemDrop.ItemData.SharedData)AccessTools.Method(typeof(object), nameof(MemberwiseClone)).Invoke(data.m_shared, null);
            data.m_shared = shared;
            data.m_dropPrefab = item;
            return item;
        }

        private static GameObject Build(ObjectDB db, GameObject template, Weapon weapon)
        {
            var item = CloneItem(template, weapon.Id, out var shared);
            shared.m_name = weapon.Name;
            shared.m_description = weapon.Detail;
            shared.m_maxQuality = 1;
            // Magazine weapons get an empty ammo type; their shots are counted by the chamber
            // patches instead.
            shared.m_ammoType = weapon.Ammo == Magazine ? "" : weapon.Ammo;
            shared.m_icons = new[] { Gunworks.Files.Icon(host, weapon.Art) };
            shared.m_damages = weapon.Damage;
            shared.m_damagesPerLevel = default;
            shared.m_attackForce = weapon.Push;
            // The revolver equips in 0.22 s; every other weapon takes 0.6 s.
            shared.m_equipDuration = weapon.Id == Revolver ? 0.22f : 0.6f;
            shared.m_attack = shared.m_attack.Clone();
            shared.m_attack.m_requiresReload = true;
            shared.m_attack.m_reloadTime = weapon.Reload;
            shared.m_attack.m_projectileVel = weapon.Speed;
            shared.m_attack.m_projectileAccuracy = weapon.Spread;
            shared.m_attack.m_skillAccuracy = false;
            shared.m_attack.m_attackStamina = weapon.Stamina;
            shared.m_attack.m_damageMultiplier = 1;
            shared.m_attack.m_projectiles = weapon.Projectiles;
            HandheldArt.Build(db, host, item, weapon.Art, weapon.IsCrossbow);
            return item;
        }

        /// <summary>
        /// DontDestroyOnLoad keeps the templates across scene loads, and the inactive parent keeps
        /// the clones from running as live objects.
        /// </summary>
        private static void EnsureHolder()
        {
            if (holder != null) return;
            var holding = new GameObject("Field Artillery handheld prefabs");
            holding.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holding);
            holder = holding.transform;
        }

        /// <summary>
        /// Runs once, and assigns both ball prefabs together, so a non-null bulletPrefab means
        /// pelletPrefab is set too. Without the stock projectile it returns early, and guns keep
        /// the arbalest projectile until a later scene supplies it.
        /// </summary>
        private static void EnsureBullet(ZNetScene scene)
        {
            if (bulletPrefab != null) return;
            var stock = scene.GetPrefab("arbalest_projectile_blackmetal");
            if (stock == null) return;
            EnsureHolder();
            // HandheldFeedback.Build runs first because its BallImpact and PelletImpact lists are
            // passed in next.
            HandheldFeedback.Build(scene, holder);
            bulletPrefab = BuildBall(stock, "solrenia_handheld_ball_projectile", 0.29f, HandheldFeedback.BallImpact, false);
            pelletPrefab = BuildBall(stock, "solrenia_handheld_pellet_projectile", 0.16f, HandheldFeedback.PelletImpact, true);
        }

        /// <summary>
        /// Copies the stock projectile and replaces its look. The first mesh material is kept for
        /// the new ball mesh, every original renderer is hidden, and the ball serves as both the
        /// visual and the part hidden on hit. The projectile doesn't stay after any hit. Pellets
        /// use scale 0.16 instead of 0.29, and a trail that is smaller, shorter-lived and fainter
        /// (alpha 0.35 vs 0.48).
        /// </summary>
        private static GameObject BuildBall(GameObject stock, string id, float scale, EffectList impact, bool pellet)
        {
            var projectile = UnityEngine.Object.Instantiate(stock, holder, false);
            projectile.name = id;
            var renderers = projectile.GetComponentsInChildren<Renderer>(true);
            var material = renderers.OfType<MeshRenderer>().FirstOrDefault(r => r.sharedMaterial != null)?.sharedMaterial;
            foreach (var renderer in renderers) renderer.enabled = false;
            var visual = AddMesh(projectile.transform, "heavy-ammo", material, scale);
            var naturalProjectile = projectile.GetComponent<Projectile>();
            naturalProjectile.m_hitEffects = impact;
            naturalProjectile.m_hideOnHit = visual;
            naturalProjectile.m_visual = visual;
            naturalProjectile.m_stayAfterHitStatic = false;
            naturalProjectile.m_stayAfterHitDynamic = false;
            var trail = projectile.GetComponentsInChildren<ParticleSystem>(true).FirstOrDefault(p => p.name == "trail");
            if (trail != null)
            {
                var main = trail.main;
                main.startSize = new ParticleSystem.MinMaxCurve(pellet ? 0.025f : 0.038f, pellet ? 0.044f : 0.067f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(0.045f, pellet ? 0.078f : 0.115f);
                main.startColor = new Color(0.75f, 0.64f, 0.48f, pellet ? 0.35f : 0.48f);
                // The trail's renderer is switched back on because the loop above hid every
                // renderer, this one included.
                trail.GetComponent<ParticleSystemRenderer>().enabled = true;
            }
            return projectile;
        }

        /// <summary>
        /// The child inherits the parent's layer and gets one material per mesh slot, each derived
        /// from source by Material.
        /// </summary>
        private static GameObject AddMesh(Transform parent, string file, Material source, float scale)
        {
            var model = Gunworks.Files.Mesh(host, file);
            var item = new GameObject("Field Artillery " + file) { layer = parent.gameObject.layer };
            item.transform.SetParent(parent, false);
            item.transform.localScale = Vector3.one * scale;
            item.AddComponent<MeshFilter>().sharedMesh = model.mesh;
            item.AddComponent<MeshRenderer>().sharedMaterials = model.slots.Select(slot => Material(slot, source)).ToArray();
            ArtMaterials.Apply(host, new[] { item.transform });
            return item;
        }
        /// <summary>
        /// Unknown slots fall back to grey, and a null source falls back to the Standard shader.
        /// Each call creates a new Material, so every slot gets its own instance.
        /// </summary>
        private static Material Material(string slot, Material source)
        {
            var color = slot switch
            {
                "weathered_pine" => new Color32(144, 91, 51, 255),
                "worked_ash" => new Color32(182, 132, 76, 255),
                "aged_bronze" => new Color32(161, 111, 62, 255),
                _ => new Color32(87, 93, 94, 255)
            };
            var material = source != null ? new Material(source) : new Material(Shader.Find("Standard"));
            material.name = "Field Artillery " + slot;
            material.color = color;
            return material;
        }

        /// <summary>
        /// Passes only prefabs that the scene doesn't already map to the same object, so repeated
        /// calls don't register anything twice. The balls are added as a pair, matching how
        /// EnsureBullet sets them.
        /// </summary>
        private static void RegisterNetwork(ZNetScene scene)
        {
            var items = Prefabs.Values.Concat(HandheldFeedback.NetworkPrefabs)
                .Concat(bulletPrefab == null ? Array.Empty<GameObject>() : new[] { bulletPrefab, pelletPrefab });
            host.AddPrefabs(scene, items.Where(item => scene.GetPrefab(item.name) != item));
        }

        /// <summary>
        /// A null item or null shared data yields null, as does any item whose display name isn't
        /// one of the weapons.
        /// </summary>
        private static Weapon FindWeapon(ItemDrop.ItemData item) =>
            item?.m_shared?.m_name is { } name && WeaponByName.TryGetValue(name, out var weapon) ? weapon : null;

        private sealed class Weapon
        {
            public readonly string Id, Art, Name, Detail, Station, Ammo;
            public readonly HitData.DamageTypes Damage;
            public readonly float Push, Reload, Speed, Spread, Lifetime, Stamina;
            public readonly (string Item, int Amount)[] Cost;
            public readonly int Capacity, Projectiles;

            public Weapon(string Id, string Art, string Name, string Detail, string Station, string Ammo, HitData.DamageTypes Damage,
                float Push, float Reload, float Speed, float Spread, float Lifetime, (string Item, int Amount)[] Cost,
                int Capacity = 1, int Projectiles = 1, float Stamina = 9f) =>
                (this.Id, this.Art, this.Name, this.Detail, this.Station, this.Ammo, this.Damage, this.Push, this.Reload,
                 this.Speed, this.Spread, this.Lifetime, this.Cost, this.Capacity, this.Projectiles, this.Stamina) =
                (Id, Art, Name, Detail, Station, Ammo, Damage, Push, Reload, Speed, Spread, Lifetime, Cost, Capacity, Projectiles, Stamina);

            /// <summary>
            /// Crossbow-type weapons never receive the ball projectiles in RegisterItems, and
            /// HandheldArt builds them as crossbows.
            /// </summary>
            public bool IsCrossbow => Ammo == BoltAmmo || Ammo == Magazine;
        }
        private static string RoundKey(Weapon weapon) => weapon.Id == Revolver ? RevolverRounds : MagazineRounds;

        /// <summary>
        /// A missing or unparsable count reads as 0, and parsed counts are clamped to 0..Capacity;
        /// a stored "25" on a 20-shot repeater reads as 20, and "-2" reads as 0.
        /// </summary>
        private static int Chambers(ItemDrop.ItemData item, Weapon weapon) =>
            item.m_customData.TryGetValue(RoundKey(weapon), out var value) && int.TryParse(value, out var count)
                ? Mathf.Clamp(count, 0, weapon.Capacity)
                : 0;

        /// <summary>
        /// Prefix on SetWeaponLoaded. It passes through for anything but a magazine weapon with an
        /// empty count. Otherwise it removes one magazine, found by prefab id, and lets the load
        /// continue. With no magazine in the inventory it returns false, so the original doesn't
        /// run and the weapon isn't marked loaded.
        /// </summary>
        private static bool SpendMagazine(Player __instance, ItemDrop.ItemData weapon)
        {
            var data = FindWeapon(weapon);
            if (data?.Ammo != Magazine || Chambers(weapon, data) > 0) return true;
            var inventory = __instance.GetInventory();
            var magazine = inventory.GetItem(Magazine, -1, true);
            if (magazine == null) return false;
            inventory.RemoveItem(magazine, 1);
            return true;
        }

        /// <summary>
        /// Fills the chambers only when the weapon really became the loaded one and its count is
        /// empty, so loading with rounds left keeps the count. A revolver at 0 becomes "6", and a
        /// repeater at 0 becomes "20". Capacity-1 weapons are never tracked.
        /// </summary>
        private static void FillChambers(ItemDrop.ItemData weapon, ItemDrop.ItemData ___m_weaponLoaded)
        {
            var data = FindWeapon(weapon);
            if (data is { Capacity: > 1 } && ReferenceEquals(___m_weaponLoaded, weapon) && Chambers(weapon, data) == 0)
                weapon.m_customData[RoundKey(data)] = data.Capacity.ToString();
        }

        /// <summary>
        /// Prefix on the loading step; it acts only on multi-shot weapons that are not yet loaded.
        /// With an empty count, the original reload runs unless a magazine weapon has no magazine,
        /// in which case loading is skipped. With rounds left, it loads at once through setLoaded
        /// and skips the reload. That load spends no magazine and keeps the count, since
        /// SpendMagazine and FillChambers act only on an empty count. A revolver re-equipped with 4
        /// rounds is ready without reloading.
        /// </summary>
        private static bool ReadyExistingChambers(Player __instance, ItemDrop.ItemData weapon, ItemDrop.ItemData ___m_weaponLoaded)
        {
            var data = FindWeapon(weapon);
            if (data == null || data.Capacity == 1 || ReferenceEquals(___m_weaponLoaded, weapon)) return true;
            if (Chambers(weapon, data) == 0)
                return data.Ammo != Magazine || __instance.GetInventory().GetItem(Magazine, -1, true) != null;

            setLoaded(__instance, weapon);
            return false;
        }

        /// <summary>
        /// Prefix on Attack.UseAmmo. A magazine weapon with no rounds gets a null ammo item and a
        /// false result, and the original is skipped; every other case runs the original unchanged.
        /// </summary>
        private static bool RequireMagazineRound(ItemDrop.ItemData ___m_weapon, ref ItemDrop.ItemData ammoItem, ref bool __result)
        {
            var data = FindWeapon(___m_weapon);
            if (data?.Ammo != Magazine || Chambers(___m_weapon, data) > 0) return true;
            ammoItem = null;
            __result = false;
            return false;
        }

        /// <summary>
        /// Last shot per player: the weapon fired, the rounds left after it, and the frame, with -1
        /// meaning nothing is pending.
        /// </summary>
        private sealed class ShotState
        {
            public ItemDrop.ItemData Weapon;
            public int Remaining;
            public int Frame = -1;
        }

        /// <summary>
        /// Lowers the count by one per projectile attack, never below 0; a revolver at 6 stores
        /// "5". Non-player attackers and single-shot weapons are ignored. The state is kept so
        /// KeepChamberReady can recognise the reset that follows in the same frame.
        /// </summary>
        private static void RecordShot(ItemDrop.ItemData ___m_weapon, Humanoid ___m_character)
        {
            var data = FindWeapon(___m_weapon);
            if (data is not { Capacity: > 1 } || ___m_character is not Player player) return;
            var remaining = Mathf.Max(0, Chambers(___m_weapon, data) - 1);
            ___m_weapon.m_customData[RoundKey(data)] = remaining.ToString();
            var state = Shots.GetOrCreateValue(player);
            state.Weapon = ___m_weapon;
            state.Remaining = remaining;
            state.Frame = Time.frameCount;
        }

        /// <summary>
        /// Prefix on ResetLoadedWeapon. It steps in only when a shot was recorded in this very
        /// frame for the weapon still held, and it clears the frame so one shot excuses at most one
        /// reset. The reset runs only if that shot emptied the count; otherwise it is skipped and
        /// the weapon stays loaded. A revolver firing its sixth round stores 0, so the reset runs
        /// and the next loading step reloads.
        /// </summary>
        private static bool KeepChamberReady(Player __instance)
        {
            if (!Shots.TryGetValue(__instance, out var state) ||
                state.Frame != Time.frameCount || !ReferenceEquals(state.Weapon, __instance.GetCurrentWeapon())) return true;
            state.Frame = -1;
            return state.Remaining is 0;
        }

        /// <summary>
        /// Appends the bolt count only to the plain tooltip of magazine weapons, not to crafting or
        /// appended views; the revolver's count isn't shown.
        /// </summary>
        private static void ShowMagazineRounds(ItemDrop.ItemData item, bool crafting, bool appending, ref string __result)
        {
            var weapon = FindWeapon(item);
            if (!crafting && !appending && weapon?.Ammo == Magazine)
                __result += $"\nBolts loaded <color=orange>{Chambers(item, weapon)}/{weapon.Capacity}</color>";
        }

        /// <summary>
        /// Gives these weapons' projectiles a fixed time to live, which together with the speed
        /// bounds their reach. The hand cannon's speed of 37 over 0.53 s gives about 19.6 units,
        /// and the blunderbuss's 60 over 0.31 s gives about 18.6.
        /// </summary>
        private static void SetProjectileLifetime(Projectile __instance, ItemDrop.ItemData item)
        {
            if (FindWeapon(item) is { } weapon) __instance.m_ttl = weapon.Lifetime;
        }
    }
}
