// Stand-in for Valheim's WearNTear: a built piece's health; damage goes to the owner, which breaks it at zero.
using UnityEngine;

public partial class WearNTear : MonoBehaviour, IDestructible
{
	public float m_health = 100f;
	private ZNetView m_nview;

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		if (m_nview != null && m_nview.IsValid()) m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
	}

	public void Damage(HitData hit)
	{
		if (m_nview != null && m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit);
	}

	public float GetHealth() => m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health);

	private void RPC_Damage(long sender, HitData hit)
	{
		if (!m_nview.IsOwner()) return;
		float health = GetHealth() - hit.GetTotalDamage();
		m_nview.GetZDO().Set(ZDOVars.s_health, health);
		if (health <= 0f) m_nview.Destroy();
	}
}
