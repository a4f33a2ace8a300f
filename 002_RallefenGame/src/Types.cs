namespace Rallefen.Game
{
    /// <summary>
    /// The game's main interaction modes.
    /// </summary>
    public enum Mode { Play, Build, Decor, MoveCat }

    public enum MenuScreen { None, AgeGate, Title, Options, Credits, ConfirmNew, Pause, Intro }

    public enum GameAction
    {
        PanUp, PanDown, PanLeft, PanRight,
        ViewHouse, ViewRoom, ViewCat,
        /// <summary>
        /// Input actions that can be bound, from camera panning to opening windows.
        /// </summary>
        Build, Decor, Rotate, Album, Bag, Shop, Orders, Pantry, Market, Friends, Debug
    }

    public enum HudWindow
    {
        /// <summary>
        /// HUD panels, with None meaning no panel is open.
        /// </summary>
        None, Book, Bag, Shop, Orders, Pantry, Cooking, Breeding, Market, Friends, Sabotage
    }
}
