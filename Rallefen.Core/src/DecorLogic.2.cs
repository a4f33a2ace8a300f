/*
 * Decides where decoration pieces may go inside a room, on a grid sized by the plot's grid square.
 * FloorBlocked paints floor pieces onto a width-by-depth map. CanPlace adds the new piece to that
 * map and asks PathOk whether the left door band can still reach the right one. Rugs, ceiling,
 * wall and tabletop pieces only test overlap against pieces of their own kind. AccessSquare reuses
 * the floor map to pick where a cat stands to use an item.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core
{
    /// <summary>
    /// Decoration placement: cells, footprints, the floor ocupation, the
    /// path that must always exist between the room's two doors, and the
    /// square the cat walks to use a piece.
    /// </summary>
    public static class DecorLogic
    {
        public struct GridSize
        {
            public int W, D, H;
        }

        public static GridSize Grid(RulesData r, ModuleInstance m)
        {
            // Width scales with the module's width in cells and height with its levels, while
            // depth is always one cell deep; width 2, cell width 4 and grid square 0.5 give W =
            // 16.
            float g = r.plot.gridSquare;
            return new GridSize
            {
                W = (int)Math.Round(m.width * r.plot.cellWidth / g),
                D = (int)Math.Round(r.plot.cellDepth / g),
                H = (int)Math.Round(m.height * r.plot.levelHeight / g)
            };
        }

        public static void Footprint(ItemDef def, int rot, out int fw, out int fd)
        {
            // Only floor pieces and rugs turn on the floor plane, and an odd rot (1 or 3) swaps
            // width and depth; wall, ceiling and tabletop pieces keep their declared w and d.
            bool swap = (def.placement == Placement.Floor || def.placement == Placement.Rug) && (rot & 1) == 1;
            fw = swap ? def.d : def.w;
            fd = swap ? def.w : def.d;
        }

        /// <summary>The band of floor a person walks through along the depth.</summary>
        public static bool InDoorZone(GridSize g, int gx, int gy)
        {
            // The band is four rows deep, mid-2 through mid+1, in the two outermost columns on
            // each side; with D = 8 that is rows 2 to 5 at x 0, 1, W-2 and W-1.
            int mid = g.D / 2;
            return gy >= mid - 2 && gy <= mid + 1 && (gx < 2 || gx >= g.W - 2);
        }

        /// <summary>Floor cells taken by floor pieces; the doors' band stays clear.</summary>
        public static bool[,] FloorBlocked(RulesData r, ModuleInstance m, string ignoreItemId = null)
        {
            GridSize g = Grid(r, m);
            var blocked = new bool[g.W, g.D];
            foreach (ItemInstance it in m.items)
            {
                // Leaving out the item whose id equals ignoreItemId lets a caller test the floor
                // as if that piece were lifted.
                if (it.id == ignoreItemId) continue;
                ItemDef def = r.Item(it.def);
                // Rugs, ceiling and wall pieces never block walking, and unknown defs are skipped
                // too.
                if (def == null || def.placement != Placement.Floor) continue;
                Footprint(def, it.rot, out int fw, out int fd);
                for (int x = it.gx; x < it.gx + fw; x++)
                    for (int y = it.gy; y < it.gy + fd; y++)
                        if (x >= 0 && y >= 0 && x < g.W && y < g.D)
                            blocked[x, y] = true;
            }
            return blocked;
        }

        /// <summary>In a room with two doors there must be a way between them.</summary>
        public static bool PathOk(bool[,] blocked, GridSize g)
        {
            var seen = new bool[g.W, g.D];
            var queue = new Queue<(int, int)>();
            void Visit(int x, int y)
            {
                if (x < 0 || y < 0 || x >= g.W || y >= g.D || seen[x, y] || blocked[x, y]) return;
                seen[x, y] = true;
                queue.Enqueue((x, y));
            }
            // Seeds the breadth-first search with every open cell of the left door band; if all of
            // them are blocked the queue stays empty and the result is false.
            for (int x = 0; x < g.W; x++)
                for (int y = 0; y < g.D; y++)
                    if (x < 2 && InDoorZone(g, x, y) && !blocked[x, y])
                    {
                        seen[x, y] = true;
                        queue.Enqueue((x, y));
                    }
            while (queue.Count > 0)
            {
                (int x, int y) = queue.Dequeue();
                // The goal test runs on dequeue, so any cell of the right band ends the search,
                // including a seed cell when the grid is so narrow that both bands share columns.
                if (x >= g.W - 2 && InDoorZone(g, x, y)) return true;
                // Moves are four-way only, so two pieces touching at a corner seal the diagonal
                // gap between them.
                Visit(x + 1, y); Visit(x - 1, y); Visit(x, y + 1); Visit(x, y - 1);
            }
            return false;
        }

        public static Check CanPlace(RulesData r, GameState s, ModuleInstance m, ItemDef def,
            int gx, int gy, int rot, string hostId)
        {
            GridSize g = Grid(r, m);
            Footprint(def, rot, out int fw, out int fd);
            // Room-level refusals run first, in this order, before any geometry, so the message
            // shown is the first rule broken.
            if (m.buildHoursLeft > 0) return Check.Fail("La habitación está en obra");
            if (Navigation.IsConnector(r, m))
                return Check.Fail("En escaleras y ascensores no se pone nada");
            if (def.onePerRoom && m.items.Any(i => i.def == def.id))
                return Check.Fail("Uno por habitación");
            if (def.kind == ItemKind.Portal)
            {
                if (Navigation.HasPortal(r, m))
                    return Check.Fail("Esta habitación ya tiene un portal");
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
                    if (gx < 0 || gy < 0 || gx + fw > g.W || gy + fd > g.D)
                        return Check.Fail("Fuera de la habitación");
                    // FloorBlocked returns a fresh array, so marking the new piece's cells below
                    // leaves the room's stored items untouched.
                    bool[,] blocked = FloorBlocked(r, m);
                    for (int x = gx; x < gx + fw; x++)
                        for (int y = gy; y < gy + fd; y++)
                        {
                            if (blocked[x, y]) return Check.Fail("Ahí ya hay algo");
                            // No floor piece may cover a door-band square, which keeps PathOk's
                            // seeds and goal cells free.
                            if (InDoorZone(g, x, y)) return Check.Fail("Deja libre la puerta");
                            blocked[x, y] = true;
                        }
                    if (!PathOk(blocked, g)) return Check.Fail("Bloquea el paso entre las puertas");
                    return Check.Pass;
                }
                case Placement.Rug:
                case Placement.Ceiling:
                {
                    if (gx < 0 || gy < 0 || gx + fw > g.W || gy + fd > g.D)
                        return Check.Fail("Fuera de la habitación");
                    foreach (ItemInstance it in m.items)
                    {
                        ItemDef other = r.Item(it.def);
                        // Rugs clash only with rugs and ceiling pieces only with ceiling pieces,
                        // so a rug can lie under a floor piece.
                        if (other == null || other.placement != def.placement) continue;
                        Footprint(other, it.rot, out int ow, out int od);
                        if (Overlaps(gx, gy, fw, fd, it.gx, it.gy, ow, od))
                            return Check.Fail(def.placement == Placement.Rug
                                ? "Ahí ya hay una alfombra" : "Ahí ya cuelga algo");
                    }
                    return Check.Pass;
                }
                case Placement.Wall:
                {
                    // On the wall gy measures height, so the bound is the grid's H rather than its
                    // depth.
                    if (gx < 0 || gy < 0 || gx + fw > g.W || gy + fd > g.H)
                        return Check.Fail("Fuera de la pared");
                    foreach (ItemInstance it in m.items)
                    {
                        ItemDef other = r.Item(it.def);
                        if (other == null || other.placement != Placement.Wall) continue;
                        // Raw w and d are correct here because Footprint never swaps wall pieces.
                        if (Overlaps(gx, gy, fw, fd, it.gx, it.gy, other.w, other.d))
                            return Check.Fail("Ahí ya hay algo en la pared");
                    }
                    return Check.Pass;
                }
                case Placement.Tabletop:
                {
                    ItemInstance host = null;
                    foreach (ItemInstance it in m.items) if (it.id == hostId) host = it;
                    ItemDef hostDef = host == null ? null : r.Item(host.def);
                    // The host must be an item of this room whose def has a surface; a null or
                    // unknown hostId fails here.
                    if (hostDef == null || !hostDef.surface) return Check.Fail("Va sobre una mesa o repisa");
                    Footprint(hostDef, host.rot, out int hw, out int hd);
                    // The piece must lie wholly inside the host's rotated footprint, in the same
                    // grid coordinates as the floor.
                    if (gx < host.gx || gy < host.gy || gx + fw > host.gx + hw || gy + fd > host.gy + hd)
                        return Check.Fail("No cabe sobre la superficie");
                    foreach (ItemInstance it in m.items)
                    {
                        if (it.hostId != hostId) continue;
                        ItemDef other = r.Item(it.def);
                        if (other != null && Overlaps(gx, gy, fw, fd, it.gx, it.gy, other.w, other.d))
                            return Check.Fail("Ahí ya hay algo encima");
                    }
                    return Check.Pass;
                }
                default:
                    return Check.Fail("Colocación desconocida");
            }
        }

        public static bool Overlaps(int ax, int ay, int aw, int ad, int bx, int by, int bw, int bd)
        {
            // Rectangles are half-open: a piece at x 0 with width 2 and another at x 2 touch but
            // do not overlap, since 2 < 2 is false.
            return ax < bx + bw && bx < ax + aw && ay < by + bd && by < ay + ad;
        }

        /// <summary>
        /// A free neighbouring square to walk to when the item is used
        /// (south side first, then the others). Returns false when it is
        /// walled in; the cat then uses it from the doorway.
        /// </summary>
        public static bool AccessSquare(RulesData r, ModuleInstance m, ItemInstance item, out int ax, out int ay)
        {
            ItemDef def = r.Item(item.def);
            GridSize g = Grid(r, m);
            bool[,] blocked = FloorBlocked(r, m);
            Footprint(def, item.rot, out int fw, out int fd);
            // cx is the middle column, rounded down; for an item at (3,2) with footprint 2 by 1 it
            // is 4, and the candidates are (4,1), (4,3), (2,2) and (5,2), tried in that order.
            int cx = item.gx + fw / 2;
            var candidates = new[]
            {
                new[] { cx, item.gy - 1 }, new[] { cx, item.gy + fd },
                new[] { item.gx - 1, item.gy + fd / 2 }, new[] { item.gx + fw, item.gy + fd / 2 }
            };
            foreach (int[] c in candidates)
                if (c[0] >= 0 && c[1] >= 0 && c[0] < g.W && c[1] < g.D && !blocked[c[0], c[1]])
                {
                    ax = c[0];
                    ay = c[1];
                    return true;
                }
            // The fallback is the square in front of the item clamped into the grid, and it may
            // itself be blocked.
            ax = Math.Max(0, Math.Min(g.W - 1, cx));
            ay = Math.Max(0, Math.Min(g.D - 1, item.gy - 1));
            return false;
        }
    }
}
