// Stand-in for Valheim's Humanoid: a Character with an inventory, a right-hand weapon shown under the visual's
// "RightHand", and attacks started with that weapon.
using UnityEngine;

public partial class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem;
    public Attack m_currentAttack;
    private GameObject m_rightItemInstance;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return false;
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(ZDOVars.s_rightItem, item.m_dropPrefab ? item.m_dropPrefab.name.GetStableHashCode() : 0);
        if (m_rightItemInstance) Destroy(m_rightItemInstance);
        Transform hand = m_visual ? Utils.FindChild(m_visual.transform, "RightHand") : null;
        Transform attach = item.m_dropPrefab ? item.m_dropPrefab.transform.Find("attach") : null;
        if (hand && attach) m_rightItemInstance = Instantiate(attach.gameObject, hand, false);
        return true;
    }

    // Starts the weapon's attack at once (no animation); a reloading weapon must be loaded first.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        if (weapon == null || IsAttached() || IsDead()) return false;
        Attack attack = secondaryAttack ? weapon.m_shared.m_secondaryAttack : weapon.m_shared.m_attack;
        if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation)) return false;
        if (attack.m_requiresReload && !(this is Player player && player.IsWeaponLoaded())) return false;
        m_currentAttack = attack.Clone();
        return m_currentAttack.Start(this, weapon);
    }
}
