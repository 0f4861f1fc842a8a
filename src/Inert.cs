/*
 * Every member returns an empty string, false or zero. The part gets a blank hover name and text,
 * and refuses both plain use and using an item on it.
 */
using UnityEngine;

namespace Belvodex.Maxim
{
    /// A part that shows no hover text and ignores interaction.
    public class Inert : MonoBehaviour, Hoverable, Interactable
    {
        public string GetHoverName()
        {
            return "";
        }

        public string GetHoverText()
        {
            return "";
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            return false;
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
