using UnityEngine;

namespace GraphicsOverdrive.Tune
{
    // Drives the session's per-frame work from a GameObject of its own.
    public sealed class TuneSessionDriver : MonoBehaviour
    {
        /// <summary>
        /// Unity calls this once per frame while the component is enabled and its GameObject
        /// active.
        /// </summary>
        private void Update()
        {
            TuneSession.Tick();
        }
    }
}
