/*
 * Draws the orders part of an OnGUI HUD and reskins its GUI styles with UI kit art, which is
 * resampled on the GPU to fixed heights with nine-slice borders. OrdersBoard lays out one tilted
 * paper note per order on a cork panel, keeps the orderSel selection valid, and hands the selected
 * order to OrderDetail. OrderNote draws each note and sets orderSel when it is clicked.
 * OrderDetail shows the client, the reward and each requested line, and its deliver and discard
 * buttons call the backend and then clear orderSel. Hover text from every part is written into the
 * shared tip field, and ProductCard is a reusable card with a buy button.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Rallefen.Core;

namespace Rallefen.Game
{
    /// <summary>OnGUI in 1:1 design space; everything scales by one uniform factor.</summary>
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>Kit piece resampled to the given height, with normalized nine-slice borders.</summary>
        Texture2D KitSmall(string piece, int height, out RectOffset border)
        {
            // Border is set to null first so it has a value on the early return; callers only read
            // it after checking the returned texture for null.
            border = null;
            var tex = Icon(piece);
            if (tex == null) return null;
            // Width keeps the source aspect ratio and is never below 8; for example, a 200x80
            // piece resampled at height 40 becomes 100 wide.
            int w = Mathf.Max(8, Mathf.RoundToInt(tex.width * height / (float)tex.height));
            var rt = RenderTexture.GetTemporary(w, height, 0, RenderTextureFormat.ARGB32);
            var prev = RenderTexture.active;
            // Blit scales the piece into the temporary target, and ReadPixels then copies from
            // whichever render texture is active, which is why rt is made active here.
            Graphics.Blit(tex, rt);
            RenderTexture.active = rt;
            var smallTex = new Texture2D(w, height, TextureFormat.RGBA32, false)
            { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            smallTex.ReadPixels(new Rect(0, 0, w, height), 0, 0);
            // Uploads without mipmaps and drops the CPU-side copy, so the small texture can't be
            // read back afterwards.
            smallTex.Apply(false, true);
            // Restores the previously active target and returns the temporary one to Unity's pool
            // so the caller's rendering state is left unchanged.
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            // KitBorders holds fractions (x left, y top, z right, w bottom) that are scaled by the
            // resampled size; with the 0.2 default, a 100x40 result gets borders of 20, 20, 8 and
            // 8.
            var n = KitBorders.GetValueOrDefault(piece, new Vector4(0.2f, 0.2f, 0.2f, 0.2f));
            border = new RectOffset(Mathf.RoundToInt(n.x * w), Mathf.RoundToInt(n.z * w), Mathf.RoundToInt(n.y * height), Mathf.RoundToInt(n.w * height));
            return smallTex;
        }

        /// <summary>The UI kit's art is there (its card stands for the whole kit).</summary>
        bool HasKit => HasIcon("ui_card");

        /// <summary>Reskins the stock GUI styles with kit art (button, primary, card, tooltip, slot, search).</summary>
        void KitStyles()
        {
            // Without the card art no style is touched, so the stock skin stays as it is.
            if (!HasKit) return;
            var button = KitSmall("ui_button", 40, out var bBorder);
            var primary = KitSmall("ui_button_primary", 40, out _);
            _ = KitSmall("ui_button_disabled", 40, out _);
            var card = KitSmall("ui_card", 120, out var cBorder);
            var tooltip = KitSmall("ui_tooltip", 60, out var tBorder);
            var pill = KitSmall("ui_slot", 64, out var pBorder);
            var search = KitSmall("ui_search", 40, out var sBorder);
            var skin = GUI.skin;
            if (button != null)
            {
                // The stock button and paperButton share the same art; pressed and toggled-on
                // states use the primary piece, or the plain button art if primary is missing.
                foreach (var st in new[] { skin.button, paperButton })
                {
                    st.normal.background = button; st.hover.background = button;
                    st.active.background = primary ?? button;
                    st.onNormal.background = primary ?? button; st.onHover.background = primary ?? button; st.onActive.background = primary ?? button;
                    st.border = bBorder;
                    // Horizontal padding is half the matching border but at least 10; for example,
                    // a 30 px left border gives 15 and a 12 px one gives 10.
                    st.padding = new RectOffset(Mathf.Max(10, bBorder.left / 2), Mathf.Max(10, bBorder.right / 2), 4, 4);
                }
                paperOn.normal.background = primary ?? button; paperOn.border = bBorder;
            }
            if (card != null) { paperCard.normal.background = card; paperCard.border = cBorder; }
            if (tooltip != null) { paperTag.normal.background = tooltip; paperTag.border = tBorder; tipStyle.normal.background = tooltip; tipStyle.border = tBorder; }
            // The stock box style takes the slot art along with its borders.
            if (pill != null) { skin.box.normal.background = pill; skin.box.border = pBorder; }
            if (search != null)
            {
                skin.textField.normal.background = search; skin.textField.focused.background = search; skin.textField.border = sBorder;
                // Left padding is at least the full left border, and never under 12, so typed text
                // starts past the framed edge.
                skin.textField.padding = new RectOffset(Mathf.Max(12, sBorder.left), 10, 6, 6);
            }
        }

        /// <summary>FNV-1a — a stable per-id hash.</summary>
        static uint Fnv(string s) { uint h = 2166136261; foreach (char c in s ?? "") { h ^= c; h *= 16777619; } return h; }

        /// <summary>Deterministic customer for an order — same every frame. Null without cats.</summary>
        CatDef OrderClient(OrderInstance o) => R.cats.Count == 0 ? null : R.cats[(int)(Fnv(o.id) % (uint)R.cats.Count)];

        /// <summary>Routine and gold notes come from the kit; ui_card is the stand-in when the kit lacks them.</summary>
        string NotePiece(string kind) => HasIcon("ui_note" + kind) ? "ui_note" + kind : "ui_card";

        /// <summary>
        /// Loads the album asset at most once; albumArtTried stops a repeat Resources.Load every
        /// frame when the asset is absent, in which case this returns null.
        /// </summary>
        Texture2D CardPicture(int number)
        {
            if (!albumArtTried) { albumArtTried = true; albumArt = Resources.Load<AlbumArt>("Album/AlbumArt"); }
            return albumArt == null ? null : albumArt.Card(number);
        }

        void OrdersBoard(Rect r)
        {
            // Orders with no lines are still waiting to arrive and can't be selected; if the
            // stored selection has left the open set, the first open order is chosen, or null when
            // there is none.
            var open = S.orders.Where(o => o.lines.Count > 0).ToList();
            if (orderSel == null || !open.Any(o => o.id == orderSel)) orderSel = open.FirstOrDefault()?.id;

            const float panelW = 660f;
            // The board is capped at 660 wide or 56% of the area, whichever is smaller; the detail
            // panel takes the rest.
            var board = new Rect(r.x, r.y, Mathf.Min(panelW, r.width * 0.56f), r.height);
            // When KitFrame returns false, a plain GUI box is drawn in its place; the card
            // fallback gets a tan tint so it reads as cork.
            if (!KitFrame(board, HasIcon("ui_cork") ? "ui_cork" : "ui_card", HasIcon("ui_cork") ? (Color?)null : new Color(0.86f, 0.72f, 0.55f)))
                GUI.Box(board, GUIContent.none);

            int slots = Orders.Slots(R, S);
            // Three columns; the row count covers whichever is larger, slots or orders, and is at
            // least 1. For example, 5 slots and 4 orders give ceil(5/3) = 2 rows.
            var rows = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(slots, S.orders.Count) / 3f));
            const float inset = 34f;
            var cell = (board.width - inset * 2f) / 3f;
            var noteH = Mathf.Min(cell, (board.height - inset * 2f) / rows);
            // Worked case: a 660x600 board with 2 rows gives a cell of (660-68)/3 ≈ 197.3 and a
            // note height of min(197.3, 266) = 197.3, so each note is 197.3 minus DockGap square.
            var noteS = Mathf.Min(cell, noteH) - DockGap;     // square note, never exceeds the cell
            for (int i = 0; i < S.orders.Count; i++)
            {
                var o = S.orders[i];
                // Index i goes to column i % 3 and row i / 3; waiting orders take their places
                // too.
                var cr = new Rect(board.x + inset + (i % 3) * cell, board.y + inset + (i / 3) * noteH, cell, noteH);
                var nr = new Rect(cr.center.x - noteS * 0.5f, cr.center.y - noteS * 0.5f, noteS, noteS);
                // Fnv(id) % 7 is 0..6, so the tilt runs from -3.3 to 3.3 degrees and stays the
                // same for a given id every frame.
                OrderNote(nr, o, (Fnv(o.id) % 7f - 3f) * 1.1f);
            }

            var detail = new Rect(board.xMax + DockGap, r.y, r.xMax - board.xMax - DockGap, r.height);
            var sel = open.FirstOrDefault(o => o.id == orderSel);
            OrderDetail(detail, sel);
        }

        void OrderNote(Rect nr, OrderInstance o, float tilt)
        {
            var waiting = o.lines.Count == 0;        // renewed, not yet arrived
            var sel = !waiting && o.id == orderSel;
            var ready = !waiting && Orders.CanDeliver(S, o);
            // RotateAroundPivot changes GUI.matrix; the saved matrix is put back before the click
            // button so hit-testing uses the unrotated rect.
            var previous = GUI.matrix;
            // A selected note grows 6 px on each side and is drawn straight.
            if (sel) { nr = new Rect(nr.x - 6, nr.y - 6, nr.width + 12, nr.height + 12); tilt = 0f; }
            GUIUtility.RotateAroundPivot(tilt, nr.center);
            if (sel) KitFrame(new Rect(nr.x - 5, nr.y - 5, nr.width + 10, nr.height + 10), "ui_slot_on");

            var note = waiting ? NotePiece("_wait") : o.gold ? NotePiece("_gold") : NotePiece("");
            // Dedicated note art is drawn as an icon, and the gold note is enlarged to 124% by
            // 110% around the rect; the ui_card fallback is drawn as a frame with a gold tint
            // instead.
            if (note.StartsWith("ui_note"))
                DrawIcon(o.gold && !waiting ? new Rect(nr.x - nr.width * 0.12f, nr.y - nr.height * 0.06f,
                    nr.width * 1.24f, nr.height * 1.1f) : nr, note);
            else
                KitFrame(nr, note, o.gold ? (Color?)new Color(1f, 0.85f, 0.4f) : null);

            // The label size is 17% of the note height, clamped to 16..30; a 150 px note gives 25.
            var ls = new GUIStyle(kitText) { fontSize = Mathf.Clamp((int)(nr.height * 0.17f), 16, 30), font = BoldFont, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
            if (waiting)
            {
                // availableAt and gameHours are in hours, so the difference times 60 gives
                // minutes, floored at zero.
                var left = Math.Max(0.0, (o.availableAt - S.gameHours) * 60.0);
                float ck = nr.height * 0.32f;
                if (HasIcon("clock")) DrawIcon(new Rect(nr.center.x - ck * 0.5f, nr.y + nr.height * 0.24f, ck, ck), "clock", new Color(1, 1, 1, 0.7f));
                GUI.Label(new Rect(nr.x, nr.y + nr.height * 0.6f, nr.width, nr.height * 0.2f), $"{left:0} min",
                    new GUIStyle(ls) { alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(Ink.r, Ink.g, Ink.b, 0.55f) } });
            }
            else
            {
                float coin = nr.height * 0.2f;
                float rowY = nr.y + nr.height * 0.2f;
                if (HasIcon("coins")) DrawIcon(new Rect(nr.x + nr.width * 0.14f, rowY, coin, coin), "coins");
                GUI.Label(new Rect(nr.x + nr.width * 0.14f + coin + 6f, rowY - 2f, nr.width * 0.6f, coin + 4f), o.reward.ToString("N0"), ls);
                if (o.bonus != null && HasIcon(ItemIconId(o.bonus)))
                {
                    rowY += coin + 4f;
                    if (HasIcon("crown")) DrawIcon(new Rect(nr.x + nr.width * 0.14f, rowY, coin, coin), "crown");
                    DrawIcon(new Rect(nr.x + nr.width * 0.14f + coin + 6f, rowY, coin, coin), ItemIconId(o.bonus));
                }
                var shown = Mathf.Min(4, o.lines.Count);
                // At most four icons are shown, each at most 18% of the note width; with 2 lines
                // on a 200 px note the size is min(36, 72) = 36.
                var size = Mathf.Min(nr.width * 0.18f, nr.width * 0.72f / Mathf.Max(1, shown));
                // Starts the row at half its total width left of center, so it is centered.
                var ox = nr.center.x - shown * size * 0.5f;
                var ry = nr.yMax - nr.height * 0.12f - size;
                for (int l = 0; l < shown; l++)
                {
                    var icon = ItemIconId(o.lines[l].item);
                    // A line without an icon leaves its place in the row empty.
                    if (!HasIcon(icon)) continue;
                    // An item is dimmed while the bag holds fewer than the requested quantity.
                    bool got = Bag.Count(S, o.lines[l].item) >= o.lines[l].qty;
                    DrawIcon(new Rect(ox + l * size, ry, size, size), icon, got ? (Color?)null : new Color(1, 1, 1, 0.55f));
                }
                if (ready)
                {
                    var s = nr.width * 0.38f;
                    var sr = new Rect(nr.xMax - s * 0.85f, nr.yMax - s * 0.85f, s, s);
                    if (HasIcon("ui_check_stamp")) DrawIcon(sr, "ui_check_stamp"); else DrawIcon(sr, "check");
                }
            }

            var fs = nr.width * 0.2f;
            if (HasIcon("ui_pin")) DrawIcon(new Rect(nr.center.x - fs * 0.5f, nr.y - fs * 0.4f, fs, fs), "ui_pin");
            GUI.matrix = previous;
            // The invisible button covers the unrotated rect, since the matrix has already been
            // restored.
            if (!waiting && GUI.Button(nr, GUIContent.none, GUIStyle.none)) orderSel = o.id;
            if (!waiting && nr.Contains(HudMouse))
                tip = $"{o.reward} cookies" + (o.bonus != null ? $" + {Bag.Name(R, o.bonus)}" : "") + " · " +
                      string.Join(", ", o.lines.Select(l => $"{Bag.Name(R, l.item)} {Mathf.Min(Bag.Count(S, l.item), l.qty)}/{l.qty}"));
        }

        void OrderDetail(Rect d, OrderInstance o)
        {
            KitFrame(d, "ui_card");
            // Shown when there is no selected order, which OrdersBoard passes when no order is
            // open.
            if (o == null)
            {
                if (HasIcon("orders")) DrawIcon(new Rect(d.center.x - 48, d.y + 80, 96, 96), "orders", new Color(1, 1, 1, 0.5f));
                GUI.Label(new Rect(d.x + 20, d.y + 190f, d.width - 40, 60), "No hay encargos ahora. Llegan nuevos con el tiempo.", new GUIStyle(kitText) { wordWrap = true, alignment = TextAnchor.UpperCenter });
                return;
            }
            float x = d.x + 22, pw = d.width - 44, y = d.y + 20;
            // The client is picked by the id hash modulo the cat count, so the same cat is shown
            // every frame; it is null when there are no cats.
            var client = OrderClient(o);

            // Postcard-style header: the carta picture and, beside it, who asked + what it pays.
            var postcard = new Rect(x, y, 150f, 190f);
            KitFrame(postcard, HasIcon("ui_postcard") ? "ui_postcard" : "ui_slot");
            // Artwork appears only when there is a client and the album holds a card for its
            // number.
            var art = client == null ? null : CardPicture(client.number);
            if (art != null) DrawArtwork(new Rect(postcard.x + 14, postcard.y + 12, postcard.width - 28, postcard.height - DockLabelH),
                art, Color.white, ScaleMode.ScaleToFit);
            var tx = postcard.xMax + 16f;
            var tw = d.xMax - 22 - tx;
            GUI.Label(new Rect(tx, y + 4, tw, 22f), o.gold ? "Encargo de oro de" : "Encargo de", new GUIStyle(kitText) { fontSize = 15, normal = { textColor = new Color(Ink.r, Ink.g, Ink.b, 0.65f) } });
            GUI.Label(new Rect(tx, y + 26, tw, 54f), client != null ? client.name : "un vecino", new GUIStyle(kitText) { fontSize = 21, font = BoldFont, fontStyle = FontStyle.Normal, wordWrap = true, alignment = TextAnchor.UpperLeft });
            float ry = y + 92;
            if (HasIcon("coins")) DrawIcon(new Rect(tx, ry, 38, 38), "coins");
            GUI.Label(new Rect(tx + 46f, ry, tw - 46f, 38), o.reward.ToString("N0"), new GUIStyle(kitText) { fontSize = 26, font = BoldFont, fontStyle = FontStyle.Normal });
            if (o.bonus != null)
            {
                ry += 46;
                if (HasIcon(ItemIconId(o.bonus))) DrawIcon(new Rect(tx, ry, 38, 38), ItemIconId(o.bonus));
                GUI.Label(new Rect(tx + 46f, ry, tw - 46f, 38), "+ " + Bag.Name(R, o.bonus), new GUIStyle(kitText) { fontSize = 15, wordWrap = true });
            }
            y = postcard.yMax + 24f;

            // Cells are 118 wide with a 132 step, so (pw + 14) / 132 of them fit in a row; pw =
            // 400 gives 3.
            var rowsPer = Mathf.Max(1, (int)((pw + 14) / 132));
            for (int j = 0; j < o.lines.Count; j++)
            {
                var line = o.lines[j];
                int have = Bag.Count(S, line.item);
                bool got = have >= line.qty;
                // Rows are 166 apart, leaving room for the count label under each 118 px cell.
                var c = new Rect(x + (j % rowsPer) * 132f, y + (j / rowsPer) * 166f, 118, 118);
                KitFrame(c, got ? "ui_slot_on" : "ui_slot");
                var icon = ItemIconId(line.item);
                if (HasIcon(icon)) DrawIcon(new Rect(c.x + 16, c.y + 14, 86, 86), icon);
                else GUI.Label(c, Bag.Name(R, line.item), new GUIStyle(small) { alignment = TextAnchor.MiddleCenter, wordWrap = true });
                if (got) DrawIcon(new Rect(c.xMax - 34, c.y - 6, 36, 36), HasIcon("ui_check_stamp") ? "ui_check_stamp" : "check");
                GUI.Label(new Rect(c.x, c.yMax + 2f, 118, 30), $"{Mathf.Min(have, line.qty)}/{line.qty}",
                    new GUIStyle(kitText) { fontSize = 19, font = BoldFont, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter, normal = { textColor = got ? new Color(0.18f, 0.49f, 0.2f) : new Color(0.72f, 0.21f, 0.16f) } });
                if (c.Contains(HudMouse)) tip = $"{Bag.Name(R, line.item)}: tienes {have}, pide {line.qty}";
            }

            // Delivery is enabled only when everything requested is in the bag.
            bool can = Orders.CanDeliver(S, o);
            var by = d.yMax - 22f - 64f;
            var disc = new Rect(x, by, 64, 64);
            if (KitButton(disc, Act("discard", "cross"), null, "Descartar el encargo", true, HasIcon("ui_button_danger") ? "ui_button_danger" : "ui_button"))
            { Toast(game.Backend.DiscardOrder(o.id).message, "orders"); orderSel = null; }
            var del = new Rect(disc.xMax + 14, by, pw - 64 - 14, 64);
            if (KitButton(del, HasIcon("act_cart") ? "act_cart" : Act("deliver", "check"), "Entregar", can ? "Entregar y cobrar" : "Faltan cosas en el bolso", can, "ui_button_primary"))
            { CoinsFromGui(GUIUtility.GUIToScreenPoint(del.center) / scale); Toast(game.Backend.DeliverOrder(o.id).message, "coins"); orderSel = null; }
        }

        /// <summary>
        /// Returns true on the frame the buy button is clicked; the price tag and the button are
        /// placed by fixed offsets from the card's bottom edge.
        /// </summary>
        bool ProductCard(Rect c, string icon, string name, string line, string price, string buy = "Comprar", bool enabled = true, string tooltip = null)
        {
            KitFrame(c, "ui_card");
            var ic = new Rect(c.x + (c.width - 96) * 0.5f, c.y + 16, 96, 96);
            // Disabled cards show their icon at 55% alpha.
            if (HasIcon(icon)) DrawIcon(ic, icon, enabled ? (Color?)null : new Color(1, 1, 1, 0.55f));
            GUI.Label(new Rect(c.x + 12f, ic.yMax + 4f, c.width - 24f, 26), name, new GUIStyle(kitText) { fontSize = 17, font = BoldFont, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleCenter });
            if (!string.IsNullOrEmpty(line)) GUI.Label(new Rect(c.x + 12f, ic.yMax + 30f, c.width - 24f, 22), line, new GUIStyle(kitText) { fontSize = 14, alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(Ink.r, Ink.g, Ink.b, 0.7f) } });
            if (!string.IsNullOrEmpty(price))
            {
                var pb = new Rect(c.center.x - 70, c.yMax - 104, 140f, 34f);
                KitFrame(pb, "ui_tooltip");
                if (HasIcon("cookie")) DrawIcon(new Rect(pb.x + 10, pb.y + 4, 26, 26), "cookie");
                GUI.Label(new Rect(pb.x + 40, pb.y, pb.width - 46, pb.height), price, new GUIStyle(kitText) { fontSize = 17, font = BoldFont, fontStyle = FontStyle.Normal });
            }
            if (tooltip != null && c.Contains(HudMouse)) tip = tooltip;
            return KitButton(new Rect(c.x + 16f, c.yMax - 62f, c.width - 32f, 46f), Act("buy", "shop"), buy, null, enabled, "ui_button_primary");
        }
    }
}
