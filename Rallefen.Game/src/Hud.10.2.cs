/*
 * Draws the card album screen and the pantry window with Unity immediate-mode GUI. The album's
 * selection state (bookCard, bookCopy, bookBubble, bookBubbleAt, bookBubbleRect) is shared across
 * methods. BookSelect and BookSelectAt set it, Book draws the section tabs, search box, counter
 * and either the 3D album or a flat 3×3 grid, and BookBubble draws the popup for the selected
 * card. BookSearch and BookRarity update BookFilter and then either jump to a page or raise
 * BookChanged. PantryWindow lists pantry contents and offers buy, move and auto-kibble buttons
 * that call game.Backend and toast the returned message.
 */
using System;
using System.Linq;
using UnityEngine;
using Rallefen.Core;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>Selects a card and turns the album to its page.</summary>
        public void BookSelect(string defId)
        {
            // Unknown ids return early, so the previous selection stays untouched.
            if (R.Cat(defId) == null) return;
            bookCard = defId;
            var copies = S.cats.Where(c => c.def == defId).ToList();
            // Prefers a copy with no module and no expedition, otherwise any copy; with no owned
            // copies bookCopy becomes null and nothing is marked seen.
            bookCopy = (copies.FirstOrDefault(c => c.moduleId == null && c.expedition == null) ?? copies.FirstOrDefault())?.id;
            if (bookCopy != null) game.Backend.MarkSeen(bookCopy);
            // The album turns to the card's page even when no copy is owned.
            BookGoToPage(Album.PageOf(R, defId));
        }

        public void BookSearch(string text)
        {
            // Null is stored as empty so the Trim and Length calls below and in Book cannot throw.
            BookFilter.search = text ?? "";
            int hit = Album.FirstMatchPage(R, S, BookFilter);
            // Jumps only when the trimmed text is non-empty and a page matched; whitespace-only
            // text or no hit keeps the current page and just raises BookChanged.
            if (BookFilter.search.Trim().Length > 0 && hit >= 0) BookGoToPage(hit); else BookChanged?.Invoke();
        }

        public void BookRarity(int rarity)
        {
            BookFilter.rarity = rarity;
            // A negative rarity clears the rarity filter without turning pages.
            if (rarity >= 0) BookGoToPage(Album.FirstPage(R, (Rarity)rarity)); else BookChanged?.Invoke();
        }

        public void BookSelectAt(string defId, Vector2 viewPoint)
        {
            BookSelect(defId);
            bookBubbleAt = viewPoint;
            // bookBubbleAt holds fractions of the album view, which BookBubble scales back to
            // pixels; the bubble opens only for a known card.
            bookBubble = R.Cat(defId) != null;
        }

        private void Book(Rect r)
        {
            // bx is the vertical position of the top row, not an x coordinate.
            float bx = r.y, x = r.x;
            foreach (var rarity in Album.Sections)
            {
                int page = Album.FirstPage(R, rarity);
                // Index into RarityNames: Common 0, Rare 1, Legend 2, any other section 3.
                int idx = rarity == Rarity.Legend ? 2 : rarity == Rarity.Rare ? 1 : rarity == Rarity.Common ? 0 : 3;
                bool cur = Album.SectionOf(R, BookPage) == rarity;
                // The && !cur check makes clicking the current tab do nothing; another tab closes
                // the bubble and jumps to that section's first page.
                if ((HasKit ? KitTab(new Rect(x, bx - 4, 170, 40), cur, "store_album", RarityNames[idx])
                     : GUI.Toggle(new Rect(x, bx, 136, 28), cur, RarityNames[idx], smallButton)) && !cur)
                { bookBubble = false; BookGoToPage(page); }
                x += HasKit ? 176 : 140;
            }

            var search = new Rect(r.xMax - 300, bx - 2, 300, 36);
            GUI.SetNextControlName("bookSearch");
            string typed = GUI.TextField(search, BookFilter.search, 30);
            if (typed != BookFilter.search) { bookBubble = false; BookSearch(typed); }
            // The placeholder shows only while the field is empty and unfocused, using the control
            // name set just before the TextField.
            if (BookFilter.search.Length == 0 && GUI.GetNameOfFocusedControl() != "bookSearch")
                GUI.Label(new Rect(search.x + 10, search.y, search.width - 20, search.height),
                    "Buscar nombre o número…",
                    new GUIStyle(small) { alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(Ink.r, Ink.g, Ink.b, 0.45f) } });

            // Fills the space between the last tab and the search box with the distinct-owned
            // count over the count of R.cats.
            GUI.Label(new Rect(x + 8, bx + 2, search.x - x - 16, 32),
                $"{Collection.DistinctOwned(S)}/{R.cats.Count}",
                new GUIStyle(bold) { alignment = TextAnchor.MiddleRight });

            float gridH = r.height - 100;
            // Keeps a 4:3 grid that fits in r.height - 100; for a 1200×700 rect, gridH is 600, 600
            // / 0.75 = 800, so w = 800 and h = 600.
            float w = Mathf.Min(r.width, gridH / 0.75f), h = w * 0.75f;
            var grid = new Rect(r.x + (r.width - w) * 0.5f, bx + 44, w, h);

            if (album3D != null)
            {
                GUI.DrawTexture(grid, album3D.View, ScaleMode.StretchToFill, false);
                // bookBubbleRect comes from the previous frame's BookBubble; pointer events over
                // an open bubble are kept from reaching the album underneath.
                if (!bookBubble || !bookBubbleRect.Contains(Event.current.mousePosition))
                    album3D.Pointer(Event.current, grid);
                // A turning page closes the bubble, whose anchor no longer matches the view.
                if (album3D.Turning) bookBubble = false;
                float by = grid.yMax + 8;
                int last = Album.SpreadCount(R) - 1;
                // Previous is enabled only after the first spread, next only before the last, and
                // neither while a turn runs; GUI.enabled is reset afterwards so later controls
                // stay active.
                GUI.enabled = album3D.Spread > 0 && !album3D.Turning;
                if (GUI.Button(new Rect(grid.x, by, 120, 34), "◀ Anterior", button)) { bookBubble = false; album3D.Turn(-1); }
                GUI.enabled = album3D.Spread < last && !album3D.Turning;
                if (GUI.Button(new Rect(grid.xMax - 120, by, 120, 34), "Siguiente ▶", button)) { bookBubble = false; album3D.Turn(1); }
                GUI.enabled = true;
                int l = Album.LeftPage(album3D.Spread), rr = Album.RightPage(R, album3D.Spread);
                // A negative left page means the spread has only a right page, so a single 1-based
                // page number is shown.
                string where = l < 0 ? $"Página {rr + 1} de {BookPageCount}" : $"Páginas {l + 1}–{rr + 1} de {BookPageCount}";
                GUI.Label(new Rect(grid.x + 130, by + 6, grid.width - 260, 24), where, new GUIStyle(small) { alignment = TextAnchor.MiddleCenter });
                if (bookBubble) BookBubble(grid);
                // Returning here skips the flat grid fallback below.
                return;
            }

            // Three columns and rows with two 8 px gaps each, so each cell gets (w - 16) / 3.
            float cw = (w - 16) / 3, ch = (h - 16) / 3;
            var pslots = BookPageSlots();
            for (int i = 0; i < 9; i++)
            {
                var cell = new Rect(grid.x + i % 3 * (cw + 8), grid.y + i / 3 * (ch + 8), cw, ch);
                // Cells with no slot for this index are drawn as empty boxes.
                var slot = pslots.FirstOrDefault(s => s.slot == i);
                if (slot == null) { GUI.Box(cell, GUIContent.none); continue; }
                var d = slot.def;
                Color bg = GUI.backgroundColor, col = GUI.color;
                // Owned cards are tinted 75% toward their rarity colour and unowned ones are grey;
                // cards that fail the filter are faded to alpha 0.28.
                GUI.backgroundColor = slot.copies > 0 ? Color.Lerp(Color.white, RarityColor(d.rarity), 0.75f) : new Color(0.35f, 0.35f, 0.35f);
                if (!slot.matches) GUI.color = new Color(1, 1, 1, 0.28f);
                // The number is zero-padded, so 7 shows as #007; unowned cards show "?" and the
                // copy count appears only from two copies.
                string text = $"<b>#{d.number:000}</b>\n\n" + (slot.copies > 0 ? d.name : "?")
                              + (slot.copies > 1 ? $"\n×{slot.copies}" : "") + (slot.isNew ? "\n<color=#a8780c>NUEVO</color>" : "");
                // The toggle is on only for the selected card with its bubble open; clicking it
                // again does not reselect. The anchor is the cell's centre x and 10 px below its
                // top, as fractions of the grid.
                if (GUI.Toggle(cell, bookCard == d.id && bookBubble, text, card)
                    && !(bookCard == d.id && bookBubble))
                    BookSelectAt(d.id, new Vector2((cell.center.x - grid.x) / grid.width,
                                                   (cell.y + 10 - grid.y) / grid.height));
                // Restores the colours so the next cell and later controls are not tinted.
                GUI.color = col; GUI.backgroundColor = bg;
            }
            float by2 = grid.yMax + 8;
            GUI.enabled = BookPage > 0;
            if (GUI.Button(new Rect(grid.x, by2, 120, 34), "◀ Anterior", button)) { bookBubble = false; BookPrevPage(); }
            GUI.enabled = BookPage < BookPageCount - 1;
            if (GUI.Button(new Rect(grid.xMax - 120, by2, 120, 34), "Siguiente ▶", button)) { bookBubble = false; BookNextPage(); }
            GUI.enabled = true;

            // Drawn last so the bubble overlays the grid and buttons.
            if (bookBubble) BookBubble(grid);
        }

        private void BookBubble(Rect view)
        {
            var def = R.Cat(bookCard);
            // A selection that no longer resolves to a card closes the bubble.
            if (def == null) { bookBubble = false; return; }
            int copies = Collection.Copies(S, def.id);
            var owned = S.cats.Where(x => x.def == def.id).ToList();
            var cat = owned.FirstOrDefault(x => x.id == bookCopy) ?? owned.FirstOrDefault();
            // If the remembered copy is no longer owned, the first owned copy takes its place and
            // is marked seen.
            if (cat != null && cat.id != bookCopy) { bookCopy = cat.id; game.Backend.MarkSeen(cat.id); }

            float w = 368;
            bool free = cat != null && cat.moduleId == null && cat.expedition == null;
            int actions = cat == null ? 0 : CountCatActions(cat);
            // (368 + 8) / 64 truncates to 5 action buttons per row.
            int cols = Mathf.Max(1, (int)((w + 8) / 64));
            // The height is summed from the sections shown; one free copy with 7 actions gives 68
            // + 62 + ceil(7 / 5) × 64 + 16 = 274.
            float h = 68 + (copies == 0 ? 30 : 0) + (owned.Count > 1 ? 40 : 0)
                      + (free ? 62 : 0)
                      + (cat == null ? 0 : Mathf.CeilToInt(actions / (float)cols) * 64)
                      + 16;
            if (cat != null && renameOpenFor == cat.id) h += 46;
            if (cat != null && toolsOpenFor == cat.id) h += 320;
            var anchor = new Vector2(view.x + bookBubbleAt.x * view.width, view.y + bookBubbleAt.y * view.height);
            // The bubble goes above the anchor when it fits, with a TailHalf overhang above the
            // view allowed, otherwise below; its 400 px width is centred on the anchor and may
            // pass either view edge by 20 px.
            bool below = anchor.y - 24 - h >= view.y - TailHalf;
            float bx = Mathf.Clamp(anchor.x - 200, view.x - 20, view.xMax - 400 + 20);
            float by = below ? anchor.y - 24 - h : anchor.y + 24;
            var r = new Rect(bx, by, 400, h);
            // Stored for the next frame's pointer check in Book.
            bookBubbleRect = r;
            if (!KitFrame(r, "ui_tooltip"))
                GUI.Box(r, GUIContent.none);

            var tip = below
                ? new Rect(anchor.x - 12, r.yMax - 4, 24, 20)
                : new Rect(anchor.x - 12, r.y - 16, 24, 20);
            // The tail arrow is painted only in Repaint events.
            if (Event.current.type == EventType.Repaint)
            {
                Color tcol = GUI.color;
                GUI.color = new Color(1f, 0.97f, 0.9f);
                GUI.Label(tip, below ? "▼" : "▲", new GUIStyle(bold) { fontSize = 22, alignment = TextAnchor.MiddleCenter });
                GUI.color = tcol;
            }

            // Closing returns before the rest of the bubble is laid out.
            if (IconButton(new Rect(r.xMax - 44, r.y + 6, 36, 36), "act_close", "Cerrar", false, true)) { bookBubble = false; return; }

            float y = r.y + 16;
            GUI.Label(new Rect(r.x + 16, y, w - 40, 30), $"#{def.number:000} " + (copies > 0 ? def.name : "???"), title); y += 30;
            GUI.Label(new Rect(r.x + 16, y, w, 22), Packs.RarityLabel(def.rarity) + (copies > 0 ? $" · {copies} copia(s)" : ""), small); y += 22;

            if (copies == 0)
            {
                GUI.Label(new Rect(r.x + 16, y, w, 26), "Aún no la tienes: sale en los sobres.", small);
                // For an unowned card only the header and this hint are shown.
                return;
            }

            if (owned.Count > 1)
            {
                float cx = r.x + 16;
                // At most six copy tabs, each up to 116 px wide; the loop stops early once the
                // next tab would come within 76 px of the right edge.
                foreach (var c in owned.Take(6))
                {
                    // A module plus a station reads as working, a module alone as at home,
                    // anything else as in the book.
                    string where = c.moduleId != null ? (c.stationId != null ? "trabaja" : "en casa") : "libro";
                    var cr = new Rect(cx, y + 4, Mathf.Min(116, (w - 8) / Mathf.Min(owned.Count, 3)), 32);
                    if (GUI.Toggle(cr, c.id == bookCopy, (c.sex == Sex.Male ? "♂ " : "♀ ") + where, smallButton) && c.id != bookCopy)
                    { bookCopy = c.id;  game.Backend.MarkSeen(c.id); }
                    cx += cr.width + 6;
                    if (cx > r.xMax - 16 - 60) break;
                }
                y += 40;
            }
            if (free)
            {
                var inv = new Rect(r.x + 16, y + 2, w, 54);
                // After summoning, the bubble closes and returns so CatActions is not drawn for a
                // copy whose state just changed.
                if (HasKit ? KitButton(inv, "store_album", "Invocar a la casa", "Traer este gato a la mansión (si hay sitio)", true, "ui_button_primary")
                           : GUI.Button(inv, "Invocar a la casa", button)) { Toast(game.Backend.SummonCat(cat.id).message, "cat"); bookBubble = false; return; }
                y += 62;
            }
            // CatActions gets whatever height remains below the rows drawn above.
            CatActions(new Rect(r.x + 16, y, w, r.yMax - y), cat, false);
        }

        private void PantryWindow(Rect r)
        {
            int total = Pantry.Total(S), cap = Pantry.Capacity(R, S);
            int eating = S.cats.Count(c => Food.AtWork(S, c));
            int feeders = Pantry.Feeders(R, S).Count();
            GUI.Label(new Rect(r.x, r.y, 760, 26), $"Comederos: {total}/{cap} raciones en {feeders} comederos · {eating} gatos trabajando comen y beben cada {R.economy.mealHours} h", bold);
            GUI.Label(new Rect(r.x, r.y + 28, 1100, 44), "Arrastra comida de la barra a un comedero para llenarlo. Los gatos comen lo mejor que haya y beben en el bebedero (si el agua está pagada). Sin comida dos veces seguidas, se cansan.", small);

            // Sorted by speed, highest first; items with no consumable entry count as 0 and sink
            // to the end.
            var items = Pantry.Contents(S).OrderByDescending(kv => R.Consumable(kv.Key)?.speed ?? 0.0).ToList();
            var content = new Rect(r.x, r.y + 80, 640, r.height - 90);
            // The content height is at least one 38 px row, so an empty pantry still has a scroll
            // area for the "Vacía" label.
            pantryScroll = GUI.BeginScrollView(content, pantryScroll, new Rect(0, 0, content.width - 20, Math.Max(1, items.Count) * 38));
            if (items.Count == 0) GUI.Label(new Rect(0, 0, content.width, 30), "<color=#b8352a>Vacía</color>", rich);
            for (int i = 0; i < items.Count; i++)
            {
                var kv = items[i];
                var def = R.Consumable(kv.Key);
                // P0 formats the speed as a whole percentage, so 0.15 shows as +15%.
                string buff = def != null && def.speed > 0 ? $"+{def.speed:P0}" : "sin buff";
                GUI.Box(new Rect(0, i * 38, content.width - 24, 34), GUIContent.none);
                GUI.Label(new Rect(8, i * 38 + 6, 420, 24), $"{def?.name ?? Bag.Name(R, kv.Key)} ×{kv.Value} · {(def?.kind == ConsumableKind.Food ? "comida" : "bebida")} {buff}", label);
                // Takes the whole stack back to the bag.
                if (GUI.Button(new Rect(content.width - 150, i * 38 + 3, 120, 28), "Al bolso", smallButton)) Toast(game.Backend.TakeFromPantry(kv.Key, kv.Value).message);
            }
            GUI.EndScrollView();

            var right = new Rect(content.xMax + 24, r.y + 80, r.xMax - content.xMax - 24, 400);
            if (GUI.Button(new Rect(right.x, right.y, right.width, 34), "Compra automática de croquetas: " + (S.autoKibble ? "SÍ" : "NO"), button)) Toast(game.Backend.SetAutoKibble(!S.autoKibble).message);
            GUI.Label(new Rect(right.x, right.y + 40, right.width, 40), $"Compra {R.economy.autoKibbleBatch} croquetas cuando hay menos comidas que gatos trabajando.", small);
            // Falls back to 5 cookies when kibble has no entry, so the button reads 100 cookies
            // for 20.
            int price = R.Consumable("kibble")?.shopCookies ?? 5;
            if (GUI.Button(new Rect(right.x, right.y + 90, right.width, 34), $"Comprar 20 croquetas ({20 * price} cookies)", button)) Toast(game.Backend.BuyItem("kibble", 20).message);

            GUI.Label(new Rect(right.x, right.y + 140, right.width, 22), "Del bolso a los comederos:", small);
            float y = right.y + 166;
            // Only the first six bag items with a positive count that the pantry holds, ordered by
            // key; each button moves the whole stack.
            foreach (var kv in S.inventory.Where(kv => kv.Value > 0 && Pantry.Holds(R, kv.Key)).OrderBy(kv => kv.Key).Take(6))
            {
                if (GUI.Button(new Rect(right.x, y, right.width, 30), $"{Bag.Name(R, kv.Key)} ×{kv.Value} → comederos", smallButton)) Toast(game.Backend.MoveToPantry(kv.Key, kv.Value).message);
                y += 34;
            }
        }
    }
}
