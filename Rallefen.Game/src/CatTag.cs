using UnityEngine;

namespace Rallefen.Game
{
	// Marks a cat's GameObject with the id the save file uses for it.
	public sealed class CatTag : MonoBehaviour
	{
		/// <summary>
		/// Nothing here assigns or checks it; an unset tag holds null.
		/// </summary>
		public string catId;
	}
}
