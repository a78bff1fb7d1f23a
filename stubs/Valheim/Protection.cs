// Stand-in for Valheim's build protection: Location (no-build areas), PrivateArea (wards) and
// ShieldGenerator (shields), each a component placed in the world with a radius.
using System.Collections.Generic;
using UnityEngine;

public partial class Location : MonoBehaviour
{
	private static readonly List<Location> s_allLocations = new List<Location>();
	public bool m_noBuild = true;
	public float m_exteriorRadius = 20f;

	private void Awake() => s_allLocations.Add(this);

	private void OnDestroy() => s_allLocations.Remove(this);

	internal static float DistanceXZ(Vector3 a, Vector3 b) => new Vector2(a.x - b.x, a.z - b.z).magnitude;

	public static bool IsInsideNoBuildLocation(Vector3 point) =>
		s_allLocations.Exists(location => location.m_noBuild && DistanceXZ(location.transform.position, point) < location.m_exteriorRadius);
}

/// <summary>A ward: while enabled it refuses access within its radius.</summary>
public partial class PrivateArea : MonoBehaviour
{
	private static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
	public float m_radius = 32f;
	public bool m_enabled = true;
	public int m_flashes;

	private void Awake() => m_allAreas.Add(this);

	private void OnDestroy() => m_allAreas.Remove(this);

	/// <summary>
	/// Every enabled ward in reach denies access here, and wardCheck is ignored. The game's
	/// CheckAccess lets the ward's owner and permitted players through.
	/// </summary>
	public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
	{
		bool access = true;
		foreach (PrivateArea area in m_allAreas)
		{
			if (!area.m_enabled || Location.DistanceXZ(area.transform.position, point) >= area.m_radius + radius)
				continue;
			access = false;
			if (flash)
				area.m_flashes++;
		}
		return access;
	}
}

public partial class ShieldGenerator : MonoBehaviour
{
	private static readonly List<ShieldGenerator> m_instances = new List<ShieldGenerator>();
	public float m_radius = 10f;

	private void Awake() => m_instances.Add(this);

	private void OnDestroy() => m_instances.Remove(this);

	public static bool IsInsideShield(Vector3 point) =>
		m_instances.Exists(shield => Vector3.Distance(shield.transform.position, point) < shield.m_radius);
}
