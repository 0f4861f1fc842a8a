/*
 * Loading point for the gun. It shows the Feed's loaded rounds and belt count, and it starts
 * LoadFrom on the parent Gun when use is pressed or when an item whose shared name matches the
 * Ammo prefab's item is used on it. Both paths refuse while the gun is already loading.
 */
using UnityEngine;

namespace Belvodex.Maxim
{
    public class Slot : MonoBehaviour, Hoverable, Interactable
    {
        private Gun m_gun;
        private Feed m_feed;

        private void Awake()
        {
            m_gun = GetComponentInParent<Gun>();
            m_feed = GetComponentInParent<Feed>();
        }

        public string GetHoverName()
        {
            return "Maxim gun";
        }

        public string GetHoverText()
        {
            if (m_feed == null)
            {
                return "";
            }

            // Belts round up: if Ammo.Rounds were 100, 150 loaded rounds would show as 2 belts.
            // The total shown is a fixed 4.
            int belts = Mathf.CeilToInt(m_feed.Loaded / (float)Ammo.Rounds);
            return Localization.instance.Localize(string.Format("Maxim gun, {0} rounds, {1} of {2} belts\n[<color=yellow><b>$KEY_Use</b></color>] Load a belt", m_feed.Loaded, belts, 4));
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || m_gun == null || m_gun.Loading)
            {
                return false;
            }

            m_gun.LoadFrom(user);
            return true;
        }

        /// Using a belt on the slot loads the gun just as interacting does.
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            if (Ammo.Item == null || item.m_shared.m_name != Ammo.Item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name || m_gun == null || m_gun.Loading)
            {
                return false;
            }

            m_gun.LoadFrom(user);
            return true;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
