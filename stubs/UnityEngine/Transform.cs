// Stand-in for UnityEngine.Transform (not the real one): parent/children, sibling order and real local/world TRS math.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

/// <summary>
/// Keeps a hierarchy of parent and child lists and works out world position, rotation and scale by
/// walking up the parents, so a change to any ancestor shows at once in every descendant.
/// </summary>
public enum Space { Self = 1 }

public class Transform : Component, IEnumerable
{
    internal Vector3 _localPosition;
    internal Quaternion _localRotation = Quaternion.identity;
    internal Vector3 _localScale = Vector3.one;
    [NonSerialized] internal Transform _parent;
    [NonSerialized] internal List<Transform> _children = new List<Transform>();

    internal Transform() { }

    // ---- hierarchy ----
    public Transform parent { get => _parent; }
    public void SetParent(Transform p, bool worldPositionStays)
    {
        if (p == null) p = null;
        if (p == _parent) return;
        if (p != null && p.IsChildOf(this)) return; // would make a loop
        Vector3 pos = position, scale = lossyScale;
        Quaternion rot = rotation;
        DetachFromParent();
        if (p != null) { _parent = p; p._children.Add(this); }
        if (worldPositionStays)
        {
            _localPosition = p == null ? pos : p.InverseTransformPoint(pos);
            _localRotation = p == null ? rot : Quaternion.Inverse(p.rotation) * rot;
            Vector3 ps = p == null ? Vector3.one : p.lossyScale;
            _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
        }
    }

    private static float Div(float a, float b) => b == 0f ? 0f : a / b;

    internal void DetachFromParent()
    {
        if (_parent == null) return;
        int handle = root._gameObject._sceneHandle;
        _parent._children.Remove(this);
        _parent = null;
        _gameObject._sceneHandle = handle;
    }

    // AddComponent<RectTransform>: the new transform takes this one's place.
    internal void ReplaceWith(Transform t)
    {
        t._localPosition = _localPosition; t._localRotation = _localRotation; t._localScale = _localScale;
        t._parent = _parent; t._children = _children;
        if (_parent != null) _parent._children[_parent._children.IndexOf(this)] = t;
        foreach (Transform c in _children) c._parent = t;
        t._gameObject = _gameObject;
        _gameObject._components[_gameObject._components.IndexOf(this)] = t;
        _gameObject._transform = t;
        _children = new List<Transform>();
        _parent = null;
        MarkDestroyed();
    }

    internal IEnumerable<Transform> Subtree()
    {
        yield return this;
        foreach (Transform c in _children.ToList())
            foreach (Transform t in c.Subtree()) yield return t;
    }

    public Transform root { get { Transform t = this; while (t._parent != null) t = t._parent; return t; } }
    public int childCount => _children.Count;
    public Transform GetChild(int index) => _children[index];
    public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();
    public bool IsChildOf(Transform p)
    {
        for (Transform t = this; t != null; t = t._parent) if (ReferenceEquals(t, p)) return true;
        return false;
    }

    private List<Transform> Siblings => _parent != null ? _parent._children : null;
    public int GetSiblingIndex()
    {
        if (_parent != null) return _parent._children.IndexOf(this);
        return Array.IndexOf(_gameObject.scene.GetRootGameObjects().Select(g => g.transform).ToArray(), this);
    }
    public void SetSiblingIndex(int index)
    {
        List<Transform> s = Siblings;
        // A root transform keeps its place in this stub, whereas Unity moves it among the scene's
        // root objects.
        if (s == null) return;
        s.Remove(this);
        s.Insert(Math.Max(0, Math.Min(index, s.Count)), this);
    }
    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    // ---- local and world pose ----
    public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
    public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
    public Vector3 localScale { get => _localScale; set => _localScale = value; }

    public Vector3 position
    {
        get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
        set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }
    public Quaternion rotation
    {
        get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }
    public Vector3 eulerAngles { get => rotation.eulerAngles; }
    public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

    public Vector3 forward { get => rotation * Vector3.forward; }
    public Vector3 right { get => rotation * Vector3.right; }

    // local -> world: parent(T * R * S * p)
    public Vector3 TransformPoint(Vector3 p)
    {
        Vector3 v = _localPosition + _localRotation * Vector3.Scale(_localScale, p);
        return _parent == null ? v : _parent.TransformPoint(v);
    }
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        Vector3 v = _parent == null ? p : _parent.InverseTransformPoint(p);
        return InvScale(Quaternion.Inverse(_localRotation) * (v - _localPosition));
    }

    private Vector3 InvScale(Vector3 v) => new Vector3(Div(v.x, _localScale.x), Div(v.y, _localScale.y), Div(v.z, _localScale.z));

    // ---- movement ----
    public void Rotate(Vector3 euler, Space relativeTo)
    {
        Quaternion q = Quaternion.Euler(euler);
        localRotation = _localRotation * q;
    }
    public void Rotate(float x, float y, float z, Space relativeTo = Space.Self) => Rotate(new Vector3(x, y, z), relativeTo);
}
