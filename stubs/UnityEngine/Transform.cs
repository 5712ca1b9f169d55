// Stand-in for Unity (UnityEngine Transform and RectTransform): written from the plug-in's calls, not from Unity.
// Hierarchy and real maths (local position/rotation/scale composed up the parents).
using System.Collections;
using System.Collections.Generic;
namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> _children = new();
        internal Transform _parent;
        internal Vector3 _lp, _ls = Vector3.one; internal Quaternion _lr = Quaternion.identity;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            for (var a = p; a != null; a = a._parent) if (a == this) return;
            Vector3 wp = position, ws = lossyScale; Quaternion wr = rotation;
            var wasActive = gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                rotation = wr; position = wp;
                var ps = p == null ? Vector3.one : p.lossyScale;
                _ls = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (wasActive != gameObject.activeInHierarchy) Engine.SyncTree(gameObject);
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
        public Transform root { get { var t = this; while (t._parent != null) t = t._parent; return t; } }
        public int childCount => _children.Count;
        public Transform GetChild(int i) => _children[i];
        /// <summary>
        /// Iterates a copy of the child list taken when the loop starts, so reparenting children
        /// inside a foreach still visits all of them. Unity's enumerator reads the live child list
        /// by index, so moving children out during the loop skips some.
        /// </summary>
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (var c in t._children) if (c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        List<Transform> Siblings => _parent?._children;
        /// <summary>
        /// A transform with no parent always reports index 0 here, and SetSiblingIndex leaves it in
        /// place. Unity orders root transforms among the scene's roots and reports and changes that
        /// order.
        /// </summary>
        public int GetSiblingIndex() => Siblings?.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int i) { var s = Siblings; if (s == null) return; s.Remove(this); s.Insert(Mathf.Clamp(i, 0, s.Count), this); }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public virtual Vector3 localPosition { get => _lp; set => _lp = value; }
        public Quaternion localRotation { get => _lr; set => _lr = value; }
        public Vector3 localScale { get => _ls; set => _ls = value; }
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _lr : _parent.rotation * _lr;
            set => _lr = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => _parent == null ? _ls : Vector3.Scale(_parent.lossyScale, _ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { rotation = r; position = p; }

        public Vector3 TransformPoint(Vector3 p) { var w = localPosition + _lr * Vector3.Scale(_ls, p); return _parent == null ? w : _parent.TransformPoint(w); }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = _parent == null ? p : _parent.InverseTransformPoint(p);
            q = Quaternion.Inverse(_lr) * (q - localPosition);
            return new Vector3(Div(q.x, _ls.x), Div(q.y, _ls.y), Div(q.z, _ls.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Matrix4x4 localToWorldMatrix => _parent == null ? Matrix4x4.TRS(localPosition, _lr, _ls) : _parent.localToWorldMatrix * Matrix4x4.TRS(localPosition, _lr, _ls);
        public void LookAt(Transform target) => LookAt(target.position, Vector3.up);
        public void LookAt(Vector3 target) => LookAt(target, Vector3.up);
        public void LookAt(Vector3 target, Vector3 worldUp) { var d = target - position; if (d.sqrMagnitude > 1e-10f) rotation = Quaternion.LookRotation(d, worldUp); }
        public void Rotate(Vector3 euler, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(euler);
            if (relativeTo == Space.Self) _lr = _lr * q; else rotation = q * rotation;
        }
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            if (relativeTo == Space.Self) _lr = _lr * q; else rotation = q * rotation;
        }
        public void Translate(Vector3 v, Space relativeTo = Space.Self) => position += relativeTo == Space.Self ? TransformDirection(v) : v;
        public void Translate(float x, float y, float z) => Translate(new Vector3(x, y, z));
    }

    public sealed class RectTransform : Transform
    {
        Vector2 _amin = new(0.5f, 0.5f), _amax = new(0.5f, 0.5f), _pos, _size = new(100, 100), _pivot = new(0.5f, 0.5f);
        public Vector2 anchorMin { get => _amin; set => _amin = value; }
        public Vector2 anchorMax { get => _amax; set => _amax = value; }
        public Vector2 anchoredPosition { get => _pos; set => _pos = value; }
        public Vector2 sizeDelta { get => _size; set => _size = value; }
        public Vector2 pivot { get => _pivot; set => _pivot = value; }
        public Vector2 offsetMin
        {
            get => _pos - Vector2.Scale(_size, _pivot);
            set { var d = value - offsetMin; _size -= d; _pos += Vector2.Scale(d, Vector2.one - _pivot); }
        }
        public Vector2 offsetMax
        {
            get => _pos + Vector2.Scale(_size, Vector2.one - _pivot);
            set { var d = value - offsetMax; _size += d; _pos += Vector2.Scale(d, _pivot); }
        }
        Rect ParentRect => _parent is RectTransform p ? p.rect : default;
        public Rect rect
        {
            get
            {
                var ps = ParentRect.size;
                var size = _size + Vector2.Scale(ps, _amax - _amin);
                return new Rect(-Vector2.Scale(_pivot, size), size);
            }
        }
        Vector2 AnchorRef { get { var pr = ParentRect; return pr.min + Vector2.Scale(pr.size, _amin + Vector2.Scale(_amax - _amin, _pivot)); } }
        public override Vector3 localPosition
        {
            get { var p = AnchorRef + _pos; return new Vector3(p.x, p.y, _lp.z); }
            set { _pos = (Vector2)value - AnchorRef; _lp.z = value.z; }
        }
        public void GetLocalCorners(Vector3[] c)
        {
            var r = rect;
            c[0] = new Vector3(r.xMin, r.yMin); c[1] = new Vector3(r.xMin, r.yMax); c[2] = new Vector3(r.xMax, r.yMax); c[3] = new Vector3(r.xMax, r.yMin);
        }
        public void GetWorldCorners(Vector3[] c) { GetLocalCorners(c); for (int i = 0; i < 4; i++) c[i] = TransformPoint(c[i]); }
        internal void CopyRect(RectTransform o) { _amin = o._amin; _amax = o._amax; _pos = o._pos; _size = o._size; _pivot = o._pivot; }
    }
}
