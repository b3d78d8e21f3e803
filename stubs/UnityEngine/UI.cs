// Stand-in for UnityEngine UI (canvas, rect transforms, images, sliders, events): state only, nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
    }

    public class GraphicRaycaster : MonoBehaviour { }

    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }

    public class Slider : MonoBehaviour
    {
        private float _value;
        public float value { get => _value; set => _value = Mathf.Clamp01(value); }
        public RectTransform fillRect { get; set; }
    }
}

namespace UnityEngine.Events
{
    /// <summary>
    /// In Unity, UnityAction is a delegate type. Here it is a sealed class made only by implicit
    /// conversion from an Action, which turns null into null.
    /// </summary>
    public sealed class UnityAction
    {
        private readonly Action _action;
        private UnityAction(Action action) { _action = action; }
        public static implicit operator UnityAction(Action action) => action == null ? null : new UnityAction(action);
        public void Invoke() => _action();
    }

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new();
        public void AddListener(UnityAction call) { if (call != null) _listeners.Add(call); }
        public void Invoke() { foreach (var l in _listeners.ToArray()) l.Invoke(); }
    }
}
