/*
 * Menu, mode and HUD window values that the rest of the game uses to track its state.
 */
namespace Rallefen.Game
{
    public enum Mode { Play, Build, Decor, MoveCat }

    public enum MenuScreen { None, AgeGate, Title, Options, Credits, ConfirmNew, Pause, Intro, Account }

    public enum HudWindow
    {
        None, Book, Bag, Shop, Orders, Pantry, Cooking, Breeding, Market, Friends, Sabotage, StationUpgrade
    }
}
