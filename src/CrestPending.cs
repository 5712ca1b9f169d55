/*
 * Repaints the crest on its object every 0.3 seconds until its CrestMark reports that crest, then
 * removes itself.
 */
using UnityEngine;

namespace ValheimNPCs
{
    internal class CrestPending : MonoBehaviour
    {
        public string Crest;
        float _next;

        void Update()
        {
            if (Time.time < _next) return;
            // _next starts at zero, so the first Update paints at once.
            _next = Time.time + 0.3f;
            CrestPainter.Paint(gameObject, Crest, true, false);
            if (GetComponent<CrestMark>()?.Crest == Crest)
                Object.Destroy(this);
        }
    }
}
