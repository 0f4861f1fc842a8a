/*
 * Builds a screen-space overlay canvas in code for one Gun and refreshes it each frame. It shows a
 * heat bar filling toward Gun.JamAt and shifting from grey through orange to red, a line with the
 * jam countdown or round count, and touch buttons. Show must create it, because Show assigns the
 * gun before Build runs; until a gun is set, Update does nothing. The fire button drives FireHeld
 * for other code to read, and the leave button stops the local player's doodad control.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace Belvodex.Maxim
{
    /// Heat, jam and rounds readout, with fire and leave buttons for touch screens.
    public class MaximHud : MonoBehaviour
    {
        private Gun m_gun;

        private RectTransform m_fill;
        private Image m_fillImage;
        private TMP_Text m_text;
        private GameObject m_fire;
        private GameObject m_leave;
        /// <summary>
        /// Static and only ever set to true, so once any touch has been seen, every later HUD shows
        /// its buttons from the start.
        /// </summary>
        private static bool touched;

        /// <summary>
        /// Canvas units for a full bar; the frame is 6 wider, leaving a 3-unit margin on each side.
        /// </summary>
        private const float BarWidth = 320f;
        private static readonly Color Cool = new Color(0.75f, 0.75f, 0.75f, 0.9f);
        private static readonly Color Hot = new Color(1f, 0.55f, 0.10f, 0.95f);
        private static readonly Color Red = new Color(0.95f, 0.15f, 0.10f, 1f);

        /// <summary>
        /// True while a pointer is down on the fire button; cleared on release or when the pointer
        /// leaves it.
        /// </summary>
        public bool FireHeld { get; private set; }

        public static MaximHud Show(Gun gun)
        {
            GameObject go = new GameObject("BelvodexMaximHud");
            Canvas canvas = go.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 40;
            CanvasScaler scaler = go.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // All positions and sizes below are authored for 1920x1080 and scale with the screen.
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            go.AddComponent<GraphicRaycaster>();

            MaximHud hud = go.AddComponent<MaximHud>();
            hud.m_gun = gun;
            hud.Build(go.transform);
            return hud;
        }

        private void Build(Transform root)
        {
            RectTransform frame = Box(root, "heat", new Vector2(0.5f, 0.5f), new Vector2(0f, -90f), new Vector2(BarWidth + 6f, 18f), new Color(0f, 0f, 0f, 0.6f));
            // Anchored at the frame's left edge with a left pivot, so a growing width extends the
            // fill rightward from the 3-unit margin.
            m_fill = Box(frame, "fill", new Vector2(0f, 0.5f), new Vector2(3f, 0f), new Vector2(0f, 12f), Cool);
            m_fill.pivot = new Vector2(0f, 0.5f);
            m_fillImage = m_fill.GetComponent<Image>();
            // 243 minus the 3-unit fill start is 240, or 240/320 = 0.75 of the bar, so the mark
            // sits where heat reaches three quarters of Gun.JamAt.
            Box(frame, "burn mark", new Vector2(0f, 0.5f), new Vector2(243f, 0f), new Vector2(2f, 18f), new Color(1f, 1f, 1f, 0.7f));

            m_text = Text(frame, "rounds", new Vector2(0f, 22f), 24f);
            Text(frame, "help", new Vector2(0f, -24f), 18f).text = Localization.instance.Localize("[<color=yellow>$KEY_Attack</color>] Fire   [<color=yellow>$KEY_Use</color>] Let go");

            // Anchored at the bottom-right corner, with its centre 150 units in from each edge.
            RectTransform shoot = Box(root, "fire", new Vector2(1f, 0f), new Vector2(-150f, 150f), new Vector2(190f, 190f), new Color(0.55f, 0.08f, 0.05f, 0.55f));
            m_fire = shoot.gameObject;
            Text(shoot, "label", Vector2.zero, 40f).text = "FIRE";
            EventTrigger trigger = shoot.gameObject.AddComponent<EventTrigger>();
            On(trigger, EventTriggerType.PointerDown, () => FireHeld = true);
            On(trigger, EventTriggerType.PointerUp, () => FireHeld = false);
            // Clearing on exit keeps firing from staying on if the pointer slides off the button
            // before lifting.
            On(trigger, EventTriggerType.PointerExit, () => FireHeld = false);

            RectTransform leave = Box(root, "leave", new Vector2(1f, 0f), new Vector2(-370f, 110f), new Vector2(170f, 90f), new Color(0f, 0f, 0f, 0.55f));
            m_leave = leave.gameObject;
            Text(leave, "label", Vector2.zero, 30f).text = "LEAVE";
            // With no local player, the click does nothing.
            On(leave.gameObject.AddComponent<EventTrigger>(), EventTriggerType.PointerClick, () => Player.m_localPlayer?.StopDoodadControl());

            // Sets button visibility now instead of waiting for the first Update.
            Buttons();
        }

        /// The two buttons show only once a touch has been seen; the mouse
        /// buttons already do the same.
        private void Buttons()
        {
            touched |= Input.touchCount > 0;
            // Toggles both buttons only when the wanted state differs, so SetActive is not called
            // every frame.
            if (m_fire.activeSelf != touched)
            {
                m_fire.SetActive(touched);
                m_leave.SetActive(touched);
            }
        }

        private void Update()
        {
            if (m_gun == null)
            {
                return;
            }

            Buttons();

            float heat = m_gun.Heat;
            // Example: heat at half of JamAt gives a fraction of 0.5 and a 160-unit fill; heat
            // above JamAt is clamped to a full bar.
            float fraction = Mathf.Clamp01(heat / Gun.JamAt);
            m_fill.sizeDelta = new Vector2(BarWidth * fraction, 12f);
            // Below BurnFrom the colour moves from grey to orange in proportion to heat/BurnFrom.
            // Above it, the colour moves from orange to red over the next 200 heat units, so
            // BurnFrom+100 is halfway. Color.Lerp clamps t, so the bar stays red past that.
            m_fillImage.color = heat < Gun.BurnFrom
                ? Color.Lerp(Cool, Hot, heat / Gun.BurnFrom)
                : Color.Lerp(Hot, Red, (heat - Gun.BurnFrom) / 200f);

            float jam = m_gun.JamLeft;
            // A jam takes precedence over the round count, and the remaining time rounds up, so
            // 0.2 s shows as 1 s.
            m_text.text = jam > 0f
                ? string.Format("Jammed, {0} s", Mathf.CeilToInt(jam))
                : (Settings.InfiniteAmmo ? "Infinite rounds" : string.Format("{0} rounds", m_gun.Rounds));
        }

        private static RectTransform Box(Transform parent, string name, Vector2 anchor, Vector2 position, Vector2 size, Color color)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = anchor;
            rect.anchorMax = anchor;
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            go.AddComponent<Image>().color = color;
            return rect;
        }

        private static TMP_Text Text(Transform parent, string name, Vector2 position, float size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // The object stays inactive until size, alignment and font are all set.
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(400f, 50f);
            TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
            text.alignment = TextAlignmentOptions.Center;
            text.fontSize = size;
            // Labels catch no pointer events; only the Image boxes do.
            text.raycastTarget = false;
            // Borrows the font of the message HUD's text when that exists; otherwise TextMeshPro's
            // default font stays.
            TMP_Text sample = MessageHud.instance == null ? null : MessageHud.instance.m_messageText;
            if (sample != null)
            {
                text.font = sample.font;
            }

            go.SetActive(true);
            return text;
        }

        private static void On(EventTrigger trigger, EventTriggerType type, System.Action action)
        {
            EventTrigger.Entry entry = new EventTrigger.Entry { eventID = type };
            // The event data is discarded; the entry only runs the given action.
            entry.callback.AddListener(_ => action());
            trigger.triggers.Add(entry);
        }
    }
}
