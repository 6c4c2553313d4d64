// Stand-in for Unity's uGUI (UnityEngine.UI, UnityEngine.Events) and TextMeshPro (TMPro): the
// text, button, image and raycaster members that the plug-in sets. Nothing is rendered; a button
// is pressed by invoking its onClick, as a pointer click on an interactable button does.
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { _listeners.Add(call); }
        public void Invoke() { foreach (var listener in _listeners.ToArray()) listener(); }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
        public bool interactable { get; set; } = true;
    }

    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class GraphicRaycaster : MonoBehaviour { }
}

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject { }

    public enum TextAlignmentOptions { Center, Left, BottomLeft }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;
        public TMP_FontAsset font { get; set; }
        public Material fontSharedMaterial { get; set; }
        public Color color { get; set; } = Color.white;
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableVertexGradient { get; set; }
        public bool raycastTarget { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
    }
}
