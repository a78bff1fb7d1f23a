// Stand-in for Valheim's CraftingStation: a named station pieces and recipes refer to.
using UnityEngine;

public partial class CraftingStation : MonoBehaviour
{
	public string m_name = "";
}
