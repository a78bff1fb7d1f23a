// Stand-in for Valheim's ZDO: a networked object's stored data, its owner, prefab and position.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class ZDO
{
	public ZDOID m_uid;
	private long m_owner;
	private int m_prefab;
	private Vector3 m_position;
	private bool m_valid = true;
	private readonly Dictionary<(int, Type), object> m_values = new Dictionary<(int, Type), object>();

	public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }

	public bool IsValid() => m_valid;
	internal void Invalidate() => m_valid = false;
	public long GetOwner() => m_owner;
	public void SetOwner(long uid) => m_owner = uid;
	public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
	public int GetPrefab() => m_prefab;
	public void SetPrefab(int prefab) => m_prefab = prefab;
	public Vector3 GetPosition() => m_position;
	public void SetPosition(Vector3 position) => m_position = position;

	private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue((hash, typeof(T)), out object value) ? (T)value : defaultValue;
	/// <summary>
	/// Only stores the value here. The game's ZDO also raises its data revision on a changed value,
	/// and SetOwner raises its owner revision, which is how peers learn of the change.
	/// </summary>
	private void Put<T>(int hash, T value) => m_values[(hash, typeof(T))] = value;

	public void Set(int hash, int value) => Put(hash, value);
	public void Set(int hash, long value) => Put(hash, value);
	public void Set(int hash, float value) => Put(hash, value);
	public void Set(int hash, bool value) => Put(hash, value);
	public void Set(int hash, string value) => Put(hash, value);
	public void Set(int hash, Vector3 value) => Put(hash, value);
	public void Set(int hash, Quaternion value) => Put(hash, value);
	public void Set(int hash, ZDOID value) => Put(hash, value);
	public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
	public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
	public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
	public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);
	public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
	public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
	public void Set(string name, Quaternion value) => Put(name.GetStableHashCode(), value);
	public void Set(string name, ZDOID value) => Put(name.GetStableHashCode(), value);

	public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
	public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
	public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
	public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
	public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
	public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
	public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Get(hash, defaultValue);
	public ZDOID GetZDOID(int hash) => Get(hash, ZDOID.None);
	public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
	public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
	public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
	public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
	public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
	public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
	public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Get(name.GetStableHashCode(), defaultValue);
	public ZDOID GetZDOID(string name) => Get(name.GetStableHashCode(), ZDOID.None);
}
