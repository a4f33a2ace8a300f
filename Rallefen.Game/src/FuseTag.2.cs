using UnityEngine;
namespace Rallefen.Game {
    /// Marks the penthouse fuse-box so taps can find it and the scene can flick the lights.
    public sealed class FuseTag : MonoBehaviour {}
}
