// Stand-in for Unity's Transform (UnityEngine): plain hierarchy with position, rotation and scale math, no rendering.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public partial class Transform : Component, IEnumerable
{
    internal Vector3 lp, ls = Vector3.one;
    internal Quaternion lr = Quaternion.identity;
    internal Transform p;
    internal readonly List<Transform> children = new();

    internal Transform() { }

    public Transform parent { get => p; set => SetParent(value); }
    public void SetParent(Transform parent) => SetParent(parent, true);
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (ReferenceEquals(parent, p) || (!(parent is null) && parent.IsChildOf(this))) return;
        Vector3 wp = position, ws = lossyScale;
        Quaternion wr = rotation;
        bool was = go.activeInHierarchy;
        p?.children.Remove(this);
        p = parent;
        parent?.children.Add(this);
        if (worldPositionStays)
        {
            position = wp; rotation = wr;
            ls = p is null ? ws : Div(ws, p.lossyScale);
        }
        if (was != go.activeInHierarchy) Engine.Toggle(go, !was);
    }

    public Vector3 localPosition { get => lp; set => lp = value; }
    public Quaternion localRotation { get => lr; set => lr = value; }
    public Vector3 localScale { get => ls; set => ls = value; }
    public Vector3 localEulerAngles { get => lr.eulerAngles; set => lr = Quaternion.Euler(value); }
    public Vector3 position
    {
        get => p is null ? lp : p.TransformPoint(lp);
        set => lp = p is null ? value : p.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => p is null ? lr : p.rotation * lr;
        set => lr = p is null ? value : Quaternion.Inverse(p.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    /// <summary>
    /// Scales are multiplied axis by axis with parent rotations ignored, so under a rotated,
    /// unevenly scaled parent this differs from Unity, which derives it from the world matrix.
    /// </summary>
    public Vector3 lossyScale => p is null ? ls : Vector3.Scale(p.lossyScale, ls);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

    public Vector3 TransformPoint(Vector3 position)
    {
        position = lr * Vector3.Scale(ls, position) + lp;
        return p is null ? position : p.TransformPoint(position);
    }
    public Vector3 InverseTransformPoint(Vector3 position)
    {
        if (!(p is null)) position = p.InverseTransformPoint(position);
        return Div(Quaternion.Inverse(lr) * (position - lp), ls);
    }
    public Vector3 TransformVector(Vector3 vector)
    {
        vector = lr * Vector3.Scale(ls, vector);
        return p is null ? vector : p.TransformVector(vector);
    }
    public Vector3 InverseTransformVector(Vector3 vector)
    {
        if (!(p is null)) vector = p.InverseTransformVector(vector);
        return Div(Quaternion.Inverse(lr) * vector, ls);
    }
    public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    private static Vector3 Div(Vector3 a, Vector3 b) => new Vector3(b.x == 0 ? 0 : a.x / b.x, b.y == 0 ? 0 : a.y / b.y, b.z == 0 ? 0 : a.z / b.z);

    public Transform root => p is null ? this : p.root;
    public Transform GetChild(int index) => children[index];
    public Transform Find(string n)
    {
        Transform t = this;
        foreach (var part in n.Split('/'))
        {
            Transform next = null;
            foreach (var c in t.children) if (c.name == part) { next = c; break; }
            if ((t = next) is null) return null;
        }
        return t;
    }
    public bool IsChildOf(Transform parent)
    {
        for (var t = this; !(t is null); t = t.p) if (ReferenceEquals(t, parent)) return true;
        return false;
    }
    public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
}
