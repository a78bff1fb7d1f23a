// Stand-in for Valheim's ZNet: network time in one process (no networking).
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
	public static ZNet instance;

	private void Awake() => instance = this;

	public double GetTimeSeconds() => Time.timeAsDouble;
}
