/*
 * Draws part of the game's Unity immediate-mode HUD: the five-card sabotage window, the persistent
 * banners, the paging state for the card book, the panel for a crafting station and its expedition
 * planner, the tutorial guide, and the dispatcher that frames and routes the open window.
 * DrawWindow picks a method from `Window`. StationPanel hands its running vertical cursor to
 * ExpeditionPlanner, which hands it on to LastExpeditions, and each of them returns where the next
 * row starts. Player actions go to `game.Backend`, and the message each call returns is shown
 * through Toast. Fields such as `expeditionLevel`, `expeditionGear`, `stationTier` and
 * `recipeScroll` hold choices across frames, and the Demo methods preset them.
 */
using Rallefen.Core;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Lays the cards out as one centred row. Each card's value is cast to int to index both
        /// `names` and `colors`, so the two arrays must keep the same order as the card values.
        /// Before any card is flipped, every card is a clickable back. After a flip, every card
        /// shows its face and none can be clicked.
        /// </summary>
        private void SabotageWindow(Rect r)
        {
            var sab = S.sabotage;
            // The window closes itself in the same frame when no sabotage is pending, so it never
            // stays open with nothing to show.
            if (sab == null) { Window = HudWindow.None; return; }
            // `friend` may be null. The `?.` then yields null, and string concatenation turns that
            // into an empty name, so the title still draws.
            var friend = Friends.Friend(S, sab.friendId);
            GUI.Label(new Rect(r.x, r.y, r.width, 26), "Sabotaje a " + friend?.name + ": la mafia reparte 5 cartas. Da vuelta una.", bold);
            GUI.Label(new Rect(r.x, r.y + 28, r.width, 22), "3 de ataque (suciedad, apagón o robo) · 1 perdedora (la mafia te sabotea a ti) · 1 de defensa (2 guardias cuidan tu casa)", small);
            var names = new[] { "Suciedad", "Apagón", "Robo", "Perdedora", "Defensa" };
            var colors = new[] { Palette.Hex("#8a6d3b"), Palette.Hex("#3a5dbd"), Palette.Hex("#2f8f5b"), Palette.Hex("#b23a3a"), Palette.Hex("#c9a227") };
            // The centring assumes exactly five cards. For example, total = 5·170 + 4·24 = 946, so
            // a body 1168 wide gives x0 = r.x + 111.
            float cardW = 170, gap = 24, total = 5 * cardW + 4 * gap, x0 = r.x + (r.width - total) * 0.5f;
            for (int i = 0; i < sab.cards.Count; i++)
            {
                var rect = new Rect(x0 + i * (cardW + gap), r.y + 90, cardW, 240);
                // This depends on `sab.flipped`, not on `i`, so flipping one card reveals the
                // whole row at once.
                bool show = sab.flipped >= 0;
                var prev = GUI.backgroundColor;
                GUI.backgroundColor = show ? colors[(int)sab.cards[i]] : Palette.Hex("#3b2250");
                string face = show ? names[(int)sab.cards[i]] + (i == sab.flipped ? "\n\n(tu carta)" : "") : "?\n\nMafia";
                var cardStyle = new GUIStyle(button) { fontSize = show ? 20 : 34, fontStyle = FontStyle.Bold };
                // Only face-down cards get a button. A revealed card is drawn as a plain box so it
                // cannot be clicked twice.
                if (show) GUI.Box(rect, face, cardStyle);                                 // ya dada la vuelta: se ve, no se pulsa
                else if (GUI.Button(rect, face, cardStyle)) Toast(game.Backend.FlipSabotageCard(i).message);
                // Restores the background colour so widgets drawn after the cards are not tinted.
                GUI.backgroundColor = prev;
                // Draws a thin strip just above the card the player chose, marking it among the
                // revealed cards.
                if (show && i == sab.flipped) GUI.Box(new Rect(rect.x - 4, rect.y - 4, rect.width + 8, 6), GUIContent.none);
            }
            if (sab.flipped >= 0)
            {
                GUI.Label(new Rect(r.x, r.y + 350, r.width, 60), sab.result, new GUIStyle(title) { alignment = TextAnchor.MiddleCenter, wordWrap = true });
                // Clearing `S.sabotage` ends this sabotage, so reopening the window cannot show
                // the same result again.
                if (GUI.Button(new Rect(r.x + r.width * 0.5f - 100, r.y + 420, 200, 36), "Cerrar", button)) { S.sabotage = null; Window = HudWindow.None; }
            }
        }

        // --- Avisos persistentes: los que no deben cerrarse solos (sabotaje recibido, visita a otra casa) ---

        private void Banners()
        {
            // The visiting banner takes precedence. The early return hides the sabotage banner
            // while the player is in another house.
            if (game.VisitingFriend != null)
            {
                var rr = Panel(new Rect(vw * 0.5f - 330, 52, 660, 46));
                GUI.Label(new Rect(rr.x + 14, rr.y + 12, 420, 24), "Visitando la casa de " + game.VisitingFriend + " (solo mirar)", bold);
                // Only the button is handled here. The Esc shortcut in its label is not handled in
                // this method.
                if (GUI.Button(new Rect(rr.xMax - 190, rr.y + 7, 180, 32), "Volver a casa (Esc)", button))
                    game.ReturnHome();
                return;
            }
            // With no attack recorded, no banner is drawn at all.
            if (S.attack == null) return;
            var r = Panel(new Rect(vw * 0.5f - 380, 52, 760, 64));
            GUI.Label(new Rect(r.x + 14, r.y + 6, 740, 24), $"<color=#b8352a><b>¡Sabotaje de {S.attack.by}!</b></color> La casa está paralizada: los gatos se esconden y las estaciones paran.", rich);
            // The second line shows the text Friends.RepairText builds.
            GUI.Label(new Rect(r.x + 14, r.y + 32, 740, 24), Friends.RepairText(R, S), label);
        }

        // Estado del Libro de cartas que el rediseño gráfico necesita: la página abierta y la carta elegida.
        public int BookPage { get; private set; }
        /// <summary>
        /// The page count is recomputed from Album on every read, so it follows whatever Album
        /// reports at the time.
        /// </summary>
        public int BookPageCount => Album.PageCount(R);
        /// <summary>Avisa de que la página o la carta cambiaron.</summary>
        public event Action BookChanged;
        /// <summary>
        /// Exposes the `bookCard` field read-only for the graphic redesign.
        /// </summary>
        public string BookSelected => bookCard;
        /// <summary>
        /// Rebuilds the whole slot list through `BookFilter` on every call. The page variants below
        /// filter that fresh list, so each of them pays for a full rebuild.
        /// </summary>
        public List<AlbumSlot> BookSlots() => Album.Slots(R, S, BookFilter);

        /// <summary>
        /// Keeps only the slots of the page now open.
        /// </summary>
        public List<AlbumSlot> BookPageSlots() => BookSlots().Where(x => x.page == BookPage).ToList();
        /// <summary>Una página concreta, con sus huecos, sea o no la que se está mirando.</summary>
        public List<AlbumSlot> BookPageSlotsOf(int page) => BookSlots().Where(x => x.page == page).ToList();
        /// <summary>
        /// Clamps to 0..count−1, so paging cannot wrap around. With 8 pages, a request for page 9
        /// lands on 7. The event fires even when the clamp leaves the page unchanged.
        /// </summary>
        public void BookGoToPage(int page) { BookPage = Mathf.Clamp(page, 0, BookPageCount - 1); BookChanged?.Invoke(); }
        /// <summary>
        /// Next and previous both go through BookGoToPage, so they share its clamp and its event.
        /// </summary>
        public void BookNextPage() => BookGoToPage(BookPage + 1);
        public void BookPrevPage() => BookGoToPage(BookPage - 1);

        /// <summary>Abre el mercado en el apartado indicado y, si se indica, con mercancía ya puesta a la venta: al
        /// precio dado o, si no se da, al que marque el mercado.</summary>
        public void DemoMarket(int tab, string item = null, int qty = 1, int price = 0)
        {
            // Opens the market on the given tab.
            Window = HudWindow.Market;
            marketTab = tab;
            // When no item is given, the sell fields keep whatever they held before.
            if (item != null)
            {
                sellItem = item;
                sellQty = qty;
                // A price of zero or below means no price was given, so the market's own price is
                // used instead.
                sellPrice = price > 0 ? price : Market.Price(R, S, item);
            }
        }
        /// <summary>Duración en horas, o en minutos si es menos de una hora.</summary>
        private static string Hours(double h) => h >= 1 ? $"{h:0.#} h" : $"{Mathf.CeilToInt((float)(h * 60))} min";

        // Lo que hace cada profesión: uso principal y secundario.
        private static string MainUse(Profession p) => p switch
        {
            Profession.Producer => "Principal: produce cookies en su frasco. Secundario: mapas y planos (mientras fabrica no produce cookies).",
            Profession.Constructor => "Principal: construye los módulos en obra. Secundario: piezas, muebles y herramientas con plano.",
            Profession.Cook => "Principal: comida y bebida con buff. Secundario: platos grandes para encargos y la casa.",
            Profession.Cleaner => "Principal: limpia la casa y gana cookies. Secundario: recicla los desechos que trae el explorador.",
            _ => "Principal: expediciones por recursos. Secundario: equipo de viaje.",
        };

        /// <summary>
        /// Builds the panel from top to bottom with a running `y`: header, cat line, use text, a
        /// section that depends on the profession, the job queue, the tier filter, and finally a
        /// scroll list of recipes that fills the rest of the panel height.
        /// </summary>
        private void StationPanel(ModuleInstance m, ItemInstance station)
        {
            var def = R.Item(station.def);
            // When the definition has no profession, the enum's default value is used. That value
            // also indexes `cat.tools` below.
            var profession = def.profession.GetValueOrDefault();
            var cat = Crafting.CatAt(S, station);
            // The panel is docked at the right edge. Its height is the screen height minus the top
            // offset (70 plus the tracker) and a 110 margin at the bottom.
            var r = Panel(new Rect(vw - 470, 70 + trackerHeight, 460, vh - 70 - trackerHeight - 110));
            float x = r.x + 12, w = r.width - 24, y = r.y + 8;
            var icon = ItemIconId(station.def);
            // With an icon, the title and room labels shift right by 64. Without one, they start
            // at the panel's edge.
            float iconW = HasIcon(icon) ? 64f : 0f;
            if (iconW > 0) DrawIcon(new Rect(x, y, 56, 56), icon);
            GUI.Label(new Rect(x + iconW, y, w - iconW, 28), def.name, title); y += 28;
            // After the icon, the cursor moves 34, so 28 + 34 = 62 clears the 56-pixel icon.
            // Without an icon it moves only 22.
            GUI.Label(new Rect(x + iconW, y, w - iconW, 20), RoomName(m), small); y += iconW > 0 ? 34 : 22;
            // Shows the skill taken from the cat's tool for this profession, the speed multiplier
            // for that skill, and how many jobs run at once. It adds "de expedición" first, and
            // otherwise the remaining injury time when `injuredUntil` lies in the future.
            string who = cat == null ? "<color=#b8352a>Sin gato: arrastra uno hasta aquí</color>"
                : $"{Collection.DisplayName(R, cat)} · habilidad {Economy.SkillForTool(R, cat.tools[(int)profession])} (×{Economy.Speed(R, Economy.SkillForTool(R, cat.tools[(int)profession])):0.00}) · {Crafting.Parallel(cat, profession)} a la vez"
                    + (cat.expedition != null ? " · de expedición" : cat.injuredUntil > S.gameHours ? " · herido (" + Hours(cat.injuredUntil - S.gameHours) + ")" : "");
            GUI.Label(new Rect(x, y, w, 22), who, rich); y += 24;
            GUI.Label(new Rect(x, y, w, 40), MainUse(profession), small); y += 42;          // para qué manda a este gato
            switch (profession)
            {
                case Profession.Producer:
                    // Without a cat, speed 1 is used, so the jar capacity shown is the base
                    // capacity.
                    double spd = cat == null ? 1 : Economy.Speed(R, Economy.SkillForTool(R, cat.tools[(int)Profession.Producer]));
                    GUI.Label(new Rect(x, y + 4, w - 130, 22), $"Frasco: {(int)station.jar} / {(int)Economy.JarCapacity(R, spd)} cookies" + (Crafting.WorkerBusy(station) ? " · pausado" : ""), small);
                    if (GUI.Button(new Rect(x + w - 120, y, 120, 28), "Recoger", smallButton))
                    { CoinsFromGui(GUIUtility.GUIToScreenPoint(new Vector2(x + w - 60, y + 14)) / scale); Toast(game.Backend.CollectJar(station.id).message); }
                    y += 34;
                    break;
                case Profession.Constructor:
                    // Takes the first module of the whole house with build hours left, not one
                    // linked to this bench.
                    var building = S.modules.FirstOrDefault(mm => mm.buildHoursLeft > 0);
                    GUI.Label(new Rect(x, y, w, 22), building != null ? "Obra: " + R.Module(building.def)?.name + " — faltan " + Hours(building.buildHoursLeft) + " de trabajo" + (station.queue.Count > 0 ? " (este banco está fabricando)" : "") : "Sin obras en curso", small);
                    y += 26;
                    break;
                case Profession.Cook:
                    var hand = Crafting.CanCookByHand(R, S, station);
                    // Greys out the button when hand-cooking is not possible. The button's label
                    // then shows the reason, and `GUI.enabled` is restored right after.
                    GUI.enabled = hand.ok;
                    if (GUI.Button(new Rect(x, y, w, 30), hand.ok ? "Cocinar a mano el primer plato (listo al instante)" : "Cocinar a mano: " + hand.reason, smallButton)) OpenCooking(station.id);
                    GUI.enabled = true; y += 36;
                    break;
                case Profession.Cleaner:
                    GUI.Label(new Rect(x, y, w, 22), $"Manchas en la casa: {S.dirt.Count} · limpieza {Economy.Cleanliness(R, S):P0}", small);
                    y += 26;
                    break;
                case Profession.Explorer:
                    // The planner draws its own rows and returns the cursor below them.
                    y = ExpeditionPlanner(x, y, w, cat);
                    break;
            }
            // Cola (hasta craftQueueSize): las primeras ranuras, tantas como el gato lleva a la vez, avanzan; el resto espera.
            GUI.Label(new Rect(x, y, w, 22), $"Cola ({station.queue.Count}/{R.economy.craftQueueSize})", bold); y += 24;
            // The first `parallel` jobs are drawn green and advance. Later jobs are drawn grey and
            // marked as waiting.
            int parallel = Crafting.Parallel(cat, profession);
            // Loops over the full queue size, so free slots are listed as "(libre)" too.
            for (int i = 0; i < R.economy.craftQueueSize; i++)
            {
                if (i < station.queue.Count)
                {
                    var job = station.queue[i];
                    var recipe = R.Recipe(job.recipe);
                    // The progress fraction is clamped to 0..1, and it is 0 if the recipe is
                    // missing. For example, 1.5 hours done of a 6-hour recipe gives 0.25, shown as
                    // 25%.
                    float t = recipe == null ? 0 : Mathf.Clamp01((float)(job.progress / recipe.hours));
                    GUI.Box(new Rect(x, y, w - 40, 24), GUIContent.none);
                    var prev = GUI.color;
                    GUI.color = i < parallel ? new Color(.4f, .85f, .45f) : new Color(.6f, .6f, .6f);
                    GUI.Box(new Rect(x, y, (w - 40) * t, 24), GUIContent.none);
                    GUI.color = prev;
                    GUI.Label(new Rect(x + 6, y + 2, w - 50, 22), $"{recipe?.name} — {t:P0}" + (i < parallel ? "" : " (en espera)"), small);
                    // Cancels by queue position, so the index must match the backend's order of
                    // the queue.
                    if (GUI.Button(new Rect(x + w - 34, y, 34, 24), "X", smallButton)) Toast(game.Backend.CancelJob(station.id, i).message);
                }
                else GUI.Label(new Rect(x + 6, y + 2, w, 22), "(libre)", small);
                // Every slot takes 28 pixels, whether it holds a job or not, so the height of the
                // queue is fixed.
                y += 28;
            }
            // Catálogo: una vez desbloqueada, la receta aparece en la estación correspondiente; las sombreadas son hallazgos de expedición.
            y += 4;
            // Catálogo por peldaños: "Todas" las muestra de una vez, los demás filtran por peldaño.
            float tx = x;
            // Tier 0 stands for "Todas". A toggle returns true while it is selected, so writing
            // the same tier again each frame changes nothing.
            foreach (var (tier, tname) in new[] { (0, "Todas"), (1, "Tier 1"), (2, "Tier 2"), (3, "Tier 3") })
            {
                if (GUI.Toggle(new Rect(tx, y, 100, 26), stationTier == tier, tname, smallButton)) stationTier = tier;
                tx += 106;
            }
            y += 32;
            // Tier 0 keeps every recipe for the profession. Any other value keeps only recipes
            // with that exact tier.
            var all = Crafting.ForStation(R, profession).Where(rc => stationTier == 0 || rc.tier == stationTier).ToList();
            // Primero lo que la estación fabrica; al final, las herramientas cuyo plano ya se tiene. Las demás
            // herramientas del peldaño visto solo se cuentan ("+N").
            var list = all.Where(rc => !rc.output.StartsWith("tool_")).Concat(all.Where(rc => rc.output.StartsWith("tool_") && Known(rc))).ToList();
            // Counted from the same `all` list as `list`, so the "+N" note matches the tool
            // recipes left out above.
            int hidden = all.Count(rc => rc.output.StartsWith("tool_") && !Known(rc));
            if (hidden > 0)
            {
                GUI.Label(new Rect(x, y, w, 22), $"+{hidden} herramientas: aparecen cuando tienes su plano (lo dibuja la oficina)", small);
                y += 24;
            }
            var scroll = new Rect(x, y, w, r.yMax - y - 8);
            // Each recipe row is 64 pixels tall. The content is 20 narrower than the view to leave
            // room for the scrollbar.
            recipeScroll = GUI.BeginScrollView(scroll, recipeScroll, new Rect(0, 0, w - 20, list.Count * 64f));
            for (int i = 0; i < list.Count; i++)
            {
                var rc = list[i];
                float ry = i * 64f;
                // Recipes not yet known are drawn greyed, with only their tier and name.
                bool known = Crafting.Known(S, rc);
                GUI.Box(new Rect(0, ry, w - 22, 60), GUIContent.none);
                if (!known)
                {
                    GUI.Label(new Rect(8, ry + 4, w - 40, 22), $"<color=#8a7f86>T{rc.tier} · {rc.name} — por descubrir en expediciones</color>", rich);
                    // Skips the icon, ingredients and button for unknown recipes, so they cannot
                    // be queued from here.
                    continue;
                }
                var recipeIcon = ItemIconId(rc.output);
                float textX = HasIcon(recipeIcon) ? 54f : 8f;
                if (textX > 8f) DrawIcon(new Rect(6, ry + 6, 44, 44), recipeIcon);
                GUI.Label(new Rect(textX, ry + 2, w - 130 - textX, 22), $"<b>T{rc.tier} · {rc.name}</b>  ·  {Hours(rc.hours)}", rich);
                // Each ingredient is green when the bag holds at least the amount needed and red
                // otherwise, and the amount held is shown in brackets.
                string ing = string.Join(" + ", rc.inputs.Select(kv => { int have = Bag.Count(S, kv.Key); return $"<color={(have >= kv.Value ? "#2f7d32" : "#b8352a")}>{kv.Value} {Bag.Name(R, kv.Key)} ({have})</color>"; }));
                GUI.Label(new Rect(textX, ry + 22, w - 130 - textX, 38), ing, rich);
                // CanQueue decides whether "Fabricar" is enabled. The backend still answers the
                // request with its own message.
                GUI.enabled = Crafting.CanQueue(R, S, station, rc).ok;
                if (GUI.Button(new Rect(w - 118, ry + 15, 92, 30), "Fabricar", smallButton)) Toast(game.Backend.QueueRecipe(station.id, rc.id).message);
                GUI.enabled = true;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Has two modes. While the cat is out, it shows progress only. Otherwise it shows the
        /// level picker, a preview of the chosen level, the gear toggles and the start button. Both
        /// modes end with the recent log and return the next y.
        /// </summary>
        private float ExpeditionPlanner(float x, float y, float w, CatInstance cat)
        {
            if (cat?.expedition != null)
            {
                // En marcha: el gato está fuera y el plan no se puede cambiar hasta que vuelva.
                var ex = cat.expedition;
                var level = Expeditions.Level(R, ex.level);
                // Progress is the elapsed share of the trip. For example, a trip from hour 10 to
                // 14 viewed at hour 11 gives 0.25.
                float t = Mathf.Clamp01((float)((S.gameHours - ex.startedAt) / (ex.endsAt - ex.startedAt)));
                GUI.Label(new Rect(x, y, w, 22), $"De expedición: nivel {ex.level}, {Expeditions.Area(R, level.area).name} — vuelve en {Hours(ex.endsAt - S.gameHours)}", small); y += 24;
                GUI.Box(new Rect(x, y, w, 16), GUIContent.none);
                var prev = GUI.color; GUI.color = new Color(.55f, .40f, .90f);
                GUI.Box(new Rect(x, y, w * t, 16), GUIContent.none);
                GUI.color = prev; y += 24;
                return LastExpeditions(x, y, w);
            }

            GUI.Label(new Rect(x, y, w, 22), "Expedición", bold); y += 24;
            // Ten level toggles in two rows of five: column (n−1)%5, row (n−1)/5. Level 7 goes to
            // column 1, row 1.
            for (int n = 1; n <= 10; n++)
            {
                if (GUI.Toggle(new Rect(x + ((n - 1) % 5) * (w / 5f), y + ((n - 1) / 5) * 30, w / 5f - 4, 26), expeditionLevel == n, "Nv " + n, smallButton))
                    expeditionLevel = n;
            }
            // Skips both rows of toggles: 2 × 30 plus a 4-pixel gap.
            y += 64;
            var level2 = Expeditions.Level(R, expeditionLevel);
            var area = Expeditions.Area(R, level2.area);
            // Equipo y habilidad del explorador: multiplicadores que bajan el riesgo o suben el botín del nivel.
            double mult = 1, loot = 1;
            // Gear multiplies into the totals only while the bag still holds it. For example, risk
            // multipliers of 0.8 and 0.5 combine to 0.4.
            foreach (var id in expeditionGear)
            {
                var g = Expeditions.Gear(R, id);
                if (g != null && Bag.Count(S, id) > 0) { mult *= g.riskMultiplier; loot *= g.lootMultiplier; }
            }
            // Without a cat, skill 1 is used for the risk preview.
            int skill = cat == null ? 1 : Economy.SkillForTool(R, cat.tools[(int)Profession.Explorer]);
            double risk = Expeditions.Risk(R, expeditionLevel, skill, mult);
            string map = Expeditions.MapFor(R, expeditionLevel);                                   // El mapa que abre esta zona
            string mapNote = map == null ? "sin mapa" : $"necesita {Bag.Name(R, map).ToLowerInvariant()} (tienes {Bag.Count(S, map)})";
            // The resource estimate is the level's base amount times the combined loot multiplier,
            // rounded to a whole number.
            GUI.Label(new Rect(x, y, w, 40), $"{area.name}: {Hours(level2.hours)}, ~{Mathf.RoundToInt((float)(level2.resources * loot))} recursos, riesgo {risk:P0}, {mapNote}", small);
            y += 40;
            GUI.Label(new Rect(x, y, w, 20), "Trae: " + string.Join(", ", area.resources.Select(k => Bag.Name(R, k))), small);
            y += 22;
            float gx = x;
            foreach (var gear in R.expeditions.gear)
            {
                int have = Bag.Count(S, gear.item);
                // An item still in the set but no longer in the bag shows as unpicked, and its
                // toggle is disabled.
                bool pick = expeditionGear.Contains(gear.item) && have > 0;
                var rectG = new Rect(gx, y, w / 5f - 4, 40);
                GUI.enabled = have > 0;
                bool next = GUI.Toggle(rectG, pick, Bag.Name(R, gear.item) + "\n×" + have, smallButton);
                GUI.enabled = true;
                // The set changes only when the toggle's state differs from what was drawn, so an
                // unchanged frame leaves it alone.
                if (next != pick) { if (next) expeditionGear.Add(gear.item); else expeditionGear.Remove(gear.item); }
                gx += w / 5f;
            }
            y += 46;
            // Only gear still held is sent, both to the check and to the start request.
            var picked = expeditionGear.Where(g => Bag.Count(S, g) > 0).ToList();
            var check = Expeditions.CanStart(R, S, cat, expeditionLevel, picked);
            GUI.enabled = check.ok;
            // When the start is not allowed, the disabled button shows the reason as its label.
            if (GUI.Button(new Rect(x, y, w, 32), check.ok ? "Salir de expedición" : check.reason, button))
            {
                Toast(game.Backend.StartExpedition(cat.id, expeditionLevel, picked).message);
                // The gear selection is cleared after the request, whatever the backend answered.
                expeditionGear.Clear();
            }
            GUI.enabled = true;
            y += 38;
            return LastExpeditions(x, y, w);
        }

        private float LastExpeditions(float x, float y, float w)
        {
            // Shows at most the first two entries of the log.
            foreach (var line in S.expeditionLog.Take(2))
            {
                GUI.Label(new Rect(x, y, w, 40), "· " + line, small);
                y += 40;
            }
            // Adds a 4-pixel gap before the caller's next row.
            return y + 4;
        }

        /// <summary>Demo: expedición preparada en el plan.</summary>
        public void DemoExpedition(int level, params string[] gear)
        {
            // Presets the level and replaces any gear already picked.
            expeditionLevel = level;
            expeditionGear.Clear();
            foreach (var g in gear) expeditionGear.Add(g);
        }

        /// <summary>Demo: filtro de peldaño activo en la estación (0 = todas).</summary>
        public void DemoStationTier(int tier)
        {
            // Resets the scroll so the filtered list starts at its top.
            stationTier = tier;
            recipeScroll = Vector2.zero;
        }

        // --- Maestro gato: instrucciones en vez de misiones ---

        private void TutorialPanel()
        {
            // The guide stays hidden when there is no tutorial, when it is inactive, or while a
            // pack is active.
            var t = game.Tutorial;
            if (t == null || !t.Active || (game.Packs != null && game.Packs.Active))
                return; // Con un regalo delante manda él: se habla cuando se deja
            // The styles are built only once through `??=`. The faded text colour below is
            // reapplied every frame.
            tutTitle ??= new GUIStyle(title) { fontSize = 22 };
            tutText ??= new GUIStyle(label) { fontSize = 17, wordWrap = true, richText = true };
            tutSmall ??= new GUIStyle(small) { fontSize = 13 };
            tutSmall.normal.textColor = new Color(Ink.r, Ink.g, Ink.b, 0.7f);

            // 446 matches the text width: 560 − 28 − 86. That makes the measured height agree with
            // the label drawn later.
            float textH = tutText.CalcHeight(new GUIContent(t.Text), 446);
            bool hasButton = t.Button != null;
            // The total height is 64 for the header, the text, 30 for the lapse line, 50 for the
            // button and 34 for the skip row. For example, 60 of text with both extras gives 238.
            float h = 64 + textH + (t.Lapse != null ? 30 : 0) + (hasButton ? 50 : 0) + 34;

            // Junto a la ventana abierta, no ocultándola
            bool open = Window != HudWindow.None;
            // With a window open, the guide is docked above `DockTop` so it does not cover the
            // window. Otherwise it sits near the top of the screen.
            var r = Panel(new Rect(open ? 16 : 84, open ? DockTop - h - 8 : 70, 560, h));

            float x = r.x + 14, w = r.width - 28, y = r.y + 8;
            GUI.Label(new Rect(x, y, w, 22), $"Primeros pasos · {t.StepNumber} de {t.StepCount}", tutSmall);
            PaperBar(new Rect(r.x + 230, r.y + 14, 312, 10), t.StepNumber / (float)t.StepCount, Gold);
            // Stores the time the current step began. The mouth then moves for min(6, length/45)
            // seconds, so a 90-character text talks for 2 seconds.
            if (t.StepNumber != tutSpokenStep) { tutSpokenStep = t.StepNumber; tutSpokenAt = Time.unscaledTime; }

            // El retrato del guía abre la boca mientras habla.
            bool talking = (Time.unscaledTime - tutSpokenAt) < Mathf.Min(6f, t.Text.Length / 45f);
            var face = new Rect(r.x + 8, r.y + 32, DockS, DockS);
            DrawIcon(face, GuideFace("miga", talking, "1"));
            // Hovering over the portrait sets the tooltip to the guide's name.
            if (face.Contains(Event.current.mousePosition)) tip = GuideName;

            GUI.Label(new Rect(x + 86, r.y + 32, w - 86, 30), t.Title, tutTitle);
            float ly = r.y + 64;
            GUI.Label(new Rect(x + 86, ly, w - 86, textH), t.Text, tutText); ly += textH + 6;
            if (t.Lapse != null)
            {
                DrawIcon(new Rect(x + 86, ly, 24, 24), "clock");
                GUI.Label(new Rect(x + 86 + 30, ly, w - 116, 26), "<i>" + t.Lapse + "</i>", tutText); ly += 30;
            }
            // Only steps that have a button can be advanced from here.
            if (hasButton && GUI.Button(new Rect(x + 86, ly, 180, 40), t.Button, button)) t.Next();
            // The skip button is always drawn, in the panel's bottom-right corner.
            if (GUI.Button(new Rect(r.xMax - 160, r.yMax - 34, 146, 26), "Saltar tutorial", smallButton)) t.Skip();
        }

        private void DrawWindow()
        {
            // None draws nothing. Cooking draws its own window without the shared frame below.
            switch (Window)
            {
                case HudWindow.None:
                    return;
                case HudWindow.Cooking:
                    CookingWindow();
                    return;
            }
            // The book and the bag fill the screen apart from an 8-pixel margin. Every other
            // window is a centred 1200×760 panel.
            bool fullscreen = Window == HudWindow.Book || Window == HudWindow.Bag;   // Pared entera
            var r = Panel(fullscreen ? new Rect(8, 8, vw - 16, vh - 16) : new Rect(vw * 0.5f - 600, 70, 1200, 760));
            // Any window not named in this chain gets the "Encargos" title.
            string tab = Window == HudWindow.Book ? "Libro de cartas" : Window == HudWindow.Bag ? "Bolso" :
                Window == HudWindow.Shop ? "Tienda" : Window == HudWindow.Pantry ? "Despensa" :
                Window == HudWindow.Breeding ? "Cría" : Window == HudWindow.Market ? "Mercado de jugadores" :
                Window == HudWindow.Friends ? "Amigos" : Window == HudWindow.Sabotage ? "Sabotaje" : "Encargos";
            // Registers the frame's rectangle under the "window" anchor name.
            Anchor("window", r);                                         // La ventana lleva su Anchor
            GUI.Label(new Rect(r.x + 16, r.y + 10, 600, 30), tab, title);
            // Returning right after closing keeps the body from being drawn in the same frame.
            if (IconButton(new Rect(r.xMax - 52, r.y + 8, 42, 42), "cross", "Cerrar (Esc)"))
            { Window = HudWindow.None; return; }
            // The body sits below the 48-pixel title bar, with a 16-pixel inset on each side.
            var body = new Rect(r.x + 16, r.y + 48, r.width - 32, r.height - 60);
            switch (Window)
            {
                case HudWindow.Book: Book(body); break;
                case HudWindow.Bag: BagWindow(body); break;
                case HudWindow.Shop: Shop(body); break;
                case HudWindow.Orders: OrdersWindow(body); break;
                case HudWindow.Pantry: PantryWindow(body); break;
                case HudWindow.Breeding: BreedingWindow(body); break;
                case HudWindow.Market: MarketWindow(body); break;
                case HudWindow.Friends: FriendsWindow(body); break;
                case HudWindow.Sabotage: SabotageWindow(body); break;
            }
        }

        // Color de la rareza: sale de la Palette.
        private static Color RarityColor(Rarity rarity) => Palette.ForRarity(rarity);
    }
}
