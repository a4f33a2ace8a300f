/*
 * Shared enums for the game model. Those with StringEnumConverter are written to JSON by member
 * name, so renaming a member changes the JSON text, while reordering members only shifts their
 * integers.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Rallefen.Core {
    [JsonConverter(typeof(StringEnumConverter))]
    public enum Rarity {
        Common,
        Uncommon,
        Rare,
        Legendary,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum Sex {
        Male,
        Female,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum NeedKind {
        Energy,
        Toilet,
        Hygiene,
        Fun,
        Health,
    }

    /// <summary>
    /// Has no converter, so under default Json.NET settings it is written as an integer, and
    /// reordering its members changes the serialized values.
    /// </summary>
    public enum LinkKind {
        Door,
        Elevator,
        Portal,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum Profession {
        Worker,
        Builder,
        Cook,
        Cleaner,
        Explorer,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum ItemKind {
        Station,
        Need,
        Decor,
        Portal,
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum Placement {
        Floor,
        Wall,
        Tabletop,
        Rug,
        Ceiling,
    }
}
