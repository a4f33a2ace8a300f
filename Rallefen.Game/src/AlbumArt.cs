/*
 * Asset holding the album prefab, page and card textures, sounds and slot data; Card returns null
 * outside the card range.
 */
using UnityEngine;

namespace Rallefen.Game
{
    public sealed class AlbumArt : ScriptableObject
    {
        public GameObject prefab;
        public Texture2D[] pageBases = new Texture2D[4];
        public Texture2D endpaper;
        public Texture2D[] cards = new Texture2D[0];
        public AudioClip open, close, turn;
        public TextAsset slots;

        public Texture2D Card(int number) => number >= 0 && number < cards.Length ? cards[number] : null;
    }
}
