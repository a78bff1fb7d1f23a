// Stand-in for Valheim's Utils: prefab names and child search.
using UnityEngine;

public static partial class Utils
{
	public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

	public static string GetPrefabName(string name)
	{
		int cut = name.IndexOfAny(new[] { '(', ' ' });
		return cut >= 0 ? name.Substring(0, cut) : name;
	}

	public static Transform FindChild(Transform aParent, string aName)
	{
		foreach (Transform child in aParent)
		{
			if (child.name == aName) return child;
			Transform found = FindChild(child, aName);
			if (found != null) return found;
		}
		return null;
	}
}
