// Stand-in for UnityEngine's Canvas, RenderMode, CanvasGroup and Camera: values the UI reads, no renderer. A root
// canvas fills the screen; willRenderCanvases is raised once a frame by Engine.Step and by ForceUpdateCanvases.
using System;

namespace UnityEngine;

public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

public sealed class Canvas : Behaviour
{
    public delegate void WillRenderCanvases();
    public static event WillRenderCanvases willRenderCanvases;
    private static bool s_sending;

    public RenderMode renderMode { get; set; }
    public bool overrideSorting { get; set; }
    public int sortingOrder { get; set; }
    public int sortingLayerID { get; set; }
    public Camera worldCamera { get; set; }

    // A canvas added with no canvas above it is a screen-space-overlay root: it is stretched over the screen.
    internal override void OnAdded()
    {
        if (transform.parent != null && transform.parent.GetComponentInParent<Canvas>(true) != null || !(transform is RectTransform rect)) return;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.pivot = new Vector2(0.5f, 0.5f);
        rect.sizeDelta = rect.anchoredPosition = Vector2.zero;
    }

    /// <summary>Raises willRenderCanvases (not again from inside a handler); a handler's exception is logged.</summary>
    public static void ForceUpdateCanvases() => SendWillRenderCanvases();

    internal static void SendWillRenderCanvases()
    {
        if (s_sending || willRenderCanvases == null) return;
        s_sending = true;
        try
        {
            foreach (WillRenderCanvases handler in willRenderCanvases.GetInvocationList())
            {
                try { handler(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
        finally { s_sending = false; }
    }

    internal static void ResetStatics() { willRenderCanvases = null; s_sending = false; }
}

public sealed class CanvasGroup : Behaviour
{
    public float alpha { get; set; } = 1f;
    public bool interactable { get; set; } = true;
    public bool blocksRaycasts { get; set; } = true;
    public bool ignoreParentGroups { get; set; }
}

public sealed class Camera : Behaviour { }
