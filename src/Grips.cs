/*
 * Hover and use point on the gun. It shows the parent Gun's round count and hands that Gun to
 * whoever presses use. The prompt reads "Let go" when the static Gun.Manned already points at this
 * gun, and "Shoot" otherwise.
 */
using UnityEngine;

namespace Belvodex.Maxim
{
    public class Grips : MonoBehaviour, Hoverable, Interactable
    {
        private Gun m_gun;

        private void Awake()
        {
            // Looks on this object and its ancestors; if no Gun is found, the hover text stays
            // empty and use is refused.
            m_gun = GetComponentInParent<Gun>();
        }

        public string GetHoverName()
        {
            return "Maxim gun";
        }

        public string GetHoverText()
        {
            if (m_gun == null)
            {
                return "";
            }

            string action = Gun.Manned == m_gun ? "Let go" : "Shoot";
            return Localization.instance.Localize(string.Format("Maxim gun, {0} rounds\n[<color=yellow><b>$KEY_Use</b></color>] {1}", m_gun.Rounds, action));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held use is refused, so only a single press reaches Take.
            if (hold || m_gun == null)
            {
                return false;
            }

            m_gun.Take(user);
            return true;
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
