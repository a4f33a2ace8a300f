/*
 * Draws three HUD panels each GUI pass with immediate-mode calls: the shop, a room's status card
 * and the card for the selected bag item. ShopKit draws a tab strip and then that tab's shelf.
 * Most shelves hand ShopGrid two callbacks: one draws a card and returns its price, cart label and
 * enabled flag, and the other is called with the card index when the cart is clicked. State is
 * shared across calls: shopTab and shopScroll persist between frames, and tip is overwritten by
 * whichever hovered element is drawn last. RoomKit, BagCard and IconRow stack rows down a running
 * y, and purchases report their result through Toast.
 */
using System;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>The shop panel: a strip of tabs, then the shelf of the chosen tab.</summary>
        void ShopKit(Rect r)
        {
            // td is the running x of the tab strip: 150 px tabs with an 8 px gap give a 158 px
            // pitch, so tab 3 starts at r.x + 474.
            float td = r.x;
            for (int ti = 0; ti < ShopTabs.Length; ti++)
            {
                var (tab, icon, hint) = ShopTabs[ti];
                // Anchor receives the same rect as the TopTab call below, keyed by tab index, so
                // both rects must change together.
                Anchor("shop.tab" + ti, new Rect(td, r.y - 6f, 150f, 66f));
                // The tab's own id is used as its icon when HasIcon finds it, otherwise the
                // fallback icon from the table.
                if (TopTab(new Rect(td, r.y - 6f, 150f, 66f), HasIcon(tab) ? tab : icon, hint, shopTab == ti))
                {
                    // The scroll offset resets only on a real tab change, so clicking the open tab
                    // keeps its position; shopScroll is shared by every tab's grid.
                    if (shopTab != ti)
                    {
                        shopTab = ti;
                        shopScroll = Vector2.zero;
                    }
                }
                td += 158f;
            }

            // Tabs span r.y - 6 to r.y + 60, so content starts at r.y + 70, leaving a 10 px gap.
            Rect area = new Rect(r.x, r.y + 70f, r.width, r.height - 70f);
            switch (shopTab)
            {
                case 0: // PACKS
                    float px = area.x;
                    // The odds are fixed display strings written with comma decimals, not values
                    // computed from pack data.
                    foreach (var w in new[] {
                                        (Rarity.Common, "88%"), (Rarity.Rare, "10%"),
                                        (Rarity.Epic, "1,9%"), (Rarity.Legendary, "0,1%")})
                    {
                        Rarity rarity = w.Item1; string pct = w.Item2;
                        Rect w1 = new Rect(px, area.y, 130f, 36f);
                        // Lerp at 0.45 tints the frame 55% white and 45% rarity colour.
                        KitFrame(w1, "ui_price", Color.Lerp(Color.white, Palette.ForRarity(rarity), 0.45f));
                        GUI.Label(w1, pct, new GUIStyle(kitText) { fontSize = 17, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter });
                        if (w1.Contains(Event.current.mousePosition)) tip = Packs.RarityLabel(rarity) + ": " + pct;
                        px += 138f;
                    }
                    // The odds strip uses 50 px (36 px chip plus gap), taken off the grid below
                    // it.
                    area.y += 50f;
                    area.height -= 50f;

                    ShopGrid(area, R.shop.packBundles.Count, (i, t) =>
                    {
                        var b = R.shop.packBundles[i];
                        CountMark(new Rect(t.x + 10f, t.y + 6f, 60f, 30f), b.count);
                        DrawIcon(new Rect(t.x + 24f, t.y + 30f, t.width - 48f, t.height - 48f), "pack_open");
                        if (t.Contains(Event.current.mousePosition)) tip = (b.count == 1 ? "1 sobre" : b.count + " sobres") + ": cada uno trae un gato y a veces una herramienta o un plano";
                        // The card is always enabled here; ShopGrid still disables the cart when
                        // the player's cookies fall short of b.cookies.
                        return (b.cookies, "Comprar " + (b.count == 1 ? "1 sobre" : b.count + " sobres"), true);
                    },
                    i =>
                    {
                        var def = R.shop.packBundles[i];
                        // A local purchase through game.Packs is tried first. Only when Packs is
                        // null or Buy returns false does the backend buy run and show its message,
                        // so a local success shows no toast here.
                        if (game.Packs == null || !game.Packs.Buy(def.count))
                            Toast(game.Backend.BuyPacks(def.count).message, "pack_open");
                    });
                    break;
                case 1: // FOOD, one jar or a 10-pack
                    // Each consumable with a positive price yields two entries in order (single,
                    // then ten), so grid index 2k is item k's jar and 2k+1 its 10-pack.
                    var food = R.consumables.Where(c => c.shopCookies > 0)
                        .SelectMany(c => new[] { (c, 1), (c, 10) })
                        .ToList();
                    ShopGrid(area, food.Count, (i, t) =>
                    {
                        var (c, count) = food[i];
                        // A 10-pack costs ten singles minus a flat discount, e.g. shopCookies 25
                        // with a discount of 30 gives 250 - 30 = 220.
                        int cookies = count == 1 ? c.shopCookies : c.shopCookies * 10 - R.economy.pack10DiscountCookies;
                        CountMark(new Rect(t.x + 10f, t.y + 6f, 60f, 30f), count);
                        DrawIcon(new Rect(t.x + 24f, t.y + 30f, t.width - 48f, t.height - 48f), c.icon);
                        return (cookies, count == 1 ? "Un tarro" : count + " tarros", true);
                    },
                    i =>
                    {
                        // The buy callback indexes the same food list built this pass, so it
                        // matches the card that was drawn.
                        var (def, count) = food[i];
                        Toast(game.Backend.BuyItem(def.id, count).message, def.icon);
                    });
                    break;
                case 2: // DECORATIONS
                    DecorShopTab(area);
                    break;
                case 3: // COOKIES
                    // Cookie offers bypass ShopGrid: one unscrolled row with a 186 px pitch (168
                    // px tile plus 18 px gap).
                    for (int i = 0; i < R.shop.cookieOffers.Count; i++)
                    {
                        var o = R.shop.cookieOffers[i];
                        Rect t = new Rect(area.x + i * 186f, area.y, 168f, 168f);
                        PieceTile(t, false);
                        DrawIcon(new Rect(t.x + 30f, t.y + 14f, t.width - 60f, t.height - 60f), "coins");
                        PriceChip(new Rect(t.x + 12f, t.yMax - 44f, t.width - 24f, 34f), "cookie", o.cookies.ToString("N0"));
                        // BuyCookies receives the list index i rather than an offer id.
                        if (KitButton(new Rect(t.x, t.yMax + 8f, 168f, 44f), "act_cart", "$ " + o.usd.ToString("0.00"), o.cookies.ToString("N0") + " cookies, llegan con Steam", true, "ui_button_primary"))
                            Toast(game.Backend.BuyCookies(i).message, "coins");
                    }
                    break;
                case 4: // PAPER, the wallpapers sold for cookies
                    // Only wallpapers with a positive cookie price are listed.
                    var packs = R.wallpapers.Where(w => w.cookies > 0).ToList();
                    ShopGrid(area, packs.Count, (i, t) =>
                    {
                        var w = packs[i];
                        // The card face is the wallpaper's sample texture stretched over the whole
                        // tile.
                        GUI.DrawTexture(t, game.Wallpapers.Sample(w.id), ScaleMode.StretchToFill);
                        KitProduct(t, w.cookies, 0, 1f);
                        return (w.cookies, "Comprar", true);
                    },
                    i =>
                    {
                        // The toast depends only on BuyWallpaper's result. A null Packs or a false
                        // return both show the not-enough-cookies text, and the tuple's bool is
                        // discarded.
                        var (_, msg) = game.Packs != null && game.Packs.BuyWallpaper(packs[i].id)
                            ? (true, "Pintura guardada: ábrela con el constructor")
                            : (false, "Sin cookies suficientes");
                        Toast(msg, "paper");
                    });
                    break;
            }
        }

        /// <summary>The shop as a scrolling grid of product cards, each with its price and a cart button.</summary>
        void ShopGrid(Rect area, int count, Func<int, Rect, (int cookies, string action, bool ok)> draw,
                      Action<int> buy)
        {
            // A row is 208 px so the 52 px under a 156 px card fits the badge (6 px gap plus 46
            // px). Both pitches add a 16 px gutter.
            const float CardW = 156f, CardH = 156f, RowH = 208f, PitchX = CardW + 16f, PitchY = RowH + 16f;
            // 22 px is reserved for the scrollbar, and 16 px is added back because the last column
            // needs no gutter. Width 700 gives (700 - 22 + 16) / 172 ≈ 4.03, so 4 columns; narrow
            // areas still get 1.
            int cols = Mathf.Max(1, (int)Mathf.Floor((area.width - 22f + 16f) / PitchX));
            // For example, 10 items in 4 columns give ceil(2.5) = 3 rows.
            int rows = Mathf.CeilToInt(count / (float)cols);
            // Content is at least as tall as the area, so short lists do not scroll; 3 rows make
            // 672 px.
            float contentH = Mathf.Max(area.height, rows * PitchY);
            uiRects.Add(area);
            // The wheel is handled here at 30 px per delta unit, and Use consumes the event so
            // later controls ignore it.
            if (area.Contains(Event.current.mousePosition) && Event.current.type == EventType.ScrollWheel)
            {
                shopScroll.y += Event.current.delta.y * 30f;
                Event.current.Use();
            }
            shopScroll = GUI.BeginScrollView(area, shopScroll, new Rect(0f, 0f, area.width - 22f, contentH));
            for (int i = 0; i < count; i++)
            {
                // Card positions are local to the scroll view; with 4 columns, i = 5 lands in
                // column 1, row 1, at (172, 224).
                Rect t = new Rect(PitchX * (i % cols), PitchY * (i / cols), CardW, CardH);
                PieceTile(t);
                // The callback draws the card's contents over the tile and returns the values for
                // the badge below.
                var (cookies, action, ok) = draw(i, t);
                // one theme for every shop item: cookie count on a badge, cart in its corner
                Rect badge = new Rect(t.x, t.yMax + 6f, 156f, 46f);
                // The price chip is shortened by the 46 px cart plus a 6 px gap so both fit within
                // the card width.
                PriceChip(new Rect(badge.x, badge.y + 4f, badge.width - 46f - 6f, 38f), "cookie", cookies.ToString("N0"), 0, ok);
                // The cart is enabled only when the callback's ok is true and S.cookies covers the
                // price; buy runs within this same GUI pass.
                if (CartButton(new Rect(badge.xMax - 46f, badge.y, 46f, 46f), action, ok && S.cookies >= cookies))
                    buy(i);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// NeedKind values not matched by the switch fall through to the first-aid kit icon.
        /// </summary>
        static string NeedIcon(NeedKind n)
        {
            switch (n) { case NeedKind.Hunger: return "item_cat_bed"; case NeedKind.Litter: return "item_litter_box"; case NeedKind.Hygiene: return "item_bath"; case NeedKind.Play: return "item_scratching_post"; }
            return "item_first_aid_kit";
        }
        void RoomKit(Rect r, float y, ModuleInstance m)
        {
            var report = Needs.Room(R, S, m);
            float ix = r.x + 14f;
            // Three chips share the inner width minus two 8 px gaps, e.g. width 400 gives (400 -
            // 44) / 3 ≈ 118.7 px each.
            float iw = (r.width - 28f - 16f) / 3f;
            foreach (var (icon, value, tip2) in new[]
            {
                        ("cat", $"{report.cats}/{PlotLogic.CatCapacity(R, m)}", "Gatos en la habitación"),
                        ("job", $"{PlotLogic.StationsIn(R, m)}/{PlotLogic.StationSlots(R, m)}", "Estaciones"),
                        ("upgrade", "Nv " + m.roomLevel, "Nivel de la habitación")})
            {
                Rect c = new Rect(ix, y, iw, 40f);
                KitFrame(c, "ui_tooltip");
                if (HasIcon(icon)) DrawIcon(new Rect(c.x + 8f, c.y + 6f, 28f, 28f), icon);
                GUI.Label(new Rect(c.x + 40f, c.y, c.width - 44f, c.height), value, new GUIStyle(kitText) { fontSize = 16, fontStyle = FontStyle.Bold });
                if (c.Contains(Event.current.mousePosition)) tip = tip2;
                ix += iw + 8f;
            }
            // Need rows start 50 px below the chips and advance 36 px each.
            y += 50f;
            foreach (var n in report.needs)
            {
                Rect row = new Rect(r.x + 14f, y, r.width - 28f, 30f);
                string icon = NeedIcon(n.need);
                if (HasIcon(icon)) DrawIcon(new Rect(row.x, row.y, 30f, 30f), icon);
                // The bar fill is serves / (serves + uncovered), e.g. 3 served with 1 uncovered
                // gives 0.75 and a red tint. With neither, the bar is full and untinted.
                int total = n.serves + n.uncovered;
                Rect bar = new Rect(row.x + 40f, row.y + 7f, row.width - 110f, 18f);
                KitBar(bar, total > 0 ? n.serves / (float)total : 1f,
                            n.uncovered > 0 ? (Color?)new Color(1f, 0.6f, 0.5f) : null);
                // A fully covered need shows a check mark; otherwise the uncovered count appears
                // as a red "-n".
                if (n.uncovered == 0)
                {
                    DrawIcon(new Rect(row.xMax - 30f, row.y + 2f, 26f, 26f), "check");
                }
                else
                {
                    GUI.Label(new Rect(row.xMax - 66f, row.y, 66f, 30f), "-" + n.uncovered,
                        new GUIStyle(kitText) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight, normal = { textColor = new Color(0.72f, 0.21f, 0.16f) } });
                }
                if (row.Contains(Event.current.mousePosition))
                    tip = $"{Needs.Label(n.need)}: atiende a {n.serves}" + (n.uncovered > 0 ? $", faltan {n.uncovered}" : ", bien");
                y += 36f;
            }
            // The first-aid line also shows the production multiplier with two decimals; IconRow
            // moves y below it.
            IconRow(ref y, new Rect(r.x + 14f, y, r.width - 28f, 0), "firstaid",
                (report.firstAid ? "Botiquín: sí" : "Sin botiquín") + $" · producción ×{report.needMultiplier:0.00}");

            var upNext = Rooms.Next(R, m);
            // An upgrade in progress takes precedence and hides the upgrade button. With no next
            // level and no upgrade running, nothing is drawn and y is unchanged.
            if (m.upgradeHoursLeft > 0)
            {
                IconRow(ref y, new Rect(r.x + 14f, y, r.width - 28f, 0), "hammer",
                    $"Mejorando a nivel {m.roomLevel + 1}: {m.upgradeHoursLeft:0.0} h");
            }
            else if (upNext != null)
            {
                var check = Rooms.CanUpgrade(R, S, m);
                // The cost list joins each entry as "amount name", separated by commas.
                string cost = string.Join(", ", Rooms.Cost(R, m, upNext).Select(kv => kv.Value + " " + Bag.Name(R, kv.Key)));
                // The button is enabled by check.ok; when that is false, check.reason is appended
                // to the tooltip.
                if (KitButton(new Rect(r.x + 14f, y, r.width - 28f, 46f), "upgrade",
                        "Mejorar a nivel " + upNext.level, $"{cost} · {upNext.hours} h" + (check.ok ? "" : " · " + check.reason), check.ok, "ui_button_primary"))
                    Toast(game.Backend.UpgradeModule(m.id).message, "hammer");
                y += 54f;
            }

            // Two buttons share a row, each half of the inner width minus an 8 px gap, so the
            // second starts at r.x + 22 + half.
            float half = (r.width - 28f - 8f) / 2f;
            if (KitButton(new Rect(r.x + 14f, y, half, 44f), "magnifier", "Acercar", "Acercar la cámara (2)", true, "ui_button")) { game.Interaction.FocusRoom(); }
            if (KitButton(new Rect(r.x + 22f + half, y, half, 44f), "roller", "Decorar", "Modo decorar (V)", true, "ui_button")) { game.Interaction.SetMode(Mode.Decor); }
        }

        void BagCard(Rect area, int count)
        {
            // p and t are declared up here because two separate if-chains below call TryParseTool
            // and TryParseBlueprint, and the tool branch passes t to Economy.
            Profession p; int t;
            {   // picker
                KitFrame(area, "ui_card");
                Rect inner0 = new Rect(area.x + 22f, area.y + 20f, area.width - 44f, area.height - 40f);
                // With no selection, or a selected item whose count has dropped to zero, a
                // placeholder with the total count is shown and the method returns early.
                if (bagItem == null || Bag.Count(S, bagItem) <= 0)
                {
                    if (HasIcon("bag")) DrawIcon(new Rect(inner0.center.x - 48f, inner0.y + 40f, 96f, 96f), "bag", new Color(1f, 1f, 1f, 0.5f));
                    GUI.Label(new Rect(inner0.x, inner0.y + 150f, inner0.width, 60f), count + " cosas en el bolso.\nElige una para ver qué hacer con ella.", new GUIStyle(kitText) { wordWrap = true, alignment = TextAnchor.UpperCenter });
                    return;
                }
                Rect slot = new Rect(inner0.x, inner0.y, 132f, 132f);
                KitFrame(slot, "ui_slot_on");
                if (HasIcon(ItemIconId(bagItem)))
                    DrawIcon(new Rect(slot.x + 16f, slot.y + 16f, 100f, 100f), ItemIconId(bagItem));
                float tx = slot.xMax + 16f;
                float tw = inner0.xMax - tx;
                GUI.Label(new Rect(tx, inner0.y + 4f, tw, 60f), Bag.Name(R, bagItem),
                    new GUIStyle(kitText) { fontSize = 24, fontStyle = FontStyle.Bold, wordWrap = true, alignment = TextAnchor.UpperLeft });
                Rect count2 = new Rect(tx, inner0.y + 70f, 64f, 40f);
                KitBadge(count2, "×" + Bag.Count(S, bagItem));
                var cat = Bag.Category(R, bagItem);
                string catIcon = cat == BagCategory.Tool ? "tools" : cat == BagCategory.Consumable ? "feed" : "sack";
                string catName = cat == BagCategory.Tool ? "Herramienta" : cat == BagCategory.Consumable ? "Consumible" : "Utilidad";
                Rect catChip = new Rect(tx + 74f, inner0.y + 72f, 150f, 36f);
                KitFrame(catChip, "ui_tooltip");
                if (HasIcon(catIcon)) DrawIcon(new Rect(catChip.x + 10f, catChip.y + 5f, 26f, 26f), catIcon);
                GUI.Label(new Rect(catChip.x + 42f, catChip.y, catChip.width - 46f, catChip.height), catName, new GUIStyle(kitText) { fontSize = 15 });
                float y = slot.yMax + 22f;
                Rect info = new Rect(inner0.x, y, inner0.width, 0);
                // The selected cat is looked up by id and is null when none matches; it decides
                // whether the give and equip buttons are enabled.
                var cat2inst = S.cats.FirstOrDefault(c => c.id == game.Interaction.SelectedCatId);
                var con = R.Consumable(bagItem);
                // Checks run in order (consumable, tool, decoration item, blueprint, otherwise
                // material), so an id matching several kinds is shown as the first.
                if (con != null)
                {
                    if (con.kind == ConsumableKind.Cleanser) { IconRow(ref y, info, "house", $"+{con.speed:P0} de velocidad para toda la casa"); IconRow(ref y, info, "clock", $"{con.hours} horas"); }
                    else if (con.kind == ConsumableKind.First_Aid) IconRow(ref y, info, "map", $"Menos riesgo en la próxima expedición");
                    else if (con.speed > 0) { IconRow(ref y, info, con.kind == ConsumableKind.Food ? "feed" : "drop", $"+{con.speed:P0} de velocidad"); IconRow(ref y, info, "clock", $"{con.hours} horas"); }
                    else IconRow(ref y, info, "feed", "Comida, sin buff");
                }
                else if (Bag.TryParseTool(bagItem, out p, out t))
                {
                    IconRow(ref y, info, "job", $"{LocalBackend.ProfessionLabel(p)}: habilidad {Economy.SkillForTool(R, t)}");
                    IconRow(ref y, info, "upgrade", $"Velocidad ×{Economy.Speed(R, Economy.SkillForTool(R, t)):0.00}");
                    IconRow(ref y, info, "lock", "No se vende en Steam");
                }
                else if (R.Item(bagItem) != null) IconRow(ref y, info, "roller", "Decoración para colocar en una habitación");
                else if (Bag.TryParseBlueprint(bagItem, out p, out t)) { IconRow(ref y, info, "hammer", "El constructor fabrica la herramienta con este plano"); IconRow(ref y, info, "market", "Se vende en el mercado de jugadores"); }
                else IconRow(ref y, info, "sack", "Material para construir, craftear y entregar encargos");

                // The value row appears only for a positive value.
                if (Bag.Value(R, bagItem) > 0) IconRow(ref y, info, "coins", $"Valor {Bag.Value(R, bagItem)} cookies");

                // Buttons sit 232 px above the card bottom, but always at least 10 px under the
                // last info row so they never overlap it.
                float py = Mathf.Max(y + 10f, area.yMax - 232f);
                Rect btn = new Rect(area.x + 22f, py, area.width - 44f, 50f);
                string who = cat2inst != null ? Collection.DisplayName(R, cat2inst) : null;
                if (con != null)
                {
                    if (KitButton(btn, Act("to_bar", "plus"), "A la barra", "Ponerlo en la barra de abajo (o arrástralo)", true, "ui_button_primary"))
                    {
                        // Slot choice: the item's existing slot, otherwise the first empty ""
                        // slot, otherwise the last slot. Hotbar ["a", "", "b"] picks slot 1. The
                        // Max only keeps -1 out before the next line replaces it.
                        int at = S.hotbar.IndexOf(bagItem) >= 0 ? S.hotbar.IndexOf(bagItem)
                                : Mathf.Max(0, S.hotbar.IndexOf(""));
                        if (S.hotbar.IndexOf(bagItem) < 0 && S.hotbar.IndexOf("") < 0) at = S.hotbar.Count - 1;
                        game.Backend.SetHotbarSlot(at, bagItem);
                        Toast(Bag.Name(R, bagItem) + " en la casilla " + (at + 1), "bag");
                    }
                    btn.y += 58f;
                    // The feeder button appears only for items Pantry.Holds accepts, and it moves
                    // the item's whole count.
                    if (Pantry.Holds(R, bagItem))
                    {
                        if (KitButton(btn, Act("to_feeder", "feed"), "A los comederos", "Llenar los comederos con todo lo que tengas", true, "ui_button"))
                            Toast(game.Backend.MoveToPantry(bagItem, Bag.Count(S, bagItem)).message, "pot");
                        btn.y += 58f;
                    }
                    if (con.kind == ConsumableKind.Cleanser)
                    {
                        if (KitButton(btn, Act("use", "house"), "Servir en la casa", null, true, "ui_button"))
                            Toast(game.Backend.UseConsumable(bagItem).message, "house");
                    }
                    else if (KitButton(btn, Act("give_cat", "pet"), who != null ? "Dar a " + who : "Dar a un gato", who == null ? "Elige antes un gato de la casa" : null, who != null, "ui_button"))
                    {
                        // This button is enabled only when who is set, and who is derived from
                        // cat2inst.
                        Toast(game.Backend.UseConsumable(bagItem, cat2inst.id).message, "pet");
                    }
                }
                else if (Bag.TryParseTool(bagItem, out p, out t))
                {
                    // Equip follows the same rule: the button is enabled only with a selected cat,
                    // whose id is passed to EquipTool.
                    if (KitButton(btn, Act("equip", "tools"), who != null ? "Equipar a " + who : "Equipar", who == null ? "Elige antes un gato (casa o libro)" : null, who != null, "ui_button_primary"))
                        Toast(game.Backend.EquipTool(cat2inst.id, bagItem).message, "tools");
                }
                else if (R.Item(bagItem) != null)
                {
                    // Placing closes the window, sets the decor category from the item's kind and
                    // sets DecorDefId before entering decor mode.
                    if (KitButton(btn, Act("place", "roller"), "Colocar", "Elegir dónde ponerlo en la casa", true, "ui_button_primary"))
                    { Window = HudWindow.None; decorCategory = R.Item(bagItem).kind.ToString(); game.Interaction.DecorDefId = bagItem; game.Interaction.SetMode(Mode.Decor); }
                }
            }
        }

        /// <summary>The action icon for an id, or the fallback when there is none.</summary>
        string Act(string id, string fallback) => HasIcon("act_" + id) ? "act_" + id : fallback;

        /// <summary>A row with an icon and wrapped text; moves y below it.</summary>
        void IconRow(ref float y, Rect d, string icon, string text, Color? color = null)
        {
            // Text is indented 38 px whether or not the icon exists, so rows stay aligned.
            if (HasIcon(icon)) DrawIcon(new Rect(d.x, y, 28f, 28f), icon);
            var txt = new GUIStyle(kitText) { fontSize = 17, wordWrap = true };
            if (color != null) txt.normal.textColor = color.Value;
            // Row height is the wrapped text height at width minus 40 px, but never less than the
            // 28 px icon.
            float h = Mathf.Max(28f, txt.CalcHeight(new GUIContent(text), d.width - 40f));
            GUI.Label(new Rect(d.x + 38f, y, d.width - 40f, h), text, txt);
            // The caller's y moves past the row plus an 8 px gap, so consecutive IconRow calls
            // stack.
            y += h + 8f;
        }
    }
}
