// Stand-in for Valheim's ZNetView: ties a GameObject to its ZDO and carries its RPCs through ZRoutedRpc.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZNetView : MonoBehaviour
{
	public const long Everybody = 0L;
	public static bool m_forceDisableInit;
	private static readonly Dictionary<ZDOID, ZNetView> s_views = new Dictionary<ZDOID, ZNetView>();
	private ZDO m_zdo;
	private readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

	private void Awake()
	{
		// Every view creates a fresh ZDO here. The game's ZNetView takes the existing ZDO handed
		// over when ZNetScene spawns the object from stored data, and registers the instance with
		// ZNetScene.
		if (m_forceDisableInit || ZDOMan.instance == null) return;
		m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
		s_views[m_zdo.m_uid] = this;
	}

	/// <summary>The owner keeps the ZDO's position with the object, as the game's transform sync does.</summary>
	private void LateUpdate()
	{
		if (IsOwner()) m_zdo.SetPosition(transform.position);
	}

	private void OnDestroy()
	{
		if (m_zdo != null && s_views.TryGetValue(m_zdo.m_uid, out ZNetView view) && view == this) s_views.Remove(m_zdo.m_uid);
	}

	internal static ZNetView Find(ZDOID id) => s_views.TryGetValue(id, out ZNetView view) && view != null ? view : null;

	public bool IsValid() => m_zdo != null && m_zdo.IsValid();
	public bool IsOwner() => IsValid() && m_zdo.IsOwner();
	public ZDO GetZDO() => m_zdo;

	public void Destroy()
	{
		if (IsValid()) ZDOMan.instance.DestroyZDO(m_zdo);
		UnityEngine.Object.Destroy(gameObject);
	}

	public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);
	public void Register<T>(string name, Action<long, T> f) =>
		m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, Arg<T>(args, 0));
	public void Register<T, U>(string name, Action<long, T, U> f) =>
		m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, Arg<T>(args, 0), Arg<U>(args, 1));
	public void Register<T, U, V>(string name, Action<long, T, U, V> f) =>
		m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, Arg<T>(args, 0), Arg<U>(args, 1), Arg<V>(args, 2));

	private static T Arg<T>(object[] args, int index) => args[index] is ZPackage package ? (T)(object)new ZPackage(package) : (T)args[index];

	/// <summary>Sent to the ZDO's owner.</summary>
	public void InvokeRPC(string method, params object[] parameters)
	{
		if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
	}

	public void InvokeRPC(long targetID, string method, params object[] parameters)
	{
		if (IsValid()) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
	}

	internal void HandleRoutedRPC(long sender, string method, object[] args)
	{
		if (m_functions.TryGetValue(method.GetStableHashCode(), out Action<long, object[]> f)) f(sender, args);
	}
}
