/*
 * Decides where modules may be placed on the plot grid and how long they take to build, and
 * answers counting queries over a GameState. Cells are addressed by column x and level. ModuleAt
 * scans each module's rectangle, and Cell classifies an empty cell by its level: earth below 0,
 * ruin at 0 and air above. CanPlaceModule walks the target rectangle through InPlot and Cell and
 * tallies ruin and earth cells, which BuildHours then turns into extra time. CanPlaceElevatorPair
 * reuses the same check with a one-wide, two-high shape. Capacity and slot counts are derived from
 * module size and roomLevel, and are zero for unfinished modules and for connectors.
 */
namespace Rallefen.Core
{
    public static class PlotLogic
    {
        /// <summary>
        /// Horas de constructor para levantar un módulo nuevo: las del catálogo por la banda de
        /// las primeras habitaciones, más lentas bajo tierra, más el desescombro de las ruinas.
        /// </summary>
        public static double BuildHours(RulesData r, GameState s, ModuleDef def, int earthCells, int ruinCells)
        {
            // The catalogue hours are scaled first by the early-build band. For example, def.hours
            // 10 under a band factor of 0.5 gives 5 hours.
            double hours = def.hours * EarlyBuildFactor(r, s);
            if (earthCells > 0)
            {
                // A single earth cell is enough to apply the whole basementTimeFactor (1.5 by
                // default); the factor is not applied per cell.
                hours *= r.plot.basementTimeFactor;
            }
            // Ruin clearing is added after both multipliers, so it is never scaled. Two ruin cells
            // at the default 30 minutes add exactly 1 hour.
            return hours + ruinCells * r.plot.ruinClearMinutes / 60.0;
        }

        /// <summary>
        /// Factor de las bandas earlyBuild: la primera cuyo número de habitaciones terminadas
        /// (sin lobby ni conectores) aún no se alcanza; 1 cuando ya no queda ninguna.
        /// </summary>
        public static double EarlyBuildFactor(RulesData r, GameState s)
        {
            // The module returned by Navigation.Lobby is left out of the count. If no module has
            // def "lobby", that is simply the first module in the list.
            ModuleInstance lobby = Navigation.Lobby(s);
            int rooms = 0;
            foreach (ModuleInstance m in s.modules)
            {
                // Unfinished modules and stairs or elevators are not counted as rooms.
                if (m != lobby && m.buildHoursLeft <= 0 && !Navigation.IsConnector(r, m))
                {
                    rooms++;
                }
            }
            // Bands are checked in list order and the first whose threshold is above the room
            // count wins, so the result depends on that order. For example, bands {rooms 2: 0.25,
            // rooms 5: 0.5} with 3 finished rooms give 0.5.
            foreach (EarlyBuildBand band in r.plot.earlyBuild)
            {
                if (rooms < band.rooms)
                {
                    return band.factor;
                }
            }
            return 1.0;
        }

        public static bool InPlot(RulesData r, int x, int level)
        {
            // x is zero-based and must be below width, while both level bounds are inclusive. With
            // the defaults this allows columns 0 to 7 and levels -2 to 3.
            return x >= 0 && x < r.plot.width && level >= r.plot.minLevel && level <= r.plot.maxLevel;
        }

        /// <summary>El módulo que ocupa esa celda, o null si la celda está libre.</summary>
        public static ModuleInstance ModuleAt(GameState s, int x, int level)
        {
            // A linear scan in list order. If two rectangles overlapped, the module listed first
            // would be returned.
            foreach (ModuleInstance m in s.modules)
            {
                if (x >= m.x && x < m.x + m.width && level >= m.level && level < m.level + m.height)
                {
                    return m;
                }
            }
            return null;
        }

        public static ModuleInstance Module(GameState s, string id)
        {
            foreach (ModuleInstance m in s.modules)
            {
                if (m.id == id)
                {
                    return m;
                }
            }
            return null;
        }

        public static CellState Cell(RulesData r, GameState s, int x, int level)
        {
            // A built cell is reported as Built before any level rule applies, so a built basement
            // cell is Built rather than Earth.
            if (ModuleAt(s, x, level) != null)
            {
                return CellState.Built;
            }
            if (level < 0)
            {
                return CellState.Earth;
            }
            // Every empty street-level cell counts as a ruin, which CanPlaceModule adds to the
            // clearing time.
            if (level == 0)
            {
                return CellState.Ruin;
            }
            return CellState.Air;
        }

        /// <summary>
        /// The cell counts include only cells examined before a failure, so they are meaningful
        /// only when check.ok is true.
        /// </summary>
        public sealed class ModulePlacement
        {
            public Check check;
            public int ruinCells;   // celdas en ruina que hay que limpiar
            public int earthCells;  // celdas bajo tierra que hay que excavar
        }

        public static ModulePlacement CanPlaceModule(RulesData r, GameState s, ModuleDef def, int x, int level)
        {
            // Starts as Pass and is replaced at the first failure, so this one object carries both
            // the verdict and the counts.
            ModulePlacement r0 = new ModulePlacement { check = Check.Pass };
            // Each cell must lie inside the plot and be empty. For example, a 2 by 1 shape at
            // level 0 over two empty cells gives ruinCells 2 and earthCells 0.
            for (int cx = x; cx < x + def.width; cx++)
            {
                for (int cl = level; cl < level + def.height; cl++)
                {
                    if (!InPlot(r, cx, cl))
                    {
                        r0.check = Check.Fail("Fuera del terreno");
                        return r0;
                    }
                    CellState c = Cell(r, s, cx, cl);
                    if (c == CellState.Built)
                    {
                        r0.check = Check.Fail("Ese espacio ya está construido");
                        return r0;
                    }
                    if (c == CellState.Ruin)
                    {
                        r0.ruinCells++;
                    }
                    if (c == CellState.Earth)
                    {
                        r0.earthCells++;
                    }
                }
            }

            // Tiene que tocar algo ya construido (fuera de él mismo).
            bool touches = false;
            // Only the four orthogonal neighbours count as contact, not diagonals. The !touches
            // test in both loop conditions stops the scan as soon as contact is found.
            for (int cx = x; cx < x + def.width && !touches; cx++)
            {
                for (int cl = level; cl < level + def.height && !touches; cl++)
                {
                    if (IsBuiltOutside(s, cx - 1, cl, x, level, def) || IsBuiltOutside(s, cx + 1, cl, x, level, def)
                        || IsBuiltOutside(s, cx, cl - 1, x, level, def) || IsBuiltOutside(s, cx, cl + 1, x, level, def))
                    {
                        touches = true;
                    }
                }
            }
            // With no modules on the plot nothing can be touched, so this check rejects every
            // placement on an empty plot.
            if (!touches)
            {
                r0.check = Check.Fail("Debe tocar la casa");
                return r0;
            }
            // Above street level, every column needs a module directly beneath the shape's bottom
            // row. At level 0 or below, no support is required.
            if (level > 0)
            {
                for (int cx = x; cx < x + def.width; cx++)
                {
                    if (ModuleAt(s, cx, level - 1) == null)
                    {
                        r0.check = Check.Fail("Necesita un módulo debajo");
                        return r0;
                    }
                }
            }
            return r0;
        }

        /// <summary>¿Hay un ascensor justo encima o justo debajo de esta celda?</summary>
        public static bool ElevatorColumnAt(RulesData r, GameState s, int x, int level)
        {
            // Checks only the cells directly above and below; the cell itself is not looked at.
            return Navigation.IsElevator(r, ModuleAt(s, x, level - 1))
                || Navigation.IsElevator(r, ModuleAt(s, x, level + 1));
        }

        /// <summary>
        /// El ascensor se construye de una vez, las dos celdas.
        /// <c>other</c> es el piso donde quieres que lleve.
        /// </summary>
        public static ModulePlacement CanPlaceElevatorPair(RulesData r, GameState s, ModuleDef def, int x, int level, int other)
        {
            // The target level must be exactly one away. The pair then occupies min(level, other)
            // and the level above it.
            if (System.Math.Abs(other - level) != 1)
            {
                return new ModulePlacement { check = Check.Fail("El ascensor se construye en dos pisos seguidos") };
            }

            // A temporary definition that keeps id, name and connector but is forced to 1 by 2, so
            // both cells are checked at once whatever size def itself has. For example, level 2
            // with other 1 checks cells at levels 1 and 2.
            ModuleDef pair = new ModuleDef
            {
                id = def.id, name = def.name,
                width = 1, height = 2,
                connector = def.connector,
            };
            return CanPlaceModule(r, s, pair, x, System.Math.Min(level, other));
        }

        private static bool IsBuiltOutside(GameState s, int cx, int cl, int x, int level, ModuleDef def)
        {
            // Excludes neighbours that fall inside the new shape, so the shape cannot satisfy the
            // contact rule by touching itself.
            bool insideTheNewOne = cx >= x && cx < x + def.width && cl >= level && cl < level + def.height;
            return !insideTheNewOne && ModuleAt(s, cx, cl) != null;
        }

        public static int BuiltCells(GameState s)
        {
            int n = 0;
            foreach (ModuleInstance m in s.modules)
            {
                // Counts cells of every module, including unfinished ones and connectors.
                n += m.width * m.height;
            }
            return n;
        }

        public static int CatCapacity(RulesData r, ModuleInstance m)
        {
            if (m.buildHoursLeft > 0 || Navigation.IsConnector(r, m))
            {
                return 0;  // un conector no es sitio de descanso
            }
            // With the default rules, a 2 by 1 room at roomLevel 2 holds 2 × (4 + 1 × 2) = 12
            // cats.
            return m.width * m.height * (r.economy.catsPerCellBase + (m.roomLevel - 1) * r.economy.catsPerCellPerLevel);
        }

        public static int StationSlots(RulesData r, ModuleInstance m)
        {
            if (m.buildHoursLeft > 0 || Navigation.IsConnector(r, m))
            {
                return 0;
            }
            // Returns the number of slots a room offers, while StationsIn counts the stations
            // actually placed. With the defaults, a 2 by 1 room at roomLevel 2 has 2 × (2 + 1) = 6
            // slots.
            return m.width * m.height * (r.economy.stationsPerCellBase + (m.roomLevel - 1) * r.economy.stationsPerCellPerLevel);
        }

        public static int TotalCatCapacity(RulesData r, GameState s)
        {
            int n = 0;
            foreach (ModuleInstance m in s.modules)
            {
                n += CatCapacity(r, m);
            }
            return n;
        }

        public static int CatsIn(GameState s, string moduleId)
        {
            int n = 0;
            foreach (CatInstance c in s.cats)
            {
                if (c.moduleId == moduleId)
                {
                    n++;
                }
            }
            return n;
        }

        public static int StationsIn(RulesData r, ModuleInstance m)
        {
            int n = 0;
            foreach (ItemInstance it in m.items)
            {
                // Items whose def is not in the rules are skipped instead of causing an error.
                ItemDef def = r.Item(it.def);
                if (def != null && def.kind == ItemKind.Station)
                {
                    n++;
                }
            }
            return n;
        }

        public static int StationCount(RulesData r, GameState s)
        {
            int n = 0;
            foreach (ModuleInstance m in s.modules)
            {
                n += StationsIn(r, m);
            }
            return n;
        }

        public static bool HasDoor(RulesData r, GameState s, ModuleInstance m, int side, int level)
        {
            // Reports whether a door exists at that place, whether or not it is closed and whether
            // or not the neighbour is finished. A door exists only where both modules can have a
            // door at that level.
            return Navigation.DoorNeighbour(r, s, m, side, level) != null;
        }

        public static int MinBuiltLevel(GameState s)
        {
            int lo = int.MaxValue;
            foreach (ModuleInstance m in s.modules)
            {
                lo = System.Math.Min(lo, m.level);
            }
            // An empty plot reports 0 for both the lowest and the highest level.
            return lo == int.MaxValue ? 0 : lo;
        }

        public static int MaxBuiltLevel(GameState s)
        {
            int hi = int.MinValue;
            foreach (ModuleInstance m in s.modules)
            {
                // Uses the module's top row, so a module at level 1 with height 2 reaches level 2.
                hi = System.Math.Max(hi, m.level + m.height - 1);
            }
            return hi == int.MinValue ? 0 : hi;
        }

        /// <summary>
        /// The first match across all modules wins. Whenever the method returns null, item is also
        /// null.
        /// </summary>
        public static ModuleInstance FindItemModule(GameState s, string itemId, out ItemInstance item)
        {
            foreach (ModuleInstance m in s.modules)
            {
                foreach (ItemInstance it in m.items)
                {
                    if (it.id == itemId)
                    {
                        item = it;
                        return m;
                    }
                }
            }
            item = null;
            return null;
        }
    }
}
