/*
 * Draws the immediate-mode HUD pieces for the market and friends windows, plus the small shared
 * widgets they are built from: icon buttons, value chips, badges, bars and the tooltip card. Every
 * widget adds its rect to uiRects and, when hovered, writes its hover text into the shared tip
 * field; Tooltip draws that text once per Repaint and then clears it, so it has to run after every
 * widget that sets tip. MarketWindow draws the tab strip and the kind filter, then passes the
 * remaining area to MarketBuy, MarketSell or MarketMine. Those three lay out their tiles through
 * MarketGrid, which shares one scroll position that is reset on every tab or filter change.
 * Actions go through game.Backend, and the message each call returns is shown with Toast.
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
        // Botón de icono (la X, +/-): camafeo azul con el icono dentro;
        // si no está activo, en blanco suave, con su mensaje al ratón.
        bool IconButton(Rect r, string id, string tooltip, bool on = false, bool enabled = true)
        {
            // The rect is registered before any drawing, so it is counted even when the button is
            // disabled.
            uiRects.Add(r);
            var was = GUI.enabled;
            GUI.enabled = was && enabled;
            // The previous GUI.enabled is saved and put back afterwards, so disabling this one
            // button never leaks into the widgets drawn after it.
            var pushed = GUI.Button(r, GUIContent.none, on ? paperOn : paperButton);
            // The icon is inset by 14% of the height on each side: a 46×46 button gets about 6.4
            // px of padding and a 33 px icon.
            var pad = r.height * 0.14f;
            DrawIcon(new Rect(r.x + pad, r.y + pad, r.width - 2 * pad, r.height - 2 * pad), id, enabled ? (Color?)null : new Color(1, 1, 1, 0.35f));
            GUI.enabled = was;
            // Hover text is set even when the button is disabled, so the reason still shows.
            if (r.Contains(Event.current.mousePosition)) tip = tooltip;
            // The click only counts when the button is enabled, as a second guard beside
            // GUI.enabled.
            return pushed && enabled;
        }

        // Un camafeo de valor (icono, mancha y texto), sin botón; devuelve true al hacer clic encima
        bool IconValue(Rect r, string id, string text, string tooltip, Color? mark = null)
        {
            uiRects.Add(r);
            GUI.Box(r, GUIContent.none, paperTag);              // camafeo “papel pegado” del juego
            // The icon is a square as tall as the chip minus 12 px. A 46 px chip gets a 34 px icon
            // at x+8, and the text starts at x+50.
            var iconS = r.height - 12;           // el icono mide el alto del valor (menos el margen) y queda a la izquierda; el número va a su derecha
            DrawIcon(new Rect(r.x + 8, r.y + 6, iconS, iconS), id);
            // The optional mark is a 12 px dot, round because its corner radius of 6 is half its
            // size, and it sits at the icon's lower right corner.
            if (mark.HasValue) GUI.DrawTexture(new Rect(r.x + 4 + iconS, r.y + r.height - 18, 12, 12), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, true, 0, mark.Value, 0, 6);
            if (!string.IsNullOrEmpty(text)) GUI.Label(new Rect(r.x + iconS + 16, r.y, r.width - iconS - 20, r.height), text, number);
            var over = r.Contains(Event.current.mousePosition);
            if (over) tip = tooltip;
            // The && chain short-circuits, so Use() consumes the event only on a left mouse-down
            // over the chip. Widgets handled later then do not see the same click.
            return over && Event.current.type == EventType.MouseDown && Event.current.button == 0 && Use();
        }

        /// <summary>
        /// Consumes the current event and returns true, so the call can close a boolean &amp;&amp;
        /// chain.
        /// </summary>
        static bool Use() { Event.current.Use(); return true; }

        // Globo de notificación: redondel con borde y relleno de color, con el número centrado
        void Badge(Rect r, int count, Color colour)
        {
            // A count of zero or less draws nothing at all.
            if (count <= 0) return;
            // A 26×26 circle (radius 13) hangs 6 px above and 4 px beyond the rect's top-right
            // corner.
            var b = new Rect(r.xMax - 22, r.y - 6, 26, 26);
            GUI.DrawTexture(b, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, colour, 0, 13);          // el relleno del color del aviso
            GUI.DrawTexture(b, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Ink, 2, 13);           // borde tinta
            // Counts above 99 are shown as 99 so the number fits inside the circle.
            GUI.Label(b, count > 99 ? "99" : count.ToString(),
                new GUIStyle(numberSmall) { fontSize = 13, alignment = TextAnchor.MiddleCenter, normal = { textColor = Color.white } });
        }

        // Barra de papel: riel con su marco tinta y el relleno de color por dentro, con los extremos redondeados
        void PaperBar(Rect r, float fill, Color colour)
        {
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, new Color(0.93f, 0.89f, 0.8f), 0, r.height * 0.5f);  // el hueco del riel (papel cálido)
            // The fill is clamped to 0..1 and skipped below 1%, because a sliver that thin cannot
            // show the rounded ends. Fill 0.5 on a 200 px bar draws 100 px.
            if (fill > 0.01f) GUI.DrawTexture(new Rect(r.x, r.y, r.width * Mathf.Clamp01(fill), r.height), Texture2D.whiteTexture,
                ScaleMode.StretchToFill, true, 0, colour, 0, r.height * 0.5f);
            // The ink frame is drawn last so it covers the edge of the fill. The radius of half
            // the height makes the ends round.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0, Ink, 1.6f, r.height * 0.5f);                // el marco
        }

        // El cartón de texto: una tarjetilla junto al puntero, del tamaño de su texto (como mucho 420 de ancho), que no se sale de la ventana
        void Tooltip()
        {
            // Only Repaint draws the card. On other events a pending tip is kept, so text set
            // while handling input survives until the repaint. A Repaint with no tip still clears
            // the field.
            if (string.IsNullOrEmpty(tip) || Event.current.type != EventType.Repaint) { if (Event.current.type == EventType.Repaint) tip = null; return; }
            var at = Event.current.mousePosition;
            // The card takes the text's natural width plus 4 px, capped at 420. Longer text wraps,
            // and CalcHeight measures its height at that width.
            var w = Mathf.Min(420, tipStyle.CalcSize(new GUIContent(tip)).x + 4);
            var h = tipStyle.CalcHeight(new GUIContent(tip), w);
            // The card sits 18 px right of and below the cursor, pulled back so it stays at least
            // 8 px inside the right and bottom edges (vw, vh).
            GUI.Box(new Rect(Mathf.Min(at.x + 18, vw - w - 8), Mathf.Min(at.y + 18, vh - h - 8), w, h), tip, tipStyle);
            // Clearing after each draw means a tip shows only while some widget keeps setting it
            // on every frame.
            tip = null;
        }

        // --- mercado: comprar anuncios de otras tiendas, vender lo que tienes y ver tus anuncios ---
        static string Pct(double f) => (f >= 1 ? "+" : "") + ((f - 1) * 100).ToString("0") + "%";

        // 0 todo, 1 materiales, 2 consumibles, 3 herramientas, 4 lo que no se negocia
        int MarketKind(string key) => R.Material(key) != null ? 1 : R.Consumable(key) != null ? 2
            : key.StartsWith("tool_") ? 3 : 4;
        /// <summary>
        /// Filter 0 shows every key. Any other filter index must equal the kind from MarketKind,
        /// where the order of checks means a material key counts as 1 even if it starts with
        /// "tool_".
        /// </summary>
        bool MarketShows(string key) => marketFilter == 0 || MarketKind(key) == marketFilter;

        static int VsMarket(int price, int market) => price < market ? -1 : price > market ? 1 : 0;   // -1 más barato que el mercado, 1 más caro, 0 igual

        void MarketWindow(Rect r)
        {
            const float tab = 220;
            // The three 220 px tabs and their two 14 px gaps make 688 px, centred in the window. A
            // 1000 px window starts them 156 px in.
            var l = r.x + (r.width - (3 * tab + 28)) * 0.5f;
            Anchor("market.tabs", new Rect(l, r.y - 6, 3 * tab + 28, 70));     // las pestañas (comprar/vender/mis anuncios), con su badge de notificaciones
            Anchor("market.sell", new Rect(l + tab + 14, r.y - 6, tab, 70));   // la pestaña de vender, por separado
            // Only the third tab (index 2) carries a badge, the count of the player's own
            // listings. Choosing a different tab resets the shared grid scroll.
            for (var i = 0; i < MarketTabs.Length; i++)
                if (TopTab(new Rect(l + i * (tab + 14), r.y - 6, tab, 70), HasIcon(MarketTabs[i].kit) ? MarketTabs[i].kit : MarketTabs[i].text, MarketTabs[i].popup, marketTab == i, i == 2 ? S.market.mine.Count : 0) && marketTab != i)
                { marketTab = i; marketScroll = Vector2.zero; }

            var y = r.y + 76;
            if (marketTab < 2)   // Comprar y Vender comparten el filtro por tipo de pieza
            {
                const float fw = 132;
                // The filter row is centred the same way: n buttons of 132 px with 12 px gaps
                // between them.
                var fl = r.x + (r.width - (MarketFilters.Length * fw + (MarketFilters.Length - 1) * 12)) * 0.5f;
                for (var i = 0; i < MarketFilters.Length; i++)
                {
                    var f = new Rect(fl + i * (fw + 12), y, fw, 50);
                    var on = marketFilter == i;
                    // When the "ui_price" frame is not drawn, KitFrame returns false and a plain
                    // paper box is drawn instead.
                    if (!KitFrame(f, "ui_price", on ? new Color(1, 0.82f, 0.42f) : (Color?)null))
                        GUI.Box(f, GUIContent.none, on ? paperOn : paperButton);
                    DrawIcon(new Rect(f.center.x - 20, f.y + 5, TailHalf, TailHalf), HasIcon(MarketFilters[i].kit) ? MarketFilters[i].kit : MarketFilters[i].text);
                    if (f.Contains(Event.current.mousePosition)) tip = MarketFilters[i].popup;
                    // An invisible button over the whole cell takes the click. Picking a new
                    // filter resets the scroll so the shorter list does not open part-way down.
                    if (GUI.Button(f, GUIContent.none, GUIStyle.none) && !on)
                    { marketFilter = i; marketScroll = Vector2.zero; }
                }
                if (marketTab == 0)   // comprar: el reloj de cuándo llegan anuncios nuevos, a la derecha de los filtros
                {
                    var rf = new Rect(r.xMax - 110, y + 8, 100, 34);
                    Anchor("market.clock", rf);
                    // The value is the market's next refresh time minus the current game hours, so
                    // it counts down as game time passes.
                    PriceChip(rf, "clock", (S.market.nextRefreshAt - S.gameHours).ToString("0.0") + " h", 0);
                    if (rf.Contains(Event.current.mousePosition))
                        tip = "Anuncios nuevos en " + (S.market.nextRefreshAt - S.gameHours).ToString("0.0") + " h (bots en el greybox)";
                }
                // 62 = the 50 px filter row plus a 12 px gap. On the third tab there is no filter
                // row, so the content starts right under the tabs.
                y += 62;
            }

            var area = new Rect(r.x, y, r.width, r.yMax - y);
            switch (marketTab)
            {
                case 0: MarketBuy(area); break;
                case 1: MarketSell(area); break;
                default: MarketMine(area); break;
            }
        }

        void MarketBuy(Rect area)
        {
            // The list is built again every frame from the current offers, so grid indexes stay
            // valid only within this one draw.
            var offers = S.market.offers.Where(l => MarketShows(l.item)).ToList();
            // under = 52 reserves room below each tile for the 46 px buy button plus its 6 px gap.
            MarketGrid(area, offers.Count, 52, (i, t) =>
            {
                var o = offers[i];
                var ourPrice = Market.Price(R, S, o.item);
                var total = o.qty * o.unitPrice;
                CountMark(new Rect(t.x + 10, t.y + 6, 70, 30), o.qty);   // la cantidad del anuncio
                var ring = new Rect(t.xMax - 44, t.y + 6, 38, 38);       // el anillo y dentro el avatar del vendedor, si están los iconos
                if (HasIcon("ui_avatar_ring")) { DrawIcon(new Rect(ring.x + 6, ring.y + 6, 26, 26), "cat"); DrawIcon(ring, "ui_avatar_ring"); }
                if (ring.Contains(Event.current.mousePosition)) tip = "Lo vende " + o.seller;   // el vendedor al tocar el avatar
                DrawIcon(new Rect(t.x + 30, t.y + 32, t.width - 60, t.height - DockS), ItemIconId(o.item));
                // The chip is marked against the current market price: -1 when the offer is
                // cheaper, 1 when it is dearer.
                PriceChip(new Rect(t.x + 22, t.yMax - 42, t.width - 44, 32), "cookie", o.unitPrice.ToString("N0"), VsMarket(o.unitPrice, ourPrice));
                // The general tile tip skips the avatar ring, so the seller text set just before
                // it is not overwritten.
                if (t.Contains(Event.current.mousePosition) && !ring.Contains(Event.current.mousePosition))
                    tip = Bag.Name(R, o.item) + " ×" + o.qty + " · " + o.unitPrice + " c/u (mercado " + ourPrice + ")";

                var buyR = new Rect(t.x, t.yMax + 6, t.width, 46);
                // The buy button is enabled only when the player has at least qty × unitPrice
                // cookies. For example, 3 at 40 needs 120.
                if (CartWide(buyR, total.ToString("N0"), "Comprar " + Bag.Name(R, o.item) + " ×" + o.qty + " por " + total.ToString(), S.cookies >= total))
                    Toast(game.Backend.MarketBuy(o.id).message, icon: ItemIconId(o.item));   // el aviso lleva la imagen de la pieza comprada
            });
        }

        void MarketSell(Rect area)
        {
            // Only items held in positive amounts, tradeable and passing the filter are listed,
            // ordered by kind and then by display name.
            var items = S.inventory.Where(kv => kv.Value > 0 && Market.Tradeable(R, kv.Key) && MarketShows(kv.Key)).OrderBy(kv => MarketKind(kv.Key)).ThenBy(kv => Bag.Name(R, kv.Key)).ToList();
            // The grid leaves 350 px on the right: the 330 px listing panel plus a 20 px gap.
            var listR = new Rect(area.x, area.y, area.width - 330 - 20, area.height);    // a la derecha queda el hueco del panel de anuncio
            MarketGrid(listR, items.Count, 0, (i, t) =>
            {
                var kv = items[i];
                var selected = sellItem == kv.Key;                       // la pieza elegida, resaltada
                if (selected) PieceTile(t, true);
                NumberBadge(new Rect(t.xMax - TailHalf, t.y + 6, 34, 34), kv.Value);   // las piezas que tienes
                DrawIcon(new Rect(t.x + 30, t.y + 26, t.width - 60, t.height - 72), ItemIconId(kv.Key));
                PriceChip(new Rect(t.x + 22, t.yMax - 42, t.width - 44, 32), "cookie", Market.Price(R, S, kv.Key).ToString("N0"));   // el precio de mercado
                if (t.Contains(Event.current.mousePosition)) tip = Bag.Name(R, kv.Key) + " ×" + kv.Value + " · " +
                    "mercado " + Market.Price(R, S, kv.Key);
                // Choosing a new item resets the quantity to 1 and the asking price to the current
                // market price.
                if (GUI.Button(t, GUIContent.none, GUIStyle.none) && !selected)
                { sellItem = kv.Key; sellQty = 1; sellPrice = Market.Price(R, S, kv.Key); }
            }, tile: 150);
            var p = new Rect(area.xMax - 330, area.y, 330, Mathf.Min(area.height, 420));    // el panel de anuncio
            KitFrame(p, "ui_card");

            // With nothing chosen, or the chosen item no longer in the bag, the panel shows only a
            // faded placeholder icon.
            if (sellItem == null || Bag.Count(S, sellItem) <= 0)
            {
                if (HasIcon("mk_sell")) DrawIcon(new Rect(p.center.x - 60, p.center.y - 60, 120, 120), "mk_sell", new Color(1, 1, 1, 0.35f));
                if (p.Contains(Event.current.mousePosition)) tip = "Elige qué vender";
                return;
            }
            var have = Bag.Count(S, sellItem);
            var low = Market.MinPrice(R, sellItem);
            var high = Market.MaxPrice(R, sellItem);
            var market = Market.Price(R, S, sellItem);       // lo que vale ahora (la demanda lo sube o lo baja)
            // Both values are clamped on every frame, so a stale quantity after the stock drops,
            // or a price outside the allowed range, is pulled back before it is drawn or
            // published.
            sellQty = Mathf.Clamp(sellQty, 1, have);
            sellPrice = Mathf.Clamp(sellPrice, low, high);
            var pic = new Rect(p.center.x - 60, p.y + 18, 120, 120);
            DrawIcon(pic, ItemIconId(sellItem));
            if (pic.Contains(Event.current.mousePosition)) tip = Bag.Name(R, sellItem) + " · valor base " + Market.BaseValue(R, sellItem) +
                " · mercado " + market + " (" + Pct(Market.Factor(S, sellItem)) + ")";

            var iy = pic.yMax + 14;
            // cantidad: uno menos / uno más, hasta lo que tienes
            if (IconButton(new Rect(p.x + 24, iy, 46, 46), "minus", "Uno menos", enabled: sellQty > 1)) sellQty--;
            GUI.Label(new Rect(p.x + 76, iy, p.width - 152, 46), "×" + sellQty,
                new GUIStyle(kitText) { fontSize = 24, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter });
            if (IconButton(new Rect(p.xMax - 70, iy, 46, 46), "plus", "Uno más (tienes " + have + ")", enabled: sellQty < have)) sellQty++;
            iy += 58;

            // precio: más barato o más caro en pasos del 5% del mercado, entre el mínimo y el máximo
            var step = Mathf.Max(1, Mathf.RoundToInt(market * 0.05f));
            // The price step is 5% of the market price, rounded, and at least 1. Market 200 gives
            // a step of 10; market 10 gives 0.5, which rounds to 0, so the step becomes 1. Each
            // press is clamped to the min/max range.
            if (IconButton(new Rect(p.x + 24, iy, 46, 46), "minus", "Más barato: se vende antes", enabled: sellPrice > low)) sellPrice = Mathf.Max(low, sellPrice - step);
            var eff = new Rect(p.x + DockS, iy + 5, p.width - 156, 36);    // el precio por unidad, marcado frente al mercado
            PriceChip(eff, "cookie", sellPrice.ToString("N0"), VsMarket(sellPrice, market));
            // The hint bands are tied to the market price: at or below it sells soon, up to 1.4×
            // waits a while, and above that is slow. With market 100, a price of 140 gets the
            // middle band and 141 the last.
            if (eff.Contains(Event.current.mousePosition)) tip = "Precio por unidad (mercado " + market + ", de " + low + " a " + high + "): " +
                (sellPrice <= market ? "se venderá pronto" : sellPrice <= market * 1.4f ? "tardará un poco" : "tardará, está caro");
            if (IconButton(new Rect(p.xMax - 70, iy, 46, 46), "plus", "Más caro: tarda más en venderse", enabled: sellPrice < high)) sellPrice = Mathf.Min(high, sellPrice + step);
            iy += 62;

            // publicar el anuncio: el botón primario con el total
            if (KitButton(new Rect(p.x + 24, iy, p.width - 48, 56), HasIcon("mk_sell") ? "mk_sell" : "sell", (sellQty * sellPrice).ToString("N0"),
                "Publicar el anuncio: " + Bag.Name(R, sellItem) + " ×" + sellQty + " a " + sellPrice + " c/u, sin comisión", primary: true))
                Toast(game.Backend.MarketList(sellItem, sellQty, sellPrice).message, icon: ItemIconId(sellItem));
        }

        void MarketMine(Rect area)
        {
            var sold = new Rect(area.xMax - 120, area.y - 2, 110, 34);   // los vendidos hasta ahora
            // The sold count is drawn above the grid, which is why the grid below starts 40 px
            // lower.
            PriceChip(sold, "check", S.market.sold.ToString(), 0);
            if (sold.Contains(Event.current.mousePosition)) tip = "Vendidos hasta ahora: " + S.market.sold;
            var mine = S.market.mine.ToList();
            // With no listings, a faded icon is drawn and MarketGrid is never called, so no scroll
            // area is set up.
            if (mine.Count == 0) { if (HasIcon("mk_mine")) DrawIcon(new Rect(area.center.x - 70, area.y + 60, 140, 140), "mk_mine", new Color(1, 1, 1, 0.35f)); return; }
            MarketGrid(new Rect(area.x, area.y + 40, area.width, area.height - 40), mine.Count, 0, (i, t) =>
            {
                var o = mine[i];
                var ourPrice = Market.Price(R, S, o.item);
                CountMark(new Rect(t.x + 10, t.y + 6, 70, 30), o.qty);   // la cantidad; la X para retirarlo queda en la esquina de la derecha
                // The close button sits in the tile's top-right corner. The tip below checks the
                // same rect, so the close button's own tip wins there.
                if (IconButton(new Rect(t.xMax - 40, t.y + 6, 34, 34), "act_close", "Retirar el anuncio")) Toast(game.Backend.MarketCancel(o.id).message);
                DrawIcon(new Rect(t.x + 30, t.y + 34, t.width - 60, t.height - 104), ItemIconId(o.item));
                PriceChip(new Rect(t.x + 22, t.yMax - 76, t.width - 44, 32), "cookie", o.unitPrice.ToString("N0"), VsMarket(o.unitPrice, ourPrice));
                // The age is the current game hours minus the time the listing was posted.
                PriceChip(new Rect(t.x + 34, t.yMax - 40, t.width - 68, 30), "clock", (S.gameHours - o.listedAt).ToString("0.0") + " h");
                if (t.Contains(Event.current.mousePosition) && !new Rect(t.xMax - 40, t.y + 6, 34, 34).Contains(Event.current.mousePosition))
                    tip = Bag.Name(R, o.item) + " ×" + o.qty + " · " + o.unitPrice + " c/u (mercado " + ourPrice + ") · publicado hace " + (S.gameHours - o.listedAt).ToString("0.0") + " h";
            }, tile: 190);
        }

        void MarketGrid(Rect area, int count, float under, Action<int, Rect> draw, float tile = 170)
        {
            // The 22 px are kept for the scrollbar, and 16 is added back because the last column
            // has no trailing gap. Width 900 with 170 px tiles gives (900−6)/186 ≈ 4.8, so 4
            // columns, and never fewer than 1.
            var cols = Mathf.Max(1, (int)((area.width - 22 + 16) / (tile + 16)));
            var rows = Mathf.CeilToInt(count / (float)cols);
            // A cell is the tile plus any space below it (under + 6). Rows are 16 px apart.
            var cell = tile + (under > 0 ? under + 6 : 0);
            uiRects.Add(area);
            // The first tile is anchored in window coordinates, shifted by the scroll so it tracks
            // the visible tile.
            if (count > 0) Anchor("market.first", new Rect(area.x, area.y - marketScroll.y, tile, tile));   // el primer tile, registrado por su nombre; se mueve con el scroll
            // The wheel is handled by hand at 30 px per delta unit, and the event is consumed so
            // nothing else scrolls at the same time.
            if (area.Contains(Event.current.mousePosition) && Event.current.type == EventType.ScrollWheel) { marketScroll.y += Event.current.delta.y * 30; Event.current.Use(); }
            // The content is at least as tall as the view, so a short list cannot scroll.
            marketScroll = GUI.BeginScrollView(area, marketScroll, new Rect(0, 0, area.width - 22, Mathf.Max(area.height, rows * (cell + 16))));
            for (var i = 0; i < count; i++)
            {
                // Tiles fill row by row, in coordinates local to the scroll view. Index 5 with 4
                // columns lands at column 1, row 1.
                var t = new Rect((i % cols) * (tile + 16), (i / cols) * (cell + 16), tile, tile);
                // The plain tile is drawn first, so the callback draws on top of it.
                PieceTile(t);
                draw(i, t);
            }
            GUI.EndScrollView();
        }

        // --- amigos: los amigos de Steam simulados (visitar, regalar, ayudar, sabotearlos) y la petición de ayuda ---
        void FriendsWindow(Rect r)
        {
            GUI.Label(new Rect(r.x, r.y, r.width, 22), "Amigos de Steam (simulados en el greybox). La mafia de Rallefens entrega los regalos y la ayuda, y hace los sabotajes.", small);
            var y = r.y + 30;
            var today = Friends.Day(S);
            foreach (var f in S.friends)
            {
                GUI.Box(new Rect(r.x, y, 760, 96), GUIContent.none);
                // A non-null shield text is added to the friend's line in blue.
                var shield = Friends.Shield(R, S, f);
                GUI.Label(new Rect(r.x + 10, y + 6, 740, 24), $"<b>{f.name}</b> · nivel {f.level} · {(f.awaySince != -1 ? "fuera" : "en línea")}" +
                          (shield != null ? " · <color=#2e6fa8>" + shield + "</color>" : ""), rich);
                var bx = r.x + 10; var by = y + 34;
                if (GUI.Button(new Rect(bx, by, 140, 30), "Visitar", smallButton)) game.Visit(f.id);
                bx += 146;
                // Each action button sets GUI.enabled from its own check and resets it to true
                // afterwards, so one friend's state never greys out the next widget.
                GUI.enabled = Friends.CanGift(R, S, f, R.social.giftMaxCookies).ok;
                if (GUI.Button(new Rect(bx, by, 170, 30), f.lastGiftDay == today ? "Regalo enviado hoy" : $"Regalar {R.social.giftMaxCookies} cookies", smallButton))
                    Toast(game.Backend.GiftFriend(f.id, R.social.giftMaxCookies).message);
                GUI.enabled = true; bx += 176;
                // ayuda: el material del que más tienes
                var helpItem = S.inventory.Where(kv => kv.Value > 0 && R.Material(kv.Key) != null).OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault();
                var amount = helpItem != null ? Mathf.Min(R.social.helpMaxItems, Bag.Count(S, helpItem)) : 0;
                GUI.enabled = helpItem != null && Friends.CanHelp(R, S, f, helpItem, amount).ok;
                if (GUI.Button(new Rect(bx, by, 200, 30), f.lastHelpDay == today ? "Ayuda enviada hoy" : helpItem != null ? $"Ayudar: {amount} {Bag.Name(R, helpItem)}" : "Ayudar", smallButton))
                    Toast(game.Backend.HelpFriend(f.id, helpItem, amount).message);
                GUI.enabled = true; bx += 206;
                var canSab = Friends.CanSabotage(R, S, f);
                GUI.enabled = canSab.ok;
                if (GUI.Button(new Rect(bx, by, 200, 30), canSab.ok ? $"Sabotear ({R.social.sabotageCookies} cookies)" : "Sabotear", smallButton))
                {
                    var res = game.Backend.StartSabotage(f.id);
                    Toast(res.message);
                    // The window switches to the sabotage view only when the backend accepts the
                    // start.
                    if (res.ok) Window = HudWindow.Sabotage;
                }
                GUI.enabled = true;
                // When sabotage is not allowed, the reason from the check is shown under the
                // buttons.
                if (!canSab.ok) GUI.Label(new Rect(r.x + 10, y + 68, 740, 22), "<color=#8a7f86>Sabotaje: " + canSab.reason + "</color>", rich);
                y += 102;
            }
            // petición de ayuda, a la derecha de los amigos
            {
                var hx = r.x + 780; var top = r.y + 30;
                GUI.Label(new Rect(hx, top, r.width - 780, 24), "Pedir ayuda", bold);
                // Candidates are the items in open order lines that the player holds none of,
                // without duplicates and at most four. If there are none, three fixed keys are
                // offered instead.
                var wanted = S.orders.SelectMany(o => o.lines).Select(l => l.item).Where(k => Bag.Count(S, k) == 0).Distinct().Take(4).ToList();
                if (wanted.Count == 0) wanted = new List<string> { "plank", "brick", "beam" };
                var ly = top + 26;
                foreach (var key in wanted)
                {
                    // The toggles choose the helpItem named outside the friend loop, not the
                    // per-friend material. Clicking the chosen entry again leaves it chosen.
                    if (GUI.Toggle(new Rect(hx, ly, r.width - 780, 28), helpItem == key, Bag.Name(R, key), smallButton)) helpItem = key;
                    ly += 32;
                }
                // A request can be sent only when an item is chosen and no request is pending.
                // While one is pending, the button names the awaited item.
                GUI.enabled = helpItem != null && S.helpRequest == null;
                if (GUI.Button(new Rect(hx, ly, r.width - 780, 32), S.helpRequest != null ? "Esperando: " + Bag.Name(R, S.helpRequest) : "Pedir a mis amigos", button))
                    Toast(game.Backend.AskHelp(helpItem).message);
                GUI.enabled = true;
                ly += 44;
                GUI.Label(new Rect(hx, ly, r.width - 780, 24), "Novedades", bold);
                ly += 26;
                // Each log line is 40 px high. The content is 20 px narrower than the view,
                // leaving room for the scrollbar.
                friendsScroll = GUI.BeginScrollView(new Rect(hx, ly, r.width - 780, r.yMax - ly), friendsScroll, new Rect(0, 0, r.width - 800, S.socialLog.Count * 40));
                for (var i = 0; i < S.socialLog.Count; i++) GUI.Label(new Rect(0, i * 40, r.width - 780 - 24, 38), "· " + S.socialLog[i], small);
                GUI.EndScrollView();
            }
        }
    }
}
