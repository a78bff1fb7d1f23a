// Stand-in for Valheim's ZPackage: in one process a package is the list of values written, read back in order.
using System.Collections.Generic;
using UnityEngine;

public partial class ZPackage
{
	private readonly List<object> m_values;
	private int m_read;

	public ZPackage() => m_values = new List<object>();

	/// <summary>A receiver's copy: the same values, read from the start.</summary>
	public ZPackage(ZPackage other) => m_values = other.m_values;

	public void Write(int data) => m_values.Add(data);
	public void Write(long data) => m_values.Add(data);
	public void Write(float data) => m_values.Add(data);
	public void Write(bool data) => m_values.Add(data);
	public void Write(string data) => m_values.Add(data);
	public void Write(Vector3 data) => m_values.Add(data);
	public void Write(Quaternion data) => m_values.Add(data);
	public void Write(ZDOID data) => m_values.Add(data);
	public void Write(ZPackage data) => m_values.Add(new ZPackage(data));

	private T Read<T>() => (T)m_values[m_read++];
	public int ReadInt() => Read<int>();
	public Vector3 ReadVector3() => Read<Vector3>();
	public ZDOID ReadZDOID() => Read<ZDOID>();
}
