namespace Rallefen.Game
{
    /// Marks a door object so the visit walk can find its open/close animation.
    public sealed class DoorTag : UnityEngine.MonoBehaviour { public string key; }
}
