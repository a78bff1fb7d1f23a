// Stand-in for Valheim's Container: a named inventory on a piece, which someone can have open.
using UnityEngine;

public partial class Container : MonoBehaviour
{
	public string m_name = "Container";
	public int m_width = 3;
	public int m_height = 2;
	private Inventory m_inventory;
	private bool m_inUse;

	private void Awake() => m_inventory = new Inventory(m_name, null, m_width, m_height);

	public Inventory GetInventory() => m_inventory;
	public bool IsInUse() => m_inUse;
	public void SetInUse(bool inUse) => m_inUse = inUse;
}
