using System;
using System.Collections.Generic;
using System.Linq;

namespace Rallefen.Core
{
    // ---------------------------------------------------------------------------
    // La economía, pura. Todo determinista.
    // ---------------------------------------------------------------------------

    public static class Economy
    {
        public static int SkillForTool(RulesData r, int toolLevel)
        {
            // Tool level is clamped into the table, so negative levels use entry 0 and too-high
            // ones the last entry.
            return r.economy.toolSkill[Math.Max(0, Math.Min(r.economy.toolSkill.Length - 1, toolLevel))];
        }

        /// <summary>Velocidad a la que generan los gatos según su skill: skill 1 → 1×.</summary>
        public static double Speed(RulesData r, int skill)
        {
            // Linear: with skillDivisor 4, skill 5 gives 2×. Integer skill minus one must be
            // divided by a double divisor to avoid integer division.
            return 1.0 + (skill - 1) / r.economy.skillDivisor;
        }

        /// <summary>
        /// Factura diaria: estaciones · (base + porEstación·(estaciones − 1)).
        /// Sin estaciones, no hay factura.
        /// </summary>
        public static long DailyBill(RulesData r, int stations)
        {
            // Grows quadratically; with base 10 and per-station 2, 3 stations cost 3·(10+4)=42.
            // Long to avoid overflow.
            return stations > 0
                ? (long)stations * (r.economy.billBase + r.economy.billPerStation * (stations - 1))
                : 0L;
        }

        /// <summary>1 cuando no hay ninguna mancha.</summary>
        public static double Cleanliness(RulesData r, GameState s)
        {
            // Clamped at 0, so beyond 1/cleanlinessPerSpot spots more dirt changes nothing.
            return Math.Max(0.0, 1.0 - s.dirt.Count * r.economy.cleanlinessPerSpot);
        }

        /// <summary>Multiplicador de producción según limpieza (banda más alta alcanzada).</summary>
        public static double Morale(RulesData r, double cleanliness)
        {
            // Sorted highest first so the best band the value reaches wins; below every band the
            // multiplier is 1.
            foreach (MoraleBand b in r.economy.morale.OrderByDescending(x => x.minCleanliness))
            {
                if (cleanliness >= b.minCleanliness)
                {
                    return b.production;
                }
            }
            return 1.0;
        }

        /// <summary>Capacidad de un pote: lo que se produce a esta velocidad en jarCapacityHours horas.</summary>
        public static double JarCapacity(RulesData r, double speed)
        {
            return r.economy.workerCookiesPerHour * speed * r.economy.jarCapacityHours;
        }
    }

    // ---------------------------------------------------------------------------
    // Qué necesita cada gato de la habitación y en cuánto afecta a su producción.
    // ---------------------------------------------------------------------------

    public sealed class NeedStatus
    {
        public NeedKind need;
        public int serves;       // servicios de este tipo en el módulo
        public int uncovered;    // gatos menos servicios, sin bajar de cero
    }

    public sealed class RoomReport
    {
        public int cats;
        public List<NeedStatus> needs = new List<NeedStatus>();
        public bool firstAid;

        /// <summary>
        /// 1 − penalty·descubiertos/gatos, restado por cada necesidad (no acotado por debajo).
        /// </summary>
        public double needMultiplier = 1.0;
    }

    public static class Needs
    {
        /// <summary>
        /// Las necesidades que lleva una habitación.
        /// El orden es el del informe.
        /// </summary>
        public static readonly NeedKind[] Covered =
        {
            NeedKind.Energy, NeedKind.Toilet, NeedKind.Hygiene, NeedKind.Fun
        };

        /// <summary>Calcula la cobertura y devuelve también el multiplicador de producción.</summary>
        public static RoomReport Room(RulesData r, GameState s, ModuleInstance m)
        {
            // Cat count comes from cats assigned to the module, not from its capacity.
            RoomReport report = new RoomReport { cats = PlotLogic.CatsIn(s, m.id) };

            foreach (NeedKind need in Covered)
            {
                int serves = 0;
                foreach (ItemInstance it in m.items)
                {
                    ItemDef def = r.Item(it.def);
                    if (def != null && def.need == need)
                    {
                        serves += def.serves;
                    }
                }

                // Spare services never offset another need's shortfall.
                int uncovered = Math.Max(0, report.cats - serves);
                report.needs.Add(new NeedStatus { need = need, serves = serves, uncovered = uncovered });

                // Skipped with no cats to avoid dividing by zero. With penalty 0.25, 4 cats and 2
                // uncovered beds the multiplier drops by 0.125.
                if (report.cats > 0)
                {
                    report.needMultiplier -= r.economy.needPenalty * uncovered / report.cats;
                }
            }

            // Health items set a flag only and do not change the multiplier.
            foreach (ItemInstance it in m.items)
            {
                ItemDef def = r.Item(it.def);
                if (def != null && def.need == NeedKind.Health)
                {
                    report.firstAid = true;
                }
            }

            return report;
        }

        /// <summary>Cómo se llama lo que falta en el panel: cama, arenero, bañera, rascador.</summary>
        public static string Label(NeedKind need)
        {
            switch (need)
            {
                case NeedKind.Energy: return "cama";
                case NeedKind.Toilet: return "arenero";
                case NeedKind.Hygiene: return "bañera";
                case NeedKind.Fun: return "rascador";
                // Every kind not listed, Health included, maps to the first-aid label.
                default: return "botiquín";
            }
        }
    }

    // ---------------------------------------------------------------------------
    // Paquetes de gatos: generación pura. Con la misma semilla, el mismo paquete.
    // ---------------------------------------------------------------------------

    public sealed class PackResult
    {
        public CatDef cat;
        public Sex sex;
        public string bonus;     // "tool" | "blueprint" | null
        public int bonusLevel;
        public Profession bonusProfession;
    }

    // Abrir paquetes. Todas las probabilidades vienen de las reglas (packs).
    public static class Packs
    {
        private static readonly Rarity[] Order = { Rarity.Common, Rarity.Uncommon, Rarity.Rare, Rarity.Legendary };

        /// <summary>
        /// Cumulative roll in the fixed Order; a missing rarity counts as 0 odds. If the odds sum
        /// below 1, the remainder falls to Common.
        /// </summary>
        public static Rarity RollRarity(PackRules p, IRandom rng)
        {
            double x = rng.NextDouble();
            double acc = 0;
            foreach (Rarity r in Order)
            {
                acc += p.rarityOdds.TryGetValue(r.ToString(), out double o) ? o : 0.0;
                if (x < acc)
                {
                    return r;
                }
            }
            return Rarity.Common;
        }

        /// <summary>
        /// Returns a 1-based level; odds[0] is level 1 and a roll past the total also gives 1.
        /// </summary>
        public static int RollLevel(double[] odds, IRandom rng)
        {
            double x = rng.NextDouble();
            double acc = 0;
            for (int lv = 0; lv < odds.Length; lv++)
            {
                acc += odds[lv];
                if (x < acc)
                {
                    return lv + 1;  // odds empieza en nivel 1
                }
            }
            return 1;
        }

        /// <summary>
        /// Draws happen in a fixed order (rarity, cat, sex, bonus, level, profession); changing it
        /// changes every pack for a given seed.
        /// </summary>
        public static PackResult Roll(RulesData r, IRandom rng)
        {
            Rarity rarity = RollRarity(r.packs, rng);
            List<CatDef> ofRarity = r.cats.Where(c => c.rarity == rarity).ToList();

            PackResult p = new PackResult
            {
                cat = ofRarity[rng.Next(ofRarity.Count)],
                sex = rng.NextDouble() < 0.5 ? Sex.Female : Sex.Male,
            };

            // One roll decides the bonus: below toolChance a tool, below
            // toolChance+blueprintChance a blueprint, else none.
            double y = rng.NextDouble();
            if (y < r.packs.toolChance)
            {
                p.bonus = "tool";
                p.bonusLevel = RollLevel(r.packs.toolLevelOdds, rng);
            }
            else if (y < r.packs.toolChance + r.packs.blueprintChance)
            {
                p.bonus = "blueprint";
                p.bonusLevel = RollLevel(r.packs.blueprintLevelOdds, rng);
            }
            if (p.bonus != null)
            {
                // Profession is drawn from the first five enum values, only when there is a bonus.
                p.bonusProfession = (Profession)rng.Next(5);
            }
            return p;
        }

        /// <summary>Nombre de la rareza para mostrar.</summary>
        public static string RarityLabel(Rarity rarity)
        {
            switch (rarity)
            {
                case Rarity.Common: return "Común";
                case Rarity.Uncommon: return "Poco común";
                case Rarity.Rare: return "Raro";
                default: return "Legendario";
            }
        }
    }

    // ---------------------------------------------------------------------------
    // Construcción y decoración: coste y pago.
    // ---------------------------------------------------------------------------

    public sealed class Cost
    {
        public int cookies;
        public Dictionary<string, int> materials = new Dictionary<string, int>();
        public bool free;     // regalo: no gasta

        public override string ToString()
        {
            if (free) return "gratis";
            List<string> parts = new List<string>();
            if (cookies > 0) parts.Add(cookies.ToString() + " cookies");
            foreach (KeyValuePair<string, int> kv in materials)
            {
                parts.Add(kv.Value.ToString() + " " + kv.Key);
            }
            // A cost with no cookies and no materials also reads as free.
            return parts.Count == 0 ? "gratis" : string.Join(", ", parts);
        }
    }

    public static class Costs
    {
        /// <summary>
        /// Coste de un módulo: el de su ficha, con los materiales escalados por cada módulo del
        /// mismo tipo ya construido (rate = 1 + moduleCostStep·existentes).
        /// Si lleva entrada en <c>state.freeModules</c> es un regalo.
        /// </summary>
        public static Cost Module(RulesData r, GameState s, ModuleDef def)
        {
            // Only checks that a free entry exists; consuming it is left to the caller.
            if (s.freeModules.TryGetValue(def.id, out int free) && free > 0)
            {
                return new Cost { free = true };
            }

            // Los conectores no se encarecen.
            int existing = def.connector != null
                ? 0
                : s.modules.Count(m => m.def == def.id);
            // With moduleCostStep 0.1 and 3 of that type built, rate is 1.3 and 10 wood becomes
            // 13; cookies are not scaled.
            double rate = 1.0 + r.economy.moduleCostStep * existing;

            Cost c = new Cost { cookies = def.cookies };
            foreach (KeyValuePair<string, int> kv in def.materials)
            {
                // Rounded up so any increase costs at least one extra unit.
                c.materials[kv.Key] = (int)Math.Ceiling(kv.Value * rate);
            }
            return c;
        }

        /// <summary>El coste, multiplicado por n.</summary>
        public static Cost Times(Cost c, int n)
        {
            // A free cost is returned as the same object, not copied.
            if (c.free)
            {
                return c;
            }
            Cost r = new Cost { cookies = c.cookies * n };
            foreach (KeyValuePair<string, int> kv in c.materials)
            {
                r.materials[kv.Key] = kv.Value * n;
            }
            return r;
        }

        public static Cost Item(ItemDef def)
        {
            Cost c = new Cost
            {
                cookies = def.cookies,
              };
            foreach (KeyValuePair<string, int> kv in def.materials)
            {
                c.materials[kv.Key] = kv.Value;
            }
            return c;
        }

        public static bool CanAfford(GameState s, Cost cost)
        {
            // freeBuild skips every check, matching Pay.
            if (cost.free || s.freeBuild)
            {
                return true;
            }
            if (s.cookies < cost.cookies)
            {
                return false;
            }
            foreach (KeyValuePair<string, int> kv in cost.materials)
            {
                if (!s.inventory.TryGetValue(kv.Key, out int have) || have < kv.Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>Qué falta exactamente, para decírselo a quien quiere construir.</summary>
        public static string Missing(GameState s, Cost cost)
        {
            List<string> missing = new List<string>();
            if (s.cookies < cost.cookies)
            {
                // Cookies are truncated to int before subtracting.
                missing.Add((cost.cookies - (int)s.cookies).ToString() + " cookies");
            }
            foreach (KeyValuePair<string, int> kv in cost.materials)
            {
                // Absent materials count as 0 here, since have defaults to 0.
                s.inventory.TryGetValue(kv.Key, out int have);
                if (have < kv.Value)
                {
                    missing.Add((kv.Value - have).ToString() + " " + kv.Key);
                }
            }
            return "Falta: " + string.Join(", ", missing);
        }

        /// <summary>
        /// Assumes CanAfford passed; the indexer throws if a material key is missing from the
        /// inventory.
        /// </summary>
        public static void Pay(GameState s, Cost cost)
        {
            if (cost.free || s.freeBuild)
            {
                return;
            }
            s.cookies -= cost.cookies;
            foreach (KeyValuePair<string, int> kv in cost.materials)
            {
                s.inventory[kv.Key] -= kv.Value;
            }
        }
    }

    // ---------------------------------------------------------------------------
    // Social: vecinos simulados.
    // ---------------------------------------------------------------------------

    public sealed class FriendState
    {
        public string id;
        public string name;
        public int level;
        public double joinedDaysAgo;    // antigüedad del vecino

        public double repairedAt = 0;
        public double awaySince = -1;

        // Días de calendario de la última vez de cada cosa (-1 = nunca)
        public int lastGiftDay = -1;
        public int lastHelpDay = -1;
        public int lastAttackDay = -1;
        public int lastGiftToMeDay = -1;
        public int lastHelpToMeDay = -1;
        public int lastAttackOnMeDay = -1;

        public int pantryMeals = 40;    // su despensa
        public int jarCookies = 400;    // cookies en sus potes

        // Vecinos reales del servidor (online)
        public bool neighbour;          // jugador real, no bot
        public int account;             // id de su cuenta en el servidor
        public int cats;
        public string helpRequest;      // lo que pide ahora mismo (null = nada)
    }

    // Un vecino tal como lo lista el servidor.
    public sealed class NeighbourInfo
    {
        public int id;
        public string name;
        public int rooms;
        public int cats;
        public int meals;
        public int jar;
        public long created;            // unix s
        public long seen;               // unix s
        public string helpRequest;
    }

    // Carta que sale hacia un vecino real: "visita", "regalo", "ayuda" o "sabotaje".
    public sealed class Letter
    {
        public string kind;
        public int cookies;
        public string item;
        public int qty;
        public string attack;           // "dirt", "power" o "theft"
        public int account;             // cuenta del destinatario
        public string to;               // nombre del destinatario
    }

    // Tarea de reparación tras un sabotaje: 1 = arreglar el daño, 2 = alimentar a los escondidos.
    public sealed class RepairStep
    {
        public int step;
        public string kind;             // "dirt", "fusing", "fuse", "meals", "feed"
        public string task;
        public string count;            // null si no hay nada que contar
        public string hint;
    }

    public sealed class SabotageGame
    {
        public string friendId;
        public List<SabotageCard> cards = new List<SabotageCard>();
        public int flipped = -1;
        public string result;

    }

    public sealed class AttackState
    {
        public string kind;
        public string by;
        public int stolenMeals;         // comidas robadas
        public int stolenCookies;       // cookies robadas

        public List<string> hidden = new List<string>();
        public List<string> fedIds = new List<string>();

        /// <summary>
        /// Number of distinct ids recorded as fed.
        /// </summary>
        public int fed { get { return fedIds.Count; } }
    }

    public sealed class Listing
    {
        public string id;
        public string item;        // recurso, herramienta o plano
        public int qty;
        public int unitPrice;      // en cookies
        public string seller;      // nombre del vendedor
        public double listedAt;    // hora de juego
        public int serverId;       // 0 = local o sin enviar; >0 = id en el servidor
        public bool pending;       // envío o retirada en curso
    }

}
