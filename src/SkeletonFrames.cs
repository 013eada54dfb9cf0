/*
 * Draws a column of panels on the game HUD, one per SkeletonFrameData entry, each with a header
 * line, a health bar and a shield bar. Show creates the container under the HUD root on first use
 * and then reuses frames by index. It builds a new frame only when there are more entries than
 * frames, stacks the frames downward from the given anchor and hides leftover frames. Every size
 * is derived from the font size. Destroy drops the container and forgets the frames, so the next
 * Show builds them again.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SkeletonCommander;

internal class SkeletonFrames
{
    /// <summary>
    /// Back is the dark full-width strip, Fill is its child stretched to a fraction of it, and Text
    /// is centred over both.
    /// </summary>
    private class Bar
    {
        public RectTransform Back = null!;
        public RectTransform Fill = null!;
        public Image FillImage = null!;
        public TextMeshProUGUI Text = null!;
    }

    private class Frame
    {
        public RectTransform Root = null!;
        public TextMeshProUGUI Header = null!;
        public Bar Health = null!;
        public Bar Shield = null!;
    }

    private static readonly Color PanelColor = new(0f, 0f, 0f, 0.45f);
    private static readonly Color BarBackColor = new(0.08f, 0.08f, 0.08f, 0.85f);
    private static readonly Color ShieldColor = new(0.45f, 0.75f, 1f);

    private const float Gap = 6f;

    /// <summary>
    /// Frames are kept after being hidden, so later calls reuse them instead of creating new
    /// objects.
    /// </summary>
    private readonly List<Frame> _frames = new();
    private RectTransform _container;

    public void Show(List<SkeletonFrameData> data, Vector2 anchor, float rightMargin, float top, float fontSize)
    {
        // If the HUD is not ready, the container cannot be made and nothing is shown on this call.
        if (_container == null && !CreateContainer())
            return;

        // Example with fontSize 20: width 440, padding 7, header 29, health bar 24 and shield bar
        // 19 pixels.
        var width = fontSize * 22f;
        var padding = fontSize * 0.35f;
        var headerHeight = fontSize * 1.45f;
        var barHeight = fontSize * 1.2f;
        var shieldHeight = fontSize * 0.95f;

        _container.anchorMin = _container.anchorMax = anchor;
        // The container's pivot is its top-right corner, so this places that corner rightMargin to
        // the left of the anchor and top below it.
        _container.anchoredPosition = new Vector2(-rightMargin, -top);
        _container.gameObject.SetActive(true);

        var y = 0f;
        for (var i = 0; i < data.Count; i++)
        {
            if (i == _frames.Count)
                _frames.Add(CreateFrame(_container));

            var frame = _frames[i];
            var d = data[i];
            frame.Root.gameObject.SetActive(true);
            frame.Root.anchoredPosition = new Vector2(0f, -y);

            frame.Header.text = d.Header;
            frame.Header.fontSize = fontSize * 1.05f;
            frame.Header.rectTransform.anchoredPosition = new Vector2(padding, -padding * 0.5f);
            frame.Header.rectTransform.sizeDelta = new Vector2(width - padding * 2f, headerHeight);

            // barTop runs down the frame, and each visible bar adds its height plus half a
            // padding. With fontSize 20 and both bars shown it goes 3.5 + 29 = 32.5, then 60, then
            // 82.5, giving a height of 86 and moving y by 92 for the next frame.
            var barTop = padding * 0.5f + headerHeight;
            if (SetBar(frame.Health, d.ShowBar, d.Health, d.MaxHealth, d.BarColor,
                    $"{d.Health:0} / {d.MaxHealth:0}", barTop, width, padding, barHeight, fontSize * 0.9f))
                barTop += barHeight + padding * 0.5f;

            if (SetBar(frame.Shield, d.ShowShield, d.Shield, d.MaxShield, ShieldColor,
                    $"shield {d.Shield:0} / {d.MaxShield:0} · {d.ShieldSeconds:0} s", barTop, width, padding, shieldHeight, fontSize * 0.75f))
                barTop += shieldHeight + padding * 0.5f;

            var height = barTop + padding * 0.5f;
            frame.Root.sizeDelta = new Vector2(width, height);
            y += height + Gap;
        }

        // Frames beyond the current data stay alive but hidden.
        for (var i = data.Count; i < _frames.Count; i++)
            _frames[i].Root.gameObject.SetActive(false);
    }

    // Returns whether the bar is visible (and so takes vertical space).
    private static bool SetBar(Bar bar, bool show, float value, float max, Color color, string text,
        float top, float width, float padding, float height, float fontSize)
    {
        bar.Back.gameObject.SetActive(show);
        if (!show)
            return false;

        bar.Back.anchoredPosition = new Vector2(padding, -top);
        bar.Back.sizeDelta = new Vector2(width - padding * 2f, height);
        // Fill spans from the left edge to value/max of the width, clamped to 0..1. 30 of 120
        // gives 0.25, and a max of 0 or less gives an empty bar.
        bar.Fill.anchorMax = new Vector2(max > 0f ? Mathf.Clamp01(value / max) : 0f, 1f);
        bar.FillImage.color = color;
        bar.Text.text = text;
        bar.Text.fontSize = fontSize;
        return true;
    }

    public void Hide()
    {
        if (_container != null)
            _container.gameObject.SetActive(false);
    }

    public void Destroy()
    {
        if (_container != null)
            Object.Destroy(_container.gameObject);

        // Clearing these lets the next Show call CreateContainer again.
        _container = null;
        _frames.Clear();
    }

    private bool CreateContainer()
    {
        // Old frames belong to a previous container, so the list is emptied before a new container
        // is made.
        _frames.Clear();

        var hud = Hud.instance;
        if (hud == null || hud.m_rootObject == null)
            return false;

        _container = CreateRect("SkeletonCommanderFrames", hud.m_rootObject.transform, new Vector2(1f, 1f));
        // As the first child of the HUD root it is drawn beneath the HUD's other elements.
        _container.SetAsFirstSibling();
        return true;
    }

    private static Frame CreateFrame(Transform parent)
    {
        var frame = new Frame();
        frame.Root = CreateRect("Frame", parent, new Vector2(1f, 1f));
        // Frames hang from the container's top-right corner, and Show moves each one down by its y
        // offset.
        frame.Root.anchorMin = frame.Root.anchorMax = new Vector2(1f, 1f);

        AddImage(frame.Root, null, PanelColor);

        frame.Header = SkeletonHud.CreateText("Header", frame.Root,
            TextAlignmentOptions.Left, new Vector2(0f, 1f), Vector2.zero);
        frame.Header.rectTransform.anchorMin = frame.Header.rectTransform.anchorMax = new Vector2(0f, 1f);
        frame.Header.overflowMode = TextOverflowModes.Ellipsis;

        frame.Health = CreateBar("HealthBar", frame.Root);
        frame.Shield = CreateBar("ShieldBar", frame.Root);
        return frame;
    }

    // The bar borrows the sprite of the vanilla health bar.
    private static Bar CreateBar(string name, Transform parent)
    {
        var sprite = GetBarSprite();

        var bar = new Bar();
        bar.Back = CreateRect(name, parent, new Vector2(0f, 1f));
        bar.Back.anchorMin = bar.Back.anchorMax = new Vector2(0f, 1f);
        AddImage(bar.Back, sprite, BarBackColor);

        bar.Fill = CreateRect("Fill", bar.Back, new Vector2(0f, 0.5f));
        bar.Fill.anchorMin = Vector2.zero;
        // With anchorMin at zero and no offsets, the fill covers the back's full height, and its
        // width follows the anchorMax.x set in SetBar.
        bar.Fill.offsetMin = bar.Fill.offsetMax = Vector2.zero;
        bar.FillImage = AddImage(bar.Fill, sprite, Color.white);

        bar.Text = SkeletonHud.CreateText("Text", bar.Back, TextAlignmentOptions.Center, new Vector2(0.5f, 0.5f), Vector2.zero);
        var text = bar.Text.rectTransform;
        text.anchorMin = Vector2.zero;
        text.anchorMax = Vector2.one;
        text.offsetMin = text.offsetMax = Vector2.zero;
        return bar;
    }

    private static Sprite? GetBarSprite()
    {
        // Without a HUD or its fast health bar the sprite is null, and bars draw as plain coloured
        // rectangles.
        var fast = Hud.instance != null ? Hud.instance.m_healthBarFast : null;
        var image = fast != null && fast.m_bar != null ? fast.m_bar.GetComponent<Image>() : null;
        return image != null ? image.sprite : null;
    }

    private static RectTransform CreateRect(string name, Transform parent, Vector2 pivot)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // Passing false keeps the new object's local layout values instead of adjusting them to
        // hold its world position.
        go.transform.SetParent(parent, false);
        var rect = (RectTransform)go.transform;
        rect.pivot = pivot;
        return rect;
    }

    private static Image AddImage(RectTransform rect, Sprite? sprite, Color color)
    {
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        // A sprite with borders is drawn sliced, so its edges are not stretched at any bar size.
        image.type = sprite != null && sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        image.color = color;
        // Turning off raycast target keeps these images from catching mouse clicks.
        image.raycastTarget = false;
        return image;
    }
}
