/*
 * Draws and drives the album book and the pantry window for the HUD. The book's state lives in
 * shared fields: `BookPage`, `BookFilter`, `bookCard`, `bookCopy`, and the bubble fields
 * (`bookBubble`, `bookBubbleAt`, `bookBubbleRect`). Selecting, searching, filtering by rarity and
 * paging all end in `BookGoToPage` or a direct `BookChanged` call, so listeners refresh after each
 * change. `Book` draws either the 3D album's texture or, without it, a flat 3×3 card grid with
 * section tabs and search. Either way it opens a detail bubble for the chosen card. The pantry
 * window lists pantry stock and sends every change through `game.Backend`, showing each result as
 * a toast.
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
        // ---------- Álbum: enciclopedia con página real -------------------
        public List<AlbumSlot> BookSlots() => Album.Slots(R, S, BookFilter);
        /// <summary>
        /// Rebuilds the full filtered slot list on each call and keeps the slots whose page
        /// matches.
        /// </summary>
        public List<AlbumSlot> BookPageSlots() => BookSlots().Where(x => x.page == BookPage).ToList();
        public List<AlbumSlot> BookPageSlotsOf(int page) => BookSlots().Where(x => x.page == page).ToList();

        public void BookGoToPage(int page)
        {
            // Out-of-range pages are clamped, so with 5 pages a request for 7 lands on page 4.
            // `BookChanged` fires even when the page does not move.
            BookPage = Mathf.Clamp(page, 0, BookPageCount - 1);
            BookChanged?.Invoke();
        }

        /// <summary>
        /// On the last or first page these calls just re-raise `BookChanged` through the clamp.
        /// </summary>
        public void BookNextPage() => BookGoToPage(BookPage + 1);
        public void BookPrevPage() => BookGoToPage(BookPage - 1);

        public void BookSelect(string defId)
        {
            // Unknown ids are ignored and leave the previous selection in place.
            if (R.Cat(defId) == null) return;
            bookCard = defId;
            var copies = S.cats.Where(c => c.def == defId).ToList();
            // Prefers a copy that is neither in a module nor on an expedition, falling back to any
            // copy. The result is null when none is owned.
            var copy = copies.FirstOrDefault(c => c.moduleId == null && c.expedition == null) ?? copies.FirstOrDefault();
            bookCopy = copy?.id;
            // Only an owned copy is marked seen.
            if (bookCopy != null) game.Backend.MarkSeen(bookCopy);
            // Turns to the page that holds this card, whether or not it is owned.
            BookGoToPage(Album.PageOf(R, defId));
        }

        public void BookSearch(string text)
        {
            // A null search is stored as empty text.
            BookFilter.search = text ?? "";
            int first = Album.FirstMatchPage(R, S, BookFilter);
            // A blank or whitespace-only search, or one with no match (`first` < 0), keeps the
            // current page and only raises a refresh.
            if (BookFilter.search.Trim().Length > 0 && first >= 0)
            {
                BookGoToPage(first);
                return;
            }
            BookChanged?.Invoke();
        }

        public void BookRarity(int rarity)
        {
            BookFilter.rarity = rarity;
            // A negative value clears the rarity filter. Any other value is cast to `Rarity` and
            // jumps to that section's first page.
            if (rarity >= 0)
            {
                BookGoToPage(Album.FirstPage(R, (Rarity)rarity));
                return;
            }
            BookChanged?.Invoke();
        }

        public void BookSelectAt(string defId, Vector2 viewPoint)
        {
            // The anchor is stored as a fraction of the grid or view, so the bubble follows the
            // book when it is resized. The bubble only opens for a known card.
            BookSelect(defId);
            bookBubbleAt = viewPoint;
            bookBubble = R.Cat(defId) != null;
        }

        void Book(Rect r)
        {
            // Registers the window area in `uiRects`.
            uiRects.Add(r);
            // Fill: as tall as the view allows at the 3:4 spread.
            float height = vh * 0.8f;
            // For example, at 1920×1080 the height is 864 and 864/0.75 = 1152, so the view is
            // 1152×864 at (384, 108).
            float width = Mathf.Min(vw - 16f, height / 0.75f);
            var view = new Rect((vw - width) * 0.5f, (vh - width * 0.75f) * 0.5f, width, width * 0.75f);
            // With the 3D album, clicks are tested against its projected screen bounds rather than
            // the flat view.
            var bounds = album3D != null ? album3D.ScreenBounds(view) : view;
            Anchor("book", bounds);

            var e = Event.current;
            bool overBubble = bookBubble && bookBubbleRect.Contains(HudMouse);
            // A left click outside the book, the bubble and the touch back area closes the window
            // and the bubble.
            if (e.type == EventType.MouseDown && e.button == 0 && !bounds.Contains(HudMouse) && !overBubble && !OverTouchBack)
            {
                Window = HudWindow.None;
                bookBubble = false;
                e.Use();
                return;
            }
            // Scrolling down or pressing Right turns forward. Scrolling up or pressing Left turns
            // back.
            if (e.type == EventType.ScrollWheel || (e.type == EventType.KeyDown && (e.keyCode == KeyCode.LeftArrow || e.keyCode == KeyCode.RightArrow)))
            {
                TurnBook(e.type == EventType.ScrollWheel
                    ? (e.delta.y > 0f ? 1 : -1)
                    : (e.keyCode == KeyCode.RightArrow ? 1 : -1));
                e.Use();
            }

            if (album3D == null)
            {
                // Without the 3D album (its art is missing) the page is drawn flat, on a paper
                // panel the size of the spread.
                Panel(view);
                r = new Rect(view.x + 16, view.y + 16, view.width - 32, view.height - 32);
                // `bx` is the y of the header row that holds the tabs, the counter and the search
                // field.
                float bx = r.y, x = r.x;
                foreach (var rarity in Album.Sections)
                {
                    int page = Album.FirstPage(R, rarity);
                    bool cur = Album.SectionOf(R, BookPage) == rarity;
                    // Clicking the current section's tab does nothing. Another tab closes the
                    // bubble and jumps to that section's first page. The x step is the tab width
                    // plus a gap.
                    if ((HasKit ? KitTab(new Rect(x, bx - 4, 170, 40), cur, "store_album", Packs.RarityLabel(rarity))
                         : GUI.Toggle(new Rect(x, bx, 136, 28), cur, Packs.RarityLabel(rarity), smallButton)) && !cur)
                    { bookBubble = false; BookGoToPage(page); }
                    x += HasKit ? 176 : 140;
                }

                var search = new Rect(r.xMax - 300, bx - 2, 300, 36);
                GUI.SetNextControlName("bookSearch");
                // The search text is capped at 30 characters. Any edit closes the bubble and
                // re-runs the search.
                string typed = GUI.TextField(search, BookFilter.search, 30);
                if (typed != BookFilter.search) { bookBubble = false; BookSearch(typed); }
                // The placeholder shows only while the field is empty and not focused.
                if (BookFilter.search.Length == 0 && GUI.GetNameOfFocusedControl() != "bookSearch")
                    GUI.Label(new Rect(search.x + 10, search.y, search.width - 20, search.height),
                        "Buscar nombre o número…",
                        new GUIStyle(small) { alignment = TextAnchor.MiddleLeft, normal = { textColor = new Color(Ink.r, Ink.g, Ink.b, 0.45f) } });

                // Shows distinct owned cards over the total, right-aligned between the last tab
                // and the search field.
                GUI.Label(new Rect(x + 8, bx + 2, search.x - x - 16, 32),
                    $"{Collection.DistinctOwned(S)}/{R.cats.Count}",
                    new GUIStyle(bold) { alignment = TextAnchor.MiddleRight });

                float gridH = r.height - 100;
                // The grid is the largest 4:3 area that fits below the header and above the paging
                // buttons.
                float w = Mathf.Min(r.width, gridH / 0.75f), h = w * 0.75f;
                var grid = new Rect(r.x + (r.width - w) * 0.5f, bx + 44, w, h);

                // Three cells per side with two 8 px gaps, so each cell is `(w - 16) / 3`.
                float cw = (w - 16) / 3, ch = (h - 16) / 3;
                var pslots = BookPageSlots();
                // The bubble lies over the cards: while the pointer is on it, the cards are drawn
                // but take no input, so its clicks reach its own buttons.
                GUI.enabled = !overBubble || e.type == EventType.Repaint;
                // Slots are laid out row by row. For example, i = 5 gives column 5 % 3 = 2 and row
                // 5 / 3 = 1.
                for (int i = 0; i < 9; i++)
                {
                    var cell = new Rect(grid.x + i % 3 * (cw + 8), grid.y + i / 3 * (ch + 8), cw, ch);
                    var slot = pslots.FirstOrDefault(s => s.slot == i);
                    // A slot index with no card on this page is drawn as an empty box.
                    if (slot == null) { GUI.Box(cell, GUIContent.none); continue; }
                    var d = slot.def;
                    Color bg = GUI.backgroundColor, col = GUI.color;
                    // Owned cards are tinted 75% toward their rarity colour and unowned cards are
                    // grey. Cards outside the current filter fade to 28% alpha.
                    GUI.backgroundColor = slot.copies > 0 ? Color.Lerp(Color.white, RarityColor(d.rarity), 0.75f) : new Color(0.35f, 0.35f, 0.35f);
                    if (!slot.matches) GUI.color = new Color(1, 1, 1, 0.28f);
                    // The number always shows. The name shows only when owned, and the copy count
                    // only above one.
                    string text = $"<b>#{d.number:000}</b>\n\n" + (slot.copies > 0 ? d.name : "?")
                                  + (slot.copies > 1 ? $"\n×{slot.copies}" : "") + (slot.isNew ? "\n<color=#a8780c>NUEVO</color>" : "");
                    // The toggle reads as on while this card's bubble is open. Clicking it again
                    // then does not reselect.
                    if (GUI.Toggle(cell, bookCard == d.id && bookBubble, text, card)
                        && !(bookCard == d.id && bookBubble))
                        BookSelectAt(d.id, new Vector2((cell.center.x - grid.x) / grid.width,
                                                       (cell.y + 10 - grid.y) / grid.height));
                    // Colours are restored per cell so one card's tint does not leak into the
                    // next.
                    GUI.color = col; GUI.backgroundColor = bg;
                }
                float by2 = grid.yMax + 8;
                // The previous and next buttons are disabled on the first and last page.
                // `GUI.enabled` is reset afterwards.
                GUI.enabled = BookPage > 0;
                if (GUI.Button(new Rect(grid.x, by2, 120, 34), "◀ Anterior", button)) { bookBubble = false; BookPrevPage(); }
                GUI.enabled = BookPage < BookPageCount - 1;
                if (GUI.Button(new Rect(grid.xMax - 120, by2, 120, 34), "Siguiente ▶", button)) { bookBubble = false; BookNextPage(); }
                GUI.enabled = true;

                // The bubble is drawn after the cards so it lies on top. The return skips the 3D
                // path.
                if (bookBubble) BookBubble(grid);
                return;
            }

            if (album3D != null)
            {
                GUI.DrawTexture(view, album3D.View, ScaleMode.StretchToFill, true);
                // When the pointer is over the bubble, it is not passed to the 3D album, so the
                // bubble's clicks do not drag pages.
                if (!overBubble) album3D.Pointer(e, view);   // drag = free spread, release eases
                // Any page turn closes the bubble, whose anchor would no longer match a card.
                if (album3D.Turning) bookBubble = false;
            }
            if (bookBubble) BookBubble(view);
        }

        /// <summary>Advance the skinned spread one spread forward/back, or flip the page
        /// directly when there is no 3D book.</summary>
        public void TurnBook(int direction)
        {
            // With the 3D album, `BookPage` is not changed here. The turn is left to
            // `album3D.Turn`.
            bookBubble = false;
            if (album3D != null)
            {
                album3D.Turn(direction);
                return;
            }
            BookGoToPage(BookPage + direction);
        }

        void BookBubble(Rect view)
        {
            // If the selected card no longer resolves, the bubble closes.
            var def = R.Cat(bookCard);
            if (def == null)
            {
                bookBubble = false;
                return;
            }
            int owned = Collection.Copies(S, def.id);
            var copies = S.cats.Where(x => x.def == def.id).ToList();
            // Keeps the chosen copy while it still exists, otherwise switches to the first copy
            // and marks it seen.
            var cat = copies.FirstOrDefault(x => x.id == bookCopy) ?? copies.FirstOrDefault();
            if (cat != null && cat.id != bookCopy)
            {
                bookCopy = cat.id;
                game.Backend.MarkSeen(cat.id);
            }

            const float width = 368f;
            // Only a copy that is neither in a module nor on an expedition can be summoned.
            bool fromBook = cat != null && cat.moduleId == null && cat.expedition == null;
            int actions = cat != null ? CountCatActions(cat) : 0;
            // With `width` = 368 this gives (368 + 8) / 68 = 5 action buttons per row.
            int perRow = Mathf.Max(1, (int)((width + 8f) / 68f));
            // For example, an owned card with 2 copies in the book and 7 actions gives 68 + 40 +
            // 62 + 2 × 68 + 16 = 322.
            float height = 68f + (owned == 0 ? 30 : 0) + (copies.Count > 1 ? 40 : 0)
                         + (fromBook ? 62 : 0) + (cat != null ? Mathf.CeilToInt(actions / (float)perRow) * 68f : 0f) + 16f;
            if (cat != null && renameOpenFor == cat.id) height += 46f;   // the rename field's own row
            if (cat != null && toolsOpenFor == cat.id) height += 320f;

            var anchor = new Vector2(view.x + bookBubbleAt.x * view.width,
                                     view.y + bookBubbleAt.y * view.height);
            // When `below` is true, the bubble sits above the anchor with its tail at the bottom
            // edge. Otherwise it opens beneath the anchor.
            bool below = anchor.y - DockLabelH - height >= view.y - TailHalf;   // tail-aware gap
            // The 400 px bubble is centred on the anchor and may overhang the view by up to 20 px
            // on either side.
            float x = Mathf.Clamp(anchor.x - 200f, view.x - 20f, view.xMax - 400f + 20f);
            float y = below ? anchor.y - DockLabelH - height : anchor.y + DockLabelH;
            var rect = new Rect(x, y, 400f, height);
            // Saved so the next frame can tell whether the pointer is over the bubble.
            bookBubbleRect = rect;

            if (!KitFrame(rect, "ui_tooltip")) GUI.Box(rect, GUIContent.none);
            PaperTriangle(below
                ? new Rect(anchor.x - 12f, rect.yMax - 4f, DockLabelH, 20f)
                : new Rect(anchor.x - 12f, rect.y - 16f, DockLabelH, 20f), below);
            // Closing stops drawing for this frame.
            if (CloseButton(new Rect(rect.xMax - 44f, rect.y + 8f, 36f, 36f), "Cerrar (Esc)")) { bookBubble = false; return; }

            float y0 = rect.y + 16f;
            GUI.Label(new Rect(rect.x + 16f, y0, width - TailHalf, 30f), $"#{def.number:000} " + (owned > 0 ? def.name : "???"), title);
            y0 += 30f;
            GUI.Label(new Rect(rect.x + 16f, y0, width, 22f), Packs.RarityLabel(def.rarity) + (owned > 0 ? $" · {owned} copia(s)" : ""), small);
            y0 += 22f;
            if (owned == 0)
            {
                // An unowned card shows only this hint and no actions.
                GUI.Label(new Rect(rect.x + 16f, y0, width, 26f), "Aún no la tienes: sale en los sobres.", small);
                return;
            }
            if (copies.Count > 1)
            {
                float cx = rect.x + 16f;
                // Shows at most six copy toggles, labelled by sex and place. A module with a
                // station is "trabaja", a module without one is "en casa", and anything else is
                // "libro".
                foreach (var c in copies.Take(6))
                {
                    string where = c.moduleId != null ? (c.stationId != null ? "trabaja" : "en casa") : "libro";
                    // Each toggle is at most 116 px wide. With 2 copies, 360 / 2 = 180, so it is
                    // 116.
                    var r = new Rect(cx, y0 + 4f, Mathf.Min(116f, (width - 8f) / Mathf.Min(copies.Count, 3)), 32f);
                    if (GUI.Toggle(r, c.id == bookCopy, (c.sex == Sex.Male ? "♂ " : "♀ ") + where, smallButton) && c.id != bookCopy)
                    {
                        bookCopy = c.id;
                        game.Backend.MarkSeen(c.id);
                    }
                    cx += r.width + 6f;
                    // Stops early once the next toggle would pass the bubble's right edge less 76
                    // px.
                    if (cx > rect.xMax - 16f - 60f) break;
                }
                y0 += 40f;
            }

            if (fromBook)
            {
                var summon = new Rect(rect.x + 16f, y0 + 2f, width, 54f);
                if (HasKit
                    ? KitButton(summon, "store_album", "Invocar a la casa",
                        "Traer este gato a la mansión (si hay sitio)", true, "ui_button_primary")
                    : GUI.Button(summon, "Invocar a la casa", button))
                {
                    // Summons with a null second argument, shows the backend's message and closes
                    // the bubble.
                    Toast(game.Backend.SummonCat(cat.id, null).message, "cat");
                    bookBubble = false;
                    return;
                }
                y0 += 62f;
            }
            // Actions get the space left below the rows drawn above.
            CatActions(new Rect(rect.x + 16f, y0, width, rect.yMax - y0), cat, false);
        }

        // ---------- Despensa: comida del restaurante ---------------------
        void PantryWindow(Rect r)
        {
            int stock = Pantry.Total(S);
            int cap = Pantry.Capacity(R, S);
            // Counts the cats for which `Food.AtWork` holds, as shown in the header text.
            int occupied = S.cats.Count(c => Food.AtWork(S, c));
            int downFeeders = Pantry.Feeders(R, S).Count();
            GUI.Label(new Rect(r.x, r.y, 760f, 26f),
                $"Comederos: {stock}/{cap} raciones en {downFeeders} comederos · {occupied} gatos trabajando comen y beben cada {R.economy.mealHours} h",
                bold);
            GUI.Label(new Rect(r.x, r.y + 28f, 1100f, 44f),
                "Arrastra comida de la barra a un comedero para llenarlo. Los gatos comen lo mejor que haya y beben en el bebedero (si el agua está pagada). Sin comida dos veces seguidas, se cansan.",
                small);

            float top = r.y + 80f;
            // Stock is listed by speed buff, highest first. Items without a consumable definition
            // count as 0.
            var contents = Pantry.Contents(S).OrderByDescending(kv => R.Consumable(kv.Key)?.speed ?? 0).ToList();
            var board = new Rect(r.x, top, 640f, r.height - 90f);
            // Each row takes 38 px, with room for at least one row so the "Vacía" label fits.
            pantryScroll = BeginTouchScrollView(board, pantryScroll,
                new Rect(0, 0, board.width - 20f, Math.Max(1, contents.Count) * 38));
            if (contents.Count == 0)
                GUI.Label(new Rect(0, 0, board.width, 30f), "<color=#b8352a>Vacía</color>", rich);
            for (int i = 0; i < contents.Count; i++)
            {
                var kv = contents[i];
                var def = R.Consumable(kv.Key);
                // Speed is shown as a whole percentage, so 0.15 reads as 15%.
                string buff = def != null && def.speed > 0 ? $"+{def.speed:P0}" : "sin buff";
                GUI.Box(new Rect(0, i * 38, board.width - 24f, 34f), GUIContent.none);
                GUI.Label(new Rect(8, i * 38 + 6, 420f, 24f),
                    $"{def?.name ?? Bag.Name(R, kv.Key)} ×{kv.Value} · {(def?.kind == ConsumableKind.Meal ? "comida" : "bebida")} {buff}", label);
                // Moves the whole stack of that item back to the bag.
                if (GUI.Button(new Rect(board.width - 150f, i * 38 + 3, 120f, 28f), "Al bolso", smallButton))
                    Toast(game.Backend.TakeFromPantry(kv.Key, kv.Value).message);
            }
            GUI.EndScrollView();

            var move = new Rect(board.xMax + 24f, top, r.xMax - board.xMax - 24f, 400f);
            // The label shows the current setting, and clicking asks the backend to flip it.
            if (GUI.Button(new Rect(move.x, move.y, move.width, 34f),
                S.autoKibble ? "Compra automática de croquetas: SÍ" : "Compra automática de croquetas: NO", button))
                Toast(game.Backend.SetAutoKibble(!S.autoKibble).message);
            GUI.Label(new Rect(move.x, move.y + 40f, move.width, 40f),
                $"Compra {R.economy.autoKibbleBatch} croquetas cuando hay menos comidas que gatos trabajando.", small);
            // The price falls back to 5 when no kibble definition exists, so the button reads 100
            // cookies.
            int price = R.Consumable("kibble")?.shopCookies ?? 5;
            if (GUI.Button(new Rect(move.x, move.y + 90f, move.width, 34f),
                $"Comprar 20 croquetas ({20 * price} cookies)", button))
                Toast(game.Backend.BuyItem("kibble", 20).message);
            GUI.Label(new Rect(move.x, move.y + 140f, move.width, 22f), "Del bolso a los comederos:", small);
            float my = move.y + 166f;
            // Lists at most six bag items with a positive count that the pantry can hold, sorted
            // by key. Each button moves the whole stack.
            foreach (var kv in S.inventory.Where(kv => kv.Value > 0 && Pantry.Holds(R, kv.Key)).OrderBy(kv => kv.Key).Take(6))
            {
                if (GUI.Button(new Rect(move.x, my, move.width, 30f), $"{Bag.Name(R, kv.Key)} ×{kv.Value} → comederos", smallButton))
                    Toast(game.Backend.MoveToPantry(kv.Key, kv.Value).message);
                my += 34f;
            }
        }
    }
}
