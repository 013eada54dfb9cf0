/*
 * Shows a text block at the top right of the game HUD and, below it, the skeleton frames drawn by
 * SkeletonFrames. Show creates the text on first use, sizes it to its content and passes its
 * height as the frames' top offset, so the frames start just under the text. Hide and Destroy act
 * on both parts.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace SkeletonCommander;

internal class SkeletonHud
{
    private const float RightMargin = 20f;
    private const float FramesGap = 6f;

    private readonly SkeletonFrames _frames = new();
    private TextMeshProUGUI? _list;

    // Anchored to the top-right corner.
    public void Show(string text, float positionY, float fontSize, List<SkeletonFrameData>? frames)
    {
        // The text is created on first use because the HUD may not exist yet; if it still does
        // not, Show does nothing.
        if (_list == null)
            _list = CreateHudText("SkeletonCommanderHud", TextAlignmentOptions.TopLeft, new Vector2(1f, 1f), new Vector2(-RightMargin, 0f));

        if (_list == null)
            return;

        _list.text = text;
        _list.fontSize = fontSize;

        // The box is sized to the text itself, so the frames below move with its height.
        var rect = _list.rectTransform;
        // positionY is measured down from the top as a fraction of the HUD root's height, so 0.25
        // gives an anchor at 0.75.
        var anchor = new Vector2(1f, 1f - positionY);
        rect.anchorMin = rect.anchorMax = anchor;
        var preferred = _list.GetPreferredValues(text);
        rect.sizeDelta = new Vector2(Mathf.Ceil(preferred.x), Mathf.Ceil(preferred.y));
        _list.gameObject.SetActive(true);

        // With no frame data the frames are hidden rather than destroyed.
        if (frames != null && frames.Count > 0)
            _frames.Show(frames, anchor, RightMargin, rect.sizeDelta.y + FramesGap, fontSize);
        else
            _frames.Hide();
    }

    public void Hide()
    {
        if (_list != null)
            _list.gameObject.SetActive(false);

        _frames.Hide();
    }

    public void Destroy()
    {
        if (_list != null)
            Object.Destroy(_list.gameObject);

        _list = null;
        _frames.Destroy();
    }

    private static TextMeshProUGUI? CreateHudText(string name, TextAlignmentOptions alignment, Vector2 pivot, Vector2 offset)
    {
        var hud = Hud.instance;
        if (hud == null || hud.m_rootObject == null)
            return null;

        var text = CreateText(name, hud.m_rootObject.transform, alignment, pivot, offset);
        // As the first sibling it is drawn beneath the rest of the HUD.
        text.transform.SetAsFirstSibling();
        return text;
    }

    public static TextMeshProUGUI CreateText(string name, Transform parent, TextAlignmentOptions alignment, Vector2 pivot, Vector2 offset)
    {
        // Hud.instance must be set, since the font and material are copied from its health text.
        var hud = Hud.instance;
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        // The object stays inactive while the text component is configured and is turned on at the
        // end.
        go.SetActive(false);

        var text = go.AddComponent<TextMeshProUGUI>();
        text.font = hud.m_healthText.font;
        text.fontSharedMaterial = hud.m_healthText.fontSharedMaterial;
        text.fontSize = 18f;
        text.alignment = alignment;
        text.richText = true;
        text.raycastTarget = false;
        // Without wrapping, the preferred width used in Show is the width of the longest line.
        text.textWrappingMode = TextWrappingModes.NoWrap;

        var rect = text.rectTransform;
        rect.pivot = pivot;
        // This starting size is replaced by Show for the list text and by SkeletonFrames for
        // headers and bar labels.
        rect.sizeDelta = new Vector2(700f, 400f);
        rect.anchoredPosition = offset;

        go.SetActive(true);
        return text;
    }
}
