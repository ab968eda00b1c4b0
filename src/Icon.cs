using UnityEngine;

namespace DamageTracker
{
    /// <summary>A loaded icon: the Texture plus whether it keeps its own colours.</summary>
    internal sealed class Icon
    {
        public Texture Tex;
        /// <summary>
        /// True keeps the art's own colours and takes only the tint's alpha; false takes the tint.
        /// </summary>
        public bool Raw;
    }
}
