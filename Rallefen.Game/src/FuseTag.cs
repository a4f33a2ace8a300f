/*
 * Empty marker component; its presence on a GameObject is all it carries.
 */
using UnityEngine;

namespace Rallefen.Game
{
    public sealed class FuseTag : MonoBehaviour
    {
    }
}
