// Stand-in for the game engine's UI: canvases, images, text and pointer events. Nothing is
// drawn; the pointer calls of EventTrigger run the matching entries as the event system would.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in m_listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic { }

    public class GraphicRaycaster : MonoBehaviour { }

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
    }
}

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData { }

    public class EventTrigger : MonoBehaviour
    {
        public List<Entry> triggers { get; } = new List<Entry>();

        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }

        void Execute(EventTriggerType id, BaseEventData data)
        {
            foreach (Entry entry in triggers)
                if (entry.eventID == id) entry.callback.Invoke(data);
        }

        /// <summary>
        /// Unlike Unity's EventTrigger, this stub has no OnPointerEnter handler, so a PointerEnter
        /// entry is never run here.
        /// </summary>
        public void OnPointerDown(PointerEventData data) => Execute(EventTriggerType.PointerDown, data);
        public void OnPointerUp(PointerEventData data) => Execute(EventTriggerType.PointerUp, data);
        public void OnPointerExit(PointerEventData data) => Execute(EventTriggerType.PointerExit, data);
        public void OnPointerClick(PointerEventData data) => Execute(EventTriggerType.PointerClick, data);
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center, Right }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : Graphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
    }

    public class TextMeshProUGUI : TMP_Text { }
}
