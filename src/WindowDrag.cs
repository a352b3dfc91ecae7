/*
 * Lets the player drag a window by the strip this component sits on: each drag step moves target
 * by the pointer's delta, kept inside bounds when bounds is set.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace ResonanceCore
{
    internal class WindowDrag : MonoBehaviour, IDragHandler
    {
        public RectTransform target;
        public RectTransform bounds;

        public void OnDrag(PointerEventData e)
        {
            if (target == null) return;
            Vector2 p = target.anchoredPosition + e.delta;
            if (bounds != null)
            {
                // The window's centre may move at most half the free space either way.
                Vector2 room = (bounds.rect.size - target.sizeDelta) * 0.5f;
                p.x = Mathf.Clamp(p.x, -Mathf.Abs(room.x), Mathf.Abs(room.x));
                p.y = Mathf.Clamp(p.y, -Mathf.Abs(room.y), Mathf.Abs(room.y));
            }
            target.anchoredPosition = p;
        }
    }
}
