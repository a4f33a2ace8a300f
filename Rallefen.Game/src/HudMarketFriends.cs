/*
 * Draws the market and friends parts of the HUD with Unity's immediate-mode GUI, rebuilt every
 * frame from the player state S and the rules R. The purchase popup works on the listing held in
 * marketPurchase and buys it one of two ways: online listings go through game.Online
 * asynchronously, guarded by the buying flag, and neighbourhood listings go through game.Backend
 * synchronously. The sell tab and the own-listings tab lay out their tiles through MarketGrid,
 * which owns the shared marketScroll and sets closeClip only while it draws. Fields such as
 * buyUnits, sellItem, sellQty and sellPrice persist between frames and are clamped again before
 * each use. The friends screen scales a fixed mock layout and picks avatars from a stable hash of
 * a name.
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
        /// <summary>
        /// Ventana de compra de un anuncio del mercado. Sirve tanto para el
        /// mercado del barrio como para el mercado de jugadores en línea.
        /// </summary>
        private void MarketPurchasePopup()
        {
            Listing listing = marketPurchase;
            // The refresh is skipped while buying is set, so the listing stays fixed until the
            // purchase callback runs. If no current offer has the same serverId, the old copy is
            // kept.
            if (listing.serverId > 0 && !buying)
            {
                // el anuncio en línea se sustituye por la copia más reciente
                listing = game.Online?.MarketOffers.FirstOrDefault(offer => offer.serverId == listing.serverId) ?? listing;
            }
            // Writing the refreshed copy back means the next frame and the purchase callback both
            // see it.
            marketPurchase = listing;
            // A listing is available only if its quantity is positive and it is still in its own
            // list. For an online listing that list is game.Online's offers, and the check is
            // false when there is no online session. For a neighbourhood listing it is
            // S.market.offers.
            bool available = listing.qty > 0 && (listing.serverId > 0
                ? game.Online != null && game.Online.MarketOffers.Contains(listing)
                : S.market.offers.Contains(listing));

            Rect panel = WindowPanel(new Rect(vw * 0.5f - 210f, vh * 0.5f - 220f, 420f, 440f));
            // Clearing marketPurchase ends the purchase. The method then returns, so nothing else
            // is drawn this frame.
            if (CloseButton(new Rect(panel.xMax - 58f, panel.y + 38f, 42f, 42f), "Cerrar (Esc)"))
            {
                marketPurchase = null;
                return;
            }
            GUI.Label(new Rect(panel.x + 24f, panel.y + 38f, panel.width - 90f, 36f), "Comprar", title);
            DrawIcon(new Rect(panel.center.x - 60f, panel.y + 84f, 120f, 120f), ItemIconId(listing.item), null);
            GUI.Label(new Rect(panel.x + 24f, panel.y + 204f, panel.width - 48f, 30f), Bag.Name(R, listing.item),
                KitLabel(18, BoldFont, TextAnchor.MiddleCenter, true, false));

            // The quantity is clamped to 1..qty every frame, so a value left over from another
            // listing is corrected. For example, buyUnits 8 with qty 5 becomes 5. With qty 0,
            // Max(1, 0) keeps the range at 1..1.
            buyUnits = Mathf.Clamp(buyUnits, 1, Mathf.Max(1, listing.qty));
            float row = panel.y + 242f;
            // The minus button is disabled while a purchase is pending or at one unit.
            if (IconButton(new Rect(panel.x + 26f, row, 44f, 44f), "minus", "Una unidad menos", false,
                    !buying && buyUnits > 1, Accent.Auto, false))
                buyUnits--;
            GUI.Label(new Rect(panel.x + 78f, row, 96f, 44f), buyUnits.ToString(),
                KitLabel(26, BoldFont, TextAnchor.MiddleCenter, true, false));
            // The plus button stops at listing.qty.
            if (IconButton(new Rect(panel.x + 182f, row, 44f, 44f), "plus", "Una unidad más", false,
                    !buying && buyUnits < listing.qty, Accent.Auto, false))
                buyUnits++;
            if (KitButton(new Rect(panel.x + 244f, row, 150f, 44f), null, "Máx", "Todas las unidades disponibles",
                    available && !buying, "ui_button"))
                buyUnits = listing.qty;

            // The product is computed in long so large orders cannot overflow int. For example,
            // 1,000 units at 3,000,000 each is 3,000,000,000, which is above the int limit.
            long total = (long)buyUnits * listing.unitPrice;
            // The total is formatted N0 with StationSpanish as the format provider.
            PriceChip(new Rect(panel.center.x - 110f, row + 54f, 220f, 42f), "cookie", total.ToString("N0", StationSpanish), 0, true);
            Anchor("market.buy.quantity", new Rect(panel.x + 78f, row, 96f, 44f));
            // An unavailable listing still shows its data but gets this notice, and both Máx and
            // Comprar are disabled.
            if (!available)
            {
                GUI.Label(new Rect(panel.x + 24f, row + 96f, panel.width - 48f, 24f), "Ese anuncio ya no está",
                    KitLabel(15, BoldFont, TextAnchor.MiddleCenter, true, false));
            }

            // The buy button is enabled only when the listing is available, nothing is pending,
            // and S.cookies covers the long total.
            if (KitButton(new Rect(panel.x + 26f, panel.yMax - 76f, panel.width - 52f, 56f), "act_cart",
                    buying ? "Comprando…" : "Comprar",
                    "Comprar " + buyUnits + " por " + total + " cookies",
                    available && !buying && S.cookies >= total, "ui_button_primary"))
            {
                if (listing.serverId > 0)
                {
                    // buying is set before the request starts. It disables the quantity controls
                    // and stops the listing refresh until the callback clears it.
                    buying = true;
                    // The callback gets null on success or an error text. On success the toast
                    // names the seller and the popup closes. On failure the warning toast shows
                    // the error and the popup stays open.
                    game.Online.BuyListing(listing, buyUnits, error =>
                    {
                        buying = false;
                        Toast(error ?? "Comprado a " + listing.seller + ": llega en un momento",
                            error == null ? ItemIconId(listing.item) : "warning");
                        if (error == null)
                            marketPurchase = null;
                    });
                    // Returns so the online path never falls through to the backend purchase
                    // below.
                    return;
                }
                // Neighbourhood listings are bought by id in one call. The message is shown in
                // every case, and the popup closes only when result.ok.
                OpResult result = game.Backend.BuyListing(listing.id, buyUnits);
                Toast(result.message, ItemIconId(listing.item));
                if (result.ok)
                    marketPurchase = null;
            }
        }

        /// <summary>
        /// Returns false and changes nothing unless the market window is current and a purchase
        /// popup is open. Otherwise it closes the popup and reports true.
        /// </summary>
        public bool CloseMarketPurchase()
        {
            if (Window != HudWindow.Market || marketPurchase == null)
                return false;
            marketPurchase = null;
            return true;
        }

        /// <summary>
        /// After calling DemoMarket, the given listing and unit count are set directly. The count
        /// is clamped to the listing's quantity when the popup is next drawn.
        /// </summary>
        public void DemoMarketPurchase(Listing listing, int units)
        {
            DemoMarket(0, null, 1, 0);
            marketPurchase = listing;
            buyUnits = units;
        }

        /// <summary>Pestaña de venta: inventario a la izquierda y ficha del anuncio a la derecha.</summary>
        private void MarketSell(Rect area)
        {
            // Sellable items are those with a positive count that Market.Tradeable and MarketShows
            // both accept. They are grouped by MarketKind and then sorted by display name.
            List<KeyValuePair<string, int>> items = S.inventory
                .Where(kv => kv.Value > 0 && Market.Tradeable(R, kv.Key) && MarketShows(kv.Key))
                .OrderBy(kv => MarketKind(kv.Key))
                .ThenBy(kv => Bag.Name(R, kv.Key))
                .ToList();

            // The grid leaves 330 px on the right for the listing card plus a 20 px gap.
            Rect grid = new Rect(area.x, area.y, area.width - 330f - 20f, area.height);
            MarketGrid(grid, items.Count, 0f, (i, tile) =>
            {
                KeyValuePair<string, int> item = items[i];
                // The selected item gets a second PieceTile call with its second flag set, drawn
                // over the plain tile MarketGrid already drew.
                bool selected = sellItem == item.Key;
                if (selected)
                    PieceTile(tile, true, false);
                NumberBadge(new Rect(tile.xMax - 40f, tile.y + 6f, 34f, 34f), item.Value);
                DrawIcon(new Rect(tile.x + 30f, tile.y + 26f, tile.width - 60f, tile.height - 72f), ItemIconId(item.Key), null);
                PriceChip(new Rect(tile.x + 22f, tile.yMax - 42f, tile.width - 44f, 32f), "cookie",
                    Market.Price(R, S, item.Key).ToString("N0"), 0, true);
                if (tile.Contains(HudMouse))
                    tip = Bag.Name(R, item.Key) + " ×" + item.Value + " · mercado " + Market.Price(R, S, item.Key);
                // The invisible button covers the whole tile. Picking a different item resets the
                // quantity to 1 and the price to the current market price. Clicking the already
                // selected item changes nothing, so earlier adjustments are kept.
                if (GUI.Button(tile, GUIContent.none, GUIStyle.none) && !selected)
                {
                    sellItem = item.Key;
                    sellQty = 1;
                    sellPrice = Market.Price(R, S, item.Key);
                }
            }, 150f);

            // The card's height is capped at 420 even when the area is taller.
            Rect card = new Rect(area.xMax - 330f, area.y, 330f, Mathf.Min(area.height, 420f));
            KitFrame(card, "ui_card", null, 0f);
            GUI.Label(new Rect(card.x + 18f, card.y + 8f, card.width - 36f, 30f), "Anuncios " + S.market.mine.Count + "/3",
                KitLabel(20, BoldFont, TextAnchor.MiddleCenter, true, false));

            // With nothing selected, or once the selected item is no longer owned, only a faded
            // placeholder is drawn and the method returns.
            if (sellItem == null || Bag.Count(S, sellItem) <= 0)
            {
                if (HasIcon("mk_sell"))
                    DrawIcon(new Rect(card.center.x - 60f, card.center.y - 60f, 120f, 120f), "mk_sell", new Color(1f, 1f, 1f, 0.35f));
                if (card.Contains(HudMouse))
                    tip = "Elige qué vender";
                return;
            }

            int owned = Bag.Count(S, sellItem);
            int minPrice = Market.MinPrice(R, sellItem);
            int maxPrice = Market.MaxPrice(R, sellItem);
            int marketPrice = Market.Price(R, S, sellItem);
            // The maximum quantity is the smallest of the owned count, 10 and
            // R.market.maxListingUnits. For example, owning 25 with a rule limit of 8 gives 8.
            int maxQty = Mathf.Min(owned, Mathf.Min(10, R.market.maxListingUnits));
            sellQty = Mathf.Clamp(sellQty, 1, maxQty);
            // The price is forced into the item's min..max range every frame, including right
            // after selection.
            sellPrice = Mathf.Clamp(sellPrice, minPrice, maxPrice);

            Rect icon = new Rect(card.center.x - 60f, card.y + 42f, 120f, 120f);
            DrawIcon(icon, ItemIconId(sellItem), null);
            if (icon.Contains(HudMouse))
            {
                tip = Bag.Name(R, sellItem) + " · valor base " + Market.BaseValue(R, sellItem) + " · mercado " + marketPrice
                    + " (" + Pct(Market.Factor(S, sellItem)) + ")";
            }

            float y = icon.yMax + 14f;
            if (IconButton(new Rect(card.x + 24f, y, 46f, 46f), "minus", "Uno menos", false, sellQty > 1, Accent.Auto, false))
                sellQty--;
            GUI.Label(new Rect(card.x + 76f, y, card.width - 152f, 46f), "×" + sellQty,
                new GUIStyle(kitText) { fontSize = 24, font = BoldFont, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter });
            if (IconButton(new Rect(card.xMax - 70f, y, 46f, 46f), "plus", "Uno más (máximo " + maxQty + ")", false,
                    sellQty < maxQty, Accent.Auto, false))
                sellQty++;

            y += 58f;
            // Each price step is 5% of the market price, rounded, with a floor of 1. A market
            // price of 200 gives steps of 10. A market price of 10 rounds to 0 and becomes 1.
            int step = Mathf.Max(1, Mathf.RoundToInt(marketPrice * 0.05f));
            // Lowering the price never goes below minPrice, even when the last step would
            // overshoot.
            if (IconButton(new Rect(card.x + 24f, y, 46f, 46f), "minus", "Más barato: se vende antes", false,
                    sellPrice > minPrice, Accent.Auto, false))
                sellPrice = Mathf.Max(minPrice, sellPrice - step);
            Rect price = new Rect(card.x + 78f, y + 5f, card.width - 156f, 36f);
            PriceChip(price, "cookie", sellPrice.ToString("N0"), VsMarket(sellPrice, marketPrice), true);
            if (price.Contains(HudMouse))
            {
                // The hint compares against market price. At or below it reads soon, up to 1.4×
                // reads a while, and above that reads expensive. For example, with market 100 a
                // price of 130 gives the middle text.
                tip = "Precio por unidad (mercado " + marketPrice + ", de " + minPrice + " a " + maxPrice + "): "
                    + (sellPrice <= marketPrice ? "se venderá pronto"
                        : sellPrice <= marketPrice * 1.4f ? "tardará un poco" : "tardará, está caro");
            }
            if (IconButton(new Rect(card.xMax - 70f, y, 46f, 46f), "plus", "Más caro: tarda más en venderse", false,
                    sellPrice < maxPrice, Accent.Auto, false))
                sellPrice = Mathf.Min(maxPrice, sellPrice + step);

            y += 62f;
            // Publishing is allowed while the player has fewer listings than the smaller of 3 and
            // R.market.maxPlayerListings. The label shows the int total sellQty × sellPrice.
            if (KitButton(new Rect(card.x + 24f, y, card.width - 48f, 56f), HasIcon("mk_sell") ? "mk_sell" : "sell",
                    (sellQty * sellPrice).ToString("N0"),
                    "Publicar el anuncio: " + Bag.Name(R, sellItem) + " ×" + sellQty + " a " + sellPrice + " c/u, sin comisión",
                    S.market.mine.Count < Mathf.Min(3, R.market.maxPlayerListings), "ui_button_primary"))
            {
                // Backend.MarketList makes the listing and only its message is shown. The
                // selection and the chosen quantity and price stay as they were.
                Toast(game.Backend.MarketList(sellItem, sellQty, sellPrice).message, ItemIconId(sellItem));
            }
        }

        /// <summary>Pestaña de anuncios propios: se pueden retirar mientras no estén pendientes.</summary>
        private void MarketMine(Rect area)
        {
            Rect soldChip = new Rect(area.xMax - 120f, area.y - 2f, 110f, 34f);
            PriceChip(soldChip, "check", S.market.sold.ToString(), 0, true);
            if (soldChip.Contains(HudMouse))
                tip = "Vendidos hasta ahora: " + S.market.sold;

            // The grid indexes this copy, so a cancel that changes S.market.mine during drawing
            // cannot shift the indices being read.
            List<Listing> mine = S.market.mine.ToList();
            if (mine.Count == 0)
            {
                if (HasIcon("mk_mine"))
                    DrawIcon(new Rect(area.center.x - 70f, area.y + 60f, 140f, 140f), "mk_mine", new Color(1f, 1f, 1f, 0.35f));
                return;
            }

            // The grid starts 40 px lower to leave room for the sold chip and uses 190 px tiles.
            MarketGrid(new Rect(area.x, area.y + 40f, area.width, area.height - 40f), mine.Count, 0f, (i, tile) =>
            {
                Listing listing = mine[i];
                int marketPrice = Market.Price(R, S, listing.item);
                CountMark(new Rect(tile.x + 10f, tile.y + 6f, 70f, 30f), listing.qty);

                Rect cancel = new Rect(tile.xMax - 40f, tile.y + 6f, 34f, 34f);
                // GUI.enabled is switched off only around the cancel button for pending listings,
                // then restored to its earlier value, so an outer disabled state is kept.
                bool wasEnabled = GUI.enabled;
                GUI.enabled = wasEnabled && !listing.pending;
                bool cancelled = CloseButton(cancel, "Retirar el anuncio");
                GUI.enabled = wasEnabled;
                if (cancelled)
                    Toast(game.Backend.MarketCancel(listing.id).message, null);

                Rect badge = new Rect(tile.x + 8f, tile.y + 40f, 30f, 30f);
                // The badge shows a clock for pending listings and a ringed friends icon for
                // online ones. Neighbourhood listings get no badge, only the tooltip.
                if (listing.pending)
                {
                    DrawIcon(badge, "clock", null);
                }
                else if (listing.serverId > 0 && HasIcon("ui_avatar_ring"))
                {
                    DrawIcon(new Rect(badge.x + 5f, badge.y + 5f, 20f, 20f), "friends", null);
                    DrawIcon(badge, "ui_avatar_ring", new Color(1f, 0.78f, 0.25f));
                }
                if (badge.Contains(HudMouse))
                {
                    tip = listing.pending ? "Un momento: va al mercado de jugadores (o se está retirando)"
                        : listing.serverId > 0 ? "En el mercado de jugadores: solo lo compra otro jugador"
                        : "En el mercado del barrio";
                }

                DrawIcon(new Rect(tile.x + 30f, tile.y + 34f, tile.width - 60f, tile.height - 104f), ItemIconId(listing.item), null);
                PriceChip(new Rect(tile.x + 22f, tile.yMax - 76f, tile.width - 44f, 32f), "cookie",
                    listing.unitPrice.ToString("N0"), VsMarket(listing.unitPrice, marketPrice), true);
                // Age is game hours since listedAt, shown with one decimal. For example, gameHours
                // 30.5 with listedAt 28 shows 2.5 h.
                PriceChip(new Rect(tile.x + 34f, tile.yMax - 40f, tile.width - 68f, 30f), "clock",
                    (S.gameHours - listing.listedAt).ToString("0.0") + " h", 0, true);
                // The tile tooltip is suppressed over the cancel button so it does not replace
                // that button's tip.
                if (tile.Contains(HudMouse) && !cancel.Contains(HudMouse))
                {
                    tip = Bag.Name(R, listing.item) + " ×" + listing.qty + " · " + listing.unitPrice + " c/u (mercado " + marketPrice
                        + ") · publicado hace " + (S.gameHours - listing.listedAt).ToString("0.0") + " h";
                }
            }, 190f);
        }

        /// <summary>Rejilla con desplazamiento para las fichas del mercado.</summary>
        private void MarketGrid(Rect area, int count, float under, Action<int, Rect> draw, float tile = 170f)
        {
            // Columns are how many tile-plus-16 gaps fit in the width less the 22 px scrollbar.
            // The added 16 covers the last tile, which needs no gap. The result is at least 1. For
            // example, width 700 with 150 px tiles gives 694 / 166, so 4 columns.
            int columns = Mathf.Max(1, (int)((area.width - 22f + 16f) / (tile + 16f)));
            // Rows are rounded up, so 9 items in 4 columns need 3 rows.
            int rows = Mathf.CeilToInt((float)count / columns);
            // under adds space plus 6 px below each tile. Both callers here pass 0, so each row is
            // exactly one tile high.
            float rowHeight = tile + (under > 0f ? under + 6f : 0f);
            uiRects.Add(area);
            if (count > 0)
                Anchor("market.first", new Rect(area.x, area.y - marketScroll.y, tile, tile));
            // The wheel scrolls 30 px per unit of delta, and the event is consumed so nothing else
            // reacts to it.
            if (area.Contains(HudMouse) && Event.current.type == EventType.ScrollWheel)
            {
                marketScroll.y += Event.current.delta.y * 30f;
                Event.current.Use();
            }

            // los botones de cerrar de las fichas no se salen del área visible
            Vector2 clipMin = GUIUtility.GUIToScreenPoint(area.position);
            // Both corners are converted to screen space before the scroll view begins, so the
            // clip does not move with scrolling. Its right edge excludes the scrollbar.
            Vector2 clipMax = GUIUtility.GUIToScreenPoint(new Vector2(area.xMax - 22f, area.yMax));
            // The previous clip is saved so it can be restored after the grid, even if an outer
            // caller had set one.
            Rect? outerClip = closeClip;
            closeClip = new Rect(clipMin, clipMax - clipMin);

            // Content is at least as tall as the area, so a short list does not produce a scroll
            // range.
            marketScroll = BeginTouchScrollView(area, marketScroll,
                new Rect(0f, 0f, area.width - 22f, Mathf.Max(area.height, rows * (rowHeight + 16f))));
            for (int i = 0; i < count; i++)
            {
                // Each cell is placed from its index. With 4 columns and 150 px tiles, index 5 is
                // column 1, row 1, at (166, 166).
                Rect cell = new Rect(i % columns * (tile + 16f), i / columns * (rowHeight + 16f), tile, tile);
                PieceTile(cell, false, false);
                draw(i, cell);
            }
            GUI.EndScrollView();
            closeClip = outerClip;
        }

        private void FriendsScreen()
        {
            // The scale is the smallest of MockToCanvas and the factors that fit the 1380×860
            // window inside the view with its margins.
            float scale = Mathf.Min(MockToCanvas, (vh - 96f) / 860f, (vw - 40f) / 1380f);
            // The origin is offset by the scaled (150, 25) corner. This puts the window rect at
            // mock (150, 25) in the horizontal centre at y 72.
            Mock mock = new Mock(new Vector2((vw - 1380f * scale) * 0.5f - 150f * scale, 72f - 25f * scale), scale);
            Rect frame = EarWindow(mock.R(150f, 25f, 1380f, 860f), EarScale(scale));
            Anchor("window", frame);
            DrawIcon(mock.R(201f, 93f, 139f, 74f), "friends", null);
            CentredText(mock.R(367f, 80f, 600f, 80f), "Amigos", KitLabel(mock.Font(63f), TitleFont, TextAnchor.MiddleLeft, true, false));
            Rect close = mock.R(1460f, 55f, 75f, 75f);
            Anchor("window.close", close);
            // Closing sets Window to None and returns before any of the window's contents are
            // drawn.
            if (CloseButton(close, "Cerrar (Esc)"))
            {
                Window = HudWindow.None;
                return;
            }
            // Draw order is the list, the divider, the requests, then the feed.
            FriendsWindow(mock);
            DrawSolid(mock.R(1062f, 125f, 2f, 710f), DividerTan);
            FriendRequests(mock);
            FriendFeed(mock);
        }

        /// <summary>Lista de amigos en dos columnas con su propia barra de desplazamiento.</summary>
        private void FriendsWindow(Mock m)
        {
            Rect list = m.R(184f, 173f, 872f, 661f);
            uiRects.Add(list);
            float rowHeight = m.F(330f);
            float pad = m.F(6f);
            // Two cards per row, so 5 friends need 3 rows, and pad is added once at the bottom.
            float contentHeight = Mathf.CeilToInt(S.friends.Count / 2f) * rowHeight + pad;
            if (list.Contains(HudMouse) && Event.current.type == EventType.ScrollWheel)
            {
                friendsListScroll.y += Event.current.delta.y * 30f;
                Event.current.Use();
            }
            // The scroll is clamped here before the view is drawn, because the custom thumb below
            // reads the value.
            friendsListScroll.y = Mathf.Clamp(friendsListScroll.y, 0f, Mathf.Max(0f, contentHeight - list.height));
            // Empty scrollbar styles hide Unity's bars, and the thumb is drawn after the view
            // instead.
            friendsListScroll = BeginTouchScrollView(list, friendsListScroll,
                new Rect(0f, 0f, list.width, Mathf.Max(list.height, contentHeight)), GUIStyle.none, GUIStyle.none);
            for (int i = 0; i < S.friends.Count; i++)
            {
                // Card position comes from the index: i % 2 picks the column and i / 2 the row.
                // Index 3 is the right card of the second row.
                FriendCard(new Rect(pad + i % 2 * m.F(435f), pad + i / 2 * rowHeight, m.F(425f), m.F(319f)), S.friends[i], m);
            }
            if (S.friends.Count == 0)
            {
                GUI.Label(new Rect(m.F(16f), m.F(20f), list.width - m.F(32f), m.F(80f)),
                    "Aún no hay más vecinos. Cuando alguien se registre, aparecerá aquí.",
                    WrapLabel(m.Font(22f), BoldFont, TextAnchor.MiddleLeft));
            }
            GUI.EndScrollView();

            // The thumb is drawn only when the content is taller than the list.
            if (contentHeight <= list.height)
                return;
            Rect track = m.R(1058f, 179f, 10f, 649f);
            // Thumb length is the visible share of the track, with a minimum of 40 mock units. For
            // example, a 661 list over 1326 of content gives about 323 of the 649 track.
            float thumb = Mathf.Max(m.F(40f), track.height * list.height / contentHeight);
            // Thumb position follows the scroll fraction. Max(1, …) keeps the divisor above zero.
            float thumbY = track.y + (track.height - thumb)
                * Mathf.Clamp01(friendsListScroll.y / Mathf.Max(1f, contentHeight - list.height));
            MockBox(new Rect(track.x, thumbY, track.width, thumb), AccentColors[4], Ink, 1.5f, track.width * 0.5f);
        }

        /// <summary>Hash FNV-1a del nombre: cada amigo recibe siempre el mismo gato.</summary>
        private static uint FriendPictureIndex(string value)
        {
            // These are the 32-bit FNV-1a offset basis and prime. A null name hashes like an empty
            // one and returns the basis. The multiply wraps modulo 2^32 in the default unchecked
            // context.
            uint hash = 2166136261u;
            foreach (char ch in value ?? "")
                hash = (hash ^ ch) * 16777619u;
            return hash;
        }

        private CatDef FriendCat(string name)
        {
            // With no cats defined there is no pick, and FriendAvatar falls back to the generic
            // cat icon.
            if (R.cats.Count <= 0)
                return null;
            // The hash modulo the cat count gives the same cat for the same name, as long as
            // R.cats keeps its order and count.
            return R.cats[(int)(FriendPictureIndex(name) % (uint)R.cats.Count)];
        }

        private void FriendAvatar(Rect r, string name)
        {
            CatDef cat = FriendCat(name);
            MockBox(Inset(r, r.width * 0.06f), AccentColors[3], null, 0f, r.width * 0.44f);
            Texture2D portrait;
            // The cat's portrait is used only if it is loaded under its number in catPortraits.
            // Otherwise the generic cat icon is drawn.
            if (cat != null && catPortraits.TryGetValue(cat.number, out portrait) && portrait != null)
                DrawArtwork(Inset(r, r.width * 0.1f), portrait, null, ScaleMode.ScaleToFit);
            else
                DrawIcon(Inset(r, r.width * 0.2f), "cat", null);

            // The ring artwork is used when it exists. Otherwise a gold outline is drawn instead
            // and the method ends.
            if (HasIcon("ui_avatar_ring"))
            {
                DrawIcon(r, "ui_avatar_ring", null);
                return;
            }
            MockBox(r, Color.clear, Gold, r.width * 0.1f, r.width * 0.5f);
        }

        /// <summary>Texto del escudo del amigo, o null si se le puede visitar sin protección.</summary>
        private string FriendProtection(FriendState f)
        {
            // The checks run in order and the first match wins. A new player's shield shows the
            // days left rounded up, so shieldNewDays 7 with 2.5 days since joining gives 5 días.
            // An awaySince of -1 means not away. A future repairedAt converts the remaining hours
            // to days rounded up, so 30 hours gives 2.
            if (f.joinedDaysAgo < R.social.shieldNewDays)
                return Math.Ceiling(R.social.shieldNewDays - f.joinedDaysAgo) + " días";
            if (f.awaySince != -1d && S.gameHours - f.awaySince >= R.social.shieldAwayHours)
                return "Protegido";
            if (f.repairedAt > S.gameHours)
                return Math.Ceiling((f.repairedAt - S.gameHours) / 24d) + " días";
            return null;
        }
    }
}
