/*
 * Draws three HUD windows and a food bar setter: the bag (filter, search, item grid, actions for
 * the chosen item), the shop tabs, and the orders board. Each window checks HasKit and either
 * hands off to a kit-styled drawer or draws plain GUI controls. Counts and lists come from S, and
 * names, categories and prices come from R through helpers such as Bag and Orders. Buying, using,
 * equipping and delivering call game.Backend and show its result message with Toast. Selection,
 * tab and scroll state live in fields (bagFilter, bagSearch, bagItem, shopTab, bagScroll,
 * ordersScroll), so the choices survive from one GUI call to the next.
 */
using System;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        // Cuadrícula del bolso con hueco entre casillas, no pegada.
        void BagWindow(Rect r)
        {
            // Running x position for the filter tabs; after the loop it marks where the search
            // label and field begin.
            var openerArea = r.x;
            var openerKit = HasKit;
            // Id -1 turns the category filter off; the others are compared with the integer value
            // of Bag.Category in the query below.
            var filtros = new (int id, string etiqueta, string icono)[] { (-1, "Todo", "bag"), (0, "Consumibles", "feed"), (1, "Utilidad", "sack"), (2, "Herramientas", "tools") };
            foreach (var (id, etiqueta, icono) in filtros)
            {
                // Kit tabs are 178 wide and advance 184, plain toggles are 140 wide and advance
                // 146, leaving a 6 px gap in both styles; clicking a tab stores its id in
                // bagFilter.
                if (openerKit ? KitTab(new Rect(openerArea, r.y - 4, 178, TailHalf), bagFilter == id, icono, etiqueta)
                 : GUI.Toggle(new Rect(openerArea, r.y, 140, 30), bagFilter == id, etiqueta, button))
                    bagFilter = id;
                openerArea += openerKit ? 184 : 146;
            }

            if (!openerKit)
            {
                GUI.Label(new Rect(openerArea + 20, r.y + 4, DockS, DockLabelH), "Buscar:", small);
            }
            // The name must be set right before the TextField so it attaches to that field; the
            // placeholder check below compares the focused control against it.
            GUI.SetNextControlName("bagSearch");
            var campo = openerKit ? new Rect(openerArea + 16, r.y - 2, 300, 36) : new Rect(openerArea + 86, r.y, 240, 28);
            // Input is capped at 30 characters.
            bagSearch = GUI.TextField(campo, bagSearch, 30);
            // El placeholder queda como una etiqueta gris que desaparece en cuanto se escribe o se enfoca.
            if (openerKit && bagSearch.Length == 0 && GUI.GetNameOfFocusedControl() != "bagSearch")
                GUI.Label(new Rect(campo.x + 44, campo.y, 200, campo.height), "Buscar…",
                    new GUIStyle(kitText) { normal = { textColor = new Color(Ink.r, Ink.g, Ink.b, 0.45f) } });

            // Trimmed and lower-cased once, so a name matches when it contains the term in any
            // letter case; only blanks means no text filter.
            var termino = bagSearch.Trim().ToLowerInvariant();
            // Only items with a positive count are listed, sorted by category and then by name, so
            // each index keeps the same grid cell from one frame to the next.
            var filtro = S.inventory
                .Where(kv => kv.Value > 0)
                .Where(kv => bagFilter < 0 || (int)Bag.Category(R, kv.Key) == bagFilter)
                .Where(kv => termino.Length == 0 || Bag.Name(R, kv.Key).ToLowerInvariant().Contains(termino))
                .OrderBy(kv => Bag.Category(R, kv.Key)).ThenBy(kv => Bag.Name(R, kv.Key)).ToList();

            var izquierda = new Rect(r.x, r.y + 42, r.width - 440, r.height - 42);
            const float celdaPequeña = 122f;  // cada casilla 112 + GAP de 10 entre ellas
            // The +10 lets the last column drop its trailing gap: a 720 px area gives (720 − 20 +
            // 10) / 122 = 5.8, so 5 columns, and 5 × 112 + 4 × 10 = 600 fits; Max(1) keeps the
            // divisions below from using zero columns.
            int columnasKit = Mathf.Max(1, (int)((izquierda.width - 20 + 10) / celdaPequeña)); // cabe cuantas columnas quepan en el ancho de la ventana
            // With 12 items and 5 columns this is ceil(2.4) = 3 rows, so the scroll content is 366
            // px tall.
            int filasKit = Mathf.CeilToInt((float)filtro.Count / columnasKit);
            bagScroll = BeginTouchScrollView(izquierda, bagScroll, new Rect(0, 0, izquierda.width - 20, filasKit * celdaPequeña));
            for (int i = 0; i < filtro.Count; i++)
            {
                var kv = filtro[i];
                // Index i goes to column i % columns and row i / columns; i = 7 with 5 columns
                // lands at column 2, row 1, that is (244, 122).
                var celda = new Rect(i % columnasKit * celdaPequeña, i / columnasKit * celdaPequeña, 112, 112);
                var grupo = Bag.Category(R, kv.Key) == BagCategory.Consumable ? "consumible"
                    : Bag.Category(R, kv.Key) == BagCategory.Tool ? "herramienta" : "utilidad";
                // Reads the raw mouse-down before the cell's button is drawn, so the drag starts
                // even though the button then handles the same click.
                if (Event.current.type == EventType.MouseDown && Event.current.button == 0 && celda.Contains(HudMouse))
                    StartDrag(kv.Key, -1);
                if (openerKit)
                {
                    KitFrame(celda, bagItem == kv.Key ? "ui_slot_on" : "ui_slot", null, 0f);
                    // An invisible button over the frame makes the whole cell select the item.
                    if (GUI.Button(celda, GUIContent.none, GUIStyle.none)) bagItem = kv.Key;
                    var icono = ItemIconId(kv.Key);
                    if (HasIcon(icono)) DrawIcon(new Rect(celda.x + 18, celda.y + 14, 76, 76), icono);
                    else GUI.Label(new Rect(celda.x + 8, celda.y + 8, 96, 96), Bag.Name(R, kv.Key),
                        new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, wordWrap = true });
                    // The stack badge appears only for counts above one; a single item shows no
                    // number.
                    if (kv.Value > 1)
                    {
                        var badge = new Rect(celda.xMax - TailHalf, celda.yMax - 36, 34, 30);
                        KitBadge(badge, kv.Value.ToString());
                    }
                    // Tool items also show their parsed level in the top-left corner.
                    if (Bag.TryParseTool(kv.Key, out _, out var nv))
                        GUI.Label(new Rect(celda.x + 10, celda.y + 6, 60, 22), $"nv{nv}",
                            new GUIStyle(numberSmall) { normal = { textColor = new Color(.66f, .47f, .05f) } });
                }
                else
                {
                    // The toggle draws the selected look, and bagItem is only reassigned when a
                    // cell other than the selected one is clicked.
                    if (GUI.Toggle(celda, bagItem == kv.Key, GUIContent.none, paperButton) && bagItem != kv.Key) bagItem = kv.Key;
                    var icono = ItemIconId(kv.Key);
                    if (HasIcon(icono)) DrawIcon(new Rect(celda.x + 16, celda.y + 10, 80, 76), icono);
                    else GUI.Label(new Rect(celda.x + 6, celda.y + 8, 100, 76), Bag.Name(R, kv.Key),
                        new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, wordWrap = true });
                    GUI.Label(new Rect(celda.x + 8, celda.yMax - 28, 96, DockLabelH), $"×{kv.Value}",
                        new GUIStyle(numberSmall) { alignment = TextAnchor.MiddleRight });
                    if (Bag.TryParseTool(kv.Key, out _, out var nv))
                        GUI.Label(new Rect(celda.x + 8, celda.yMax - 28, 60, DockLabelH), $"nv{nv}", numberSmall);
                }
                // Whichever cell is under the mouse sets the tooltip; the value part is added only
                // when Bag.Value is above zero.
                if (celda.Contains(HudMouse)) tip = Bag.Name(R, kv.Key) + " ×" + kv.Value + " · " + grupo +
                    (Bag.Value(R, kv.Key) > 0 ? ", valor " + Bag.Value(R, kv.Key) : "");
            }
            GUI.EndScrollView();

            // The detail panel takes what the grid leaves: izquierda is r.width − 440 wide, so der
            // is 420 wide and starts 20 px past the grid.
            var der = new Rect(izquierda.xMax + 20, r.y + 42, r.xMax - izquierda.xMax - 20, r.height - 42);

            if (openerKit)
            {
                BagCard(der, filtro.Count);
                return;
            }

            // bagItem can still name an item whose count has fallen to zero, so both cases show
            // the item count and a prompt instead of details.
            if (bagItem == null || Bag.Count(S, bagItem) <= 0)
            {
                GUI.Label(new Rect(der.x, der.y, der.width, 60), $"{filtro.Count} cosas. Elige una para ver qué hacer con ella.", label);
                return;
            }
            GUI.Label(new Rect(der.x, der.y, der.width, 28), $"{Bag.Name(R, bagItem)} ×{Bag.Count(S, bagItem)}", title);
            var y = der.y + TailHalf;
            if (HasIcon(ItemIconId(bagItem)))
            {
                DrawIcon(new Rect(der.x, y, 128, 128), ItemIconId(bagItem));
                y += 128 + 12;
            }
            // Null when no cat is selected or the selected id matches no cat in S.cats; the give
            // and equip buttons below then do nothing.
            var cat = S.cats.FirstOrDefault(c => c.id == game.Interaction.SelectedCatId);
            var con = R.Consumable(bagItem);
            if (con != null)
            {
                // House items show a boost for the whole house, Explorer items a risk note, and
                // meals or drinks their speed and hours, with "Comida sin buff" when speed is
                // zero.
                var desc = con.kind == ConsumableKind.House ? $"+{con.speed:P0} para toda la casa, {con.hours} h"
                    : con.kind == ConsumableKind.Explorer ? "Para la próxima expedición: menos riesgo"
                    : con.speed > 0 ? $"{(con.kind == ConsumableKind.Meal ? "Comida" : "Bebida")}: +{con.speed:P0} de velocidad, {con.hours} h" : "Comida sin buff";
                GUI.Label(new Rect(der.x, y, der.width, DockLabelH), desc, label); y += 34;
                if (GUI.Button(new Rect(der.x, y, der.width, 32), "Poner en la barra (o arrástralo)", button))
                {
                    // Reuses the slot that already holds the item, else the first empty slot;
                    // Max(0) turns a missing empty slot (-1) into 0 before the next line corrects
                    // it.
                    var slot = S.hotbar.IndexOf(bagItem) >= 0 ? S.hotbar.IndexOf(bagItem) : Mathf.Max(0, S.hotbar.IndexOf(""));
                    // Example: hotbar ["a", "", "b"] and item "c" gives slot 1; a full hotbar of
                    // four gives slot 3, and the toast shows it as 4.
                    if (S.hotbar.IndexOf(bagItem) < 0 && S.hotbar.IndexOf("") < 0) slot = S.hotbar.Count - 1; // sin casilla libre: va a la última
                    game.Backend.SetHotbarSlot(slot, bagItem);
                    Toast(Bag.Name(R, bagItem) + " en la casilla " + (slot + 1));
                }
                y += 40;
                // Only items that Pantry.Holds accepts get the button that moves the whole stack
                // into the feeders.
                if (Pantry.Holds(R, bagItem))
                {
                    if (GUI.Button(new Rect(der.x, y, der.width, 32), "Llenar los comederos", button)) Toast(game.Backend.MoveToPantry(bagItem, Bag.Count(S, bagItem)).message);
                    y += 40;
                }
                if (con.kind == ConsumableKind.House)
                {
                    if (GUI.Button(new Rect(der.x, y, der.width, 32), "Servir en la casa", button)) Toast(game.Backend.UseConsumable(bagItem, null).message);
                }
                else
                {
                    // Without a selected cat the button still draws with a hint, but the trailing
                    // cat check makes the click do nothing.
                    if (GUI.Button(new Rect(der.x, y, der.width, 32), cat != null ? $"Dar a {Collection.DisplayName(R, cat)}" : "Elige antes un gato de la casa", button) && cat != null)
                        Toast(game.Backend.UseConsumable(bagItem, cat.id).message);
                }
            }
            else if (Bag.TryParseTool(bagItem, out var tp, out var tlv))
            {
                // The tool's level is turned into a skill value through Economy.SkillForTool, and
                // that skill gives the speed shown with two decimals.
                GUI.Label(new Rect(der.x, y, der.width, 48), $"Sube la habilidad de {LocalBackend.ProfessionLabel(tp)} a {Economy.SkillForTool(R, tlv)} (velocidad ×{Economy.Speed(R, Economy.SkillForTool(R, tlv)):0.00}). No se vende en Steam.", label);
                y += 56;
                if (GUI.Button(new Rect(der.x, y, der.width, 32), cat != null ? $"Equipar a {Collection.DisplayName(R, cat)}" : "Elige antes un gato (casa o libro)", button) && cat != null)
                    Toast(game.Backend.EquipTool(cat.id, bagItem).message);
            }
            else if (R.Item(bagItem) is { } deco)
            {
                GUI.Label(new Rect(der.x, y, der.width, DockLabelH), "Decoración para colocar en una habitación", label); y += 34;
                if (GUI.Button(new Rect(der.x, y, der.width, 32), "Colocar", button))
                {
                    // The window is closed and the category and item id are set before SetMode, so
                    // decor mode starts with this item ready to place.
                    Window = HudWindow.None;
                    decorCategory = deco.kind.ToString();
                    game.Interaction.DecorDefId = deco.id;
                    game.Interaction.SetMode(Mode.Decor);
                }
            }
            else if (Bag.TryParseBlueprint(bagItem, out _, out _))
                GUI.Label(new Rect(der.x, y, der.width, 60), "El constructor fabrica esta herramienta con el plano y materiales (llega con el crafteo). Se puede vender en el mercado de jugadores.", label);
            else
                GUI.Label(new Rect(der.x, y, der.width, 60), "Material para construir, craftear y entregar encargos.", label);
        }

        void Shop(Rect r)
        {
            // The kit style has its own shop drawer; everything below is the plain layout.
            if (HasKit) { ShopKit(r); return; }
            var tabs = new[] { "Sobres", "Consumibles", "Decoración", "Cookies", "Papel tapiz" };
            float x = r.x;
            for (int i = 0; i < tabs.Length; i++)
            {
                // Tab index is the shopTab value used by the switch, so "Cookies" is case 3 and
                // "Papel tapiz" is case 4.
                if (GUI.Toggle(new Rect(x, r.y, 150, 30), shopTab == i, tabs[i], button)) shopTab = i;
                x += 156;
            }
            float ys = r.y + 50;
            switch (shopTab)
            {
                case 0: // Sobres de cartas
                    GUI.Label(new Rect(r.x, ys, r.width, DockLabelH), "Cada sobre trae un gato (Común 88%, Poco común 10%, Raro 1,9%, Legendario 0,1%) y a veces una herramienta o un plano.", small);
                    ys += 36;
                    foreach (var bundle in R.shop.packBundles)
                    {
                        GUI.Label(new Rect(r.x, ys + 6, 400, 26), bundle.count + (bundle.count == 1 ? " sobre" : " sobres") + "  —  " + bundle.cookies + " cookies", label);
                        if (GUI.Button(new Rect(r.x + 420, ys, 160, 34), "Comprar", button))
                        {
                            // If no pack UI exists or game.Packs.Buy returns false, the purchase
                            // goes straight to the backend.
                            if (game.Packs == null || !game.Packs.Buy(bundle.count))
                            {
                                var res = game.Backend.BuyPacks(bundle.count); // respaldo sin UI de sobres
                                // The "¡Nuevo gato!" prefix is added only when a single pack was
                                // bought and the result is ok.
                                Toast(res.ok && bundle.count == 1 ? "¡Nuevo gato! " + res.message : res.message);
                            }
                        }
                        ys += 44;
                    }
                    break;
                case 1: // Consumibles
                    foreach (var item in R.consumables.Where(c => c.shopCookies > 0))
                    {
                        // Each consumable gets two rows, one and ten units, with the price
                        // multiplied: 5 cookies each shows 50 for ten.
                        foreach (var qty in new[] { 1, 10 })
                        {
                            GUI.Label(new Rect(r.x, ys + 6, 400, 26), $"{item.name} ×{qty}  —  {item.shopCookies * qty} cookies", label);
                            if (GUI.Button(new Rect(r.x + 420, ys, 160, 34), "Comprar", button)) Toast(game.Backend.BuyItem(item.id, qty).message);
                            ys += 44;
                        }
                    }
                    GUI.Label(new Rect(r.x, ys + 10, r.width, TailHalf), "La comida con buff la prepara el cocinero; en la tienda solo hay croquetas.", small);
                    break;
                case 2: // Decoración
                    foreach (var item in R.items.Where(i => i.kind == ItemKind.Decor && i.cookies > 0))
                    {
                        GUI.Label(new Rect(r.x, ys + 6, 400, 26), $"{item.name}  —  {item.cookies} cookies   (en el bolso: {Bag.Count(S, item.id)})", label);
                        if (GUI.Button(new Rect(r.x + 520, ys, 160, 34), "Comprar", button)) Toast(game.Backend.BuyItem(item.id, 1).message);
                        ys += 44;
                    }
                    GUI.Label(new Rect(r.x, ys + 10, r.width, TailHalf), "Lo comprado va al bolso; desde ahí se coloca. Los packs de temporada llegarán aquí.", small);
                    break;
                case 4: // Papel tapiz (packs de temporada)
                    GUI.Label(new Rect(r.x, ys, r.width, DockLabelH), "Packs de temporada para las paredes. Los estilos básicos (rayas, lunares, paneles, ladrillo, madera) son gratis en el modo Decorar.", small);
                    ys += 36;
                    foreach (var seasonalPack in R.wallpapers.Where(w => w.cookies > 0))
                    {
                        var owned = S.wallpapers.Contains(seasonalPack.id);
                        GUI.Label(new Rect(r.x, ys + 6, 520, 26), $"Pack {seasonalPack.name} ({seasonalPack.season})  —  {seasonalPack.cookies} cookies" + (owned ? "   (ya es tuyo)" : ""), label);
                        // Packs already owned get a disabled "Comprado" button; enabled is
                        // restored right after so the following rows stay clickable.
                        GUI.enabled = !owned;
                        if (GUI.Button(new Rect(r.x + 540, ys, 160, 34), owned ? "Comprado" : "Comprar", button))
                            Toast(game.Backend.BuyWallpaperPack(seasonalPack.id).message);
                        GUI.enabled = true;
                        ys += 44;
                    }
                    break;
                case 3: // Cookies (dinero real, aún no activo — Steam lo activa)
                    GUI.Label(new Rect(r.x, ys, r.width, DockLabelH), "Cookies con dinero real (como las monedas de eFootball). Llega con Steam, en la fase online.", small);
                    ys += 36;
                    // The row index is what BuyCookies receives, so it must match the position in
                    // cookieOffers.
                    for (int i = 0; i < R.shop.cookieOffers.Count; i++)
                    {
                        var offer = R.shop.cookieOffers[i];
                        GUI.Label(new Rect(r.x, ys + 6, 400, 26), $"{offer.cookies:N0} cookies  —  USD {offer.usd:0.00}", label);
                        if (GUI.Button(new Rect(r.x + 420, ys, 160, 34), "Comprar", button)) Toast(game.Backend.BuyCookies(i).message);
                        ys += 44;
                    }
                    break;
            }
        }

        void OrdersWindow(Rect r)
        {
            if (HasKit) { OrdersBoard(r); return; }
            // Orders with no lines are empty slots waiting for a new order, so only orders with
            // lines count as active.
            GUI.Label(new Rect(r.x, r.y, r.width, DockLabelH), $"{S.orders.Count(o => o.lines.Count > 0)} encargos activos de {Orders.Slots(R, S)} casillas (3 + 1 por habitación, hasta 9) · entregados: {S.ordersDelivered}", small);
            float cardH = HasKit ? 168 : 120;
            var scroll = new Rect(r.x, r.y + 32, r.width, r.height - 32);
            // Rows step 130 px with a 120 px card, leaving a 10 px gap.
            float rowH = cardH + 10;  // filas con GAP 10
            // Two cards per row: 5 orders give ceil(2.5) = 3 rows, so the content is 390 px tall.
            ordersScroll = BeginTouchScrollView(scroll, ordersScroll, new Rect(0, 0, scroll.width - 20, Mathf.CeilToInt(S.orders.Count / 2f) * rowH));
            // The 30 px covers the 20 px scrollbar allowance plus the 10 px gap between columns;
            // an 820 px area gives two 395 px columns.
            float colW = (scroll.width - 30) / 2f;  // dos columnas con GAP 10
            for (int i = 0; i < S.orders.Count; i++)
            {
                var o = S.orders[i];
                // Even indexes go left and odd ones right; i = 3 sits at x = colW + 10, y = 130.
                var card = new Rect(i % 2 * (colW + 10), i / 2 * rowH, colW, cardH);
                if (HasKit) OrderCard(card, o);
                else
                {
                    // The box's background tint is saved and restored so the gold tint does not
                    // spread to later controls.
                    var fondo = GUI.backgroundColor;
                    if (o.gold) GUI.backgroundColor = new Color(1f, 0.85f, 0.3f);
                    GUI.Box(card, GUIContent.none);
                    GUI.backgroundColor = fondo;
                    if (o.lines.Count == 0)
                    {
                        // availableAt and gameHours are in hours, so ×60 gives minutes; Max(0)
                        // shows 0 once the time has passed.
                        var wait = (o.availableAt - S.gameHours) * 60;
                        GUI.Label(new Rect(card.x + 12, card.y + 12, card.width - 24, TailHalf), $"Nuevo encargo en {Math.Max(0, wait):0} min", label);
                    }
                    else
                    {
                        float oy = card.y + 8;
                        GUI.Label(new Rect(card.x + 12, oy, card.width - 24, 22), (o.gold ? "<color=#a8780c><b>ENCARGO DE ORO</b></color>  " : "") + $"Recompensa: {o.reward} cookies" + (o.bonus != null ? " + " + Bag.Name(R, o.bonus) : ""), rich);
                        oy += 26;
                        foreach (var line in o.lines)
                        {
                            var have = Bag.Count(S, line.item);
                            // A line turns green once the bag holds at least the required quantity
                            // and stays red below it.
                            var color = have >= line.qty ? "#2f7d32" : "#b8352a";
                            GUI.Label(new Rect(card.x + 12, oy, card.width - 200, 20), $"{Bag.Name(R, line.item)}: <color={color}>{have}/{line.qty}</color>", rich);
                            oy += 20;
                        }
                        // Deliver is clickable only when Orders.CanDeliver allows it; enabled is
                        // reset afterwards for the discard button.
                        GUI.enabled = Orders.CanDeliver(S, o);
                        // The coin effect starts from the Deliver button, converted from GUI to
                        // screen position and divided by scale, before the backend delivers the
                        // order.
                        if (GUI.Button(new Rect(card.xMax - 180, card.y + 34, 168, 34), "Entregar", button)) { CoinsFromGui(GUIUtility.GUIToScreenPoint(new Vector2(card.xMax - 96, card.y + 51)) / scale); Toast(game.Backend.DeliverOrder(o.id).message); }
                        GUI.enabled = true;
                        if (GUI.Button(new Rect(card.xMax - 180, card.y + PanelCorner, 168, 30), "Descartar", smallButton)) Toast(game.Backend.DiscardOrder(o.id).message);
                    }
                }
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Only stores the open flag; nothing in this method draws the food bar.
        /// </summary>
        public void DemoFoodBar(bool open) { foodBarOpen = open; }
    }
}
