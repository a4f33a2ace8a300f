/*
 * Decides where furniture may go inside a module and where a cat stands to use an item. Grid turns
 * the module's size into grid squares, Footprint gives an item's rotated size, and FloorBlocked
 * builds a map of cells taken by floor items. CanPlace runs room-wide limits first, then bounds
 * and overlap rules per placement kind; for floor items it also marks the new cells and asks
 * PathOk whether the two side doors stay connected. AccessSquare reuses the same blocked map to
 * find a free neighbouring cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core;

/// <summary>
/// Where furniture may sit, as pure rules.
///
/// Geometry: the plot grid is <c>gridSquare</c>-wide; a module is
/// <c>width × height</c> cells, so its floor is <c>W × D</c> grid squares
/// and its wall <c>W × H</c>.
/// </summary>
public static class DecorLogic
{
    /// <summary>
    /// W is floor columns across, D floor rows deep, H wall rows up.
    /// </summary>
    public struct GridSize
    {
        public int W, D, H;
    }

    public static GridSize Grid(RulesData r, ModuleInstance m)
    {
        // Depth comes from one cell regardless of the module's size; each dimension rounds to the
        // nearest whole square, e.g. width 2, cellWidth 4 and gridSquare 0.5 give W = 16.
        var g = r.plot.gridSquare;
        return new GridSize
        {
            W = (int)Math.Round(m.width * r.plot.cellWidth / g),
            D = (int)Math.Round(r.plot.cellDepth / g),
            H = (int)Math.Round(m.height * r.plot.levelHeight / g),
        };
    }

    /// <summary>The occupied footprint of an item, rotated: floor items and rugs
    /// swap width and depth on odd rotations, other placements don't.</summary>
    public static void Footprint(ItemDef def, int rot, out int fw, out int fd)
    {
        // Rotations 1 and 3 swap, 0 and 2 don't; a 2×1 rug at rotation 1 takes 1 column and 2
        // rows.
        var turns = def.placement is Placement.Floor or Placement.Rug && (rot & 1) == 1;
        fw = turns ? def.d : def.w;
        fd = turns ? def.w : def.d;
    }

    /// <summary>The cells in front of the side doors: the middle rows of the
    /// floor, two columns in from each side.</summary>
    public static bool InDoorZone(GridSize g, int gx, int gy)
    {
        // The zone is four rows, door-2 to door+1, in columns 0, 1, W-2 and W-1; with D = 8 that
        // is rows 2 to 5.
        var door = g.D / 2;
        return gy >= door - 2 && gy <= door + 1 && (gx < 2 || gx >= g.W - 2);
    }

    /// <summary>Which floor cells a module's floor items block, optionally
    /// leaving one item out.</summary>
    public static bool[,] FloorBlocked(RulesData r, ModuleInstance m, string ignoreItemId = null)
    {
        var g = Grid(r, m);
        var b = new bool[g.W, g.D];
        foreach (var item in m.items)
        {
            // Lets an item being moved stop blocking its own old cells.
            if (item.id == ignoreItemId) continue;
            var def = r.Item(item.def);
            // Only Floor items block; rugs, wall, ceiling and tabletop items and unknown defs
            // leave cells free.
            if (def is not { placement: Placement.Floor }) continue;
            Footprint(def, item.rot, out var fw, out var fd);
            for (var x = item.gx; x < item.gx + fw; x++)
            for (var y = item.gy; y < item.gy + fd; y++)
                if (x >= 0 && y >= 0 && x < g.W && y < g.D) b[x, y] = true;
        }
        return b;
    }

    /// <summary>True if the right door's zone can be reached over free cells
    /// from the left door's zone.</summary>
    public static bool PathOk(bool[,] blocked, GridSize g)
    {
        var seen = new bool[g.W, g.D];
        var queue = new Queue<(int x, int y)>();
        void Visit(int x, int y)
        {
            if (x < 0 || y < 0 || x >= g.W || y >= g.D || seen[x, y] || blocked[x, y]) return;
            seen[x, y] = true;
            queue.Enqueue((x, y));
        }
        // Breadth-first search seeded with every free cell of the left door zone; if all of them
        // are blocked nothing is queued and the result is false.
        for (var x = 0; x < g.W; x++)
            for (var y = 0; y < g.D; y++)
                if (x < 2 && InDoorZone(g, x, y) && !blocked[x, y]) { seen[x, y] = true; queue.Enqueue((x, y)); }
        while (queue.Count > 0)
        {
            var (x, y) = queue.Dequeue();
            // Success is tested as cells are dequeued, so any free right-zone cell reachable by
            // steps between side-adjacent cells ends the search.
            if (x >= g.W - 2 && InDoorZone(g, x, y)) return true;
            Visit(x + 1, y);
            Visit(x - 1, y);
            Visit(x, y + 1);
            Visit(x, y - 1);
        }
        return false;
    }

    /// <summary>
    /// Checks run in order and the first failure is returned, so room state, portal and station
    /// limits are reported before any position problem.
    /// </summary>
    public static Check CanPlace(RulesData r, GameState s, ModuleInstance m, ItemDef def,
        int gx, int gy, int rot, string hostId = null)
    {
        var g = Grid(r, m);
        Footprint(def, rot, out var fw, out var fd);
        if (m.buildHoursLeft > 0) return Check.Fail("La habitación está en obra");
        if (Navigation.IsConnector(r, m)) return Check.Fail("En escaleras y ascensores no se pone nada");
        // Any item of the same def already in the room counts.
        if (def.onePerRoom && m.items.Any(i => i.def == def.id)) return Check.Fail("Uno por habitación");
        // Room and house limits on portals and stations.
        if (def.kind == ItemKind.Portal)
        {
            if (Navigation.HasPortal(r, m)) return Check.Fail("Esta habitación ya tiene un portal");
            if (Navigation.PortalCount(r, s) >= r.plot.maxPortals)
                return Check.Fail("La casa llegó al tope de " + r.plot.maxPortals + " portales");
        }
        if (def.kind == ItemKind.Station)
        {
            if (PlotLogic.StationsIn(r, m) >= PlotLogic.StationSlots(r, m))
                return Check.Fail("La habitación no tiene más espacio para estaciones");
            if (PlotLogic.StationCount(r, s) >= r.plot.maxStations)
                return Check.Fail("La casa llegó al tope de " + r.plot.maxStations + " estaciones");
        }
        switch (def.placement)
        {
            case Placement.Floor:
            {
                // The whole rotated footprint must lie inside the floor grid.
                if (gx < 0 || gy < 0 || gx + fw > g.W || gy + fd > g.D) return Check.Fail("Fuera de la habitación");
                var blocked = FloorBlocked(r, m);
                for (var x = gx; x < gx + fw; x++)
                for (var y = gy; y < gy + fd; y++)
                {
                    if (blocked[x, y]) return Check.Fail("Ahí ya hay algo");
                    if (InDoorZone(g, x, y)) return Check.Fail("Deja libre la puerta");
                    // The candidate cells are marked in the fresh blocked map so PathOk tests the
                    // layout with the new item in place.
                    blocked[x, y] = true;
                }
                return PathOk(blocked, g) ? Check.Pass : Check.Fail("Bloquea el paso entre las puertas");
            }
            case Placement.Rug:
            case Placement.Ceiling:
            {
                if (gx < 0 || gy < 0 || gx + fw > g.W || gy + fd > g.D) return Check.Fail("Fuera de la habitación");
                // Rugs and ceiling items only collide with items of the same placement; floor
                // furniture under or over them doesn't matter.
                foreach (var item in m.items)
                {
                    var other = r.Item(item.def);
                    if (other == null || other.placement != def.placement) continue;
                    Footprint(other, item.rot, out var ow, out var od);
                    if (Overlaps(gx, gy, fw, fd, item.gx, item.gy, ow, od))
                        return Check.Fail(def.placement == Placement.Rug ? "Ahí ya hay una alfombra" : "Ahí ya cuelga algo");
                }
                return Check.Pass;
            }
            case Placement.Wall:
            {
                // On a wall, gy runs upward against the wall height H and the item's depth value
                // acts as its height.
                if (gx < 0 || gy < 0 || gx + fw > g.W || gy + fd > g.H) return Check.Fail("Fuera de la pared");
                foreach (var item in m.items)
                {
                    var other = r.Item(item.def);
                    if (other is { placement: Placement.Wall } && Overlaps(gx, gy, fw, fd, item.gx, item.gy, other.w, other.d))
                        return Check.Fail("Ahí ya hay algo en la pared");
                }
                return Check.Pass;
            }
            case Placement.Tabletop:
            {
                ItemInstance host = null;
                // The host is the room item whose id equals hostId; with no match the def lookup
                // is skipped and placement fails.
                foreach (var item in m.items) if (item.id == hostId) host = item;
                var def2 = host == null ? null : r.Item(host.def);
                if (def2 is not { surface: true }) return Check.Fail("Va sobre una mesa o repisa");
                Footprint(def2, host.rot, out var hw, out var hd);
                // The item must fit inside the host's rotated top, e.g. a host at 4,2 spanning 3×1
                // allows gx 4 to 6 for a 1-wide item.
                if (gx < host.gx || gy < host.gy || gx + fw > host.gx + hw || gy + fd > host.gy + hd)
                    return Check.Fail("No cabe sobre la superficie");
                foreach (var item in m.items)
                {
                    // Only items sitting on the same host can collide.
                    if (item.hostId != hostId) continue;
                    var other = r.Item(item.def);
                    if (other != null && Overlaps(gx, gy, fw, fd, item.gx, item.gy, other.w, other.d))
                        return Check.Fail("Ahí ya hay algo encima");
                }
                return Check.Pass;
            }
            default:
                return Check.Fail("Colocación desconocida");
        }
    }

    /// <summary>
    /// Rectangles are half-open, so touching edges don't overlap: one at x 0 width 2 and one at x 2
    /// give 2 &lt; 2 false.
    /// </summary>
    public static bool Overlaps(int ax, int ay, int aw, int ad, int bx, int by, int bw, int bd) =>
        ax < bx + bw && bx < ax + aw && ay < by + bd && by < ay + ad;

    /// <summary>A free floor cell beside an item, where a cat stands to use it.
    /// False when boxed in; the out values then hold the clamped cell in
    /// front of it.</summary>
    public static bool AccessSquare(RulesData r, ModuleInstance m, ItemInstance item, out int ax, out int ay)
    {
        var def = r.Item(item.def);
        var g = Grid(r, m);
        var blocked = FloorBlocked(r, m);
        Footprint(def, item.rot, out var fw, out var fd);
        // Candidates are tried in order: in front (row gy-1), behind, left side, right side, each
        // at the footprint's middle; e.g. gx 3, gy 2, 2×2 gives (4,1), (4,4), (2,3), (5,3).
        var cx = item.gx + fw / 2;
        var candidates = new[]
        {
            new[] { cx, item.gy - 1 }, new[] { cx, item.gy + fd },
            new[] { item.gx - 1, item.gy + fd / 2 }, new[] { item.gx + fw, item.gy + fd / 2 },
        };
        foreach (var c in candidates)
            if (c[0] >= 0 && c[1] >= 0 && c[0] < g.W && c[1] < g.D && !blocked[c[0], c[1]])
            { ax = c[0]; ay = c[1]; return true; }
        // Boxed-in fallback: the front cell clamped into the grid, which may itself be blocked.
        ax = Math.Max(0, Math.Min(g.W - 1, cx));
        ay = Math.Max(0, Math.Min(g.D - 1, item.gy - 1));
        return false;
    }
}
