// Stand-in for UnityEngine's Transform and RectTransform (the engine's scene tree and UI layout, which cannot be had
// here). A transform keeps its parent and its children in sibling order and finds them by name and path. Positions
// follow from local positions and scales (rotation is held but not applied). A RectTransform places itself in its
// parent's rect from its anchors, pivot, anchored position and size delta, as Unity's layout does; a root canvas
// covers the screen.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

public class Transform : Component
{
    internal List<Transform> Children = new();
    private Transform _parent;
    private Vector3 _localPosition;

    public Transform() { }

    public Transform(IntPtr pointer) : base(pointer) { }

    public Transform parent
    {
        get => _parent;
        set => SetParent(value, true);
    }

    public Transform root => _parent == null ? this : _parent.root;

    public int childCount => Children.Count;

    public Transform GetChild(int index) => Children[index];

    public void SetParent(Transform parent) => SetParent(parent, true);

    // worldPositionStays is taken as given: positions here are not kept through a move.
    public void SetParent(Transform parent, bool worldPositionStays)
    {
        if (_parent == parent) return;
        _parent?.Children.Remove(this);
        _parent = parent;
        parent?.Children.Add(this);
    }

    public int GetSiblingIndex() => _parent?.Children.IndexOf(this) ?? 0;

    public void SetSiblingIndex(int index)
    {
        if (_parent == null) return;
        _parent.Children.Remove(this);
        _parent.Children.Insert(Math.Clamp(index, 0, _parent.Children.Count), this);
    }

    public void SetAsFirstSibling() => SetSiblingIndex(0);

    public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

    public bool IsChildOf(Transform parent)
    {
        for (Transform t = this; t != null; t = t._parent)
            if (t == parent) return true;
        return false;
    }

    // The descendant at a path of child names ("Background/Icon"), or null; inactive children are found too.
    public Transform Find(string path)
    {
        Transform at = this;
        foreach (string part in path.Split('/'))
        {
            if (part.Length == 0) continue;
            at = at.Children.FirstOrDefault(c => c.name == part);
            if (at == null) return null;
        }
        return at;
    }

    public virtual Vector3 localPosition
    {
        get => _localPosition;
        set => _localPosition = value;
    }

    public Vector3 localScale { get; set; } = Vector3.one;

    public Vector3 localEulerAngles { get; set; }

    public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

    public Vector3 position
    {
        get => _parent == null ? localPosition : _parent.position + Vector3.Scale(_parent.lossyScale, localPosition);
        set => localPosition = _parent == null ? value : Vector3.Divide(value - _parent.position, _parent.lossyScale);
    }

    // Moves parent, children and place onto the transform that replaces this one.
    internal void HandOver(Transform successor)
    {
        successor._localPosition = _localPosition;
        successor.localScale = localScale;
        successor.localEulerAngles = localEulerAngles;
        successor._parent = _parent;
        if (_parent != null) _parent.Children[_parent.Children.IndexOf(this)] = successor;
        foreach (Transform child in Children) child._parent = successor;
        successor.Children.AddRange(Children);
        Children.Clear();
        _parent = null;
    }

    // A copied transform starts out of the tree; the copy is then put in place.
    internal void ResetTree()
    {
        _parent = null;
        Children = new List<Transform>();
    }
}

public sealed class RectTransform : Transform
{
    public RectTransform() { }

    public RectTransform(IntPtr pointer) : base(pointer) { }

    public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);

    public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);

    public Vector2 pivot { get; set; } = new(0.5f, 0.5f);

    public Vector2 anchoredPosition { get; set; }

    public Vector2 sizeDelta { get; set; } = new(100f, 100f);

    public Vector2 offsetMin
    {
        get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
        set
        {
            Vector2 change = value - offsetMin;
            sizeDelta -= change;
            anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
        }
    }

    public Vector2 offsetMax
    {
        get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
        set
        {
            Vector2 change = value - offsetMax;
            sizeDelta += change;
            anchoredPosition += Vector2.Scale(change, pivot);
        }
    }

    // The parent's rect in the parent's own space (its pivot at the origin); a root covers the screen when it is a canvas.
    private Rect ParentRect(out bool placed)
    {
        placed = true;
        if (parent is RectTransform rect) return rect.rect;
        if (parent == null && gameObject?.GetComponent<Canvas>() != null)
            return new Rect(0f, 0f, Screen.width, Screen.height);
        placed = false;
        return new Rect(0f, 0f, 0f, 0f);
    }

    // The rect in its own space: the pivot at the origin.
    public Rect rect
    {
        get
        {
            Rect outer = ParentRect(out bool placed);
            if (parent == null && placed)
                return new Rect(-pivot.x * outer.width, -pivot.y * outer.height, outer.width, outer.height);
            Vector2 size = Vector2.Scale(anchorMax - anchorMin, outer.size) + sizeDelta;
            return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
        }
    }

    // The pivot's place in the parent's space, from the anchors; a root canvas sits with its corner at the screen's.
    public override Vector3 localPosition
    {
        get
        {
            Rect outer = ParentRect(out bool placed);
            if (!placed) return base.localPosition;
            if (parent == null)
                return new Vector3(pivot.x * outer.width, pivot.y * outer.height, 0f);
            Vector2 low = outer.min + Vector2.Scale(anchorMin, outer.size);
            Vector2 high = outer.min + Vector2.Scale(anchorMax, outer.size);
            Vector2 at = low + Vector2.Scale(high - low, pivot) + anchoredPosition;
            return new Vector3(at.x, at.y, base.localPosition.z);
        }
        set
        {
            Vector3 now = localPosition;
            anchoredPosition += new Vector2(value.x - now.x, value.y - now.y);
            base.localPosition = new Vector3(0f, 0f, value.z);
        }
    }

    // Bottom left, top left, top right, bottom right, in world space.
    public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
    {
        Rect r = rect;
        Vector3 origin = position, scale = lossyScale;
        corners[0] = origin + Vector3.Scale(scale, new Vector3(r.xMin, r.yMin, 0f));
        corners[1] = origin + Vector3.Scale(scale, new Vector3(r.xMin, r.yMax, 0f));
        corners[2] = origin + Vector3.Scale(scale, new Vector3(r.xMax, r.yMax, 0f));
        corners[3] = origin + Vector3.Scale(scale, new Vector3(r.xMax, r.yMin, 0f));
    }
}

public static class RectTransformUtility
{
    // Screen-space overlay canvases: world space is screen space.
    public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint)
    {
        var corners = new Il2CppStructArray<Vector3>(4);
        rect.GetWorldCorners(corners);
        return screenPoint.x >= corners[0].x && screenPoint.x <= corners[2].x && screenPoint.y >= corners[0].y && screenPoint.y <= corners[2].y;
    }
}
