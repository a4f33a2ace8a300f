namespace Rallefen.Core;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

/// <summary>What a consumable is for; stored by name in JSON.</summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum ConsumableKind { Meal, Drink, Explorer, House }
