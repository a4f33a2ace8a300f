using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>
    /// Identifies a cat by its catId.
    /// </summary>
    public sealed class CatTag : MonoBehaviour
    {
        /// <summary>
        /// Public field, so Unity serializes it and it is editable in the Inspector.
        /// </summary>
        public string catId;
    }
}
