namespace Rallefen.Game;

using UnityEngine;

/// Attached to a module's root GameObject so the editor can grab it.
public sealed class ModuleTag : MonoBehaviour
{
    public string moduleId;
}
