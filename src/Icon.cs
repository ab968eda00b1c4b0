using UnityEngine;

namespace DamageTracker
{
    /// <summary>A loaded icon: the Texture plus whether to draw with a full-UV raw rect
    /// or with preserved aspect.</summary>
    internal sealed class Icon
    {
        public Texture Tex;
        /// <summary>
        /// True draws stretched across the full rect; false keeps proportions.
        /// </summary>
        public bool Raw;
    }
}
