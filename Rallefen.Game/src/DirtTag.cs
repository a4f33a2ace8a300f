using UnityEngine;

namespace Rallefen.Game
{
    /// Marks a sweepable dirt spot so taps can find it and the feature gallery can enumerate it.
    public sealed class DirtTag : MonoBehaviour
    {
        /// <summary>
        /// Identifies the spot this object stands for.
        /// </summary>
        public string spotId;
    }
}
