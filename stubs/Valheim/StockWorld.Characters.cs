// Stand-in for the game's stock characters, weapons and effects: the Player prefab (SpawnPlayer), a Greyling to
// shoot at, the arbalest with its bolts and projectiles, the spears and knife whose textures the plug-in borrows,
// the sfx_/vfx_ effect prefabs, the smoking smelter, blast furnace and charcoal kiln, and the HUD singletons.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class StockWorld
{
    private static GameObject s_playerPrefab;

    /// <summary>The local player at position: ZNetView/ZDO, Rigidbody without gravity, capsule, visual, 8×4 inventory.</summary>
    public static Player SpawnPlayer(Vector3 position)
    {
        Player player = Object.Instantiate(s_playerPrefab, position, Quaternion.identity).GetComponent<Player>();
        Player.m_localPlayer = player;
        return player;
    }

    static partial void AddCharacterPrefabs(Transform holder, List<GameObject> scenePrefabs, List<GameObject> items)
    {
        GameObject Networked(string name, bool networked = true)
        {
            GameObject prefab = networked ? Prefab(name, holder) : Child(holder, name, Vector3.zero);
            scenePrefabs.Add(prefab);
            return prefab;
        }
        // Surfaces use a 1×1 texture that only carries a name, so no real texture data is present.
        Material Surface(string name, string texture) =>
            new Material(Shader.Find("Standard")) { name = name, mainTexture = new Texture2D(1, 1) { name = texture } };
        GameObject Model(Transform parent, string name, params Material[] materials)
        {
            GameObject model = Child(parent, name, Vector3.zero);
            // Models get an empty mesh with no vertices, so nothing built here has real geometry.
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
            model.AddComponent<MeshRenderer>().sharedMaterials = materials;
            return model;
        }
        GameObject Particles(Transform parent, string name, string material)
        {
            GameObject system = Child(parent, name, Vector3.zero);
            system.AddComponent<ParticleSystem>();
            system.GetComponent<ParticleSystemRenderer>().sharedMaterial = new Material(Shader.Find("Particles/Standard Unlit")) { name = material };
            return system;
        }
        GameObject Effect(string name, float timeout)
        {
            GameObject effect = Networked(name, false);
            var timer = effect.AddComponent<TimedDestruction>();
            timer.m_timeout = timeout;
            timer.m_triggerOnAwake = true;
            return effect;
        }
        EffectList Effects(params GameObject[] prefabs) =>
            new EffectList { m_effectPrefabs = prefabs.Select(prefab => new EffectList.EffectData { m_prefab = prefab }).ToArray() };
        ItemDrop.ItemData.SharedData Shared(GameObject item) => item.GetComponent<ItemDrop>().m_itemData.m_shared;
        T Creature<T>(GameObject prefab, string name, Character.Faction faction, float health, float height) where T : Character
        {
            prefab.layer = LayerMask.NameToLayer("character");
            prefab.AddComponent<Rigidbody>().useGravity = false;
            var capsule = prefab.AddComponent<CapsuleCollider>();
            capsule.radius = 0.4f;
            capsule.height = height;
            capsule.center = Vector3.up * (height / 2f);
            var creature = prefab.AddComponent<T>();
            creature.m_name = name;
            creature.m_faction = faction;
            creature.m_health = health;
            creature.m_eye = Child(prefab.transform, "EyePos", Vector3.up * (height - 0.25f)).transform;
            return creature;
        }

        foreach (string sound in new[] { "sfx_arbalest_fire", "sfx_firework_explode", "sfx_staff_grenade_cast", "sfx_bombdynamite_explosion",
                     "sfx_grapplinghook_reload", "sfx_build_hammer_metal", "sfx_build_hammer_wood", "sfx_club_hit", "sfx_reload_start", "sfx_reload_done" })
        {
            GameObject sfx = Effect(sound, 2f);
            sfx.AddComponent<AudioSource>().playOnAwake = false;
            // Each sound is two silent half-second clips (22050 samples at 44100 Hz) rather than
            // recorded audio.
            sfx.AddComponent<ZSFX>().m_audioClips = new[] { AudioClip.Create(sound + "_1", 22050, 1, 44100, false), AudioClip.Create(sound + "_2", 22050, 1, 44100, false) };
        }
        Particles(Effect("vfx_FireballHit", 3f).transform, "smoke", "smoke");
        GameObject sparks = Effect("vfx_HitSparks", 1f);
        Particles(sparks.transform, "sparks", "gnista");
        Particles(Effect("vfx_clubhit", 1f).transform, "dust", "dust_particle");
        Particles(Effect("vfx_BombBlob_explode_lava", 3f).transform, "splat", "lava_splat");
        GameObject camShake = Effect("fx_swing_camshake", 0.5f);
        foreach (string station in new[] { "smelter", "blastfurnace", "charcoal_kiln" }) Particles(Networked(station).transform, "smoke", "smoke");

        GameObject Bolt(string name)
        {
            GameObject bolt = Networked(name);
            var projectile = bolt.AddComponent<Projectile>();
            projectile.m_gravity = 1f;
            projectile.m_stayAfterHitStatic = true;
            projectile.m_visual = Model(bolt.transform, "visual", Surface("bolts", "bolts_d"));
            projectile.m_hitEffects = Effects(sparks);
            Particles(bolt.transform, "trail", "trail").GetComponent<ParticleSystemRenderer>().enabled = false;
            return bolt;
        }
        GameObject boneBolt = Bolt("arbalest_projectile_bone"), ironBolt = Bolt("bolt_iron_projectile");
        Bolt("arbalest_projectile_blackmetal");

        GameObject arbalest = Item(holder, items, "CrossbowArbalest", "Arbalest", ItemDrop.ItemData.ItemType.Bow, 1, 3f);
        ItemDrop.ItemData.SharedData crossbow = Shared(arbalest);
        crossbow.m_ammoType = "$ammo_bolts";
        crossbow.m_skillType = Skills.SkillType.Crossbows;
        crossbow.m_damages.m_pierce = 130f;
        crossbow.m_attackForce = 50f;
        crossbow.m_attack = new Attack {
            m_attackType = Attack.AttackType.Projectile, m_attackAnimation = "crossbow_fire", m_attackStamina = 0f, m_requiresReload = true,
            m_reloadTime = 3.2f, m_attackProjectile = boneBolt, m_projectiles = 1, m_projectileVel = 200f, m_projectileAccuracy = 0.5f };
        crossbow.m_triggerEffect = Effects(camShake, scenePrefabs.Find(prefab => prefab.name == "sfx_arbalest_fire"));
        GameObject attach = Child(arbalest.transform, "attach", Vector3.zero);
        var loadState = attach.AddComponent<WeaponLoadState>();
        loadState.m_loaded = Child(attach.transform, "Loaded", Vector3.zero);
        Model(loadState.m_loaded.transform, "bolt", Surface("bolts", "bolts_d"));
        loadState.m_unloaded = Model(attach.transform, "Unloaded", Surface("arbalest", "Arbalest_d"));
        loadState.m_loaded.SetActive(false);

        GameObject boltIron = Item(holder, items, "BoltIron", "Iron bolt", ItemDrop.ItemData.ItemType.Ammo, 100, 0.1f);
        ItemDrop.ItemData.SharedData bolts = Shared(boltIron);
        bolts.m_ammoType = "$ammo_bolts";
        bolts.m_damages.m_pierce = 52f;
        bolts.m_attack.m_attackProjectile = ironBolt;
        Model(boltIron.transform, "mesh", Surface("bolts", "bolts_d"));

        Model(Item(holder, items, "SpearFlint", "Flint spear", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 1.5f).transform, "mesh",
            Surface("wood", "Planks1c"), Surface("flint", "flint"));
        Model(Item(holder, items, "SpearBronze", "Bronze spear", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 1.5f).transform, "mesh",
            Surface("bronze", "BronzeSpear_d"));
        Model(Item(holder, items, "KnifeSilver", "Silver knife", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, 0.5f).transform, "mesh",
            Surface("silver", "silverknife_d"));
        Creature<Character>(Networked("Greyling"), "Greyling", Character.Faction.ForestMonsters, 40f, 1.3f);
        GameObject playerPrefab = Networked("Player");
        Player player = Creature<Player>(playerPrefab, "Player", Character.Faction.Players, 25f, 1.85f);
        player.m_visual = Child(playerPrefab.transform, "Visual", Vector3.zero);
        player.m_visual.AddComponent<AnimationEffect>();
        Child(player.m_visual.transform, "RightHand", new Vector3(0.3f, 1.2f, 0.35f));
        s_playerPrefab = playerPrefab;

        if (MessageHud.instance) return;
        var hud = new GameObject("_GameHud");
        hud.AddComponent<Game>();
        hud.AddComponent<MessageHud>();
        hud.AddComponent<Chat>();
        new GameObject("_GameCamera").AddComponent<GameCamera>();
    }
}
