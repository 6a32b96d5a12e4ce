/*
 * Shows one message on the HUD for a timed cycle: 0.5 s fade-in, 6 s hold and 1.5 s fade-out. Show
 * stores the text and a start time, and Update, called each frame from BaitWindow, works out the
 * alpha from the elapsed time. The label is created lazily by cloning BaitSlot.TextTemplate onto
 * BaitSlot.HudCanvas. Any exception turns the banner off for the rest of the session.
 */
using System;
using TMPro;
using UnityEngine;

namespace DeepRising.Client
{
    // A full-width caption across the top of the screen, for messages that have to be
    // noticed.
    internal static class Banner
    {
        private const string BannerName = "DeepRisingBanner";
        private const float FadeInSeconds = 0.5f;
        private const float HoldSeconds = 6f;
        private const float FadeOutSeconds = 1.5f;
        private const float FontSize = 30f;
        private const float Width = 1300f;
        private const float Height = 120f;
        private const float DropFromTop = 210f;

        /// <summary>
        /// These are matched by their Il2Cpp type name and destroyed on the cloned label.
        /// </summary>
        private static readonly string[] ComponentsToDrop
            = { "TextAccessibilityScaler", "LocalizedText" };

        private static readonly Vector2 TopCentre = new(0.5f, 1f);
        private static readonly Color TextColor = new(1f, 0.86f, 0.45f);

        private static string _text;
        /// <summary>
        /// Unscaled time keeps the fade timing independent of the game's time scale.
        /// </summary>
        private static float _shownAt;
        private static GameObject _banner;
        private static TextMeshProUGUI _label;
        private static bool _failed;

        public static void Show(string text)
        {
            // Only one message exists, and a new Show replaces it and restarts the cycle.
            _text = text;
            _shownAt = Time.unscaledTime;
        }

        public static void Update()
        {
            if (_failed) { return; }
            try
            {
                var alive = Time.unscaledTime - _shownAt;
                // The banner hides when there is no text, no usable world, no HUD canvas yet, or 8
                // seconds have passed.
                if (_text == null || !BaitState.IsUsable || BaitSlot.HudCanvas == null || alive >= FadeInSeconds
                        + HoldSeconds + FadeOutSeconds)
                {
                    if (_banner != null && _banner.activeSelf) { _banner.SetActive(false); }
                    return;
                }
                if (_banner == null) { Create(); }
                if (!_banner.activeSelf) { _banner.SetActive(true); }
                _label.text = _text;
                // Worked alpha values: alive 0.25 gives 0.5, alive 3 gives 1, and alive 7.25 gives
                // 1 - (7.25 - 6.5) / 1.5 = 0.5.
                _label.alpha = alive < FadeInSeconds ? alive / FadeInSeconds
                    : alive < FadeInSeconds + HoldSeconds ? 1f
                    : 1f - (alive - FadeInSeconds - HoldSeconds) / FadeOutSeconds;
            }
            catch (Exception ex)
            {
                // The flag is never cleared, so Update does nothing after the first failure.
                _failed = true;
                if (_banner != null) { _banner.SetActive(false); }
                Plugin.Logger.LogError($"Banner failed: {ex}");
            }
        }

        private static void Create()
        {
            var template = BaitSlot.TextTemplate;
            var hud = BaitSlot.HudCanvas;
            _banner = UnityEngine.Object.Instantiate(template, hud.transform);
            _banner.name = BannerName;
            foreach (var component in _banner.GetComponents<MonoBehaviour>())
            {
                if (component != null && Array.IndexOf(ComponentsToDrop,
                    component.GetIl2CppType().Name) >= 0)
                {
                    UnityEngine.Object.Destroy(component);
                }
            }
            _label = _banner.GetComponent<TextMeshProUGUI>();
            // Auto-sizing is off so the fixed 30 pt size holds; with overflow mode, long text can
            // run past the box.
            _label.enableAutoSizing = false;
            _label.fontSize = FontSize;
            _label.color = TextColor;
            _label.alignment = TextAlignmentOptions.Center;
            _label.enableWordWrapping = true;
            _label.overflowMode = TextOverflowModes.Overflow;
            _label.raycastTarget = false;

            var rect = _label.rectTransform;
            // Anchors and pivot at the top centre, so the box's top edge sits 210 units below the
            // canvas top, with a 1300 by 120 box centred horizontally.
            rect.anchorMin = TopCentre;
            rect.anchorMax = TopCentre;
            rect.pivot = TopCentre;
            rect.anchoredPosition = new Vector2(0, -DropFromTop);
            rect.sizeDelta = new Vector2(Width, Height);
            Plugin.Verbose($"Banner created on canvas {hud.name}.");
        }
    }
}
