/*
 * Draws several pieces of the IMGUI HUD. It draws a station's sheet (the assigned cat's status, a
 * block that depends on the profession, the job queue with progress bars and a recipe list
 * filtered by tier), the expedition planner, the tutorial card and the guide, and it dispatches
 * the other windows. Hud fields carry state between frames: stationTier, recipeScroll,
 * expeditionLevel, expeditionGear, the touchScroll fields and the guide page and timer. Touch
 * dragging is adapted to IMGUI scroll views in two steps. PrepareTouchScroll filters the raw
 * events, and TouchScroll runs inside BeginTouchScrollView just before GUI.BeginScrollView, so the
 * changed offset is used in the same call.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Rallefen.Core;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        // ---------------- Ficha de una mesa ----------------

        /// <summary>Ventana de una mesa: todo lo que hay que saber de un vistazo, sin hacer clic en trozos.</summary>
        void StationPanel(ModuleInstance m, ItemInstance station)
        {
            // A definition with no profession is treated as a Worker station; prof also indexes
            // cat.tools further down.
            var def = R.Item(station.def);
            var prof = def.profession ?? Profession.Worker;
            // The cat may be null; the status line and Crafting.Parallel both receive it as it is.
            var cat = Crafting.CatAt(S, station);
            float w = 460f;
            // The window is anchored to the right edge: it starts 470 px from the right and is 460
            // wide, which leaves a 10 px margin, and its top sits below the dock and the tracker.
            var box = WindowPanel(new Rect(vw - 470f, DockS + trackerHeight, w, DockTop - 78f - trackerHeight));
            // Closing clears the selection and returns at once, so none of the sheet is drawn this
            // frame.
            if (CloseButton(new Rect(box.xMax - TailHalf, box.y + 2f, 32f, 32f), "Cerrar"))
            {
                game.Interaction.ClearSelection();
                return;
            }
            float px = box.x + 26f, pw = box.width - 52f, py = box.y + 38f;
            StationLevelBadge(new Rect(px, py + 2f, 52f, 60f), station.level, 26);
            GUI.Label(new Rect(px + 64f, py, pw - 118, 30f), def.name, KitLabel(24, TitleFont, TextAnchor.MiddleLeft, true));
            // The icon button and the labelled button below both open the same upgrade window for
            // this station.
            if (IconButton(new Rect(px + pw - 48f, py, 46f, 46f), "upgrade", "Mejorar esta mesa", accent: Accent.Butter))
                OpenStationUpgrade(station.id);
            GUI.Label(new Rect(px + 64f, py + 30f, pw - 118, 22f), "Nv. " + station.level + " · " + RoomName(m),
                KitLabel(16, BoldFont, TextAnchor.MiddleLeft, true));
            if (KitButton(new Rect(px + 64f, py + 56f, 220f, 34f), "upgrade", "Mejorar", "Invierte galletas y materiales"))
                OpenStationUpgrade(station.id);
            py += 98f;

            // With no cat, a warning is shown. Otherwise the line shows the name, the skill for
            // this profession's tool and a speed factor equal to Economy.Speed(skill) times
            // StationLevels.Speed(level), printed to two decimals; for example 1.20 × 1.50 shows
            // ×1.80. It also shows how many jobs run at once. The expedition check comes first, so
            // a cat that is away never shows as injured. An injury shows only while injuredUntil
            // is later than the current game hour.
            string busy = cat == null ? "<color=#b8352a>Sin gato: arrastra uno hasta aquí</color>" :
                $"{Collection.DisplayName(R, cat)} · habilidad {Economy.SkillForTool(R, cat.tools[(int)prof])} (×{Economy.Speed(R, Economy.SkillForTool(R, cat.tools[(int)prof])) * StationLevels.Speed(station.level):0.00}) · {Crafting.Parallel(cat, prof)} a la vez" +
                (cat.expedition != null ? " · de expedición" :
                 cat.injuredUntil > S.gameHours ? " · herido (" + Hours(cat.injuredUntil - S.gameHours) + ")" : "");
            // The rich style lets the colour tags in busy render.
            GUI.Label(new Rect(px, py, pw, 22f), busy, rich);
            py += DockLabelH;
            // The profession's main use sits on its own line of height TailHalf below the status.
            GUI.Label(new Rect(px, py, pw, TailHalf), MainUse(prof), small);
            py += 42f;

            // lo específico de cada mesa
            switch (prof)
            {
                case Profession.Worker:
                    // The jar amount and its capacity are cast to int, so they show without
                    // fractions; " · pausado" is added while Crafting.WorkerBusy reports the
                    // station busy.
                    GUI.Label(new Rect(px, py + 4f, pw - 130f, 22f),
                        $"Galletas: {(int)station.jar} / {(int)StationLevels.JarCapacity(R, S, station)}" +
                        (Crafting.WorkerBusy(station) ? " · pausado": ""), small);
                    // Collecting first starts the coin effect at the button's centre, converted
                    // from GUI to screen coordinates and divided by scale, then shows the
                    // backend's reply message.
                    if (GUI.Button(new Rect(px + pw - 120f, py, 120f, 28f), "Recoger", smallButton))
                    { CoinsFromGui(GUIUtility.GUIToScreenPoint(new Vector2(px + pw - 60f, py + 14f)) / scale);
                      Toast(game.Backend.CollectJar(station.id).message); }
                    py += 34f;
                    break;
                case Profession.Builder:
                    // The builder line shows the first module in the whole house that still has
                    // build hours left, whichever station it belongs to; the note in brackets
                    // appears only when this bench also has queued jobs.
                    var work = S.modules.FirstOrDefault(mm => mm.buildHoursLeft > 0);
                    GUI.Label(new Rect(px, py, pw, 22f),
                        work != null ? "Obra: " + R.Module(work.def)?.name + " — faltan " + Hours(work.buildHoursLeft) + " de trabajo" +
                                       (station.queue.Count > 0 ? " (este banco está fabricando)" : "") : "Sin obras en curso", small);
                    py += 26f;
                    break;
                case Profession.Cook:
                    // CanCookByHand gives ok and a reason. When it is not ok, the button is greyed
                    // out and its caption carries the reason.
                    var bake = Crafting.CanCookByHand(R, S, station);
                    GUI.enabled = bake.ok;
                    if (GUI.Button(new Rect(px, py, pw, 30f),
                        bake.ok ? "Cocinar a mano el primer plato (listo al instante)" : "Cocinar a mano: " + bake.reason, smallButton))
                        OpenCooking(station.id);
                    // Restored at once so the controls that follow are not disabled too.
                    GUI.enabled = true;
                    py += 36f;
                    break;
                case Profession.Cleaner:
                    GUI.Label(new Rect(px, py, pw, 22f), $"Manchas en la casa: {S.dirt.Count} · limpieza {Economy.Cleanliness(R, S):P0}", small);
                    py += 26f;
                    break;
                case Profession.Explorer:
                    // The explorer block is drawn by ExpeditionPlanner, which returns the y below
                    // everything it drew.
                    py = ExpeditionPlanner(px, py, pw, cat);
                    break;
            }

            // la cola con barras
            GUI.Label(new Rect(px, py, pw, 22f), $"Cola ({station.queue.Count}/{StationLevels.QueueSize(R, station.level)})", bold);
            py += DockLabelH;
            // The first `working` slots of the queue are running; later ones are waiting. This
            // count drives both the bar tint and the label.
            var working = Crafting.Parallel(cat, prof);
            // The loop runs over the full capacity for the station's level, so empty slots show
            // "(libre)" and jobs past that count are not listed.
            for (int q = 0; q < StationLevels.QueueSize(R, station.level); q++)
            {
                if (q < station.queue.Count)
                {
                    var j = station.queue[q];
                    var rec = R.Recipe(j.recipe);
                    // Progress is the hours done divided by the recipe's job hours, clamped to
                    // 0..1; for example 1.5 of 6 hours gives 0.25, shown as 25%. An unknown recipe
                    // shows 0.
                    float prog = rec == null ? 0f : Mathf.Clamp01((float)(j.progress / Crafting.JobHours(R, S, rec)));
                    GUI.Box(new Rect(px, py, pw - TailHalf, DockLabelH), GUIContent.none);
                    // GUI.color is saved and restored around the filled bar so its tint does not
                    // carry over to the label and buttons.
                    var save = GUI.color;
                    GUI.color = q < working ? new Color(PanelScale, 0.85f, 0.45f) : new Color(0.6f, 0.6f, 0.6f);
                    GUI.Box(new Rect(px, py, (pw - TailHalf) * prog, DockLabelH), GUIContent.none);
                    GUI.color = save;
                    GUI.Label(new Rect(px + 6f, py + 2f, pw - 50f, 22f),
                        $"{rec?.name} — {prog:P0}" + (q < working ? "" : " (en espera)"), small);
                    // The slow warning is drawn only for running jobs.
                    if (q < working)
                        SlowWarning(new Rect(px + pw - 66f, py + 2f, 20f, 20f), m, station, cat);
                    // Cancelling passes the slot index q, so it refers to the job's position in
                    // the queue at the moment of the click.
                    if (CloseButton(new Rect(px + pw - 30f, py, DockLabelH, DockLabelH), "Cancelar trabajo"))
                        Toast(game.Backend.CancelJob(station.id, q).message);
                }
                else GUI.Label(new Rect(px + 6f, py + 2f, pw, 22f), "(libre)", small);
                py += 28f;
            }
            py += 4f;

            // las recetas de esta mesa, filtradas por grado; 64 px por receta
            float rx = px;
            // Tier tabs, where tier 0 means all; each is 100 px wide on a 106 px step. The chosen
            // tab is kept in stationTier between frames.
            foreach (var (tier, label) in new[] { (0, "Todas"), (1, "Grado 1"), (2, "Grado 2"), (3, "Grado 3") })
            {
                if (GUI.Toggle(new Rect(rx, py, 100, 26f), stationTier == tier, label, smallButton)) stationTier = tier;
                rx += 106f;
            }
            py += 32f;
            // Recipes for the profession, filtered by the selected tier unless it is 0.
            var picks = Crafting.ForStation(R, prof).Where(rc => stationTier == 0 || rc.tier == stationTier).ToList();
            // Non-tool recipes come first, then tool recipes whose blueprint is held; a recipe
            // counts as a tool when its output id starts with "tool_".
            var mine = picks.Where(rc => !rc.output.StartsWith("tool_")).Concat(
                picks.Where(rc => rc.output.StartsWith("tool_") && Plans(rc))).ToList();
            // Tool recipes left out for want of a blueprint are only counted, and the count
            // appears as a one-line hint.
            int hidden = picks.Count(rc => rc.output.StartsWith("tool_") && !Plans(rc));
            if (hidden > 0)
            {
                GUI.Label(new Rect(px, py, pw, 22f), $"+{hidden} herramientas: aparecen cuando tienes su plano (lo dibuja la oficina)", small);
                py += DockLabelH;
            }
            // The list takes the rest of the window, down to 8 px above its bottom edge.
            var listBox = new Rect(px, py, pw, box.yMax - py - 8f);
            // The content is 64 px per recipe row and 20 px narrower than the view, leaving room
            // for the vertical scrollbar.
            recipeScroll = BeginTouchScrollView(listBox, recipeScroll, new Rect(0f, 0f, pw - 20f, mine.Count * 64f));
            for (int i = 0; i < mine.Count; i++)
            {
                var rcp = mine[i];
                // Rows are placed in the scroll view's own coordinates, starting at 0.
                var row = i * 64f;
                bool known = Crafting.Known(S, rcp);
                GUI.Box(new Rect(0f, row, pw - 22f, 60f), GUIContent.none);
                // Recipes not yet known get a single greyed line, with no inputs and no Fabricar
                // button.
                if (!known)
                {   // por ahora, explorar en expediciones
                    GUI.Label(new Rect(8f, row + 4f, pw - TailHalf, 22f), $"<color=#8a7f86>T{rcp.tier} · {rcp.name} — por descubrir en expediciones</color>", rich);
                    continue;
                }
                string iconId = ItemIconId(rcp.output);
                // When the output has an icon, the text moves 54 px in to clear it; otherwise it
                // starts at 8 px.
                float left = HasIcon(iconId) ? 54f : 8f;
                if (left > 8f)
                    DrawIcon(new Rect(6f, row + 6f, 44f, 44f), iconId);
                GUI.Label(new Rect(left, row + 2f, pw - 130f - left, 22f), $"<b>T{rcp.tier} · {rcp.name}</b>  ·  {Hours(Crafting.JobHours(R, S, rcp))}", rich);
                // Each input reads "amount name (held)". Its colour depends on whether the held
                // count covers the amount, and the inputs are joined with " + ".
                string need = string.Join(" + ", rcp.inputs.Select(kv => { var h = Bag.Count(S, kv.Key); return $"<color={(h >= kv.Value ? "#2f7d32" : "#b8352a")}>{kv.Value} {Bag.Name(R, kv.Key)} ({h})</color>"; }));
                GUI.Label(new Rect(left, row + 22f, pw - 130f - left, 38f), need, rich);
                GUI.enabled = Crafting.CanQueue(R, S, station, rcp).ok;
                if (GUI.Button(new Rect(pw - 118f, row + 15f, 92f, 30f), "Fabricar", smallButton))
                    Toast(game.Backend.QueueRecipe(station.id, rcp.id).message);
                GUI.enabled = true;
            }
            // Closes the scroll view opened through BeginTouchScrollView.
            GUI.EndScrollView();
            // Execution ends here; the local function below is only a declaration used by the LINQ
            // filters above.
            return;

            // los planos determinan la oferta: una herramienta sin su plano no se fabrica
            bool Plans(RecipeDef rcp) => HasBlueprint(rcp);
        }

        /// <summary>La expedición en curso del gato, o el planificador para mandarlo.</summary>
        float ExpeditionPlanner(float x, float y, float w, CatInstance cat)
        {
            // A null cat falls through to the planner, so the planner can be previewed without a
            // cat.
            if (cat?.expedition != null)
            {
                var ex = cat.expedition;
                var ld = Expeditions.Level(R, ex.level);
                // Progress is elapsed over total; for example, started at 10, ending at 14 and now
                // 11 gives 0.25.
                float prog = Mathf.Clamp01((float)((S.gameHours - ex.startedAt) / (ex.endsAt - ex.startedAt)));
                GUI.Label(new Rect(x, y, w, 22f), $"De expedición: nivel {ex.level}, {Expeditions.Area(R, ld.area).name} — vuelve en {Hours(ex.endsAt - S.gameHours)}", small);
                y += DockLabelH;
                GUI.Box(new Rect(x, y, w, 16f), GUIContent.none);
                var save = GUI.color;
                GUI.color = new Color(0.55f, PanelScale, 0.9f);
                GUI.Box(new Rect(x, y, w * prog, 16f), GUIContent.none);
                GUI.color = save;
                y += DockLabelH;
                // While the cat is away, only the recent log lines follow the bar.
                return LastExpeditions(x, y, w);
            }

            // planificar: nivel deseado, equipo del bolso, resumen
            GUI.Label(new Rect(x, y, w, 22f), "Expedición", bold);
            y += DockLabelH;
            // Ten level toggles in two rows of five: n = 7 gives column (6 % 5) = 1 and row 6 / 5
            // = 1.
            for (int n = 1; n <= 10; n++)
            {
                if (GUI.Toggle(new Rect(x + ((n - 1) % 5) * (w / 5f), y + ((n - 1) / 5) * 30f, w / 5f - 4f, 26f),
                    expeditionLevel == n, "Nv " + n, smallButton))
                    expeditionLevel = n;
            }
            // 64 px covers the two 30 px rows plus spacing.
            y += 64f;
            var lvl = Expeditions.Level(R, expeditionLevel);
            var area = Expeditions.Area(R, lvl.area);
            double riskMul = 1, lootMul = 1;
            // Multipliers are combined only for gear that has a definition and is held; selected
            // gear rated 0.8 and 0.5 gives a risk factor of 0.4.
            foreach (var id in expeditionGear) { var g = Expeditions.Gear(R, id); if (g != null && Bag.Count(S, id) > 0) { riskMul *= g.riskMultiplier; lootMul *= g.lootMultiplier; } }
            // With no cat, the preview assumes skill 1.
            int skill = cat == null ? 1 : Economy.SkillForTool(R, cat.tools[(int)Profession.Explorer]);
            double risk = Expeditions.Risk(R, expeditionLevel, skill, riskMul);
            var map = Expeditions.MapFor(R, expeditionLevel);
            string need = map == null ? "sin mapa" : $"necesita {Bag.Name(R, map).ToLowerInvariant()} (tienes {Bag.Count(S, map)})";
            // The module holding the cat's station gives the tent level; with none found, level 1
            // is used.
            PlotLogic.FindItemModule(S, cat?.stationId, out var tent);
            // Duration is the level's hours divided by the tent's speed factor; 8 hours at a
            // factor of 2 shows 4.
            double dur0 = lvl.hours / StationLevels.Speed(tent?.level ?? 1);
            // The loot estimate is the level's resources times the gear loot factor, rounded to a
            // whole number.
            GUI.Label(new Rect(x, y, w, TailHalf), $"{area.name}: {Hours(dur0)}, ~{Mathf.RoundToInt((float)(lvl.resources * lootMul))} recursos, riesgo {risk:P0}, {need}", small); y += TailHalf;
            GUI.Label(new Rect(x, y, w, 20f), "Trae: " + string.Join(", ", area.resources.Select(k => Bag.Name(R, k))), small);
            y += 22f;
            float gx = x;
            // One toggle per gear definition, each a fifth of the width.
            foreach (var g in R.expeditions.gear)
            {
                int have = Bag.Count(S, g.item);
                // A toggle shows on only while the item is selected and still held, so gear that
                // has run out shows off.
                bool on = expeditionGear.Contains(g.item) && have > 0;
                var rect = new Rect(gx, y, w / 5f - 4f, TailHalf);
                // Gear with none held cannot be toggled.
                GUI.enabled = have > 0;
                bool nowOn = GUI.Toggle(rect, on, Bag.Name(R, g.item) + "\n×" + have, smallButton);
                GUI.enabled = true;
                // The selection changes only when the toggle flips, so redrawing an unchanged
                // toggle leaves expeditionGear alone.
                if (nowOn != on) { if (nowOn) expeditionGear.Add(g.item); else expeditionGear.Remove(g.item); }
                gx += w / 5f;
            }
            y += 46f;
            // Only selected gear still held is sent; selected items that have run out are dropped.
            var sent = expeditionGear.Where(g => Bag.Count(S, g) > 0).ToList();
            // CanStart decides whether the button is enabled; when it is not, its caption shows
            // the reason.
            var check = Expeditions.CanStart(R, S, cat, expeditionLevel, sent);
            GUI.enabled = check.ok;
            if (GUI.Button(new Rect(x, y, w, 32f), check.ok ? "Salir de expedición" : check.reason, button))
            { Toast(game.Backend.StartExpedition(cat.id, expeditionLevel, sent).message); expeditionGear.Clear(); }
            GUI.enabled = true;
            y += 38f;
            return LastExpeditions(x, y, w);
        }

        /// <summary>(solo las últimas: el libro tiene el diario entero)</summary>
        float LastExpeditions(float x, float y, float w)
        {
            // Only the first two entries of the log are listed, each on its own line.
            foreach (var l in S.expeditionLog.Take(2))
            {
                GUI.Label(new Rect(x, y, w, TailHalf), "· " + l, small); y += TailHalf;
            }
            // Adds 4 px of spacing below the list.
            return y + 4f;
        }

        /// <summary>Para el modo demo del flujo.</summary>
        public void DemoExpedition(int level, params string[] gear)
        {
            // Replaces the planner's level and gear selection the same way the toggles would.
            expeditionLevel = level;
            expeditionGear.Clear();
            foreach (var g in gear) expeditionGear.Add(g);
        }

        /// <summary>
        /// Picks the recipe tier tab from the demo flow.
        /// </summary>
        public void DemoStationTier(int tier)
        {
            stationTier = tier;
            // Resets the recipe scroll so the filtered list starts at the top.
            recipeScroll = Vector2.zero;
        }

        /// <summary>
        /// ¿Hay ventana o panel encima de esta posición (en píxeles)? Para no mover el gato al pulsar un botón del HUD.
        /// </summary>
        public bool PointerAt(Vector2 screen)
        {
            if (MenuOpen || BlockWorldInput) return true;   // las ventanas/menús cubren todo lo que queda debajo
            // Converted to GUI coordinates so it can be compared with the rects stored in uiRects.
            Vector2 gui = ToGui(screen);
            // uiRects se rellena en el frame anterior y se vacía en cada repintado, así que se mira con un frame de atraso: pulsar un botón es siempre sobre algo ya pintado
            foreach (var r in uiRects)
                if (r.Contains(gui)) return true;
            return false;
        }

        /// <summary>
        /// Un toque que se mueve se queda al scroll que recorre antes de Layout. Los botones pintados
        /// encima de una lista apuntan su rectángulo en el repintado y se revelan recién en Repaint;
        /// este evento hereda su hotControl, así que el programa suelta la captura y se lo consume.
        /// </summary>
        void PrepareTouchScroll()
        {
            // Does nothing unless touch input is active.
            if (!TouchInput.Active) return;
            // Evento inicial mismo frame que el scroll anterior: marcar de nuevo lo deja filtrado sin moverse.
            if (TouchInput.Down && touchScrollStartFrame != Time.frameCount)
            {
                // Remembers the frame, so later events in the same frame do not reset the state
                // again.
                touchScrollStartFrame = Time.frameCount;
                // The area is claimed again by TouchScroll when the touch lands inside a scroll
                // view.
                touchScrollArea = null;
                touchScrolling = false;
            }
            // Once a touch that claimed an area has moved more than 12 px, it counts as a scroll;
            // TouchScroll uses the same threshold.
            if (touchScrollArea != null && TouchInput.TapMoved > 12f)
                touchScrolling = true;
            var e = Event.current;
            // Mouse events are swallowed when the touch was cancelled, and mouse-up and drag
            // events are swallowed while scrolling, so controls under the finger do not react to
            // the end of a drag.
            if ((TouchInput.Cancelled && e.isMouse)
                || (touchScrolling && (e.type == EventType.MouseUp || e.type == EventType.MouseDrag)))
            {
                // On release, hotControl is cleared so no control stays captured by the swallowed
                // press.
                if (e.type == EventType.MouseUp)
                    GUIUtility.hotControl = 0;
                e.Use();
            }
        }

        /// <summary>
        /// El scroll de IMGUI solo mira el ratón:
        /// el arrastre del toque se consume aquí y se traslada al desplazamiento de la vista.
        /// </summary>
        void TouchScroll(Rect area, ref Vector2 scroll, bool horizontal = false)
        {
            if (!TouchInput.Active) return;
            // The area's corners go to screen space, minus hudScreenOrigin, so the rect is in the
            // same space as the flipped touch point.
            var head = GUIUtility.GUIToScreenPoint(area.position) - hudScreenOrigin;
            var tail = GUIUtility.GUIToScreenPoint(area.position + area.size) - hudScreenOrigin;
            var rect = new Rect(head, tail - head);
            // A demo drag is applied once, then cleared.
            if (demoScroll != Vector2.zero) { scroll = ScrollMotion(scroll, demoScroll, horizontal); demoScroll = Vector2.zero; }
            // The touch y is flipped against Screen.height so it is measured from the top, like
            // the rect.
            var top = new Vector2(TouchInput.Position.x, Screen.height - TouchInput.Position.y);
            // The scroll view under the finger at touch-down claims the drag.
            if (TouchInput.Down && rect.Contains(top)) touchScrollArea = rect;
            // Only the claimed area scrolls, and only once per frame, though OnGUI runs several
            // times per frame.
            if (touchScrollArea != rect || touchScrollFrame == Time.frameCount) return;
            // Only a touch still held or just lifted moves the view; cancelled touches never do.
            if (TouchInput.Cancelled || (!TouchInput.Held && !TouchInput.Up)) return;
            // Movements of 12 px or less stay taps.
            if (TouchInput.TapMoved <= 12f) return;
            touchScrolling = true;
            touchScrollFrame = Time.frameCount;
            var now = hudScreenOrigin + top;
            // The previous point is rebuilt from the delta, with its y flipped like top.
            var before = now - new Vector2(TouchInput.Delta.x, -TouchInput.Delta.y);
            // Both points go through ScreenToGUIPoint, so the step is in GUI units whatever the
            // HUD scale.
            var step = GUIUtility.ScreenToGUIPoint(now) - GUIUtility.ScreenToGUIPoint(before);
            // The step is subtracted, so dragging content up raises the offset.
            scroll = ScrollMotion(scroll, step, horizontal);
            if (Event.current.type == EventType.MouseUp || Event.current.type == EventType.MouseDrag)
                Event.current.Use();
        }

        public static Vector2 ScrollMotion(Vector2 scroll, Vector2 delta, bool horizontal)
        {
            // Only one axis moves, and the offset is clamped at 0; scroll.y 30 with delta.y 50
            // gives 0. No upper bound is applied here.
            if (!horizontal) return new Vector2(scroll.x, Mathf.Max(0f, scroll.y - delta.y));
            return new Vector2(Mathf.Max(0f, scroll.x - delta.x), scroll.y);
        }

        /// <summary>El arrastre reproducido por la prueba visual.</summary>
        public void DemoTouchScroll(Vector2 delta) { demoScroll = delta; }

        /// <summary>
        /// The touch drag is applied to scroll first, so this same GUI.BeginScrollView call uses
        /// the new offset.
        /// </summary>
        Vector2 BeginTouchScrollView(Rect area, Vector2 scroll, Rect content)
        {
            TouchScroll(area, ref scroll);
            return GUI.BeginScrollView(area, scroll, content);
        }

        /// <summary>
        /// Same as the overload above, with custom scrollbar styles.
        /// </summary>
        Vector2 BeginTouchScrollView(Rect area, Vector2 scroll, Rect content, GUIStyle horizontal, GUIStyle vertical)
        {
            TouchScroll(area, ref scroll);
            return GUI.BeginScrollView(area, scroll, content, horizontal, vertical);
        }

        /// <summary>La flecha del menú.</summary>
        public void BackMenu() { MenuBack(); }

        /// <summary>Hay a dónde volver: dentro de una subpantalla o con un hueco propio ocupado.</summary>
        public bool MenuCanGoBack =>
            Menu == MenuScreen.Options || Menu == MenuScreen.Credits || Menu == MenuScreen.Pause
            || (Menu == MenuScreen.Account && !startupWaiting);

        /// <summary>
        /// The safe area is in screen pixels measured from the bottom, so yMax is flipped against
        /// Screen.height; both values are divided by scale into HUD units and inset 8 px, giving a
        /// 54 px square.
        /// </summary>
        Rect TouchBackRect => new Rect(Screen.safeArea.xMin / scale + 8f, (Screen.height - Screen.safeArea.yMax) / scale + 8f, 54f, 54f);

        /// <summary>
        /// True only when the back button is actually drawn and the HUD pointer is over it.
        /// </summary>
        bool OverTouchBack => TouchInput.Active && game.Interaction.CanGoBack && TouchBackRect.Contains(HudMouse);

        /// <summary>
        /// Arriba a la izquierda, dentro del área segura: una marca registrada en el hueco que pisa.
        /// Sin etiqueta: solo el icono, con "Atrás" de tooltip.
        /// </summary>
        void TouchBackButton()
        {
            if (!TouchInput.Active || !game.Interaction.CanGoBack) return;
            var rect = TouchBackRect;
            // Adding the rect to uiRects makes PointerAt treat the button's area as covered by
            // HUD.
            uiRects.Add(rect);
            // The icon falls back from menu_back to act_close, then to cross.
            string face = HasIcon("menu_back") ? "menu_back" : HasIcon("act_close") ? "act_close" : "cross";
            if (IconButton(rect, face, "Atrás", accent: Accent.Cream)) game.Interaction.Back();
        }

        // ---------------- Tutorial (solo la primera vez) ----------------

        void TutorialPanel()
        {
            var tut = game.Tutorial;
            // Hidden when there is no tutorial, when it is inactive, or while Packs is active.
            if (tut == null || !tut.Active || (game.Packs != null && game.Packs.Active)) return;
            // The three styles are built once, on first draw, and then reused.
            if (tutTitle == null)
            {
                tutTitle = new GUIStyle(title) { font = TitleFont, fontSize = 22 };
                tutText = new GUIStyle(label) { font = BodyFont, fontSize = 17, wordWrap = true, richText = true };
                tutSmall = new GUIStyle(small) { fontSize = 13 };
                tutSmall.normal.textColor = new Color(Ink.r, Ink.g, Ink.b, 0.7f);
            }
            // The text width is 560 − 28 − 86 = 446, leaving room for the portrait.
            float cardW = 560f, padX = 14f, textW = cardW - padX * 2f - 86f;
            float bodyH = tutText.CalcHeight(new GUIContent(tut.Text), textW);
            bool hasLapse = tut.Lapse != null, hasBtn = tut.Button != null;
            // Height is a 64 px header, plus the body, plus 30 px for the lapse line, plus 50 px
            // for the button, plus a 34 px footer; a 100 px body with a button gives 248.
            float ch = 64f + bodyH + (hasLapse ? 30f : 0f) + (hasBtn ? 50f : 0f) + 34f;
            bool inWindow = Window != HudWindow.None;
            // Beside an open window the card sits at the bottom left; otherwise it sits at the
            // top.
            var box = Panel(new Rect(inWindow ? 16f : DockToggle, inWindow ? ContentBottom - ch - 8f : DockS, cardW, ch));
            GUI.Label(new Rect(box.x + 14f, box.y + 8f, cardW - 28f, 22f), $"Primeros pasos · {tut.StepNumber} de {tut.StepCount}", tutSmall);
            PaperBar(new Rect(box.x + cardW - 330f, box.y + 14f, 312f, 10f),
                     (float)tut.StepNumber / tut.StepCount, Gold);
            // mientras dura el texto, la boca hace como que habla
            if (tut.StepNumber != tutSpokenStep) { tutSpokenStep = tut.StepNumber; tutSpokenAt = Time.unscaledTime; }
            // The mouth moves for the time it takes to read the text, capped at 6 s. At a rate of
            // 40 letters per second, 80 letters give 2 s and 400 letters give 6 s.
            float clip = Mathf.Min(6f, tut.Text.Length / GuideLettersPerSecond);
            // The timer starts again whenever the step number changes.
            bool mouthOpen = (Time.unscaledTime - tutSpokenAt) < clip;
            DrawIcon(new Rect(box.x + 8f, box.y + 32f, 78f, 78f), GuideFace("miga", mouthOpen));
            // Hovering over the portrait sets the tooltip to the guide's name.
            if (new Rect(box.x + 8f, box.y + 32f, 78f, 78f).Contains(HudMouse)) tip = GuideName;
            float by = box.y + 64f;
            GUI.Label(new Rect(box.x + padX + 86f, box.y + 32f, textW, 30f), tut.Title, tutTitle);
            GUI.Label(new Rect(box.x + padX + 86f, by, textW, bodyH), tut.Text, tutText);
            // yy tracks the next free line below the body.
            float yy = by + bodyH + 6f;
            if (hasLapse)
            {
                DrawIcon(new Rect(box.x + padX + 86f, yy, DockLabelH, DockLabelH), "clock");
                GUI.Label(new Rect(box.x + padX + 30f + 86f, yy, textW - 30f, 26f), "<i>" + tut.Lapse + "</i>", tutText);
            }
            // The 30 px lapse line is skipped when there is none.
            yy += hasLapse ? 30f : 0f;
            // Next is offered only when the step has a button caption.
            if (hasBtn && GUI.Button(new Rect(box.x + padX + 86f, yy, 180f, TailHalf), tut.Button, button)) tut.Next();
            // Skip is always available while the card shows.
            if (GUI.Button(new Rect(box.xMax - 160f, box.yMax - 34f, 146f, 26f), "Saltar tutorial", smallButton)) tut.Skip();
        }

        // ---------------- La guía ----------------

        /// <summary>El nombre de la guía del tutorial, para su retrato.</summary>
        string GuideName => GuideNames["miga"];

        /// <summary>
        /// El icono del retrato de un gato guía: mientras habla pasa por las bocas de GuideTalkFrames
        /// (ocho por segundo); callado, la cara pedida o la 1. Sin ese dibujo, el gato de siempre.
        /// </summary>
        string GuideFace(string guide, bool talking, string variant = null)
        {
            // While talking, the frame index is the time times 8, modulo the number of frames;
            // with 4 frames, time 2.3 gives 18 % 4 = 2.
            string frame = talking ? GuideTalkFrames[(int)(Time.unscaledTime * 8f) % GuideTalkFrames.Length] : variant ?? "1";
            string id = "guide_" + guide + "_" + frame;
            // When no such icon exists, the generic cat icon is used.
            return HasIcon(id) ? id : "cat";
        }

        void OpenGuide(GuideTopic topic, int page)
        {
            // Opening or closing a topic always hides the topic list.
            guidePicker = false;
            guideTopic = topic;
            // A null topic closes the guide and sets the page to 0; otherwise the page is clamped
            // into the topic's range.
            guidePage = topic == null ? 0 : Mathf.Clamp(page, 0, topic.pages.Length - 1);
            // Restarts the letter-by-letter typing for the new page.
            guidePageAt = Time.unscaledTime;
        }

        /// <summary>Para el modo demo: abre la guía en un tema y una página; null la cierra.</summary>
        public void DemoGuide(string topic, int page = 0) =>
            OpenGuide(topic == null ? null : GuideTopics.FirstOrDefault(t => t.id == topic), page);

        /// <summary>Los segundos que tarda en escribirse la página abierta.</summary>
        public float DemoGuideDuration() =>
            guideTopic == null ? 0f : guideTopic.pages[guidePage].text.Length / GuideLettersPerSecond;

        /// <summary>
        /// La guía: su retrato arriba abre la lista de temas; un tema abierto es la tarjeta de su gato,
        /// que escribe la página letra a letra, con un aro en lo que explica.
        /// </summary>
        void GuideGUI()
        {
            // The portrait sits at a fixed spot near the top right.
            var face = new Rect(vw - 478f, 8f, 60f, 60f);
            // The button shows as active while the list is open or a topic is showing.
            if (IconButton(face, GuideFace("miga", false), "La guía: " + GuideName, guidePicker || guideTopic != null, true, Accent.Mint))
            {
                // With a topic open, clicking closes it; otherwise the click opens or closes the
                // list.
                if (guideTopic != null) OpenGuide(null, 0);
                else guidePicker = !guidePicker;
            }
            if (guidePicker)
            {
                // The list is 60 px per topic, plus 8 px padding.
                var list = Panel(new Rect(face.x - 4f, face.yMax + 8f, 68f, GuideTopics.Length * 60f + 8f));
                for (int i = 0; i < GuideTopics.Length; i++)
                    if (IconButton(new Rect(list.x + 8f, list.y + 8f + i * 60f, 52f, 52f), GuideTopics[i].icon, GuideTopics[i].tip))
                        OpenGuide(GuideTopics[i], 0);
            }
            var topic = guideTopic;
            // Nothing more is drawn when no topic is open.
            if (topic == null) return;
            var (icon, text) = topic.pages[guidePage];
            // The letters typed so far; the mouth moves until the page is whole.
            int shown = Mathf.Clamp((int)((Time.unscaledTime - guidePageAt) * GuideLettersPerSecond), 0, text.Length);
            // The ring goes round the part of the screen this page explains, when it is drawn.
            if (anchors.TryGetValue(topic.anchors[guidePage], out var at) && Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(at.x - 6f, at.y - 6f, at.width + 12f, at.height + 12f), Texture2D.whiteTexture,
                    ScaleMode.StretchToFill, true, 0, GlowMint, 4f, 14f);
            // The same content objects are refilled each frame instead of allocating new ones.
            var body = WrapLabel(17, BodyFont, TextAnchor.UpperLeft);
            guideTextContent.text = text;
            // The body height is measured at the 452 px text width with the full page, so the card
            // does not grow while letters appear.
            float bodyH = body.CalcHeight(guideTextContent, 452f);
            // The card is at least 120 px tall; a 60 px body gives 42 + 60 + 48 = 150.
            float h = Mathf.Max(120f, 42f + bodyH + 48f);
            bool inWindow = Window != HudWindow.None;
            // Where the tutorial card goes: low beside a window, at the top otherwise.
            var box = Panel(new Rect(inWindow ? 16f : DockToggle, inWindow ? ContentBottom - h - 8f : DockS, 560f, h));
            // The guide keeps talking until every letter is shown.
            DrawIcon(new Rect(box.x + 8f, box.y + 8f, 78f, 78f), GuideFace(topic.who, shown < text.Length, topic.mood));
            DrawIcon(new Rect(box.x + 30f, box.y + 88f, 34f, 34f), icon);
            guideNameContent.text = GuideNames[topic.who];
            GUI.Label(new Rect(box.x + 94f, box.y + 6f, 360f, 30f), guideNameContent, KitLabel(22, TitleFont, TextAnchor.MiddleLeft, true));
            // Only the letters typed so far are drawn.
            guideShownContent.text = text.Substring(0, shown);
            GUI.Label(new Rect(box.x + 94f, box.y + 40f, 452f, bodyH), guideShownContent, body);
            // Closing returns straight away, so the page controls are not drawn with a null topic.
            if (CloseButton(new Rect(box.xMax - 40f, box.y + 6f, 32f, 32f), "Cerrar la guía")) { OpenGuide(null, 0); return; }
            GUI.Label(new Rect(box.x + 94f, box.yMax - 40f, 120f, 32f), (guidePage + 1) + " de " + topic.pages.Length,
                KitLabel(15, BoldFont, TextAnchor.MiddleLeft, true));
            // Previous is enabled only past the first page, and Next only before the last; both go
            // back through OpenGuide, which restarts the typing.
            if (KitButton(new Rect(box.xMax - 250f, box.yMax - 42f, 116f, 34f), null, "Anterior", null, guidePage > 0))
                OpenGuide(topic, guidePage - 1);
            if (KitButton(new Rect(box.xMax - 126f, box.yMax - 42f, 116f, 34f), null, "Siguiente", null, guidePage < topic.pages.Length - 1, "ui_button_primary"))
                OpenGuide(topic, guidePage + 1);
        }

        // ---------------- Ventanas (bolso, tienda, encargos) ----------------

        void DrawWindow()
        {
            // Book, cooking, upgrade and friends windows draw their own frame and return early.
            if (Window == HudWindow.None) return;
            if (Window == HudWindow.Book) { Book(new Rect(0f, 0f, vw, vh)); return; }
            if (Window == HudWindow.Cooking) { CookingWindow(); return; }
            if (Window == HudWindow.StationUpgrade) { StationUpgradeWindow(); return; }
            if (Window == HudWindow.Friends) { FriendsScreen(); return; }
            // The bag gets an almost full-screen frame; the other windows get a centred 1200 × 760
            // frame.
            bool wide = Window == HudWindow.Bag;
            var box = WindowPanel(wide ? new Rect(8f, DockS, vw - 16f, vh - 78f)
                                       : new Rect(vw * 0.5f - 600f, DockS, 1200, 760));
            string t = Window == HudWindow.Book ? "Libro de cartas" : Window == HudWindow.Bag ? "Bolso" :
                       Window == HudWindow.Shop ? "Tienda" : Window == HudWindow.Pantry ? "Despensa" :
                       Window == HudWindow.Breeding ? "Cría" : Window == HudWindow.Market ? "Mercado de jugadores" :
                       Window == HudWindow.Sabotage ? "Sabotaje" : "Encargos";
            // Registers the window rect and its close button by name through Anchor.
            Anchor("window", box);
            GUI.Label(new Rect(box.x + 28f, box.y + 38f, 600f, TailHalf), t, title);
            var closeR = new Rect(box.xMax - 58f, box.y + 38f, 42f, 42f);
            Anchor("window.close", closeR);
            // Closing returns before the contents are drawn.
            if (CloseButton(closeR, "Cerrar (Esc)")) { Window = HudWindow.None; return; }
            var inner = new Rect(box.x + 20f, box.y + DockToggle, box.width - TailHalf, box.height - 100f);
            // Window values not listed here get only the frame and the title.
            switch (Window)
            {
                case HudWindow.Shop: Shop(inner); break;
                case HudWindow.Pantry: PantryWindow(inner); break;
                case HudWindow.Breeding: BreedingWindow(inner); break;
                case HudWindow.Bag: BagWindow(inner); break;
                case HudWindow.Orders: OrdersWindow(inner); break;
                case HudWindow.Market: MarketWindow(inner); break;
                case HudWindow.Sabotage: SabotageWindow(inner); break;
            }
        }

        /// <summary>
        /// The rarity colour comes from the Palette.
        /// </summary>
        static Color RarityColor(Rarity rarity) => Palette.ForRarity(rarity);

        // ---------------- El libro ----------------

        /// <summary>La página abierta; 0..PageCount-1.</summary>
        public int BookPage { get; private set; }
        /// <summary>
        /// The page count comes from the album for the current R.
        /// </summary>
        public int BookPageCount => Album.PageCount(R);
        /// <summary>
        /// Exposes the selected card id held in bookCard.
        /// </summary>
        public string BookSelected => bookCard;
        /// <summary>
        /// An event other code can subscribe to for book changes.
        /// </summary>
        public event System.Action BookChanged;
    }
}
