// Stand-in for Valheim's Attack, Projectile and WeaponLoadState: an attack fires at once (no animation), draws
// its ammo from the inventory and spawns its projectiles, which fly, hit colliders and damage what they strike.
using System.Runtime.CompilerServices;
using UnityEngine;

[System.Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_attackStamina = 20f;
    public bool m_requiresReload;
    public float m_reloadTime = 2f;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileAccuracy = 10f;
    public int m_projectiles = 1;
    public bool m_skillAccuracy;
    public float m_damageMultiplier = 1f;
    [System.NonSerialized] private Humanoid m_character;
    [System.NonSerialized] private ItemDrop.ItemData m_weapon;
    [System.NonSerialized] private ItemDrop.ItemData m_ammoItem;

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        // m_attackStamina is never read, so starting an attack costs no stamina, unlike the game,
        // where an attack spends it.
        if (!UseAmmo(out m_ammoItem)) return false;
        weapon.m_shared.m_triggerEffect?.Create(character.GetEyePoint(), character.transform.rotation);
        if (m_attackType == AttackType.Projectile) ProjectileAttackTriggered();
        if (m_requiresReload && character is Player player) player.ResetLoadedWeapon();
        return true;
    }

    public static ItemDrop.ItemData FindAmmo(Humanoid character, ItemDrop.ItemData weapon)
    {
        string type = weapon.m_shared.m_ammoType;
        if (string.IsNullOrEmpty(type)) return null;
        foreach (ItemDrop.ItemData item in character.GetInventory().GetAllItems())
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == type) return item;
        return null;
    }

    public static bool HaveAmmo(Humanoid character, ItemDrop.ItemData weapon) =>
        string.IsNullOrEmpty(weapon.m_shared.m_ammoType) || FindAmmo(character, weapon) != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseAmmo(out ItemDrop.ItemData ammoItem)
    {
        ammoItem = null;
        if (string.IsNullOrEmpty(m_weapon.m_shared.m_ammoType)) return true;
        ammoItem = FindAmmo(m_character, m_weapon);
        if (ammoItem == null)
        {
            m_character.Message(MessageHud.MessageType.Center, "$msg_outof " + m_weapon.m_shared.m_ammoType);
            return false;
        }
        m_character.GetInventory().RemoveItem(ammoItem, 1);
        return true;
    }

    // The ammo's projectile wins over the weapon's; each projectile gets its own copy of the hit and a random
    // spread of up to m_projectileAccuracy degrees each way.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ProjectileAttackTriggered()
    {
        GameObject prefab = m_ammoItem != null && m_ammoItem.m_shared.m_attack?.m_attackProjectile
            ? m_ammoItem.m_shared.m_attack.m_attackProjectile : m_attackProjectile;
        if (!prefab) return;
        Vector3 origin = m_character.GetEyePoint(), aim = m_character.GetAimDir(origin), axis = Vector3.Cross(aim, Vector3.up);
        var hit = new HitData {
            m_damage = m_weapon.m_shared.m_damages, m_pushForce = m_weapon.m_shared.m_attackForce, m_skill = m_weapon.m_shared.m_skillType,
            m_ranged = true, m_hitType = m_character.IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
        if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.m_shared.m_damages);
        hit.m_damage.Modify(m_damageMultiplier);
        hit.SetAttacker(m_character);
        for (int i = 0; i < m_projectiles; i++)
        {
            // m_skillAccuracy is never read, so the spread does not narrow with the wielder's
            // skill as it does in the game.
            Quaternion spread = Quaternion.AngleAxis(Random.Range(-m_projectileAccuracy, m_projectileAccuracy), axis) *
                                Quaternion.AngleAxis(Random.Range(-m_projectileAccuracy, m_projectileAccuracy), Vector3.up);
            Vector3 dir = spread * aim;
            GameObject shot = Object.Instantiate(prefab, origin, Quaternion.LookRotation(dir));
            Projectile projectile = shot.GetComponent<Projectile>();
            if (projectile) projectile.Setup(m_character, dir * m_projectileVel, 0f, hit.Clone(), m_weapon, m_ammoItem);
        }
    }
}

public partial class Projectile : MonoBehaviour
{
    private static int s_rayMask;
    public float m_ttl = 4f;
    public float m_gravity;
    public EffectList m_hitEffects = new EffectList();
    public GameObject m_hideOnHit;
    public GameObject m_visual;
    public bool m_stayAfterHitStatic;
    public bool m_stayAfterHitDynamic;
    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_damage;
    private ItemDrop.ItemData m_weapon, m_ammo;
    private bool m_didHit;

    /// <summary>
    /// hitNoise is ignored, so a hit makes no noise for nearby creatures to hear, unlike the game.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_damage = hitData;
        m_weapon = item;
        m_ammo = ammo;
        if (velocity.sqrMagnitude > 0f) transform.rotation = Quaternion.LookRotation(velocity);
    }

    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f) { Remove(); return; }
        if (m_didHit || m_vel.sqrMagnitude == 0f) return;
        m_vel += Vector3.down * (m_gravity * dt);
        Vector3 from = transform.position, step = m_vel * dt;
        if (s_rayMask == 0)
            s_rayMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "vehicle", "character", "character_net", "hitbox", "terrain");
        RaycastHit nearest = default;
        foreach (RaycastHit hit in Physics.RaycastAll(from, step.normalized, step.magnitude, s_rayMask, QueryTriggerInteraction.Ignore))
            if ((!nearest.collider || hit.distance < nearest.distance) && !(m_owner && hit.collider.transform.IsChildOf(m_owner.transform)))
                nearest = hit;
        if (nearest.collider) OnHit(nearest.collider, nearest.point);
        else { transform.position = from + step; transform.rotation = Quaternion.LookRotation(m_vel); }
    }

    // Characters that are not enemies are struck only when both sides have PvP on.
    private void OnHit(Collider collider, Vector3 point)
    {
        m_didHit = true;
        transform.position = point;
        IDestructible target = collider.GetComponentInParent<IDestructible>();
        Character character = target as Character;
        bool friendly = character && m_owner && !BaseAI.IsEnemy(m_owner, character) && !(character.IsPVPEnabled() && m_owner.IsPVPEnabled());
        if (target != null && m_damage != null && !friendly)
        {
            m_damage.m_point = point;
            m_damage.m_dir = m_vel.normalized;
            m_damage.m_hitCollider = collider;
            target.Damage(m_damage);
        }
        m_hitEffects?.Create(point, Quaternion.LookRotation(-m_vel));
        if (m_hideOnHit) m_hideOnHit.SetActive(false);
        bool dynamic = collider.GetComponentInParent<Rigidbody>() != null;
        if (!(dynamic ? m_stayAfterHitDynamic : m_stayAfterHitStatic)) Remove();
    }

    private void Remove()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview && nview.IsValid()) nview.Destroy();
        else Destroy(gameObject);
    }
}

// Shows m_loaded while the holding player's weapon is loaded, m_unloaded otherwise.
public partial class WeaponLoadState : MonoBehaviour
{
    public GameObject m_loaded;
    public GameObject m_unloaded;
    private Player m_owner;

    private void Start() => m_owner = GetComponentInParent<Player>();

    private void Update()
    {
        if (!m_owner) return;
        bool loaded = m_owner.IsWeaponLoaded();
        if (m_loaded) m_loaded.SetActive(loaded);
        if (m_unloaded) m_unloaded.SetActive(!loaded);
    }
}
