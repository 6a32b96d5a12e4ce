// Stand-in for UnityEngine's Canvas and CanvasRenderer (the engine's UI drawing, which cannot be had here): a canvas
// holds its sorting; willRenderCanvases is raised by the frame loop after LateUpdate, as Unity does before drawing.
// A canvas renderer holds the colour the UI is drawn with (the tint a button puts on its graphic).

namespace UnityEngine;

public enum RenderMode
{
    ScreenSpaceOverlay = 0,
    ScreenSpaceCamera = 1,
    WorldSpace = 2,
}

[RequireComponent(typeof(RectTransform))]
public sealed class Canvas : Behaviour
{
    // IL2CPP's proxy of the delegate type: made from a managed Action, combined with + and -.
    public sealed class WillRenderCanvases : Il2CppSystem.Object
    {
        private readonly Action[] _calls;

        private WillRenderCanvases(Action[] calls) { _calls = calls; }

        public static implicit operator WillRenderCanvases(Action action) => action == null ? null : new(new[] { action });

        public static WillRenderCanvases operator +(WillRenderCanvases a, WillRenderCanvases b) =>
            a == null ? b : b == null ? a : new(a._calls.Concat(b._calls).ToArray());

        public static WillRenderCanvases operator -(WillRenderCanvases a, WillRenderCanvases b)
        {
            if (a == null || b == null) return a;
            var left = a._calls.ToList();
            foreach (Action call in b._calls) left.Remove(call);
            return left.Count == 0 ? null : new(left.ToArray());
        }

        public void Invoke()
        {
            foreach (Action call in _calls) call();
        }
    }

    public static WillRenderCanvases willRenderCanvases { get; set; }

    private static readonly BepInEx.Logging.ManualLogSource Log = new("Unity");

    internal static void SendWillRenderCanvases()
    {
        try
        {
            willRenderCanvases?.Invoke();
        }
        catch (Exception e)
        {
            Log.LogError($"Canvas.willRenderCanvases: {e}");
        }
    }

    public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

    public int sortingOrder { get; set; }

    public bool overrideSorting { get; set; }

    public bool isRootCanvas => Parents().Skip(1).All(c => c == null);

    // The outermost canvas this one is in (itself when it is a root).
    public Canvas rootCanvas => Parents().Where(c => c != null).Last();

    private IEnumerable<Canvas> Parents()
    {
        for (Transform t = transform; t != null; t = t.parent)
            yield return t.gameObject.GetComponent<Canvas>();
    }
}

public sealed class CanvasRenderer : Component
{
    private Color _color = Color.white;

    public void SetColor(Color color) => _color = color;

    public Color GetColor() => _color;
}
