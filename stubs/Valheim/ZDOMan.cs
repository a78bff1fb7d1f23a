// Stand-in for Valheim's ZDOMan: the ZDO store of one process and "who am I" (the session id).
using System.Collections.Generic;
using UnityEngine;

public partial class ZDOMan
{
	public static ZDOMan instance;
	/// <summary>The local peer; ZRoutedRpc switches it while a call for another peer runs.</summary>
	public static long s_sessionID;
	private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
	private uint m_nextUid;

	public ZDOMan()
	{
		instance = this;
		if (s_sessionID == 0L) s_sessionID = 1L + (System.DateTime.UtcNow.Ticks & 0x7fffffffffffL);
	}

	public static long GetSessionID() => s_sessionID;

	public ZDO CreateNewZDO(Vector3 position, int prefabHash)
	{
		var zdo = new ZDO(new ZDOID(s_sessionID, ++m_nextUid), position);
		zdo.SetPrefab(prefabHash);
		zdo.SetOwner(s_sessionID);
		m_objectsByID.Add(zdo.m_uid, zdo);
		return zdo;
	}

	public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

	public void DestroyZDO(ZDO zdo)
	{
		zdo.Invalidate();
		m_objectsByID.Remove(zdo.m_uid);
	}
}
