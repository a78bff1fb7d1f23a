// Stand-in for Valheim's Piece: a buildable object, its menu entry and cost.
using System;
using UnityEngine;

public partial class Piece : MonoBehaviour
{
	public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max }

	[Serializable]
	public partial class Requirement
	{
		public ItemDrop m_resItem;
		public int m_amount = 1;
		public bool m_recover = true;
	}

	public Sprite m_icon;
	public string m_name = "";
	public string m_description = "";
	public PieceCategory m_category;
	public CraftingStation m_craftingStation;
	public Requirement[] m_resources = new Requirement[0];
	public EffectList m_placeEffect = new EffectList();

	public void SetCreator(long uid, string platformUserID)
	{
		ZNetView view = GetComponent<ZNetView>();
		if (view != null && view.IsValid()) view.GetZDO().Set(ZDOVars.s_creator, uid);
	}
}
