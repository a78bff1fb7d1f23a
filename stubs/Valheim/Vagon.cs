// Stand-in for Valheim's Vagon: a cart a player hitches to through a joint; its mass follows its cargo.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Vagon : MonoBehaviour, Interactable, Hoverable
{
	[Serializable]
	public partial class LoadData
	{
		public GameObject m_gameobject;
		public float m_minPercentage;
	}

	public string m_name = "Wagon";
	public Transform m_attachPoint;
	public Vector3 m_attachOffset = new Vector3(0f, 0.8f, 0f);
	public float m_detachDistance = 2f;
	public Container m_container;
	public Rigidbody[] m_wheels = new Rigidbody[0];
	public List<LoadData> m_loadVis = new List<LoadData>();
	public float m_baseMass = 20f;
	public float m_itemWeightMassFactor = 1f;
	public float m_playerExtraPullMass;
	private ZNetView m_nview;
	private Rigidbody m_body;
	private ConfigurableJoint m_attachJoin;

	private void Awake()
	{
		m_nview = GetComponent<ZNetView>();
		m_body = GetComponent<Rigidbody>();
		if (m_nview.IsValid()) m_nview.Register("RPC_RequestOwn", RPC_RequestOwn);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public bool Interact(Humanoid character, bool hold, bool alt)
	{
		if (hold || !m_nview.IsValid()) return false;
		if (IsAttached(character))
		{
			Detach();
			return true;
		}
		if (!m_nview.IsOwner()) m_nview.InvokeRPC("RPC_RequestOwn");
		if (!m_nview.IsOwner()) return false;
		AttachTo(character.gameObject);
		return true;
	}

	/// <summary>The owner hands the cart to the asker unless someone is hitched.</summary>
	private void RPC_RequestOwn(long sender)
	{
		if (m_nview.IsOwner() && !IsAttached()) m_nview.GetZDO().SetOwner(sender);
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void AttachTo(GameObject go)
	{
		if (m_attachJoin != null) Destroy(m_attachJoin);
		m_attachJoin = gameObject.AddComponent<ConfigurableJoint>();
		m_attachJoin.autoConfigureConnectedAnchor = false;
		m_attachJoin.anchor = m_attachPoint.localPosition;
		m_attachJoin.connectedAnchor = m_attachOffset;
		m_attachJoin.xMotion = m_attachJoin.yMotion = m_attachJoin.zMotion = ConfigurableJointMotion.Limited;
		m_attachJoin.linearLimit = new SoftJointLimit { limit = 0.001f };
		m_attachJoin.connectedBody = go.GetComponent<Rigidbody>();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void Detach()
	{
		if (m_attachJoin == null) return;
		Destroy(m_attachJoin);
		m_attachJoin = null;
	}

	public bool IsAttached() => m_attachJoin != null && m_attachJoin.connectedBody != null;

	public bool IsAttached(Character character) => IsAttached() && m_attachJoin.connectedBody.gameObject == character.gameObject;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public string GetHoverText() =>
		Localization.instance.Localize(m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (IsAttached() ? "Detach" : "Attach"));

	public string GetHoverName() => m_name;

	private void FixedUpdate()
	{
		if (!m_nview.IsValid()) return;
		Inventory cargo = m_container == null ? null : m_container.GetInventory();
		float used = cargo == null ? 0f : 100f * cargo.GetAllItems().Count / (cargo.GetWidth() * cargo.GetHeight());
		foreach (LoadData load in m_loadVis)
			if (load.m_gameobject != null) load.m_gameobject.SetActive(used >= load.m_minPercentage);
		if (!m_nview.IsOwner()) return;
		if (m_attachJoin != null && (m_attachJoin.connectedBody == null || Vector3.Distance(m_attachPoint.position,
			m_attachJoin.connectedBody.transform.position + m_attachOffset) > m_detachDistance)) Detach();
		if (cargo != null && m_body != null) m_body.mass = m_baseMass + cargo.GetTotalWeight() * m_itemWeightMassFactor;
	}
}
