namespace Rallefen.Core;


/// <summary>The state of one map cell.</summary>
public enum CellState { Air, Ruin, Earth, Built }
