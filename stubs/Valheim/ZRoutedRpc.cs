// Stand-in for Valheim's ZRoutedRpc: routes object RPCs in one process. A call for another peer runs
// with the session id switched to that peer; m_hold queues calls until Deliver().
using System.Collections.Generic;

public partial class ZRoutedRpc
{
	public static ZRoutedRpc instance;
	public bool m_hold;
	private readonly List<(long sender, long target, ZDOID zdo, string method, object[] args)> m_queue =
		new List<(long, long, ZDOID, string, object[])>();

	public ZRoutedRpc(bool server) => instance = this;

	public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
	{
		var call = (ZDOMan.GetSessionID(), targetPeerID, targetZDO, methodName, parameters);
		if (m_hold) m_queue.Add(call);
		else Run(call);
	}

	/// <summary>Runs, in order, the calls queued so far; calls they make are queued while m_hold stays set.</summary>
	public void Deliver()
	{
		var calls = m_queue.ToArray();
		m_queue.Clear();
		foreach (var call in calls) Run(call);
	}

	private static void Run((long sender, long target, ZDOID zdo, string method, object[] args) call)
	{
		long session = ZDOMan.s_sessionID;
		if (call.target != ZNetView.Everybody) ZDOMan.s_sessionID = call.target;
		try { ZNetView.Find(call.zdo)?.HandleRoutedRPC(call.sender, call.method, call.args); }
		finally { ZDOMan.s_sessionID = session; }
	}
}
