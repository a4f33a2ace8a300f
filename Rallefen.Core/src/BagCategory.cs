namespace Rallefen.Core;

/// <summary>
/// Categories of the player inventory: consumables, utility and tools.
/// </summary>
public enum BagCategory { Consumable, Utility, Tool }
