// Stand-in for Unity's uGUI, TextMeshPro, EventSystem and Input System: plain holders of what the
// loan menu sets, with button clicks, slider values and key presses that really fire.
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Setting value notifies on every set, even when nothing changes, unlike uGUI, which notifies
    /// only when the value changes.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour { public Color color = new Color(1f, 1f, 1f); public RectTransform rectTransform => (RectTransform)transform; }
    public sealed class Image : Graphic { }
    public sealed class CanvasScaler : Behaviour { }
    public sealed class GraphicRaycaster : Behaviour { }
    public sealed class VerticalLayoutGroup : Behaviour { public float spacing; }
    public class Selectable : Behaviour { public Graphic targetGraphic; }
    public sealed class Button : Selectable { public UnityEvent onClick = new UnityEvent(); }
    public sealed class Slider : Selectable
    {
        float current;
        public RectTransform handleRect;
        public float minValue, maxValue = 1f;
        public UnityEvent<float> onValueChanged = new UnityEvent<float>();
        public float value { get => Mathf.Clamp(current, minValue, maxValue); set { SetValueWithoutNotify(value); onValueChanged.Invoke(this.value); } }
        public void SetValueWithoutNotify(float input) => current = Mathf.Clamp(input, minValue, maxValue);
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left = 513, Center = 514 }
    public class TMP_Text : UnityEngine.UI.Graphic { public string text = ""; public float fontSize = 36f; public TextAlignmentOptions alignment = TextAlignmentOptions.Left; }
    public sealed class TextMeshPro : TMP_Text { }
    public sealed class TextMeshProUGUI : TMP_Text { }
}

namespace UnityEngine.EventSystems { public sealed class EventSystem : Behaviour { } }
namespace UnityEngine.InputSystem.UI { public sealed class InputSystemUIInputModule : Behaviour { } }

namespace UnityEngine.InputSystem
{
    public sealed class KeyControl
    {
        int pressedFrame = -1;
        /// <summary>Presses the key for the next frame.</summary>
        public void Press() => pressedFrame = Time.frameCount + 1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }
    public sealed class Keyboard
    {
        /// <summary>
        /// current is never null here, unlike the Input System, where it is null when no keyboard
        /// is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl escapeKey { get; } = new KeyControl();
        public KeyControl eKey { get; } = new KeyControl();
    }
}
