/*
 * Component whose only job is to carry a kind string on a scene object.
 */
using UnityEngine;

namespace Rallefen.Game
{
    public sealed class EnvTag : MonoBehaviour
    {
        public string kind;
    }
}
