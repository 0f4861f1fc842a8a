/*
 * Pull handle that passes every use on to the Vagon found on this object or a parent. The prompt
 * reads "Let go" while the local player is attached to that Vagon and "Pull" otherwise.
 */
using UnityEngine;

namespace Belvodex.Maxim
{
    public class Handle : MonoBehaviour, Hoverable, Interactable
    {
        private Vagon m_vagon;

        private void Awake()
        {
            m_vagon = GetComponentInParent<Vagon>();
        }

        public string GetHoverName()
        {
            return "Maxim gun";
        }

        public string GetHoverText()
        {
            // A missing Vagon or missing local player counts as not attached, so the prompt falls
            // back to Pull.
            bool attached = m_vagon != null && Player.m_localPlayer != null && m_vagon.IsAttached(Player.m_localPlayer);
            return Localization.instance.Localize("Maxim gun\n[<color=yellow><b>$KEY_Use</b></color>] " + (attached ? "Let go" : "Pull"));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            return m_vagon != null && m_vagon.Interact(user, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
