/*
 * Draws four HUD panels with IMGUI: the bag (filter tabs, search, a scrollable item grid and a
 * pane of actions for the chosen item), the shop tabs, the orders board and the eight-slot
 * consumable bar, plus a helper that opens the book already filtered. Each panel reads S and R and
 * sends its changes through game.Backend, showing the returned message with Toast. Bag cells and
 * bar slots start drags through StartDrag, passing -1 for the bag and the slot index for the bar.
 * When HasKit is set, the bag's detail pane, the shop and the orders board hand off to the kit's
 * own drawing.
 */
namespace Rallefen.Game;

using System.Linq;
using UnityEngine;

using Rallefen.Core;

public sealed partial class Hud : MonoBehaviour
{
    // ==================== BOLSO ====================
    void BagWindow(Rect r)
    {
        // Running left edge of the tabs; after the loop it marks where the search field starts.
        float x = r.x;
        bool kit = HasKit;
        string[] fat = { "Todo", "Consumibles", "Utilidad", "Herramientas" };
        // Parallel to fat and fcatIcon by index, and the loop runs to fat.Length, so all three
        // arrays must keep the same length. -1 means no category filter, matching the bagFilter <
        // 0 test in the query below.
        int[] fcat = { -1, 0, 1, 2 };
        string[] fcatIcon = { "bag", "feed", "sack", "tools" };   // filtro ↔ icono de cinta
        for (int i = 0; i < fat.Length; i++)
        {
            // A toggle that is already on returns true every frame, so reassigning bagFilter is
            // harmless; clicking another tab moves the filter to that tab's category.
            bool on = kit
                ? KitTab(new Rect(x, r.y - 4, 178, 40), bagFilter == fcat[i],
                         fcatIcon[i], fat[i])
                : GUI.Toggle(new Rect(x, r.y, 140, 30), bagFilter == fcat[i], fat[i], button);
            if (on) bagFilter = fcat[i];
            // Each tab step is its width plus a 6-unit gap: 178 + 6 with the kit, 140 + 6 without.
            x += kit ? 184 : 146;
        }
        if (!kit) GUI.Label(new Rect(x + 20, r.y + 4, 70, 24), "Buscar:", small);
        // Control con nombre: con kit, el placeholder propio solo se pinta mientras el
        // campo está vacío y no tiene el foco.
        GUI.SetNextControlName("bagSearch");
        Rect sr = kit
            ? new Rect(x + 16, r.y - 2, 300, 36)
            : new Rect(x + 86, r.y, 240, 28);
        // The field caps the text at 30 characters.
        bagSearch = GUI.TextField(sr, bagSearch, 30);
        // The focus check compares against the name set just before the field; typing or focusing
        // hides the kit placeholder.
        if (kit && bagSearch.Length == 0 &&
            GUI.GetNameOfFocusedControl() != "bagSearch")
        {
            GUI.Label(new Rect(sr.x + 44, sr.y, 200, sr.height),
                      "Buscar…", new GUIStyle(kitText) {
                          normal = { textColor = new Color(Ink.r, Ink.g, Ink.b, 0.45f) } });
        }
        // Trimmed and lowercased so the match ignores case and surrounding spaces; an empty query
        // lets every name through.
        string q = bagSearch.Trim().ToLowerInvariant();

        // Keeps entries with a positive quantity that pass both the category filter and the name
        // search. Sorting by category then name gives the grid a stable order from frame to frame.
        var stuff = S.inventory
            .Where(kv => kv.Value > 0    // cosas en 0 fuera
                && (bagFilter < 0 || (int)Bag.Category(R, kv.Key) == bagFilter)
                && (q.Length == 0 || Bag.Name(R, kv.Key).ToLowerInvariant().Contains(q)))
            .OrderBy(kv => Bag.Category(R, kv.Key)).ThenBy(kv => Bag.Name(R, kv.Key))
            .ToList();
        const float cell = 122f;       // 112 la casilla + 10 de aire
        var grid = new Rect(r.x, r.y + 42, r.width - 440, r.height - 42);
        // Subtracts 20 for the scrollbar and adds back the 10 of air the last cell doesn't need.
        // For a grid 500 wide: (500 - 20 + 10) / 122 = 4.01, so 4 per row. Max(1) keeps the
        // divisions below from ever dividing by zero.
        int perRow = Mathf.Max(1, (int)((grid.width - 20 + 10) / cell));
        // For 9 items at 4 per row this gives 3 rows, so the content is 366 high.
        int rows = Mathf.CeilToInt(stuff.Count / (float)perRow);
        bagScroll = GUI.BeginScrollView(grid, bagScroll,
            new Rect(0, 0, grid.width - 20, rows * cell));
        for (int i = 0; i < stuff.Count; i++)
        {
            var kv = stuff[i];
            // Item 5 with 4 per row lands in column 1, row 1, which is (122, 122) inside the
            // scroll view.
            var cellR = new Rect((i % perRow) * cell, (i / perRow) * cell, 112, 112);
            string cat = Bag.Category(R, kv.Key) == BagCategory.Consumable ? "consumible"
                : Bag.Category(R, kv.Key) == BagCategory.Tool ? "herramienta"
                : "utilidad";
            // arrastrar desde el bolso
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0
                && cellR.Contains(Event.current.mousePosition))
                StartDrag(kv.Key, -1);
            if (kit)
            {
                // el kit trae su propio papel; la casilla elegida lleva el marco encendido
                KitFrame(cellR, bagItem == kv.Key ? "ui_slot_on" : "ui_slot");
                // An invisible button over the framed cell handles selection.
                if (GUI.Button(cellR, GUIContent.none, GUIStyle.none)) bagItem = kv.Key;
                // icono del ítem; si no hay, el nombre
                string bagIcon = ItemIconId(kv.Key);
                if (HasIcon(bagIcon)) DrawIcon(new Rect(cellR.x + 18, cellR.y + 14, 76, 76), bagIcon);
                else GUI.Label(new Rect(cellR.x + 8, cellR.y + 8, 96, 96),
                               Bag.Name(R, kv.Key), new GUIStyle(small)
                               { alignment = TextAnchor.MiddleCenter, wordWrap = true });
                // The count badge appears only when there is more than one.
                if (kv.Value > 1)
                {
                    var qty = new Rect(cellR.xMax - 40, cellR.yMax - 36, 34, 30);
                    KitBadge(qty, kv.Value.ToString());
                }
                // tiers de herramienta: el Nv en chiquito
                if (Bag.TryParseTool(kv.Key, out _, out int bn))
                {
                    GUI.Label(new Rect(cellR.x + 10, cellR.y + 6, 60, 22), "nv" + bn,
                              new GUIStyle(numberSmall) {
                                  normal = { textColor = new Color(0.66f, 0.47f, 0.05f) } });
                }
            }
            else
            {
                if (GUI.Toggle(cellR, bagItem == kv.Key, GUIContent.none, paperButton) &&
                    bagItem != kv.Key) bagItem = kv.Key;
                // icono de material primero; si no queda, el nombre de siempre
                string mat = ItemIconId(kv.Key);
                if (HasIcon(mat)) DrawIcon(new Rect(cellR.x + 16, cellR.y + 10, 80, 76), mat);
                else GUI.Label(new Rect(cellR.x + 6, cellR.y + 8, 100, 76),
                               Bag.Name(R, kv.Key), new GUIStyle(small)
                               { alignment = TextAnchor.MiddleCenter, wordWrap = true });
                GUI.Label(new Rect(cellR.x + 8, cellR.yMax - 28, 96, 24), "×" + kv.Value,
                          new GUIStyle(numberSmall) { alignment = TextAnchor.MiddleRight });
                // cada herramienta con su Nv
                if (Bag.TryParseTool(kv.Key, out _, out int bnL))
                    GUI.Label(new Rect(cellR.x + 8, cellR.yMax - 28, 60, 24), "nv" + bnL, numberSmall);
            }
            // Hovering sets the shared tip text; the value is appended only when it is positive.
            if (cellR.Contains(Event.current.mousePosition))
                tip = Bag.Name(R, kv.Key) + " ×" + kv.Value + " · " + cat
                    + (Bag.Value(R, kv.Key) > 0 ? ", valor " + Bag.Value(R, kv.Key) : "");
        }
        GUI.EndScrollView();

        // The detail pane fills the space right of the grid. The grid is 440 narrower than r, so
        // the pane gets about 420 of it.
        var w = new Rect(grid.xMax + 20, r.y + 42, r.xMax - grid.xMax - 20, r.height - 42);
        if (kit) { BagCard(w, stuff.Count); return; }
        // Shows a summary when nothing is chosen or the chosen item has run out, then stops.
        if (bagItem == null || Bag.Count(S, bagItem) <= 0)
        {
            GUI.Label(new Rect(w.x, w.y, w.width, 60),
                      $"{stuff.Count} cosas. Elige una para ver qué hacer con ella.", label);
            return;
        }
        GUI.Label(new Rect(w.x, w.y, w.width, 28), Bag.Name(R, bagItem) + " ×" + Bag.Count(S, bagItem), title);
        // y moves down the pane as each element is placed.
        float y = w.y + TailHalf;
        // la foto del ítem si tiene icono (128×128)
        if (HasIcon(ItemIconId(bagItem)))
        {
            DrawIcon(new Rect(w.x, y, 128, 128), ItemIconId(bagItem));
            y += 140f;
        }

        // Null when no cat in S.cats has the selected id; the buttons below then show a hint and
        // do nothing.
        var cat0 = S.cats.FirstOrDefault(c => c.id == game.Interaction.SelectedCatId);
        var cons = R.Consumable(bagItem);
        // The branches are tested in order (consumable, tool, decoration, blueprint, otherwise
        // material), so an id that resolves as a consumable never reaches the later branches.
        if (cons != null)                  // ---- comida o croqueta: darla en el acto
        {
            // With P0, a speed of 0.25 shows as 25 percent. Drinks and food with no speed fall
            // through to the last text.
            string what = cons.kind == ConsumableKind.CoinDoubler ? $"+{cons.speed:P0} para toda la casa, {cons.hours} h"
                : cons.kind == ConsumableKind.BountyBoost ? "Para la próxima expedición: menos riesgo"
                : cons.speed > 0 ? (cons.kind == ConsumableKind.Food ? "Comida" : "Bebida") + $": +{cons.speed:P0} de velocidad, {cons.hours} h"
                : "Comida sin buff";
            GUI.Label(new Rect(w.x, y, w.width, 24), what, label); y += 34f;
            if (GUI.Button(new Rect(w.x, y, w.width, 32), "Poner en la barra (o arrástralo)", button))
            {
                // su hueco si ya está, si no el primer hueco libre (o el último)
                int slot = S.hotbar.IndexOf(bagItem) >= 0 ? S.hotbar.IndexOf(bagItem)
                    : Mathf.Max(0, S.hotbar.IndexOf(""));
                // The bar is full and the item isn't on it, so the last slot is overwritten: with
                // 8 slots that is index 7, reported to the player as slot 8.
                if (S.hotbar.IndexOf(bagItem) < 0 && S.hotbar.IndexOf("") < 0) slot = S.hotbar.Count - 1;
                game.Backend.SetHotbarSlot(slot, bagItem);
                Toast(Bag.Name(R, bagItem) + " en la casilla " + (slot + 1));
            }
            y += TailHalf;
            // Only items the pantry accepts get this button, and it moves the whole count held in
            // the bag.
            if (Pantry.Holds(R, bagItem)) // vaciar el bolso en los comederos
            {
                if (GUI.Button(new Rect(w.x, y, w.width, 32), "Llenar los comederos", button))
                    Toast(game.Backend.MoveToPantry(bagItem, Bag.Count(S, bagItem)).message);
                y += TailHalf;
            }
            // The house drink is used with no cat; every other consumable needs cat0.
            if (cons.kind == ConsumableKind.CoinDoubler)      // bebida de la casa, no de un gato
            {
                if (GUI.Button(new Rect(w.x, y, w.width, 32), "Servir en la casa", button))
                    Toast(game.Backend.UseConsumable(bagItem).message);
            }
            else if (GUI.Button(new Rect(w.x, y, w.width, 32),
                     cat0 != null ? "Dar a " + Collection.DisplayName(R, cat0) : "Elige antes un gato de la casa", button))
                if (cat0 != null) Toast(game.Backend.UseConsumable(bagItem, cat0.id).message);
        }
        else if (Bag.TryParseTool(bagItem, out var prof, out int level))  // ---- herramienta: subir la habilidad
        {
            GUI.Label(new Rect(w.x, y, w.width, 48),
                      $"Sube la habilidad de {LocalBackend.ProfessionLabel(prof)} a {Economy.SkillForTool(R, level)} " +
                      $"(velocidad ×{Economy.Speed(R, Economy.SkillForTool(R, level)):0.00}). No se vende en Steam.", label);
            y += 56f;
            if (GUI.Button(new Rect(w.x, y, w.width, 32),
                     cat0 != null ? "Equipar a " + Collection.DisplayName(R, cat0) : "Elige antes un gato (casa o libro)", button))
                if (cat0 != null) Toast(game.Backend.EquipTool(cat0.id, bagItem).message);
        }
        else if (R.Item(bagItem) is { } deco)   // ---- decoración: manda a Decorar
        {
            GUI.Label(new Rect(w.x, y, w.width, 24), "Decoración para colocar en una habitación", label); y += 34f;
            if (GUI.Button(new Rect(w.x, y, w.width, 32), "Colocar", button))
            {
                Window = HudWindow.None;
                decorCategory = deco.kind.ToString();
                game.Interaction.DecorDefId = deco.id;
                game.Interaction.SetMode(Mode.Decor);
            }
        }
        else if (Bag.TryParseBlueprint(bagItem, out _, out _))   // ---- plano: el constructor; vender en el mercado
            GUI.Label(new Rect(w.x, y, w.width, 60),
                      "El constructor fabrica esta herramienta con el plano y materiales " +
                      "(llega con el crafteo). Se puede vender en el mercado de jugadores.", label);
        else
            GUI.Label(new Rect(w.x, y, w.width, 60),
                      "Material para construir, craftear y entregar encargos.", label);
    }

    // ==================== TIENDA ====================
    void Shop(Rect r)
    {
        // Con kit, la tienda es el escaparate del kit.
        if (HasKit) { ShopKit(r); return; }
        // shopTab indexes tabs: 0 packs, 1 consumables, 2 decoration, 3 cookies, 4 wallpaper.
        float x = r.x;
        string[] tabs = { "Sobres", "Consumibles", "Decoración", "Cookies", "Papel tapiz" };
        for (int i = 0; i < tabs.Length; i++)
        {
            if (GUI.Toggle(new Rect(x, r.y, 150, 30), shopTab == i, tabs[i], button)) shopTab = i;
            x += 156;
        }
        float y = r.y + 50;
        // Cases follow the tab indexes, not the order they are written in.
        switch (shopTab)
        {
            case 0:
                GUI.Label(new Rect(r.x, y, r.width, 24), "Cada sobre trae un gato (Común 88%, Poco común 10%, Raro 1,9%, Legendario 0,1%) y a veces una herramienta o un plano.", small);
                y += 36f;
                foreach (var b in R.shop.packBundles)
                {
                    GUI.Label(new Rect(r.x, y + 6, 400, 26), b.count + (b.count == 1 ? " sobre" : " sobres") + "  —  " + b.cookies + " cookies", label);
                    // Packs is tried first. The backend purchase runs only when Packs is null or
                    // Buy returns false.
                    if (GUI.Button(new Rect(r.x + 420, y, 160, 34), "Comprar", button))
                        // Primero los sobres de Packs; si no hay o no compra, el backend.
                        if (game.Packs == null || !game.Packs.Buy(b.count))
                        {
                            OpResult po = game.Backend.BuyPacks(b.count);     // offline / local
                            // The "new cat" prefix is added only for a successful single-pack
                            // purchase.
                            Toast(po.ok && b.count == 1 ? "¡Nuevo gato! " + po.message : po.message);
                        }
                    y += 44f;
                }
                break;
            case 1:
                // Each consumable with a positive shop price is offered in lots of 1 and 10; at 15
                // cookies each, ten cost 150.
                foreach (var c in R.consumables.Where(c => c.shopCookies > 0))
                    foreach (int n in new[] { 1, 10 })
                    {
                        GUI.Label(new Rect(r.x, y + 6, 400, 26), $"{c.name} ×{n}  —  {c.shopCookies * n} cookies", label);
                        if (GUI.Button(new Rect(r.x + 420, y, 160, 34), "Comprar", button))
                            Toast(game.Backend.BuyItem(c.id, n).message);
                        y += 44f;
                    }
                GUI.Label(new Rect(r.x, y + 10, r.width, TailHalf),
                          "La comida con buff la prepara el cocinero; en la tienda solo hay croquetas.", small);
                break;
            case 2:
                // Only decorations with a positive price are listed, each showing how many are
                // already in the bag.
                foreach (var it in R.items.Where(i => i.kind == ItemKind.Decoration && i.cookies > 0))
                {
                    GUI.Label(new Rect(r.x, y + 6, 400, 26), $"{it.name}  —  {it.cookies} cookies   (en el bolso: {Bag.Count(S, it.id)})", label);
                    if (GUI.Button(new Rect(r.x + 520, y, 160, 34), "Comprar", button))
                        Toast(game.Backend.BuyItem(it.id).message);
                    y += 44f;
                }
                GUI.Label(new Rect(r.x, y + 10, r.width, TailHalf),
                          "Lo comprado va al bolso; desde ahí se coloca. Los packs de temporada llegarán aquí.", small);
                break;
            case 4:
                GUI.Label(new Rect(r.x, y, r.width, 24),
                          "Packs de temporada para las paredes. Los estilos básicos (rayas, lunares, paneles, ladrillo, madera) son gratis en el modo Decorar.", small);
                y += 36f;
                foreach (var wp in R.wallpapers.Where(w => w.cookies > 0))
                {
                    bool owned = S.wallpapers.Contains(wp.id);
                    GUI.Label(new Rect(r.x, y + 6, 520, 26), $"Pack {wp.name} ({wp.season})  —  {wp.cookies} cookies" + (owned ? "   (ya es tuyo)" : ""), label);
                    // Owned packs get a greyed-out button. GUI.enabled is restored right after, or
                    // every later control would be disabled too.
                    GUI.enabled = !owned;
                    if (GUI.Button(new Rect(r.x + 540, y, 160, 34), owned ? "Comprado" : "Comprar", button))
                        Toast(game.Backend.BuyWallpaperPack(wp.id).message);
                    GUI.enabled = true;
                    y += 44f;
                }
                break;
            case 3:
                GUI.Label(new Rect(r.x, y, r.width, 24), "Cookies con dinero real (como las monedas de eFootball). Llega con Steam, en la fase online.", small);
                y += 36f;
                // The offer index goes to BuyCookies, so it relies on the order of cookieOffers.
                for (int i = 0; i < R.shop.cookieOffers.Count; i++)
                {
                    var o = R.shop.cookieOffers[i];
                    GUI.Label(new Rect(r.x, y + 6, 400, 26), $"{o.cookies:N0} cookies  —  USD {o.usd:0.00}", label);
                    if (GUI.Button(new Rect(r.x + 420, y, 160, 34), "Comprar", button)) Toast(game.Backend.BuyCookies(i).message);
                    y += 44f;
                }
                break;
        }
    }

    // ==================== ENCARGOS ====================
    void OrdersWindow(Rect r)
    {
        if (HasKit) { OrdersBoard(r); return; }
        // Counts as active only the orders that have lines; empty ones are waiting to be refilled.
        GUI.Label(new Rect(r.x, r.y, r.width, 24),
                  $"{S.orders.Count(o => o.lines.Count > 0)} encargos activos de {Orders.Slots(R, S)} casillas " +
                  $"(3 + 1 por habitación, hasta 9) · entregados: {S.ordersDelivered}", small);
        var area = new Rect(r.x, r.y + 32, r.width, r.height - 32);
        float cardH = HasKit ? 168f : 120f;
        // Two cards per row: 5 orders give Ceil(2.5) = 3 rows of 130, so the content is 390 high.
        ordersScroll = GUI.BeginScrollView(area, ordersScroll, new Rect(0, 0, area.width - 20, Mathf.CeilToInt(S.orders.Count / 2f) * (cardH + 10)));
        for (int i = 0; i < S.orders.Count; i++)
        {
            var o = S.orders[i];
            // Column i % 2, each card half the width after 30 of gaps and scrollbar, with 10
            // between columns and rows.
            var box = new Rect((i % 2) * ((area.width - 30) / 2 + 10), (i / 2) * (cardH + 10), (area.width - 30) / 2, cardH);
            if (HasKit) { OrderCard(box, o); continue; }
            // The tint is saved and restored so the gold colour only affects this card's box.
            var prev = GUI.backgroundColor;
            if (o.gold) GUI.backgroundColor = new Color(1f, 0.85f, 0.30f);
            GUI.Box(box, GUIContent.none);
            GUI.backgroundColor = prev;
            // An order with no lines is waiting for its next request.
            if (o.lines.Count == 0)     // disponible pronto
            {
                // Hours to minutes: availableAt 10.5 with gameHours 10.25 gives 15 minutes; Max
                // clamps overdue orders to 0.
                double mins = (o.availableAt - S.gameHours) * 60;
                GUI.Label(new Rect(box.x + 12, box.y + 12, box.width - 24, TailHalf), $"Nuevo encargo en {System.Math.Max(0d, mins):0} min", label);
                continue;
            }
            float y = box.y + 8;
            GUI.Label(new Rect(box.x + 12, y, box.width - 24, 22),
                      (o.gold ? "<color=#a8780c><b>ENCARGO DE ORO</b></color>  " : "") + $"Recompensa: {o.reward} cookies" + (o.bonus != null ? " + " + Bag.Name(R, o.bonus) : ""), rich);
            y += 26;
            foreach (var ln in o.lines)
            {
                int have = Bag.Count(S, ln.item);
                // Green when the bag holds enough of the line, red otherwise.
                string mark = have >= ln.qty ? "#2f7d32" : "#b8352a";
                GUI.Label(new Rect(box.x + 12, y, box.width - 200, 20), $"{Bag.Name(R, ln.item)}: <color={mark}>{have}/{ln.qty}</color>", rich);
                y += 20;
            }
            // Deliver is clickable only when CanDeliver allows it. GUI.enabled is reset
            // afterwards, so Discard stays enabled.
            GUI.enabled = Orders.CanDeliver(S, o);
            if (GUI.Button(new Rect(box.xMax - 180, box.y + 34, 168, 34), "Entregar", button))
            {
                // The coin effect starts at the centre of the Deliver button (xMax - 180 + 84, y +
                // 34 + 17), converted to screen space and divided by scale, before the delivery
                // call.
                CoinsFromGui(GUIUtility.GUIToScreenPoint(new Vector2(box.xMax - 96, box.y + 51)) / scale);
                Toast(game.Backend.DeliverOrder(o.id).message);
            }
            GUI.enabled = true;
            if (GUI.Button(new Rect(box.xMax - 180, box.y + PanelCorner, 168, 30), "Descartar", smallButton))
                Toast(game.Backend.DiscardOrder(o.id).message);
        }
        GUI.EndScrollView();
    }

    void ConsumablesBar()
    {
        // Ocho huecos. Se llenan desde el bolso o arrastrando. Clic: elegirlo para un
        // gato (la bebida de la casa se sirve en el acto); clic derecho: quitarlo.
        float width = 810f;
        // Anchored at the bottom right. If it would reach into the dock horizontally, it is lifted
        // to sit above the dock instead.
        var r = new Rect(vw - width - 26, vh - DockToggle - 30, width + 16, PanelBottom);
        if (r.x < dockRect.xMax + 10f) r.y = dockRect.y - r.height - 8;
        var rect = Panel(r);
        // barSlots is rebuilt on every call, so drop targets match this frame's layout.
        barSlots.Clear();
        for (int i = 0; i < 8; i++)
        {
            // Slots beyond the hotbar's length are treated as empty.
            string it = i < S.hotbar.Count ? S.hotbar[i] : "";
            // Slots are 96 wide on a 102 pitch, so 8 of them fit in the 826-wide panel.
            var cell = new Rect(rect.x + 8 + i * 102, rect.y + 8, 96, DockToggle);
            barSlots.Add(cell);     // para saber dónde cae un arrastre
            // Only a filled slot with stock left can be dragged, and its index is passed as the
            // source.
            if (Event.current.type == EventType.MouseDown && Event.current.button == 0
                && cell.Contains(Event.current.mousePosition)
                && !string.IsNullOrEmpty(it) && Bag.Count(S, it) > 0)
                StartDrag(it, i);
            bool armed = !string.IsNullOrEmpty(it) && it == ArmedConsumable;
            int count = Bag.Count(S, it);
            // An empty slot shows its one-based number; a filled one shows the count and the name
            // on two lines.
            string text = string.IsNullOrEmpty(it) ? (i + 1).ToString() : "×" + count + "\n" + Bag.Name(R, it);
            if (cell.Contains(Event.current.mousePosition))
                tip = string.IsNullOrEmpty(it)
                    ? "Hueco " + (i + 1) + ": vacío (pon algo desde el bolso)"
                    : Bag.Name(R, it) + " ×" + count + " · arrástralo al comedero o a un gato · clic: elegirlo para un gato · clic derecho: quitarlo";
            var prev = GUI.backgroundColor;
            // Armed slots use the selection colour; filled slots with none left are greyed.
            if (armed) GUI.backgroundColor = Palette.Select;
            else if (!string.IsNullOrEmpty(it) && count == 0) GUI.backgroundColor = new Color(0.5f, 0.5f, 0.5f);
            // clic derecho: desarmar o vaciar la casilla
            if (Event.current.type == EventType.MouseDown && Event.current.button == 1 &&
                cell.Contains(Event.current.mousePosition))
            {
                if (armed) ArmedConsumable = null;
                else if (!string.IsNullOrEmpty(it)) game.Backend.SetHotbarSlot(i, "");
                Event.current.Use();
            }
            // con icono, el botón va sin texto y el icono se pinta encima
            string ic = ItemIconId(it);
            bool iconed = !string.IsNullOrEmpty(it) && HasIcon(ic);
            // With zero left it only warns. The house drink is used at once; anything else toggles
            // as the armed consumable.
            if (GUI.Button(cell, iconed ? "" : text, smallButton) && !string.IsNullOrEmpty(it))
            {
                var c = R.Consumable(it);
                if (count == 0) Toast("No te quedan: " + Bag.Name(R, it));
                else if (c != null && c.kind == ConsumableKind.CoinDoubler)   // bebida de la casa: se sirve en el acto
                    Toast(game.Backend.UseConsumable(it).message);
                else ArmedConsumable = armed ? null : it;
            }
            // The icon is dimmed to 0.35 alpha when none are left, and a null colour keeps the
            // normal tint.
            if (iconed)
            {
                // el icono atenuado si no quedan, y la cantidad abajo a la derecha
                DrawIcon(new Rect(cell.x + 10, cell.y + 4, cell.width - 20, cell.height - 22), ic,
                         count != 0 ? default(Color?) : new Color(1, 1, 1, 0.35f));
                GUI.Label(new Rect(cell.x + 4, cell.yMax - 26, cell.width - 8, 24),
                          "×" + count, new GUIStyle(numberSmall)
                          { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight });
            }
            // Restores the tint so the next slot starts clean.
            GUI.backgroundColor = prev;
        }
    }

    // Abre el libro ya filtrado y, si se pasa, con un gato elegido.
    public void DemoBook(int rarity, string search, string card, string copy)
    {
        // Opens the book first, then applies the filter. A null search becomes an empty string.
        Window = HudWindow.Book;
        BookFilter.rarity = rarity;
        BookFilter.search = search ?? "";            // el texto del buscador
        // A cat is selected only when a card id is given; bookCopy is set even when copy is null.
        if (card != null) BookSelect(card);
        bookCopy = copy;
    }
}
