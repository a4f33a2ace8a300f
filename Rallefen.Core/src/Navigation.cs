using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core
{
    // salida hacia un vecino: puerta entre dos habitaciones, ascensor o portal
    public sealed class Link
    {
        public ModuleInstance to;
        public LinkKind kind;
        public int level;     // nivel donde aparece en el destino
        public int side;      // para una puerta: por qué cara se entra (-1 o +1)
    }

    // navegación entre ambientes: puertas, escaleras, ascensores y portales
    public static class Navigation
    {
        public static string Connector(RulesData r, ModuleInstance m) =>
            r.Module(m?.def)?.connector;    // null si es una habitación normal
        public static bool IsConnector(RulesData r, ModuleInstance m) => Connector(r, m) != null;
        public static bool IsStairs(RulesData r, ModuleInstance m) => Connector(r, m) == "stairs";
        public static bool IsElevator(RulesData r, ModuleInstance m) => Connector(r, m) == "elevator";

        // ¿la puerta puede estar en el nivel indicado?
        public static bool DoorAt(RulesData r, ModuleInstance m, int level) =>
            level == m.level || (IsStairs(r, m) && level >= m.level && level < m.level + m.height);

        // vecino por una cara en el nivel dado, si ambos tienen puerta a esa altura
        public static ModuleInstance DoorNeighbour(RulesData r, GameState s,
                                                   ModuleInstance m, int side, int level)
        {
            if (!DoorAt(r, m, level)) return null;
            // The neighbour is found in the cell just past this module's edge, on the same level.
            int gx = side < 0 ? m.x - 1 : m.x + m.width;
            var o = PlotLogic.ModuleAt(s, gx, level);
            // Both sides need a door at that level, so a room cannot open into the middle of a
            // tall stair.
            if (o == null || !DoorAt(r, o, level)) return null;
            return o;
        }

        public static bool HasPortal(RulesData r, ModuleInstance m) =>
            m.items.Any(i => r.Item(i.def)?.kind == ItemKind.Portal);

        // terminado: sin horas de obra pendientes
        static bool Open(ModuleInstance m) => m.buildHoursLeft <= 0;

        // clave de una puerta: la x del muro en que está y el nivel, así la
        // clave no cambia segun desde qué lado se mire la pareja
        public static string DoorKey(ModuleInstance m, int side, int level) =>
            (side < 0 ? m.x : m.x + m.width) + "," + level;
        public static bool DoorClosed(GameState s, ModuleInstance m, int side, int level) =>
            s.closedDoors.Contains(DoorKey(m, side, level));

        // cerrada y sin otra salida: no puede salir solo
        public static bool Locked(RulesData r, GameState s, ModuleInstance m)
        {
            // Connectors, the lobby and a missing module never count as locked.
            if (m == null || IsConnector(r, m) || m.def == "lobby") return false;
            bool blocked = false;
            for (int lv = m.level; lv < m.level + m.height; lv++)
                foreach (int side in new[] { -1, 1 })
                    if (DoorNeighbour(r, s, m, side, lv) != null && DoorClosed(s, m, side, lv)) blocked = true;
            // Links only contains doors that are not closed, so a count of zero here means no open
            // door, working lift or portal is left.
            return blocked && Links(r, s, m).Count == 0;
        }

        // salidas de un ambiente concreto: sus puertas abiertas, sus ascensores si hay
        // luz y sus portales ligados
        public static List<Link> Links(RulesData r, GameState s, ModuleInstance m)
        {
            var links = new List<Link>();
            // An unfinished module has no exits at all, not even its portals.
            if (!Open(m)) return links;
            for (int lv = m.level; lv < m.level + m.height; lv++)
                foreach (int side in new[] { -1, 1 })
                {
                    var o = DoorNeighbour(r, s, m, side, lv);
                    if (o != null && Open(o) && !DoorClosed(s, m, side, lv))
                        links.Add(new Link { to = o, kind = LinkKind.Door, level = lv, side = side });
                }
            // Lifts link only to other lifts stacked directly above or below in the same column,
            // and only while services are on and there is no power cut.
            if (IsElevator(r, m) && s.servicesOn && !s.powerCut)
                foreach (int dl in new[] { -1, 1 })
                {
                    var o = PlotLogic.ModuleAt(s, m.x, m.level + dl);
                    if (o != null && Open(o) && IsElevator(r, o))
                        links.Add(new Link { to = o, kind = LinkKind.Elevator, level = o.level });
                }
            foreach (var item in m.items)
            {
                if (item.link == null || r.Item(item.def)?.kind != ItemKind.Portal) continue;
                var other = PlotLogic.FindItemModule(s, item.link, out _);
                // A portal linked to an item in its own module is skipped, and so is one whose
                // partner module is unfinished.
                if (other != null && !ReferenceEquals(other, m) && Open(other))
                    links.Add(new Link { to = other, kind = LinkKind.Portal, level = other.level });
            }
            return links;
        }

        // el ambiente por el que se llega a calle: la propia entrada o, en su defecto,
        // el primero. null si aún no hay ninguno en la parcela
        public static ModuleInstance Lobby(GameState s) =>
            s.modules.FirstOrDefault(m => m.def == "lobby") ?? s.modules.FirstOrDefault();

        // Lo que un gato alcanza desde un sitio, incluido dónde está
        public static HashSet<string> Reachable(RulesData r, GameState s, ModuleInstance from)
        {
            var seen = new HashSet<string>();
            if (from == null) return seen;
            var queue = new Queue<ModuleInstance>();
            seen.Add(from.id);
            queue.Enqueue(from);
            while (queue.Count > 0)
                foreach (var link in Links(r, s, queue.Dequeue()))
                    if (seen.Add(link.to.id)) queue.Enqueue(link.to);
            return seen;
        }

        // ambientes terminados a los que no se llega desde la entrada
        public static List<ModuleInstance> Unconnected(RulesData r, GameState s)
        {
            var reach = Reachable(r, s, Lobby(s));
            // Connectors are left out, so an unreachable stair or lift on its own is never
            // reported.
            return s.modules.Where(m => Open(m) && !IsConnector(r, m) && !reach.Contains(m.id)).ToList();
        }

        // ruta con menos saltos entre dos ambientes; null si no hay camino
        public static List<Link> Route(RulesData r, GameState s, ModuleInstance from,
                                       ModuleInstance to)
        {
            if (from == null || to == null) return null;
            if (ReferenceEquals(from, to)) return new List<Link>();
            // Keys are module ids; the start module maps to (null, null) so the walk back stops
            // there.
            var prev = new Dictionary<string, (ModuleInstance m, Link via)>();
            var queue = new Queue<ModuleInstance>();
            prev[from.id] = (null, null);
            queue.Enqueue(from);
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                // Breadth-first order means the first time the target is dequeued, the path to it
                // has the fewest hops.
                if (ReferenceEquals(cur, to)) break;
                foreach (var link in Links(r, s, cur))
                    if (!prev.ContainsKey(link.to.id))
                    {
                        prev[link.to.id] = (cur, link);
                        queue.Enqueue(link.to);
                    }
            }
            if (!prev.ContainsKey(to.id)) return null;
            var route = new List<Link>();
            var step = to;
            // The walk back follows the recorded predecessors from the target to the start, and
            // the list is reversed afterwards.
            while (!ReferenceEquals(step, from))
            {
                route.Add(prev[step.id].via);
                step = prev[step.id].m;
            }
            route.Reverse();
            return route;
        }

        // portales colocados en toda la parcela
        public static int PortalCount(RulesData r, GameState s) =>
            s.modules.Sum(m => m.items.Count(i => r.Item(i.def)?.kind == ItemKind.Portal));

        // el primer portal que todavía no tiene pareja
        public static (ModuleInstance m, ItemInstance p) PendingPortal(
            RulesData r, GameState s, string exceptId = null)
        {
            foreach (var m in s.modules)
                foreach (var i in m.items)
                    if (i.id != exceptId && i.link == null
                        && r.Item(i.def)?.kind == ItemKind.Portal) return (m, i);
            return (null, null);
        }

        // casa portales sin pareja: el primero con el segundo y así seguido. Los
        // ligados ya no cambian; el último, si queda suelto, espera compañero
        public static void PairLoosePortals(RulesData r, GameState s)
        {
            var loose = s.modules.SelectMany(m => m.items)
                .Where(i => i.link == null && r.Item(i.def)?.kind == ItemKind.Portal).ToList();
            if (loose.Count < 2) return;
            // Pairs are made in list order, (0,1), (2,3) and so on; with an odd count the last
            // portal stays unpaired.
            for (int i = 0; i + 1 < loose.Count; i += 2)
            {
                loose[i].link = loose[i + 1].id;
                loose[i + 1].link = loose[i].id;
            }
        }

        // una descripción breve de un conector
        public static string Describe(RulesData r, GameState s, ModuleInstance m)
        {
            if (IsStairs(r, m)) return $"Une los pisos {m.level} y {m.level + 1}";
            if (IsElevator(r, m))
            {
                // The code scans down and then up along the stacked lifts in the same column;
                // ModuleAt returning null ends the scan, because IsElevator treats null as not a
                // lift.
                int lo = m.level, hi = m.level;
                while (IsElevator(r, PlotLogic.ModuleAt(s, m.x, lo - 1))) lo--;
                while (IsElevator(r, PlotLogic.ModuleAt(s, m.x, hi + 1))) hi++;
                return lo == hi
                    ? "Solo un piso: apila otro ascensor encima o debajo"
                    : $"Columna del piso {lo} al {hi}" + (s.servicesOn ? "" : " (parado: sin luz)");
            }
            return "";
        }
    }
}
