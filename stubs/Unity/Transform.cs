// Stand-in for UnityEngine's Transform: the hierarchy with local and world position, rotation and scale, read live.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine;

public class Transform : Component, IEnumerable
{
    internal Transform par;
    internal readonly List<Transform> kids = new();
    Vector3 lp, ls = Vector3.one;
    Quaternion lr = Quaternion.identity;
    // Bumped on every move, so colliders can keep their world box until something moves.
    internal static int Version;
    Vector3 LP { set { lp = value; Version++; } }
    Quaternion LR { set { lr = value; Version++; } }
    Vector3 LS { set { ls = value; Version++; } }
    internal Transform() { }

    public Vector3 localPosition { get => lp; set => LP = value; }
    public Quaternion localRotation { get => lr; set => LR = value.normalized; }
    public Vector3 localScale { get => ls; set => LS = value; }
    public Vector3 position
    {
        get => par is null ? lp : par.TransformPoint(lp);
        set => LP = par is null ? value : par.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => par is null ? lr : par.rotation * lr;
        set => LR = (par is null ? value : Quaternion.Inverse(par.rotation) * value).normalized;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
    public Vector3 localEulerAngles { get => lr.eulerAngles; set => LR = Quaternion.Euler(value); }
    /// <summary>
    /// Scales multiply component by component with no regard to rotation. Under a rotated parent
    /// with uneven scale this differs from Unity, whose lossyScale allows for the skew.
    /// </summary>
    public Vector3 lossyScale => par is null ? ls : Vector3.Scale(par.lossyScale, ls);
    public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
    public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
    public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }

    public Transform parent { get => par; set => SetParent(value, true); }
    public IEnumerator GetEnumerator() => kids.ToArray().GetEnumerator();
    public Transform Find(string n)
    {
        var t = this;
        foreach (var part in n.Split('/'))
        {
            Transform next = null;
            foreach (var k in t.kids) if (!k.dead && k.go.name == part) { next = k; break; }
            if (next is null) return null;
            t = next;
        }
        return t;
    }
    public bool IsChildOf(Transform parent)
    {
        for (var t = this; t is not null; t = t.par) if (ReferenceEquals(t, parent)) return true;
        return false;
    }
    public void SetParent(Transform p) => SetParent(p, true);
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (ReferenceEquals(p, par) || p is not null && p.IsChildOf(this)) return;
        Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
        bool was = go.activeInHierarchy;
        SetParentQuiet(p);
        if (worldPositionStays)
        {
            position = wp; rotation = wr;
            var s = p is null ? Vector3.one : p.lossyScale;
            LS = new Vector3(s.x == 0 ? 0 : ws.x / s.x, s.y == 0 ? 0 : ws.y / s.y, s.z == 0 ? 0 : ws.z / s.z);
        }
        if (!go.dead && was != go.activeInHierarchy) Engine.ActiveChanged(this, !was);
    }
    internal void SetParentQuiet(Transform p)
    {
        par?.kids.Remove(this);
        par = p; Version++;
        p?.kids.Add(this);
    }

    public Vector3 TransformPoint(Vector3 p) { var v = lp + lr * Vector3.Scale(ls, p); return par is null ? v : par.TransformPoint(v); }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        if (par is not null) p = par.InverseTransformPoint(p);
        var v = Quaternion.Inverse(lr) * (p - lp);
        return new Vector3(ls.x == 0 ? 0 : v.x / ls.x, ls.y == 0 ? 0 : v.y / ls.y, ls.z == 0 ? 0 : v.z / ls.z);
    }
    public Vector3 TransformDirection(Vector3 d) => rotation * d;
    public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.rotation = rotation; this.position = position; }
    public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
    {
        var q = Quaternion.Euler(eulers);
        if (relativeTo == Space.Self) localRotation = lr * q; else rotation = q * rotation;
    }
}
