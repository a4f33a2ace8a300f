/*
 * Draws part of the HUD: the shop's tab strip and its sections, a scrollable grid of purchasable
 * cards, the status panel of an inspected room, and the detail card of the item selected in the
 * bag. ShopKit picks a section from shopTab. Each section hands ShopGrid a draw callback, which
 * paints one card and returns its price, button label and enabled flag, and a buy callback that
 * receives the card index. All sections share one shopScroll offset, and hovered elements write
 * the tooltip text into tip. RoomKit and BagCard stack their rows down the panel through a running
 * y that IconRow advances by reference.
 */
using System;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>Pestañas con imagen propia: fondo y etiqueta van en la imagen y la pestaña se
        /// dibuja sin etiqueta.</summary>
        void ShopKit(Rect r)
        {
            // Tabs are laid left to right every 158 px with a width of 150, leaving an 8 px gap,
            // so tab 2 starts at r.x + 316.
            float x = r.x;
            for (int i = 0; i < ShopTabs.Length; i++)
            {
                // The fallback icon is used for a tab only when HasIcon reports the preferred icon
                // missing.
                var (icon, fallback, name) = ShopTabs[i];
                Anchor($"shop.tab{i}", new Rect(x, r.y - 6, 150f, 66f));
                // The extra shopTab != i check means clicking the tab that is already open changes
                // nothing and keeps its scroll position.
                if (TopTab(new Rect(x, r.y - 6, 150f, 66f), HasIcon(icon) ? icon : fallback, name, shopTab == i) &&
                    shopTab != i)
                {
                    shopTab = i;
                    // The scroll offset is reset because every section scrolls through the same
                    // shopScroll. Without this, a new section would open at the previous section's
                    // depth.
                    shopScroll = Vector2.zero;
                }
                x += 158f;
            }
            // Section content starts DockS below the tab strip and loses that much height.
            var content = new Rect(r.x, r.y + DockS, r.width, r.height - DockS);
            switch (shopTab)
            {
                case 0: // sobres: probabilidades por rareza y lotes a la venta
                    (Rarity rarity, string chance)[] odds =
                    {
                        (Rarity.Common, "88%"), (Rarity.Uncommon, "10%"), (Rarity.Rare, "1,9%"),
                        (Rarity.Legendary, "0,1%"),
                    };
                    // Rarity chips are 130 px wide and advance 138 px, so four chips span 544 px.
                    float ox = content.x;
                    foreach (var (rarity, chance) in odds)
                    {
                        var c = new Rect(ox, content.y, 130, 36);
                        KitFrame(c, "ui_price", tint: Color.Lerp(Color.white, Palette.ForRarity(rarity), 0.45f));
                        GUI.Label(c, chance, new GUIStyle(kitText) { fontSize = 17, font = BoldFont, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter });
                        // Hovering a chip sets tip. Whatever element is hovered last in the frame
                        // decides the tooltip.
                        if (c.Contains(HudMouse)) tip = $"{Packs.RarityLabel(rarity)}: {chance}";
                        ox += 138;
                    }
                    // The pack grid is pushed 50 px down so it sits under the 36 px row of odds
                    // chips.
                    content.y += 50;
                    content.height -= 50;
                    ShopGrid(content, R.shop.packBundles.Count, (i, t) =>
                    {
                        var b = R.shop.packBundles[i];
                        CountMark(new Rect(t.x + 10, t.y + 6, 60, 30), b.count);
                        DrawIcon(new Rect(t.x + DockLabelH, t.y + 30, t.width - 48, t.height - 48), "pack_open");
                        // Both the tooltip and the button label switch between the singular and
                        // plural wording on count == 1.
                        if (t.Contains(HudMouse)) tip = $"{(b.count == 1 ? "1 sobre" : $"{b.count} sobres")}: cada uno trae un gato y a veces una herramienta o un plano";
                        return (b.cookies, $"Comprar {(b.count == 1 ? "1 sobre" : $"{b.count} sobres")}", true);
                    }, i =>
                    {
                        var b = R.shop.packBundles[i];
                        // The backend purchase is attempted, and its message toasted, only when
                        // game.Packs is null or its Buy returns false.
                        if (game.Packs == null || !game.Packs.Buy(b.count)) Toast(game.Backend.BuyPacks(b.count).message, "pack_open");
                    });
                    break;
                case 1: // comida y bebida
                    // Every consumable with a positive shop price yields two cards, one for
                    // quantity 1 and one for 10. Three priced consumables therefore fill six
                    // tiles.
                    var food = R.consumables.Where(c => c.shopCookies > 0).SelectMany(c => new[] { (c, 1), (c, 10) }).ToList();
                    ShopGrid(content, food.Count, (i, t) =>
                    {
                        var (cons, qty) = food[i];
                        DrawIcon(new Rect(t.x + 14, t.y + 14, t.width - 28, t.height - 14), cons.kind == ConsumableKind.Drink ? "shop_water_bowl" : "shop_cat_food");
                        CountMark(new Rect(t.x + t.width - 48, t.y + 10, 36, 30), -qty);
                        // The price scales with quantity, so shopCookies 5 at ×10 shows and
                        // charges 50.
                        return (cons.shopCookies * qty,
                            $"Comprar {cons.name}{(qty > 1 ? $" ×{qty}" : "")}", true);
                    }, i =>
                    {
                        var (cons, qty) = food[i];
                        Toast(game.Backend.BuyItem(cons.id, qty).message, "feed");
                    });
                    break;
                case 2: // decorar: categorías abajo, objetos en grande arriba
                    DecorShopTab(content);
                    break;
                case 3: // cookies: se pagan en dólares y llegan con Steam
                    // With inside: true, ShopGrid draws no price chip or cart. The tile draws its
                    // own dollar button, the buy callback is empty, and the returned price 0 is
                    // never used.
                    ShopGrid(content, R.shop.cookieOffers.Count, (i, t) =>
                    {
                        var o = R.shop.cookieOffers[i];
                        DrawIcon(new Rect(t.x + 38, t.y + 8, t.width - 76, 62), "coins");
                        DrawIcon(new Rect(t.x + 12, t.y + 72, 28, 28), "cookie");
                        // Cookie amounts and dollar prices are formatted with the StationSpanish
                        // culture, with no decimals and two decimals respectively.
                        GUI.Label(new Rect(t.x + 42, t.y + 66, t.width - 48, 38), o.cookies.ToString("N0", StationSpanish), KitLabel(23, BoldFont, TextAnchor.MiddleCenter, true));
                        if (KitButton(new Rect(t.x + 10, t.yMax - 46, t.width - 20, 36), "act_cart", o.usd.ToString("0.00", StationSpanish) + " $",
                            o.cookies.ToString("N0", StationSpanish) + " cookies, llegan con Steam", true, "ui_button_primary"))
                            Toast(game.Backend.BuyCookies(i).message, "coins");
                        return (0, "Cookies", true);
                    }, i => { }, inside: true);
                    break;
                case 4: // fondos de pago
                    // Only wallpapers that cost cookies are offered. A fresh WallpaperShop
                    // supplies the tile drawing and purchase callbacks.
                    var backgrounds = R.wallpapers.Where(w => w.cookies > 0).ToList();
                    var wallpapers = new WallpaperShop { packs = backgrounds, hud = this };
                    ShopGrid(content, backgrounds.Count, wallpapers.DrawTile, wallpapers.Buy);
                    break;
            }
        }

        /// <summary>Cuadrícula de tarjetas con su precio y el carrito a un lado, cada sección a lo suyo.</summary>
        void ShopGrid(Rect area, int count, Func<int, Rect, (int price, string button, bool ok)> draw, Action<int> buy, bool inside = false)
        {
            // Columns are floor((width − 6) / 172), with a minimum of 1. For width 700 that gives
            // 694 / 172, so 4 columns at x 0, 172, 344 and 516. The last one ends at 672, inside
            // the 678 px content width.
            int cols = Mathf.Max(1, (int)((area.width - 22 + 16) / 172));
            // Rows round up, so 5 cards in 4 columns need 2 rows. A count of 0 gives no rows.
            int rows = Mathf.CeilToInt((float)count / cols);
            // Row pitch is the 156 px card plus 52 for the price row below it, or the card alone
            // when inside is set. 16 more px of gap is added when rows are stacked.
            float tile = inside ? 156f : 208f;
            // The grid area is appended to uiRects on every call.
            uiRects.Add(area);
            // The mouse wheel is handled here at 30 px per delta unit. The event is then consumed
            // so nothing else reacts to the same scroll.
            if (area.Contains(HudMouse) && Event.current.type == EventType.ScrollWheel)
            {
                shopScroll.y += Event.current.delta.y * 30;
                Event.current.Use();
            }
            // Scroll content is at least as tall as the area. With 2 rows outside inside mode it
            // is 2 × 224 = 448 px.
            shopScroll = BeginTouchScrollView(area, shopScroll, new Rect(0, 0, area.width - 22, Mathf.Max(area.height, rows * (tile + 16))));
            for (int i = 0; i < count; i++)
            {
                // Card i sits at column i % cols and row i / cols. With 4 columns, card 5 lands at
                // (172, 224) when the pitch is 224.
                var t = new Rect(i % cols * 172, i / cols * (tile + 16), 156, 156);
                PieceTile(t, false, false);
                // draw runs for every card each frame, including those scrolled out of view.
                var (price, button, ok) = draw(i, t);
                if (!inside)
                {
                    var row = new Rect(t.x, t.yMax + 6, 156f, 46f);
                    PriceChip(new Rect(row.x, row.y + 4, row.width - 46 - 6, 38), "cookie", price.ToString("N0"), 0, ok);
                    // The cart is enabled only when the card reports ok and the player's cookies
                    // cover the price. A click passes the card index to buy.
                    if (CartButton(new Rect(row.xMax - 46, row.y, 46, 46), button, ok && S.cookies >= price)) buy(i);
                }
            }
            // Closes the scroll view opened by BeginTouchScrollView above. The two calls must stay
            // paired.
            GUI.EndScrollView();
        }

        /// <summary>Icono de cada necesidad de una habitación.</summary>
        static string NeedIcon(NeedKind n) => n switch
        {
            NeedKind.Fun => "item_scratching_post",
            NeedKind.Hygiene => "item_bath",
            NeedKind.Toilet => "item_litter_box",
            NeedKind.Energy => "item_cat_bed",
            _ => "item_first_aid_kit",
        };

        /// <summary>Estado de la habitación que inspecciona: contadores, necesidades y acciones.</summary>
        void RoomKit(Rect r, float y, ModuleInstance m)
        {
            // The room report supplies the cat count, the per-need coverage, the first-aid flag
            // and the production multiplier used below.
            var rep = Needs.Room(R, S, m);
            // gatos, estaciones y nivel
            float cw = (r.width - 28 - 16) / 3;
            // Three chips share the width after 14 px padding on each side and two 8 px gaps. A
            // 344 px panel gives 100 px per chip.
            float cx = r.x + 14;
            foreach (var (icon, value, hint) in new[] {
                ("cat", $"{rep.cats}/{PlotLogic.CatCapacity(R, m)}", "Gatos en la habitación"),
                ("job", $"{PlotLogic.StationsIn(R, m)}/{PlotLogic.StationSlots(R, m)}", "Estaciones"),
                ("upgrade", $"Nv {m.roomLevel}", "Nivel de la habitación") })
            {
                var c = new Rect(cx, y, cw, 40);
                KitFrame(c, "ui_tooltip");
                if (HasIcon(icon)) DrawIcon(new Rect(c.x + 8, c.y + 6, 28, 28), icon);
                GUI.Label(new Rect(c.x + 40, c.y, c.width - 44, c.height), value,
                    new GUIStyle(kitText) { fontSize = 16, font = BoldFont, fontStyle = FontStyle.Normal });
                if (c.Contains(HudMouse)) tip = hint;
                cx += cw + 8;
            }
            y += 50;
            // necesidades
            foreach (var n in rep.needs)
            {
                var row = new Rect(r.x + 14, y, r.width - 28, 30);
                var icon = NeedIcon(n.need);
                if (HasIcon(icon)) DrawIcon(new Rect(row.x, row.y, 30, 30), icon);
                // The bar shows the served share. With serves 3 and uncovered 1 the ratio is 0.75
                // and the bar is tinted red.
                int total = n.serves + n.uncovered;
                var bar = new Rect(row.x + 40, row.y + 7, row.width - 110, 18);
                // A need with no cats to serve counts as fully covered instead of dividing by
                // zero.
                float ratio = total > 0 ? (float)n.serves / total : 1;
                KitBar(bar, ratio, n.uncovered > 0 ? new Color(1, 0.6f, 0.5f) : null);
                if (n.uncovered == 0) DrawIcon(new Rect(row.xMax - 30, row.y + 2, 26, 26), "check");
                else GUI.Label(new Rect(row.xMax - 66, row.y, 66, 30), "-" + n.uncovered,
                    new GUIStyle(kitText) { fontSize = 16, font = BoldFont, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleRight,
                        normal = { textColor = new Color(.72f, .21f, .16f) } });
                if (row.Contains(HudMouse)) tip = $"{Needs.Label(n.need)}: atiende a {n.serves}" + (n.uncovered > 0 ? $", faltan {n.uncovered}" : ", bien");
                y += 36;
            }
            // IconRow advances y past the row it draws, so the upgrade section starts right below
            // it.
            IconRow(ref y, new Rect(r.x + 14, y, r.width - 28, 0), "firstaid",
                (rep.firstAid ? "Botiquín: sí" : "Sin botiquín") + $" · producción ×{rep.needMultiplier:0.00}");
            // mejora
            var next = Rooms.Next(R, m);
            // An upgrade in progress replaces the upgrade button. When Rooms.Next returns null and
            // nothing is running, no upgrade row is drawn.
            if (m.upgradeHoursLeft > 0)
                IconRow(ref y, new Rect(r.x + 14, y, r.width - 28, 0), "hammer", $"Mejorando a nivel {m.roomLevel + 1}: {m.upgradeHoursLeft:0.0} h");
            else if (next != null)
            {
                var check = Rooms.CanUpgrade(R, S, m);
                // The cost is listed as "amount name" pairs separated by commas.
                string req = string.Join(", ", Rooms.Cost(R, m, next).Select(kv => $"{kv.Value} {Bag.Name(R, kv.Key)}"));
                // The button stays disabled while CanUpgrade fails, and the failure reason is
                // appended to the hint.
                if (KitButton(new Rect(r.x + 14, y, r.width - 28, 46), "upgrade", $"Mejorar a nivel {next.level}",
                    $"{req} · {Rooms.UpgradeHours(R, S, next):0.###} h" + (check.ok ? "" : " · " + check.reason), check.ok, "ui_button_primary"))
                    Toast(game.Backend.UpgradeModule(m.id).message, "hammer");
                y += 54;
            }
            // cámara y decorar
            float hb = (r.width - 28 - 8) / 2;
            if (KitButton(new Rect(r.x + 14, y, hb, 44), "magnifier", "Acercar", "Acercar la cámara (2)")) game.Interaction.FocusRoom();
            if (KitButton(new Rect(r.x + 22 + hb, y, hb, 44), "roller", "Decorar", "Modo decorar (V)")) game.Interaction.SetMode(Mode.Decor);
        }

        /// <summary>
        /// Prefers an icon named "act_" plus the id and falls back to the given icon when that one
        /// is missing.
        /// </summary>
        string Act(string id, string fallback) => HasIcon("act_" + id) ? "act_" + id : fallback;

        void IconRow(ref float y, Rect d, string icon, string text, Color? color = null)
        {
            if (HasIcon(icon)) DrawIcon(new Rect(d.x, y, 28, 28), icon);
            var st = new GUIStyle(kitText) { fontSize = 17, wordWrap = true };
            if (color.HasValue) st.normal.textColor = color.Value;
            // The row is at least 28 px tall, the icon height, and grows with the wrapped text
            // height at width − 40.
            float hh = Mathf.Max(28, st.CalcHeight(new GUIContent(text), d.width - 40));
            // y moves past the row plus 8 px, which is how callers stack consecutive rows.
            GUI.Label(new Rect(d.x + 38, y, d.width - 40, hh), text, st); y += hh + 8;
        }

        /// <summary>Ficha del objeto elegido en el bolso, con sus efectos y lo que se puede hacer con él.</summary>
        void BagCard(Rect area, int count)
        {
            KitFrame(area, "ui_card");
            var inner = new Rect(area.x + 22, area.y + 20, area.width - 44, area.height - 40);
            // With no selection, or a selected item whose count has dropped to 0, only the
            // placeholder is drawn and the method returns early.
            if (bagItem == null || Bag.Count(S, bagItem) <= 0)
            {
                if (HasIcon("bag")) DrawIcon(new Rect(inner.center.x - 48, inner.y + 40, 96, 96), "bag", new Color(1, 1, 1, 0.5f));
                GUI.Label(new Rect(inner.x, inner.y + 150, inner.width, 60), $"{count} cosas en el bolso.\nElige una para ver qué hacer con ella.",
                    new GUIStyle(kitText) { wordWrap = true, alignment = TextAnchor.MiddleCenter });
                return;
            }
            // ficha: icono en ranura, nombre, cantidad y tipo
            var box = new Rect(inner.x, inner.y, 132, 132);
            KitFrame(box, "ui_slot_on");
            if (HasIcon(ItemIconId(bagItem))) DrawIcon(new Rect(box.x + 16, box.y + 16, 100, 100), ItemIconId(bagItem));
            float tx = box.xMax + 16, tw = inner.xMax - tx;
            GUI.Label(new Rect(tx, inner.y + 4, tw, 60), Bag.Name(R, bagItem),
                new GUIStyle(kitText) { fontSize = 24, font = BoldFont, fontStyle = FontStyle.Normal, wordWrap = true, alignment = TextAnchor.UpperLeft });
            var badge = new Rect(tx, inner.y + 44, 64, 28);
            KitBadge(badge, "×" + Bag.Count(S, bagItem));
            var cat = Bag.Category(R, bagItem);
            // Anything that is neither a consumable nor a tool gets the sack icon and the
            // "Utilidad" label.
            string kindIcon = cat == BagCategory.Consumable ? "feed" : cat == BagCategory.Tool ? "tools" : "sack";
            string kindText = cat == BagCategory.Consumable ? "Consumible" : cat == BagCategory.Tool ? "Herramienta" : "Utilidad";
            var chip = new Rect(tx + PanelCorner, inner.y + 72, 150, 36);
            KitFrame(chip, "ui_tooltip");
            if (HasIcon(kindIcon)) DrawIcon(new Rect(chip.x + 10, chip.y + 5, 26, 26), kindIcon);
            GUI.Label(new Rect(chip.x + 42, chip.y, chip.width - 46, chip.height), kindText, new GUIStyle(kitText) { fontSize = 15 });
            // efectos y usos
            float y = box.yMax + 22;
            var col = new Rect(inner.x, y, inner.width, 0);
            // who is null when no cat in the state matches the selected id. The buttons below
            // check for that before reading who.id.
            var who = S.cats.FirstOrDefault(c => c.id == game.Interaction.SelectedCatId);
            var cons = R.Consumable(bagItem);
            // The branches are tried in order: consumable, tool, decor item, blueprint, then plain
            // material. The first match decides the rows shown.
            if (cons != null)
            {
                if (cons.kind == ConsumableKind.House)
                {
                    // speed is a fraction shown with P0, so 0.25 prints as a 25 percent bonus.
                    IconRow(ref y, col, "house", $"+{cons.speed:P0} de velocidad para toda la casa");
                    IconRow(ref y, col, "clock", $"{cons.hours} horas");
                }
                else if (cons.kind == ConsumableKind.Explorer)
                {
                    IconRow(ref y, col, "map", "Menos riesgo en la próxima expedición");
                }
                else if (cons.speed > 0)
                {
                    IconRow(ref y, col, cons.kind == ConsumableKind.Drink ? "drop" : "feed", $"+{cons.speed:P0} de velocidad");
                    IconRow(ref y, col, "clock", $"{cons.hours} horas");
                }
                else IconRow(ref y, col, "feed", "Comida, sin buff");
            }
            else if (Bag.TryParseTool(bagItem, out var profession, out int tier))
            {
                IconRow(ref y, col, "job", $"{LocalBackend.ProfessionLabel(profession)}: habilidad {Economy.SkillForTool(R, tier)}");
                IconRow(ref y, col, "upgrade", $"Velocidad ×{Economy.Speed(R, Economy.SkillForTool(R, tier)):0.00}");
                IconRow(ref y, col, "lock", "No se vende en Steam");
            }
            else if (R.Item(bagItem) != null)
                IconRow(ref y, col, "roller", "Decoración para colocar en una habitación");
            else if (Bag.TryParseBlueprint(bagItem, out var bp, out int bblevel))
            {
                IconRow(ref y, col, "hammer", "El constructor fabrica la herramienta con este plano");
                IconRow(ref y, col, "market", "Se vende en el mercado de jugadores");
            }
            else IconRow(ref y, col, "sack", "Material para construir, craftear y entregar encargos");
            if (Bag.Value(R, bagItem) > 0)
                IconRow(ref y, col, "coins", $"Valor {Bag.Value(R, bagItem)} cookies");
            // botones de uso
            float by = Mathf.Max(y + 10, area.yMax - 118 - 50 - 64);
            var b = new Rect(inner.x, by, inner.width, 50);
            string who2 = who != null ? Collection.DisplayName(R, who) : null;
            if (cons != null)
            {
                if (KitButton(b, Act("to_bar", "plus"), "A la barra",
                    "Ponerlo en la barra de abajo (o arrástralo)", true, "ui_button_primary"))
                {
                    // The item reuses its slot if it is already on the hotbar, otherwise it takes
                    // the first empty slot. In ["a","","b"] a new item goes to slot 1.
                    int slot = S.hotbar.IndexOf(bagItem) >= 0 ? S.hotbar.IndexOf(bagItem)
                        : Mathf.Max(0, S.hotbar.IndexOf(""));
                    // When the hotbar is full and lacks the item, the last slot is overwritten.
                    // The toast numbers slots from 1.
                    if (S.hotbar.IndexOf(bagItem) < 0 && S.hotbar.IndexOf("") < 0) slot = S.hotbar.Count - 1;
                    game.Backend.SetHotbarSlot(slot, bagItem);
                    Toast($"{Bag.Name(R, bagItem)} en la casilla {slot + 1}", "bag");
                }
                // Each button drawn moves the next one down 58 px: 50 of button plus 8 of gap.
                b.y += 58;
                if (Pantry.Holds(R, bagItem))
                {
                    if (KitButton(b, Act("to_feeder", "feed"), "A los comederos", "Llenar los comederos con todo lo que tengas", true, "ui_button"))
                        Toast(game.Backend.MoveToPantry(bagItem, Bag.Count(S, bagItem)).message, "pot");
                    b.y += 58;
                }
                // House consumables are used without a target cat. Other consumables need a
                // selected cat and stay disabled until one is chosen.
                if (cons.kind == ConsumableKind.House)
                { if (KitButton(b, Act("use", "house"), "Servir en la casa", null, true, "ui_button")) Toast(game.Backend.UseConsumable(bagItem, null).message, "house"); }
                else if (KitButton(b, Act("give_cat", "pet"), who2 != null ? $"Dar a {who2}" : "Dar a un gato",
                    who2 == null ? "Elige antes un gato de la casa" : null, who2 != null, "ui_button"))
                    Toast(game.Backend.UseConsumable(bagItem, who.id).message, "pet");
            }
            else if (Bag.TryParseTool(bagItem, out var profession2, out _))
            {
                // Equipping needs a selected cat. Without one the button is disabled, so who.id is
                // not read.
                if (KitButton(b, Act("equip", "tools"), who2 != null ? $"Equipar a {who2}" : "Equipar",
                    who2 == null ? "Elige antes un gato (casa o libro)" : null, who2 != null, "ui_button_primary"))
                    Toast(game.Backend.EquipTool(who.id, bagItem).message, "tools");
            }
            else if (R.Item(bagItem) is { } decor)
            { if (KitButton(b, Act("place", "roller"), "Colocar", "Elegir dónde ponerlo en la casa", true, "ui_button_primary"))
                {
                    // Placing a decoration closes the window, preselects its category and
                    // definition, and switches the interaction to decor mode.
                    Window = HudWindow.None;
                    decorCategory = decor.kind.ToString();
                    game.Interaction.DecorDefId = decor.id;
                    game.Interaction.SetMode(Mode.Decor);
                } }
        }
    }
}
