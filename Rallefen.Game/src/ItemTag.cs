namespace Rallefen.Game;

using UnityEngine;

/// Tags a GameObject with its item catalog id, so clicking it in 3D (or the
/// debug selection panel) can find the item's catalog data.
public sealed class ItemTag : MonoBehaviour
{
    /// <summary>
    /// Empty for items that live inside a larger room; set when the object stands for a whole
    /// one-item room.
    /// </summary>
    public string moduleId; // one-item rooms (doorbell, mailbox, door sign)
    public string itemId;
}
