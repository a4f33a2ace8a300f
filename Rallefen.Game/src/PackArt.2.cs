namespace Rallefen.Game;

using UnityEngine;

/// The buyable art kits. Any field may be null, in which case that piece
/// falls back to the flat-color primitives.
public sealed class PackArt : ScriptableObject
{
    public GameObject pack;
    public RuntimeAnimatorController packController;
    public GameObject card;

    public Material packFoil, packInside;
    public Material cardFrame, cardArt, cardPlate, cardText, cardBadge, cardEdge, cardBack;

    // Label-free background plates: the whole art, and the art without the
    // rim, so a square picture window can show the scenery on its own.
    public Texture2D artBackground;
    public Texture2D artBackgroundFull;
}
