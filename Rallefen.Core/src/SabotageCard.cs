/*
 * Sabotage card kinds; no string converter, unlike the enums in Model.
 */
namespace Rallefen.Core {
    public enum SabotageCard {
        Dirt,
        PowerCut,
        Theft,
        Loss,
        Defence,
    }
}
