/*
 * Draws part of the IMGUI heads-up display: a column of alert icons at the top left, a strip of
 * cats on expedition at the top right, and a details panel for the selected cat, room or station.
 * Each drawing method returns without drawing while any HudWindow is open. Hovered elements write
 * their text into the shared tip field, and alert clicks open windows, switch the interaction mode
 * or call FocusBreakdown. ExplorerTracker returns its height so that the details panel, which is
 * shifted down by trackerHeight, can sit below it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    /// <summary>Rendering del HUD en pantalla (IMGUI).</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Gathers every active alert into a list in a fixed priority order, then draws at most the
        /// first nine as icons with a badge number.
        /// </summary>
        void Alerts()
        {
            if (Window != HudWindow.None) return;
            // Each entry holds an icon name, the badge number, the tooltip text and an optional
            // click action; a null action makes the icon hover-only.
            var shown = new List<(string icon, int count, string tip, Action click)>();
            if (!S.servicesOn) shown.Add(("power_cut", 1, "Sin luz ni agua: las estaciones están paradas hasta pagar " + S.unpaidBill + " cookies", null));
            // Uncovered sleep needs are summed into beds, and every other uncovered need counts as
            // a generic room shortage, across all modules.
            int noBed = 0, emptyRooms = 0;
            var emptyNames = new List<string>();
            foreach (var m in S.modules)
                foreach (var n in Needs.Room(R, S, m).needs.Where(n => n.uncovered > 0))
                    if (n.need == NeedKind.Sleep) noBed += n.uncovered;
                    else
                    {
                        emptyRooms += n.uncovered;
                        // One line per room and need, kept for the tooltip, which shows at most
                        // six of them.
                        emptyNames.Add(RoomName(m) + ": " + n.uncovered + " sin " + Needs.Label(n.need));
                    }
            if (noBed > 0) shown.Add(("bed", noBed, noBed + " gato(s) sin cama", null));
            if (emptyRooms > 0) shown.Add(("warning", emptyRooms, string.Join("\n", emptyNames.Take(6)), null));
            // Counts smelting stations whose jar is at least 99.9% of the level-1 capacity; the
            // 0.999 factor allows for floating-point rounding, so with capacity 10 a jar holding
            // 9.99 already counts as full.
            int full = S.modules.SelectMany(m => m.items).Count(i => R.Item(i.def) is { profession: Profession.Smelting } && i.jar > 0 && i.jar >= Economy.JarCapacity(R, 1) * 0.999);
            if (full > 0) shown.Add(("jar_full", full, full + " frasco(s) lleno(s): haz clic en los escritorios", null));
            // Alerts only when some module is still under construction and no construction station
            // anywhere has its cat present.
            if (S.modules.Any(mm => mm.buildHoursLeft > 0) && !S.modules.SelectMany(m => m.items).Any(i => R.Item(i.def) is { profession: Profession.Construction } && Crafting.Present(S, Crafting.CatAt(S, i))))
                shown.Add(("hammer", 1, "Hay un módulo en obra y ningún constructor trabajando", null));
            // Only cats placed in a module count, so cats without a moduleId never trigger the
            // hunger alert.
            int crying = S.cats.Count(c => c.moduleId != null && (c.missedMeals > 0 || c.missedDrinks > 0));
            if (crying > 0) shown.Add(("bowl_empty", crying, crying + " gato(s) sin comida o bebida: cocina, compra croquetas o activa la compra automática (clic: la despensa)", () => Open(HudWindow.Pantry)));
            // The badge counts only tired cats; stressed cats add a note to the text but never
            // raise the number.
            int desperate = S.cats.Count(c => c.tired);
            if (desperate > 0) shown.Add(("moon", desperate, desperate + " gato(s) cansados: trabajan a mitad de velocidad" + (S.cats.Any(c => c.stressed) ? "; algunos estresados (limpia la casa)" : ""), null));
            var unconnected = Navigation.Unconnected(R, S);
            // The tooltip blames the stopped lift when power is cut or services are off, and
            // otherwise suggests building a connector.
            if (unconnected.Count > 0)
                shown.Add(("house", unconnected.Count, S.powerCut || S.servicesOn == false
                    ? "Sin luz el ascensor está parado: " + unconnected.Count + " habitación(es) sin conexión"
                    : unconnected.Count + " habitación(es) sin conexión con el lobby: construye una escalera, un ascensor o un portal", null));
            int ready = S.orders.Count(o => Orders.CanDeliver(S, o));
            if (ready > 0) shown.Add(("ticket", ready, ready + " encargo(s) listos para entregar (clic: los encargos)", () => Open(HudWindow.Orders)));
            int newbies = S.cats.Count(c => c.isNew);
            if (newbies > 0) shown.Add(("album", newbies, newbies + " gato(s) nuevo(s) en el álbum (clic: el álbum)", () => Open(HudWindow.Book)));
            // Shown with a badge of 0 because it reports a state, not a count; it triggers once
            // the cats in the house reach total capacity.
            if (PlotLogic.TotalCatCapacity(R, S) <= Collection.InHouse(S)) shown.Add(("cat", 0, "La casa está llena: construye módulos o retira gatos", null));
            // Sums the positive counts of free modules still available, so kinds already used up
            // add nothing.
            int gifts = S.freeModules.Where(k => k.Value > 0).Sum(k => k.Value);
            if (gifts > 0) shown.Add(("gift", gifts, "Tienes " + gifts + " módulo(s) gratis para construir", () => game.Interaction.SetMode(Mode.Build)));
            // Dirt only raises an alert from ten stains up.
            if (S.dirt.Count >= 10) shown.Add(("dirt", S.dirt.Count, S.dirt.Count + " manchas de suciedad: limpia o pon un limpiador", null));
            int cables = S.breakdowns.Count(x => x.kind == "cable");
            int pipes = S.breakdowns.Count(x => x.kind == "pipe");
            if (cables > 0) shown.Add(("alert_cable", cables, cables + " cable(s) roto(s): salas a oscuras y máquinas paradas. Haz clic en el aviso de la sala o espera al reciclador", () => FocusBreakdown("cable")));
            if (pipes > 0) shown.Add(("alert_pipe", pipes, pipes + " tubería(s) rota(s): salas inundadas, trabajan más lento y los gatos se deprimen", () => FocusBreakdown("pipe")));
            // With no alerts, no panel is drawn at all.
            if (shown.Count == 0) return;
            // Alerts past the ninth are dropped, so the order of the Add calls above sets which
            // ones survive; nine rows give a panel 9 × 70 + 8 = 638 px tall.
            int count = Mathf.Min(shown.Count, 9);
            var panel = Panel(new Rect(10, 72, DockS, count * 70 + 8));
            for (int i = 0; i < count; i++)
            {
                var (icon, num, tip, click) = shown[i];
                // Slots are 62 px squares placed 70 px apart, which leaves an 8 px gap between
                // them.
                var r = new Rect(panel.x + 8, panel.y + 8 + i * 70, 62, 62);
                DrawIcon(new Rect(r.x + 6, r.y + 6, 50, 50), icon);
                // Tickets, album entries and gifts are good news and get the Good colour; every
                // other alert gets Bad.
                Badge(r, num, icon is "ticket" or "album" or "gift" ? Good : Bad);
                if (r.Contains(Event.current.mousePosition))
                {
                    this.tip = tip;
                    // Runs the action only on a left mouse-down over the slot, and only when Use()
                    // returns true.
                    if (click != null && Event.current.type == EventType.MouseDown && Event.current.button == 0 && Use()) click();
                }
            }
        }

        /// <summary>Tira en la esquina superior derecha: gatos que vuelven, cuánto falta y para cuándo. Devuelve su altura para que otros paneles se aparten.</summary>
        float ExplorerTracker()
        {
            // Returns 0 whenever nothing is drawn, so the panel below it keeps its top position.
            if (Window != HudWindow.None) return 0;
            // Shows at most four cats, the ones whose expedition ends soonest.
            var out2 = S.cats.Where(c => c.expedition != null).OrderBy(c => c.expedition.endsAt).Take(4).ToList();
            if (out2.Count == 0) return 0;
            var r = Panel(new Rect(vw - 310, 70, 300, out2.Count * 64 + 12));
            for (int i = 0; i < out2.Count; i++)
            {
                var c = out2[i];
                var e = c.expedition;
                float y = r.y + 6 + i * 64;
                // The floor of 0.01 hours keeps the progress division finite when the start and
                // end times coincide.
                double total = Math.Max(0.01, e.endsAt - e.startedAt);
                float t = Mathf.Clamp01((float)((S.gameHours - e.startedAt) / total));
                // Progress is split into three phases: outward from 0 to 0.45, searching from 0.45
                // to 0.55, and returning above 0.55.
                bool home = t > 0.55f;
                bool stop = t is >= 0.45f and <= 0.55f;
                // Ruta hasta el destino y vuelta: a la vuelta se invierten los extremos, para que se lea en qué tramo va.
                DrawIcon(new Rect(r.x + 8, y + 4, 34, 34), "map");
                float left = r.x + 50, width = 170;
                DrawIcon(new Rect(left - 4, y + 2, 26, 26), home ? "flag" : "house");
                DrawIcon(new Rect(left + width - 22, y + 2, 26, 26), home ? "house" : "flag");
                // Maps the current phase back onto 0–1 for the bar: at t = 0.225 the cat is
                // halfway out ((0.225) / 0.45 = 0.5), and at t = 0.775 it is halfway home ((0.775
                // − 0.55) / 0.45 = 0.5); while searching the bar stays full.
                float ride = home ? (t - 0.55f) / 0.45f : stop ? 1 : t / 0.45f;
                PaperBar(new Rect(left, y + 34, width, 12), ride, home ? new Color(0.48f, 0.72f, 0.9f) : Good);
                // The moving icon travels over width − 40 px, so at ride = 1 it stops short of the
                // end icons.
                DrawIcon(new Rect(left + 8 + (width - 40) * ride, y + 4, 26, 26), home ? "sack" : "cat");
                double hoursLeft = Math.Max(0, e.endsAt - S.gameHours);
                // Formats the remaining time as h:mm, so 2.5 h shows as "2:30" and 0.25 h as
                // "0:15".
                GUI.Label(new Rect(r.x + 228, y + 10, 70, 30), hoursLeft >= 1 ? $"{(int)hoursLeft}:{(int)(hoursLeft % 1 * 60):00}" : $"0:{(int)(hoursLeft * 60):00}", numberSmall);
                var row = new Rect(r.x, y, r.width, 64);
                if (row.Contains(Event.current.mousePosition)) tip = Collection.DisplayName(R, c) + ": expedición de nivel " + e.level + (home ? ", vuelve con el botín" : stop ? ", buscando en el destino" : ", de camino al destino") + $" · {hoursLeft:0.0} h";
            }
            // The 8 px added here is the gap the details panel leaves below the strip.
            return r.height + 8;
        }

        /// <summary>Nombre para los avisos y el panel de la sala; también en el tutorial y en la navegación.</summary>
        public string RoomName(ModuleInstance m) => (R.Module(m.def)?.name ?? m.def) + " (" + m.x + ", " + (m.level >= 0 ? "piso " + m.level : "sótano " + -m.level) + ")";

        /// <summary>
        /// Picks what to show in this order: the selected cat first, then the selected station if
        /// there is no cat, and finally the selected module.
        /// </summary>
        void RightPanel()
        {
            if (Window != HudWindow.None) return;
            // El panel se desplaza bajo la tira de los gatos en expedición.
            var cat = S.cats.FirstOrDefault(c => c.id == game.Interaction.SelectedCatId);
            var mod = PlotLogic.Module(S, game.Interaction.SelectedModuleId);
            if (cat == null && game.Interaction.SelectedStationId is { } stationId)
            {
                var stationModule = PlotLogic.FindItemModule(S, stationId, out var station);
                // A station panel replaces the room panel entirely, so the method returns right
                // after drawing it.
                if (station != null) { StationPanel(stationModule, station); return; }
            }
            if (cat == null && mod == null) return;
            // A finished room that is not a connector needs a taller panel when HasKit is set; the
            // heights are 470 for a cat, 410 for that case and 340 otherwise.
            bool connector = cat == null && HasKit && mod != null && !Navigation.IsConnector(R, mod) && mod.buildHoursLeft <= 0;
            var r = Panel(new Rect(vw - 400, 70 + trackerHeight, 390, cat != null ? 470 : connector ? 410 : 340));
            Anchor(cat != null ? "cat.panel" : "room.panel", r);
            if (cat != null) CatInfo(r, r.y + 8, cat);
            else RoomInfo(r, r.y + 8, mod);
        }

        /// <summary>
        /// Connectors and rooms still under construction each get a short text and return early;
        /// with HasKit, RoomKit draws everything below the title.
        /// </summary>
        void RoomInfo(Rect r, float y, ModuleInstance m)
        {
            var room = Needs.Room(R, S, m);
            GUI.Label(new Rect(r.x + 10, y, r.width - 20, 28), RoomName(m), title);
            y += 30;
            if (Navigation.IsConnector(R, m) && m.buildHoursLeft <= 0)
            {
                GUI.Label(new Rect(r.x + 10, y, r.width - 20, 24), Navigation.Describe(R, S, m), label);
                y += 28;
                string how = Navigation.IsStairs(R, m)
                    ? "Escalera: barata y lenta; se coloca en un piso y abre sola el de arriba (ocupa una celda en cada uno). Para subir más, otra escalera en otra columna."
                    : "Ascensor: se construye en pareja, este piso y el de arriba o el de abajo (R cambia); junto a una columna suma un piso más. Rápido, pero se para sin luz.";
                GUI.Label(new Rect(r.x + 10, y, r.width - 20, 90), how + " No tiene gatos ni estaciones: los gatos pasan por aquí.", small);
                return;
            }
            if (m.buildHoursLeft > 0)
            {
                // Counts, across all modules, construction stations with an empty queue and their
                // cat present, which is the number of builders reported as free.
                int idle = S.modules.SelectMany(mm => mm.items).Count(i => R.Item(i.def) is { profession: Profession.Construction } && i.queue.Count == 0 && Crafting.Present(S, Crafting.CatAt(S, i)));
                // Only the first module under construction in list order is reported as being
                // built; every other one is told to wait for it.
                bool first = S.modules.FirstOrDefault(mm => mm.buildHoursLeft > 0) == m;
                GUI.Label(new Rect(r.x + 10, y, r.width - 20, 24), "En obra: faltan " + m.buildHoursLeft.ToString("0.0") + " h de trabajo", label);
                y += 26;
                GUI.Label(new Rect(r.x + 10, y, r.width - 20, 96), (first ? idle + " constructor(es) libre(s) trabajando en ella. " : "Espera a que terminen la obra anterior. ")
                    + "Los constructores construyen cuando su banco no tiene cola; más constructores o mejores martillos terminan antes. Sin gatos ni muebles hasta terminar.", small);
                return;
            }
            if (HasKit) { RoomKit(r, y + 4, m); return; }
            GUI.Label(new Rect(r.x + 10, y, r.width - 20, 24), $"Gatos {room.cats}/{PlotLogic.CatCapacity(R, m)}   Estaciones {PlotLogic.StationsIn(R, m)}/{PlotLogic.StationSlots(R, m)}   Nivel {m.roomLevel}", label);
            y += 28;
            foreach (var n in room.needs)
            {
                // Needs that are covered show OK; any shortfall is shown in rich-text red with the
                // missing amount.
                string status = n.uncovered == 0 ? "OK" : "<color=#b8352a>faltan " + n.uncovered + "</color>";
                GUI.Label(new Rect(r.x + 10, y, r.width - 20, 22), $"{Needs.Label(n.need)}: atiende {n.serves} · {status}", rich);
                y += 22;
            }
            GUI.Label(new Rect(r.x + 10, y, r.width - 20, 22), "Botiquín: " + (room.firstAid ? "sí" : "no") + $"   Producción por necesidades ×{room.needMultiplier:0.00}", small);
            y += 26;
            var next = Rooms.Next(R, m);
            if (m.upgradeHoursLeft > 0)
                GUI.Label(new Rect(r.x + 10, y, r.width - 20, 22), $"Mejorando a nivel {m.roomLevel + 1}: faltan {m.upgradeHoursLeft:0.0} h de constructor", small);
            else if (next != null)
            {
                string cost = string.Join(" + ", Rooms.Cost(R, m, next).Select(kv => kv.Value + " " + Bag.Name(R, kv.Key)));
                var why = Rooms.CanUpgrade(R, S, m);
                // The button is disabled when CanUpgrade refuses, and the reason is written
                // underneath it.
                GUI.enabled = why.ok;
                // The backend reply message is shown as a toast, whether the upgrade succeeded or
                // not.
                if (GUI.Button(new Rect(r.x + 10, y - 2, r.width - 20, 30), $"Mejorar a nivel {next.level}: {cost}, {next.hours} h", smallButton)) Toast(game.Backend.UpgradeModule(m.id).message);
                // GUI.enabled is global IMGUI state, so it is reset here or every later control
                // would stay disabled.
                GUI.enabled = true;
                if (!why.ok) { y += 30; GUI.Label(new Rect(r.x + 10, y, r.width - 20, 22), why.reason, small); }
            }
            else GUI.Label(new Rect(r.x + 10, y, r.width - 20, 22), "Nivel máximo", small);
            y += 34;
            if (GUI.Button(new Rect(r.x + 10, y, 120, 30), "Acercar (2)", button)) game.Interaction.FocusRoom();
            if (GUI.Button(new Rect(r.x + 136, y, 120, 30), "Decorar (V)", button)) game.Interaction.SetMode(Mode.Decor);
        }

        void CatInfo(Rect r, float y, CatInstance cat)
        {
            // The card definition can be null; the code then shows an empty number and name and
            // falls back to Common rarity.
            var def = R.Cat(cat.def);
            var m = PlotLogic.Module(S, cat.moduleId);
            GUI.Label(new Rect(r.x + 10, y, r.width - 20, 28), $"#{def?.number:000} {Collection.DisplayName(R, cat)}", title);
            y += 30;
            // The card name is added only when a nickname replaces it in the title.
            string nick = !string.IsNullOrEmpty(cat.nickname) ? " · carta: " + def?.name : "";
            GUI.Label(new Rect(r.x + 10, y, r.width - 20, 24), Packs.RarityLabel(def != null ? def.rarity : Rarity.Common) + " · " + (cat.sex == Sex.Male ? "macho" : "hembra") + nick, small);
            y += 24;
            string job = "Sin trabajo (pasea)";
            if (cat.stationId != null)
            {
                PlotLogic.FindItemModule(S, cat.stationId, out var it);
                job = "Trabaja en: " + (it != null ? R.Item(it.def)?.name : "?");
            }
            // An expedition overrides an injury, and both override the station text, so only one
            // status is shown.
            if (cat.expedition != null) job = "De expedición: nivel " + cat.expedition.level + ", vuelve en " + (cat.expedition.endsAt - S.gameHours).ToString("0.0") + " h";
            else if (cat.injuredUntil > S.gameHours) job = "Herido: descansa " + (cat.injuredUntil - S.gameHours).ToString("0.0") + " h";
            GUI.Label(new Rect(r.x + 10, y, r.width - 20, 24), job + (m != null ? " · " + RoomName(m) : " · guardado en el libro"), small);
            y += 24;
            // Tool levels are read from indexes 0–4, each cast to a Profession; only levels above
            // zero are listed.
            string tools = string.Join(", ", Enumerable.Range(0, 5).Where(i => cat.tools[i] > 0).Select(i => Bag.ToolName((Profession)i) + " nv" + cat.tools[i]));
            double petBonus = Buffs.Bonus(S, cat);
            GUI.Label(new Rect(r.x + 10, y, r.width - 20, 24), "Herramientas: " + (tools.Length > 0 ? tools : "ninguna") + (petBonus > 0 ? $" · buff +{petBonus:P0}" : ""), small);
            y += 24;
            // Food and status lines appear only for cats placed in a module; cats stored in the
            // book skip them.
            if (cat.moduleId != null)
            {
                string meal = cat.lastMeal != null ? Bag.Name(R, cat.lastMeal) : "nada aún";
                string drink = cat.lastDrink == "water" ? "agua del bebedero" : cat.lastDrink != null ? Bag.Name(R, cat.lastDrink) : "nada aún";
                // Sólo come si trabaja: el contador no debe prometer una comida que no ocurre.
                string eatText = Food.AtWork(S, cat)
                    ? " · próxima en " + Math.Max(0, cat.nextMealAt - S.gameHours).ToString("0.0") + " h"
                    : " · no come (no trabaja)";
                GUI.Label(new Rect(r.x + 10, y, r.width - 20, 24), "Comió: " + meal + " · bebió: " + drink + eatText, small);
                y += 24;
                var bad = new List<string>();
                if (cat.missedMeals > 0) bad.Add("hambre (" + cat.missedMeals + ")");
                if (cat.missedDrinks > 0) bad.Add("sed (" + cat.missedDrinks + ")");
                // A resting cat shows its minutes left, rounded up, so a rest ending 0.5 h from
                // now reads 30 min; otherwise it reads as slowed to half speed.
                if (cat.tired) bad.Add(cat.restUntil > S.gameHours ? $"descansando {Mathf.CeilToInt((float)((cat.restUntil - S.gameHours) * 60))} min" : "cansado: mitad de velocidad");
                if (cat.stressed) bad.Add("estresado: su herramienta no se puede quitar");
                if (cat.pettedUntil > S.gameHours) bad.Add("acariciado +10%");
                if (cat.pregnancy != null) bad.Add("embarazada: nace en " + (cat.pregnancy.bornAt - S.gameHours).ToString("0.0") + " h");
                if (cat.growingUntil > S.gameHours) bad.Add("gatito: crece " + (cat.growingUntil - S.gameHours).ToString("0.0") + " h");
                GUI.Label(new Rect(r.x + 10, y, r.width - 20, 24), bad.Count > 0 ? "<color=#b85c12>Estado: " + string.Join(", ", bad) + "</color>" : "Estado: bien", rich);
                y += 30;
            }
            else y += 6;
            // Actions are drawn in detailed form below whatever height the lines above used.
            CatActions(new Rect(r.x + 10, y, r.width - 20, 300), cat, detailed: true);
        }

        /// <summary>
        /// The count comes from the same list builder that CatActions uses, called with false as
        /// its second argument.
        /// </summary>
        int CountCatActions(CatInstance cat) => CatActionList(cat, false).Count;

        /// <summary>Foco al propio motivo: selecciona el módulo del cable/la tubería rota y acerca la cámara.</summary>
        void FocusBreakdown(string kind)
        {
            // Only the first breakdown of the requested kind is focused, and nothing happens when
            // none exists.
            var brk = S.breakdowns.FirstOrDefault(x => x.kind == kind);
            if (brk == null) return;
            // The module is selected before FocusRoom is called, because FocusRoom is given no
            // room to zoom to.
            game.Interaction.SelectModule(brk.moduleId);
            game.Interaction.FocusRoom();
        }
    }
}
