/*
 * Scans a module's grid for the first cell where an item definition fits, places it through the
 * backend, and returns the new instance, or null if no cell works.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Rallefen.Core;
using static Rallefen.Core.DecorLogic;

namespace Rallefen.Game
{
    public sealed partial class DemoDirector : MonoBehaviour
    {
        ItemInstance PlaceSomewhere(ModuleInstance m, string defId, GridSize g)
        {
            var item = game.Rules.Item(defId);
            // Keeps a margin: with D=8 and W=10, rows 2–5 and columns 2–5 are tried.
            for (int r = 2; r < g.D - 2; r++)
                for (int c = 2; c < g.W - 4; c++)
                {
                    // The local check runs first, at rotation 0, so the backend is only called for
                    // cells that pass it.
                    if (!CanPlace(game.Rules, game.State, m, item, c, r, 0).ok) continue;
                    var res = game.Backend.PlaceItem(m.id, defId, c, r, 0);
                    // If the backend refuses, the scan moves on to the next cell.
                    if (res.ok) return m.items.First(i => i.id == res.id);
                }
            return null;
        }
    }
}
