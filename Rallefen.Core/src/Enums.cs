/*
 * Defines the enums shared across the core model. Those marked with StringEnumConverter serialize
 * to JSON by name. CellState, LinkKind, SabotageCard and SlowCause carry no converter, so
 * Newtonsoft writes them as integers.
 */
using Newtonsoft.Json;

namespace Rallefen.Core
{
    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum Placement { Floor, Wall, Tabletop, Rug, Ceiling }

    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum Sex { Male, Female }

    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum Rarity { Common, Uncommon, Rare, Legendary }

    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum Profession { Worker, Builder, Cook, Cleaner, Explorer }

    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum NeedKind { Energy, Toilet, Hygiene, Fun, Health }

    [JsonConverter(typeof(Newtonsoft.Json.Converters.StringEnumConverter))]
    public enum ItemKind { Station, Need, Decor, Portal }

    /// <summary>
    /// Stored as integers in JSON, so the order of these members must stay fixed for saved states
    /// to load the same way.
    /// </summary>
    public enum CellState { Air, Ruin, Earth, Built }

    public enum LinkKind { Door, Elevator, Portal }

    public enum SabotageCard { Dirt, PowerCut, Theft, Loss, Defence }

    /// <summary>Why a stats value dropped.</summary>
    [System.Flags]
    public enum SlowCause { None = 0, Tired = 1, Dirty = 2, Room = 4, House = 8 }
}
