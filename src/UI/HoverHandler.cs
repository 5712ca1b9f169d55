/*
 * Relays pointer enter and exit on the element it sits on to OnHover as true and false; nothing
 * happens while no callback is set.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ValheimNPCs.UI
{
    // Shared hover detector for any UI element.
    internal class HoverHandler : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        internal Action<bool> OnHover;
        public void OnPointerEnter(PointerEventData e) => OnHover?.Invoke(true);
        public void OnPointerExit(PointerEventData e)  => OnHover?.Invoke(false);
    }
}
