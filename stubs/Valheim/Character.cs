// Stand-in for Valheim's Character (the damageable creature) and the small types around it: IDestructible,
// Hoverable, Interactable, IDoodadController, HitData, Skills and BaseAI. Plain: health in the ZDO, damage
// routed to the owner, no animation or movement.
using System.Collections.Generic;
using UnityEngine;

public partial interface IDestructible { void Damage(HitData hit); }

public partial interface Hoverable { string GetHoverText(); string GetHoverName(); }

public partial interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public partial interface IDoodadController
{
    void OnUseStop(Player player);
    void ApplyControlls(Vector3 moveDir, Vector3 lookDir, bool run, bool autoRun, bool block);
    bool IsValid();
}

public partial class Character : MonoBehaviour, IDestructible
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    private static readonly int s_pvp = "pvp".GetStableHashCode();
    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public float m_health = 10f;
    public Transform m_eye;
    public GameObject m_visual;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public Collider m_collider;
    public Vector3 m_pushForce;
    protected Vector3 m_lookDir;
    protected bool m_blocking;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<Collider>();
        if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
    }

    public void Damage(HitData hit)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
    }

    /// <summary>
    /// Damage comes off health whole here, with no resistances, blocking or stagger, which
    /// Valheim's Character applies before health changes.
    /// </summary>
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || IsDead()) return;
        m_pushForce = new Vector3(hit.m_dir.x, 0f, hit.m_dir.z) * hit.m_pushForce;
        SetHealth(GetHealth() - hit.GetTotalDamage());
        if (IsDead()) OnDeath();
    }

    protected virtual void OnDeath() => m_nview.Destroy();

    /// <summary>
    /// Returns the field m_health here, while Valheim's Character reads the max health stored in
    /// the ZDO and falls back to m_health.
    /// </summary>
    public float GetMaxHealth() => m_health;
    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void SetHealth(float health)
    {
        if (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) m_nview.GetZDO().Set(ZDOVars.s_health, Mathf.Max(0f, health));
    }

    public bool IsDead() => GetHealth() <= 0f;
    public GameObject GetVisual() => m_visual;
    public Faction GetFaction() => m_faction;
    public virtual bool IsPlayer() => false;
    public Vector3 GetCenterPoint() => m_collider ? m_collider.bounds.center : transform.position + Vector3.up;
    public Vector3 GetEyePoint() => m_eye ? m_eye.position : transform.position + Vector3.up * 1.6f;
    public Vector3 GetVelocity() => m_body ? m_body.linearVelocity : Vector3.zero;
    public void SetLookDir(Vector3 dir) => m_lookDir = dir.normalized;
    public Vector3 GetAimDir(Vector3 fromPoint) => m_lookDir.sqrMagnitude > 0f ? m_lookDir : transform.forward;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsPVPEnabled() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(s_pvp, false);

    public void SetPVP(bool enabled)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(s_pvp, enabled);
    }

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    // The stand-in has no teleport, dodge or minor actions; blocking follows the block control.
    public bool IsTeleporting() => false;
    public bool InDodge() => false;
    public bool InMinorAction() => false;
    public bool IsBlocking() => m_blocking;
    public virtual bool CanMove() => !IsDead();
    public virtual bool IsAttached() => false;
}

public partial class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat }

    [System.Serializable]
    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        // Chop and pickaxe damage only count against trees and rocks.
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Add(DamageTypes other, int multiplier = 1)
        {
            m_damage += other.m_damage * multiplier; m_blunt += other.m_blunt * multiplier; m_slash += other.m_slash * multiplier;
            m_pierce += other.m_pierce * multiplier; m_chop += other.m_chop * multiplier; m_pickaxe += other.m_pickaxe * multiplier;
            m_fire += other.m_fire * multiplier; m_frost += other.m_frost * multiplier; m_lightning += other.m_lightning * multiplier;
            m_poison += other.m_poison * multiplier; m_spirit += other.m_spirit * multiplier;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public short m_toolTier;
    public bool m_ranged;
    public float m_pushForce;
    public Vector3 m_point, m_dir;
    public int m_statusEffectHash;
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public ZDOID m_attacker = ZDOID.None;
    public Collider m_hitCollider;

    public void SetAttacker(Character attacker) => m_attacker = attacker ? attacker.GetZDOID() : ZDOID.None;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public HitData Clone() => (HitData)MemberwiseClone();
}

public partial class Skills : MonoBehaviour
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows }
}

public partial class BaseAI : MonoBehaviour
{
    // Characters of different factions are enemies; within a faction they are not.
    public static bool IsEnemy(Character a, Character b) => a && b && a != b && a.GetFaction() != b.GetFaction();
}
