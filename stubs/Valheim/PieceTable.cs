// Stand-in for Valheim's PieceTable: the pieces a build tool offers.
using System.Collections.Generic;
using UnityEngine;

public partial class PieceTable : MonoBehaviour
{
	public List<GameObject> m_pieces = new List<GameObject>();
}
