/*
 * Builds the vote panel entirely in code from TextMeshPro labels and uGUI buttons, and hands each
 * click to the caller's callback. The caller keeps the returned view and passes it the remaining
 * seconds whenever the countdown should be redrawn.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace FenriVia
{
    /// <summary>
    /// The meeting's vote panel: an overlay canvas with a title, a countdown, one button per
    /// candidate and a Skip button (-1). The buttons work only for an eligible voter, and the
    /// first click locks them all. ModeRuntime destroys the panel when the meeting ends.
    /// </summary>
    internal sealed class VoteView : MonoBehaviour
    {
        private TextMeshProUGUI _countdown;
        private Button[] _buttons;

        internal static VoteView Create(TMP_FontAsset font, string[] names, int[] actors, bool canVote, Action<int> onVote)
        {
            var root = new GameObject("VellazaVoteView", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster));
            root.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            var view = root.AddComponent<VoteView>();
            AddLabel(root.transform, font, ModeLocalization.Text("vote_title"), 40f, new Vector2(0f, 320f));
            view._countdown = AddLabel(root.transform, font, string.Empty, 26f, new Vector2(0f, 270f));
            view._buttons = new Button[actors.Length + 1];
            for (int i = 0; i < view._buttons.Length; i++)
            {
                // The last button is Skip, which votes -1.
                int actor = i < actors.Length ? actors[i] : -1;
                // actor is declared inside the loop, so each click handler captures its own value.
                // Capturing i instead would give every handler the loop's final value.
                var item = new GameObject("VellazaVote_" + actor, typeof(RectTransform), typeof(Image), typeof(Button));
                item.transform.SetParent(root.transform, false);
                var rect = (RectTransform)item.transform;
                // Rows step down 58 units from y = 200 for buttons 50 units tall, which leaves a
                // gap of 8. With three candidates, the rows sit at 200, 142 and 84, and Skip sits
                // at 26.
                rect.anchoredPosition = new Vector2(0f, 200f - i * 58f);
                rect.sizeDelta = new Vector2(420f, 50f);
                item.GetComponent<Image>().color = new Color(0.12f, 0.10f, 0.15f, 0.96f);
                // names[i] is read for every candidate index, so names needs at least as many
                // entries as actors.
                AddLabel(item.transform, font, i < actors.Length ? names[i] : ModeLocalization.Text("vote_skip"), 24f, Vector2.zero);
                var button = item.GetComponent<Button>();
                button.interactable = canVote;
                button.onClick.AddListener(() =>
                {
                    // Every button, Skip included, is disabled before the callback runs, so a
                    // second click cannot send another vote from this panel.
                    foreach (var other in view._buttons) other.interactable = false;
                    onVote(actor);
                });
                view._buttons[i] = button;
            }
            return view;
        }

        private static TextMeshProUGUI AddLabel(Transform parent, TMP_FontAsset font, string text, float size, Vector2 position)
        {
            var label = new GameObject("VellazaVoteText", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
            label.transform.SetParent(parent, false);
            label.rectTransform.anchoredPosition = position;
            label.rectTransform.sizeDelta = new Vector2(420f, 50f);
            if (font != null) label.font = font;
            label.fontSize = size;
            label.alignment = TextAlignmentOptions.Center;
            // Off so that the label does not take the pointer events meant for the button beneath
            // it.
            label.raycastTarget = false;
            label.text = text;
            return label;
        }

        internal void UpdateVote(double secondsLeft)
        {
            // The int cast truncates: 12.9 seconds shows as "12 s left".
            _countdown.text = ModeLocalization.Text("vote_time", (int)secondsLeft);
        }
    }
}
