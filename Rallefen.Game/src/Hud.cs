/*
 * Draws the in-game HUD each frame with immediate-mode GUI: a top bar with cookies, house
 * utilities, cats, the house dish, the clock and the next bill; a left column of alerts; a tracker
 * of cats out on expeditions; and a right panel for the selected cat, station or room. Every
 * method reads the rules R and the state S, writes hover text into the shared tip field, and
 * reacts to a left click only when Use() accepts the event. Alerts, ExplorerTracker and RightPanel
 * draw nothing unless Window is 0. ExplorerTracker returns the height it used, and the room panel
 * is pushed down by trackerHeight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        // ---------------------------------------------------------------- barra superior

        void TopBar()
        {
            double cleanliness = Economy.Cleanliness(R, S);
            double morale = Economy.Morale(R, cleanliness);
            int stations = PlotLogic.StationCount(R, S);
            // Day and hour come from the running game hours, e.g. gameHours 50 gives (int)(50 /
            // 24) + 1 = day 3 and 50 % 24 = 2, that is 02:00.
            int day = (int)(S.gameHours / 24) + 1;
            double hour = S.gameHours % 24;
            long bill = Economy.DailyBill(R, stations);
            // Hours left until the next bill, measured from the current game hour.
            double untilBill = S.nextBillAt - S.gameHours;
            int pantry = Pantry.Total(S);
            int capacity = Pantry.Capacity(R, S);

            // Con el botón «atrás» activo, las cookies empiezan a su derecha.
            float cookieX = TouchInput.Active && game.Interaction.CanGoBack ? Screen.safeArea.xMin / scale + 72f : 10f;
            // Only the 60×60 icon square is kept in cookieCounter, while the clickable area below
            // is 228 wide.
            cookieCounter = new Rect(cookieX, 8f, 60f, 60f);
            // A click on the cookie count opens the shop; the safe-keep amount is added to the
            // tooltip only when Friends.SafeKeeps is above zero.
            if (IconValue(new Rect(cookieX, 8f, 228f, 60f),
                "cookie", S.cookies.ToString("N0"), "Cookies: " + S.cookies.ToString("N0")
                + (Friends.SafeKeeps(R, S) > 0 ? " · a salvo en cajas fuertes: " + Friends.SafeKeeps(R, S).ToString("N0") : "")
                + " (clic: la tienda)"))
                Open(HudWindow.Shop);
            // The next item starts after the 228-wide cookie area plus an 8-pixel gap.
            cookieX += 236f;

            // Los indicadores de la casa, agrupados en una sola pieza de papel.
            const float utilityCell = 50f;        // 44 de disco y 6 de hueco, el paso del grupo
            Rect utilityRect = new(cookieX, 8f, 214f, 60f);
            uiRects.Add(utilityRect);
            bool utilityFrame = KitFrame(utilityRect, "ui_button");
            // When KitFrame returns false, a plain paper-styled box is drawn in its place.
            if (!utilityFrame)
                GUI.Box(utilityRect, GUIContent.none, paperTag);
            for (int i = 0; i < UtilityIcons.Length; i++)
            {
                // Each disc steps 50 px from the group's left edge plus 8, e.g. the third disc (i
                // = 2) starts at utilityRect.x + 108.
                Rect bubble = new(utilityRect.x + 8f + i * utilityCell, 16f, 44f, 44f);
                RoundDisc(bubble, UtilityAccents[i], false, false, true);
                DrawIcon(new Rect(bubble.center.x - 20f, bubble.center.y - 20f, 40f, 40f), UtilityIcons[i]);
                // A 12-px status dot sits on the disc's lower-right corner. Icons 0 and 1 are
                // green while services are on, icon 2 while the pantry holds more than a tenth of
                // capacity (capacity 200 needs over 20), and the rest while cleanliness is at
                // least 0.5.
                GUI.DrawTexture(new Rect(bubble.xMax - 10f, bubble.yMax - 10f, 12f, 12f), Texture2D.whiteTexture, ScaleMode.StretchToFill,
                    true, 0, (i < 2 ? S.servicesOn : i == 2 ? pantry > capacity * 0.1f : cleanliness >= 0.5) ? Good : Bad, 0, 6);
                if (bubble.Contains(HudMouse))
                {
                    // Tooltips follow the same icon order: 0 light, 1 water, 2 pantry, any other
                    // cleanliness with its production multiplier.
                    tip = i == 2 ? "Despensa: " + pantry + "/" + capacity + " (clic: la despensa)"
                        : i == 1 ? (S.servicesOn ? "Agua: pagada" : "Agua CORTADA: paga " + S.unpaidBill + " cookies")
                        : i == 0 ? (S.servicesOn ? "Luz: pagada" : "Luz CORTADA: paga " + S.unpaidBill + " cookies")
                        : "Limpieza: " + cleanliness.ToString("P0") + " (producción ×" + morale.ToString("0.00") + ")";
                    // Only the pantry disc reacts to a click, on a left mouse-down that Use()
                    // consumes.
                    if (i == 2 && Event.current.type == EventType.MouseDown && Event.current.button == 0 && Use())
                        Open(HudWindow.Pantry);
                }
            }
            // Moves past the whole utility group plus an 8-pixel gap.
            cookieX += utilityRect.width + 8f;

            // The cat count turns gold once the cats in the house reach total capacity; otherwise
            // null is passed as the colour.
            if (IconValue(new Rect(cookieX, 8f, 150f, 60f), "cat", Collection.InHouse(S).ToString(),
                "Gatos en casa: " + Collection.InHouse(S) + "/" + PlotLogic.TotalCatCapacity(R, S)
                + " · estaciones " + stations + "/" + R.plot.maxStations + " (clic: el álbum)",
                Collection.InHouse(S) >= PlotLogic.TotalCatCapacity(R, S) ? Gold : null))
                Open(HudWindow.Book);
            cookieX += 158f;

            // The house dish appears only while its end time is still ahead, and the tooltip shows
            // the hours left.
            if (S.houseBuffUntil > S.gameHours)
                IconValue(new Rect(cookieX, 8f, 150f, 60f), "pot", "+" + S.houseBuff.ToString("P0"),
                    "Plato de la casa: +" + S.houseBuff.ToString("P0") + " durante " + (S.houseBuffUntil - S.gameHours).ToString("0.0") + " h");

            // La etiqueta del reloj ocupa el ancho que hace falta: a mas tiempo de partida, mas cifras, y un ancho fijo las partia en vertical.
            float clockW = vw - 10f;
            // The clock is anchored to the right: its right edge sits 10 px inside vw.
            Rect clock = new(clockW - 230, 8f, 230, 60);
            uiRects.Add(clock);
            if (!KitFrame(clock, "ui_button")) GUI.Box(clock, GUIContent.none, paperTag);
            // The sun shows from 06:00 up to, but not including, 19:00; the moon shows the rest of
            // the time.
            bool day_ = hour >= 6 && hour < 19;
            GUIStyle clockStyle = KitLabel(22, TitleFont, TextAnchor.MiddleLeft, true, false);
            clockDay.text = day.ToString();
            // Minutes come from the fractional hour, e.g. hour 13.75 gives "13:45".
            clockTime.text = ((int)hour).ToString("00") + ":" + ((int)(hour % 1 * 60)).ToString("00");
            float dw = clockStyle.CalcSize(clockDay).x, tw = clockStyle.CalcSize(clockTime).x;
            // Centres the row of sun (40 + 8), day number, 12 gap, calendar (30 + 8) and time
            // inside the clock. With dw 20 and tw 60 the content is 178 wide, so the margin is
            // (230 − 178) / 2 = 26; when the content is too wide the margin never drops below 8.
            float ccx = clock.x + Mathf.Max(8f, (clock.width - (48 + dw + 12 + 30 + 8 + tw)) * 0.5f);
            DrawIcon(new Rect(ccx, 18, 40, 40), day_ ? "sun" : "moon");
            GUI.Label(new Rect(ccx + 48, 8f, dw + 2, 60), clockDay, clockStyle);
            DrawIcon(new Rect(ccx + 48 + dw + 12, 23, 30, 30), "calendar");
            GUI.Label(new Rect(ccx + 48 + dw + 12 + 38, 8f, tw + 4, 60), clockTime, clockStyle);
            if (clock.Contains(HudMouse)) tip = "Día " + day + ", " + ((int)hour).ToString("00") + ":" + ((int)(hour % 1 * 60)).ToString("00");

            // The bill countdown sits just left of the clock: 160 wide with an 8-pixel gap.
            IconValue(new Rect(clock.x - 168, 8f, 160, 60), "bill", untilBill.ToString("0.0") + " h",
                "Factura: " + bill + " cookies en " + untilBill.ToString("0.0") + " h");
        }

        // ---------------------------------------------------------------- alertas

        void Alerts()
        {
            if (Window != 0) return;                                                        // el dock de avisos vive en las pantallas de juego
            List<(string icon, int count, string what, Action action)> alerts = new();     // (icono, contador, aviso, clic): en orden de importancia; el botón activo llama a la ventana que lo resuelve
            if (!S.servicesOn)
                alerts.Add(("power_cut", 1, "Sin luz ni agua: las estaciones están paradas hasta pagar " + S.unpaidBill + " cookies", null));

            // Uncovered Energy needs count as cats without a bed; every other uncovered need adds
            // to unmet and gets a line naming the room and the need.
            int bedless = 0, unmet = 0;
            List<string> needLines = new();
            foreach (ModuleInstance m in S.modules)
                foreach (NeedStatus n in Needs.Room(R, S, m).needs.Where(n => n.uncovered > 0))
                    if (n.need == NeedKind.Energy) bedless += n.uncovered;
                    else { unmet += n.uncovered; needLines.Add(RoomName(m) + ": " + n.uncovered + " sin " + Needs.Label(n.need)); }
            if (bedless > 0) alerts.Add(("bed", bedless, bedless + " gato(s) sin cama", null));
            // The badge shows the full unmet total, but the tooltip lists only the first six
            // lines.
            if (unmet > 0) alerts.Add(("warning", unmet, string.Join("\n", needLines.Take(6)), null));

            // Counts Cook stations whose jar is non-empty and holds at least 99.9% of its
            // capacity.
            int filled = S.modules.SelectMany(m => m.items).Count(i => R.Item(i.def)?.profession == Profession.Cook && i.jar > 0
                && i.jar >= StationLevels.JarCapacity(R, S, i) * 0.999);
            if (filled > 0) alerts.Add(("jar_full", filled, filled + " torre(s) de galletas llena(s): haz clic para recogerlas", null));
            // Warns only when some module is still under construction and no Builder station has
            // its cat present.
            if (S.modules.Any(mm => mm.buildHoursLeft > 0) && !S.modules.SelectMany(mm => mm.items).Any(i => R.Item(i.def)?.profession == Profession.Builder && Crafting.Present(S, Crafting.CatAt(S, i))))
                alerts.Add(("hammer", 1, "Hay un módulo en obra y ningún constructor trabajando", null));

            // Only cats assigned to a module count, when they have missed a meal or a drink.
            int angryGap = S.cats.Count(c => c.moduleId != null && (c.missedMeals > 0 || c.missedDrinks > 0));
            if (angryGap > 0) alerts.Add(("bowl_empty", angryGap, angryGap + " gato(s) sin comida o bebida: cocina, compra croquetas o activa la compra automática (clic: la despensa)",
                () => Open(HudWindow.Pantry)));
            int tired = S.cats.Count(c => c.tired);
            if (tired > 0) alerts.Add(("moon", tired, tired + " gato(s) cansados: trabajan a mitad de velocidad" + (S.cats.Any(c => c.stressed) ? "; algunos estresados (limpia la casa)" : ""), null));

            List<ModuleInstance> unconnected = Navigation.Unconnected(R, S);
            // During a power cut or a service cut-off, the message blames the stopped lift instead
            // of missing stairs.
            if (unconnected.Count > 0) alerts.Add(("house", unconnected.Count, S.powerCut || !S.servicesOn
                ? "Sin luz el ascensor está parado: " + unconnected.Count + " habitación(es) sin conexión"
                : unconnected.Count + " habitación(es) sin conexión con el lobby: construye una escalera, un ascensor o un portal", null));

            int ready = S.orders.Count(o => Orders.CanDeliver(S, o));
            if (ready > 0) alerts.Add(("ticket", ready, ready + " encargo(s) listos para entregar (clic: los encargos)", () => Open(HudWindow.Orders)));
            int fresh = S.cats.Count(c => c.isNew);
            if (fresh > 0) alerts.Add(("album", fresh, fresh + " gato(s) nuevo(s) en el álbum (clic: el álbum)", () => Open(HudWindow.Book)));

            // Passes 0 as the count because this alert has no number to show.
            if (PlotLogic.TotalCatCapacity(R, S) <= Collection.InHouse(S)) alerts.Add(("cat", 0, "La casa está llena: construye módulos o retira gatos", null));
            int free = S.freeModules.Where(kv => kv.Value > 0).Sum(kv => kv.Value);
            if (free > 0) alerts.Add(("gift", free, "Tienes " + free + " módulo(s) gratis para construir", () => game.Interaction.SetMode(Mode.Build)));
            if (S.dirt.Count >= 10) alerts.Add(("dirt", S.dirt.Count, S.dirt.Count + " manchas de suciedad: limpia o pon un limpiador", null));
            int cableBreaks = S.breakdowns.Count(x => x.kind == "cable"), pipeBreaks = S.breakdowns.Count(x => x.kind == "pipe");
            if (cableBreaks > 0) alerts.Add(("alert_cable", cableBreaks, cableBreaks + " cable(s) roto(s): salas a oscuras y máquinas paradas. Haz clic en el aviso de la sala o espera al reciclador",
                () => FocusBreakdown("cable")));
            if (pipeBreaks > 0) alerts.Add(("alert_pipe", pipeBreaks, pipeBreaks + " tubería(s) rota(s): salas inundadas, trabajan más lento y los gatos se deprimen",
                () => FocusBreakdown("pipe")));
            // With no alerts the dock is not drawn at all.
            if (alerts.Count == 0) return;

            // Una columna de discos de 70 px a la izquierda, bajo la barra de estado.
            const float Ds = 70f;
            // At most nine discs are drawn, so the order in which alerts were added decides which
            // ones show. Three alerts give a dock 3 × 70 + 8 = 218 tall.
            int count = Mathf.Min(alerts.Count, 9);
            Rect dock = Panel(new Rect(10f, 72f, 78f, count * Ds + 8f));
            for (int i = 0; i < count; i++)
            {
                Rect bubble = new(dock.x + 8f, dock.y + 8f + i * Ds, 62f, 62f);
                DrawIcon(new Rect(bubble.x + 6f, bubble.y + 6f, 50f, 50f), alerts[i].icon);
                // Orders, new album cats and free modules get a Good badge; every other alert gets
                // Bad.
                Badge(bubble, alerts[i].count, alerts[i].icon is "ticket" or "album" or "gift" ? Good : Bad);
                if (bubble.Contains(HudMouse))
                {
                    tip = alerts[i].what;
                    // Alerts without an action only show their tooltip; a left click does nothing
                    // for them.
                    if (alerts[i].action != null && Event.current.type == EventType.MouseDown && Event.current.button == 0 && Use()) alerts[i].action();
                }
            }
        }

        // ---------------------------------------------------------------- viaje de las expediciones

        /// <summary>Quién sale y quién vuelve de expedición (hasta cuatro gatos): la casa y la bandera del destino en los
        /// extremos y el gato recorriendo la barra entre ellas, con el tiempo que falta. Devuelve lo que mide.</summary>
        float ExplorerTracker()
        {
            if (Window != 0) return 0f;
            // Shows at most four cats, those returning soonest first.
            List<CatInstance> out_ = S.cats.Where(c => c.expedition != null).OrderBy(c => c.expedition.endsAt).Take(4).ToList();
            if (out_.Count == 0) return 0f;
            const float row = 64f;
            Rect dock = Panel(new Rect(vw - 310f, DockS, 300f, out_.Count * row + 12f));
            for (int i = 0; i < out_.Count; i++)
            {
                CatInstance c = out_[i];
                ExpeditionState e = c.expedition;
                float y = dock.y + 6f + i * row;
                // The span has a floor of 0.01 h so the progress division cannot divide by zero.
                double span = Math.Max(0.01, e.endsAt - e.startedAt);
                float p = Mathf.Clamp01((float)((S.gameHours - e.startedAt) / span));
                // Progress is split into three legs: outbound below 0.45, searching from 0.45 to
                // 0.55, and returning above 0.55.
                bool coming = p > 0.55f, searching = p is >= 0.45f and <= 0.55f;

                DrawIcon(new Rect(dock.x + 8f, y + 4f, 34f, 34f), "map");
                const float TX = 50f, TW = 170f;
                // On the way back the house and flag icons swap ends, so the bar always runs from
                // where the cat left to where it is going.
                DrawIcon(new Rect(dock.x + TX - 4f, y + 2f, 26f, 26f), coming ? "flag" : "house");
                DrawIcon(new Rect(dock.x + TX + TW - 22f, y + 2f, 26f, 26f), coming ? "house" : "flag");
                // Rescales the current leg to 0..1, e.g. p = 0.775 on the way back gives (0.775 −
                // 0.55) / 0.45 = 0.5. While searching, the marker stays at the far end.
                float t = coming ? (p - 0.55f) / 0.45f : searching ? 1f : p / 0.45f;
                Rect track = new(dock.x + TX, y + 34f, TW, 12f);
                PaperBar(track, t, coming ? new Color(0.48f, 0.72f, 0.9f) : Good);
                // The marker travels TW − TailHalf, starting 8 px into the track.
                DrawIcon(new Rect(dock.x + TX + 8f + (TW - TailHalf) * t, y + 4f, 26f, 26f), coming ? "sack" : "cat");

                // Remaining time is clamped at 0. It reads 2.5 h as "2:30" and 0.25 h as "0:15".
                double hours = Math.Max(0, e.endsAt - S.gameHours);
                GUI.Label(new Rect(dock.x + 228f, y + 10f, DockS, 30f),
                    hours >= 1 ? ((int)hours) + ":" + ((int)(hours % 1 * 60)).ToString("00") : "0:" + ((int)(hours * 60)).ToString("00"), numberSmall);

                Rect row_ = new(dock.x, y, dock.width, row);
                if (row_.Contains(HudMouse))
                    tip = Collection.DisplayName(R, c) + ": expedición de nivel " + e.level + (coming ? ", vuelve con el botín" : searching ? ", buscando en el destino" : ", de camino al destino")
                        + " · " + hours.ToString("0.0") + " h";
            }
            // Returns the dock height plus an 8-pixel gap, or 0 when nothing was drawn.
            return dock.height + 8f;
        }

        public string RoomName(ModuleInstance m)
        {
            // Falls back to the raw def id when the module definition is not found; negative
            // levels read as basement, e.g. level −2 gives "sótano 2".
            return (R.Module(m.def)?.name ?? m.def) + " (" + m.x + ", " + (m.level >= 0 ? "piso " + m.level : "sótano " + (-m.level)) + ")";
        }

        // ---------------------------------------------------------------- panel de la derecha

        void RightPanel()
        {
            if (Window != 0) return;
            // Priority is the selected cat first, then a selected station, then the selected room.
            CatInstance cat = S.cats.FirstOrDefault(c => c.id == game.Interaction.SelectedCatId);
            ModuleInstance module = PlotLogic.Module(S, game.Interaction.SelectedModuleId);
            if (cat == null && game.Interaction.SelectedStationId != null)
            {
                ModuleInstance stationModule = PlotLogic.FindItemModule(S, game.Interaction.SelectedStationId, out ItemInstance station);
                // When no cat is selected and the selected station id resolves, the station's panel
                // is drawn instead. A stale station id falls through to the room.
                if (station != null) { StationPanel(stationModule, station); return; }
            }
            // With nothing resolved there is no panel.
            if (cat == null && module == null) return;
            if (cat != null) { CatPanel(cat); return; }

            bool canFix = HasKit && !Navigation.IsConnector(R, module) && module.buildHoursLeft <= 0;   // sin conectores ni módulos en obra
            // The panel is 410 tall when the repair option applies and 340 otherwise.
            Rect box = InfoPanel(new Rect(vw - 400f, DockS + trackerHeight, 390, canFix ? 410 : 340));   // bajo la barra de estado y el tracker
            Anchor("room.panel", box);
            // Room details start 8 px below the panel's top edge.
            RoomInfo(box, box.y + 8, module);
        }
    }
}
