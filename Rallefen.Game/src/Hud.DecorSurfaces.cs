/*
 * Draws part of an immediate-mode Unity GUI HUD: the card for one buildable module, the decor tray
 * with its surface tabs, room and kind discs, wall, paint and floor pickers and rotate button, and
 * the market window with its buy grid. Every method runs on each GUI pass. It draws, sets the
 * shared tip string while the mouse is over an element, and changes shared selection fields or
 * calls game.Backend when an invisible button reports a click. Those fields (decorSurface,
 * decorRoom, decorCategory, marketTab, marketFilter, marketPurchase) are read on the next pass to
 * highlight the chosen element with GlowHalo and MintLine. Scroll offsets are reset whenever a
 * selection changes, so a new list starts at its first entry.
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
        /// Lays out one card in the mock's scaled units. Sub places each child rect by unscaled
        /// offsets multiplied by k inside card, so the whole card scales with m.k. The card is
        /// highlighted when its definition is the one currently chosen for building.
        /// </summary>
        void BuildCard(Rect card, float cw, ModuleDef d, Mock m)
        {
            float k = m.k;
            bool on = game.Interaction.BuildDefId == d.id;
            if (on)
            {
                // The halo is drawn before the box so it sits behind it. The chosen card also
                // drops its Ink rim (null border) and instead gets a mint line drawn over the box.
                GlowHalo(card, 14f * k, k);
            }

            MockBox(card, CardCream, on ? null : (Color?)Ink, 2f * k, 14f * k);
            if (on)
            {
                MintLine(card, 14f * k, k);
            }

            var (icon, name) = BuildPicture(d);
            CentredText(Sub(card, k, 0f, 4f, cw, 30f), name, KitLabel(m.Font(23f), BoldFont, TextAnchor.MiddleCenter));
            MockBox(Sub(card, k, 14f, 41f, cw - 28f, 159f), WellCream, null, 0f, 12f * k);
            DrawIcon(Sub(card, k, 20f, 45f, cw - 40f, 151f), RedesignIcon(icon, "house"));
            Cost cost = Costs.Module(R, S, d);
            // A card shows GRATIS when the cost is flagged free, free building is on, or no
            // cookies and no materials are needed. Hours are zeroed only for the flagged-free and
            // freeBuild cases, so a module that merely costs nothing still shows its build time.
            bool free = cost.free || S.freeBuild || cost.cookies == 0 && cost.materials.Count == 0;
            double hours = cost.free || S.freeBuild ? 0d : PlotLogic.BuildHours(R, S, d, 0, 0);
            if (card.Contains(HudMouse))
            {
                // Hovered children of the card (size pill, cost columns, time pill) assign tip
                // later in this method and replace this card-wide text.
                tip = name + " · Desde " + Hours(hours);
            }

            Rect size = Sub(card, k, cw - 92f, 160f, 80f, 40f);
            if (!KitFrame(size, "ui_button", null))
            {
                MockBox(size, Cream, Ink, 2f * k, size.height * 0.5f);
            }

            PillContent(size, RedesignIcon("icon_size_grid", "house"), d.width + "x" + d.height,
                        KitLabel(m.Font(21f), BoldFont, TextAnchor.MiddleLeft), m.F(28f), m.F(5f));
            if (size.Contains(HudMouse))
            {
                tip = "Tamaño: " + d.width + "x" + d.height + " celdas";
            }

            if (free)
            {
                Rect pill = Sub(card, k, 25f, 212f, cw - 50f, 44f);
                if (!KitFrame(pill, "ui_button", FreeMint))
                {
                    MockBox(pill, FreeMint, Ink, 2.5f * k, pill.height * 0.5f);
                }

                CentredText(pill, "GRATIS", KitLabel(m.Font(21f), BoldFont, TextAnchor.MiddleCenter));
            }
            else
            {
                // One column per material plus one for cookies when any are needed, splitting the
                // card width evenly. Example: cw 300 with cookies and two materials gives 3
                // columns of 100 each. Mathf.Max keeps the divisor at least 1, and five or more
                // columns switch to the smaller font.
                int cols = cost.materials.Count + (cost.cookies > 0 ? 1 : 0);
                float colW = cw / Mathf.Max(1, cols);
                float x = 0f;
                int fontSize = m.Font(cols >= 5 ? 18f : 20f);
                if (cost.cookies > 0)
                {
                    // The enough flag compares the player's cookies with the price; BuildCost uses
                    // it to pick the red style.
                    BuildCost(Sub(card, k, x, 212f, colW, 58f), "cookie", cost.cookies.ToString("N0", StationSpanish),
                              S.cookies >= cost.cookies, "Cookies", fontSize, k);
                    x += colW;
                }

                foreach (KeyValuePair<string, int> mat in cost.materials)
                {
                    BuildCost(Sub(card, k, x, 212f, colW, 58f), RedesignIcon(ItemIconId(mat.Key), "sack"), "x" + mat.Value,
                              Bag.Count(S, mat.Key) >= mat.Value, Bag.Name(R, mat.Key), fontSize, k);
                    x += colW;
                }
            }

            Rect time = Sub(card, k, 27f, 281f, cw - 54f, 45f);
            MockBox(time, Cream, TimeRim, 2.5f * k, time.height * 0.5f);
            // Anything under an hour becomes whole minutes rounded up: 0.25 h gives 15 min and
            // 0.26 h gives 15.6, so 16 min. The 1e-9 keeps a product that floating-point error
            // pushes just above a whole number, such as 30.0000001, from rounding up to 31. Zero
            // or less shows "0 s", and an hour or more is formatted by Hours.
            string when = hours <= 0d ? "0 s" : hours < 1d ? Math.Ceiling(hours * 60d - 1e-9) + " min" : Hours(hours);
            PillContent(time, RedesignIcon("icon_build_time", "clock"), when,
                        KitLabel(m.Font(21f), BoldFont, TextAnchor.MiddleLeft), m.F(34f), m.F(8f));
            if (time.Contains(HudMouse))
            {
                tip = "Tiempo de obra: " + when;
            }

            // The invisible button covers the whole card and is drawn last. The id it stores
            // becomes the highlight on the next pass.
            if (GUI.Button(card, GUIContent.none, GUIStyle.none))
            {
                game.Interaction.BuildDefId = d.id;
            }
        }

        /// <summary>
        /// Draws one cost column: an icon of 36 scaled units centred at the top and the amount text
        /// directly below it. The amount is red when the player lacks enough, and hovering the
        /// column sets the tip to the resource name.
        /// </summary>
        void BuildCost(Rect col, string icon, string text, bool enough, string name, int fontSize, float k)
        {
            float side = 36f * k;
            DrawIcon(new Rect(col.center.x - side * 0.5f, col.y, side, side), icon);
            // missingCost is created on first use and then cached. Its fontSize is reassigned on
            // every call because the same style object is shared by every column of every card.
            if (missingCost == null)
            {
                missingCost = new GUIStyle(KitLabel(16, BoldFont, TextAnchor.MiddleCenter));
                missingCost.normal.textColor = MissingRed;
            }

            missingCost.fontSize = fontSize;
            CentredText(new Rect(col.x, col.y + side, col.width, 22f * k), text,
                        enough ? KitLabel(fontSize, BoldFont, TextAnchor.MiddleCenter) : missingCost);
            if (col.Contains(HudMouse))
            {
                tip = name;
            }
        }

        /// <summary>
        /// The tab row is centred on a fixed width of 816 scaled units. With three tabs, one active
        /// at 300 and two at 258, the row fills exactly that width.
        /// </summary>
        void DecorRedesignTray(Rect tray)
        {
            Mock m = TrayMock;
            float x = vw * 0.5f - m.F(816f) * 0.5f;
            for (int e = 0; e < SurfaceNames.Length; e++)
            {
                bool on = decorSurface == e;
                // The active tab is 300 by 70 at y 503, and the others are 258 by 60 at y 507. x
                // advances by each tab's own width, so the tabs abut.
                Rect tab = new Rect(x, m.o.y + m.F(on ? 503f : 507f), m.F(on ? 300f : 258f), m.F(on ? 70f : 60f));
                if (SurfaceTab(tab, SurfaceNames[e], RedesignIcon(SurfaceIcons[e], SurfaceFallbacks[e]), on, m) && !on)
                {
                    decorSurface = e;
                    surfaceScroll = Vector2.zero;
                }

                x += tab.width;
            }

            // Closing switches to play mode and returns at once, so nothing else of the tray is
            // drawn after the mode change.
            if (CloseButton(TrayRight(1608f, 506f, 54f, 54f), "Volver a jugar"))
            {
                game.Interaction.SetMode(Mode.Play);
                return;
            }

            RoomCircles(m);
            DrawSolid(m.R(430f, 590f, 2f, 278f), DividerTan);
            DrawSolid(TrayRight(1431f, 590f, 2f, 278f), DividerTan);
            // Surface 0 shows the decor kinds and the decor tray. Every other surface uses
            // DecorSurfaces, which treats 1 as walls and any other value as floors.
            if (decorSurface == 0)
            {
                DecorKindsRow(m);
                DecorTray(m);
            }
            else
            {
                DecorSurfaces(m);
            }

            DecorRotate(m);
        }

        /// <summary>
        /// Clamps the requested tab into 0..2 and resets the strip scroll, mirroring what a tab
        /// click does.
        /// </summary>
        public void DemoDecorSurface(int tab)
        {
            decorSurface = Mathf.Clamp(tab, 0, 2);
            surfaceScroll = Vector2.zero;
        }

        /// <summary>
        /// Adds the tab's rect to uiRects, draws it lilac or in accent colour 6 when active, and
        /// returns whether it was clicked this pass.
        /// </summary>
        bool SurfaceTab(Rect r, string text, string icon, bool on, Mock m)
        {
            uiRects.Add(r);
            MockTab(r, on ? AccentColors[6] : LightLilac, m.k);
            PillContent(r, icon, text, KitLabel(m.Font(26f), BoldFont, TextAnchor.MiddleLeft), m.F(46f), m.F(10f));
            if (r.Contains(HudMouse))
            {
                tip = text;
            }

            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        /// <summary>
        /// Rooms are placed in a four-column grid, capped at 12 discs. A room with no decor is
        /// skipped and takes no slot. With eight or fewer room tabs the discs are 90 wide, with
        /// rows 125 apart from y 659; otherwise they are 86 wide, with rows 96 apart from y 615.
        /// Example: the sixth shown room (shown 5) lands in column 1, row 1, at cx 173 and cy 784
        /// in the roomy layout.
        /// </summary>
        void RoomCircles(Mock m)
        {
            int n = RoomTabCount;
            int shown = 0;
            bool roomy = n <= 8;
            float d = roomy ? 90f : 86f;
            foreach (var (id, icon, fallback, name) in DecorRooms)
            {
                if (shown >= 12)
                {
                    break;
                }

                if (!DecorOfRoom(id).Any())
                {
                    continue;
                }

                float cx = 75f + shown % 4 * 98f;
                float cy = roomy ? 659f + shown / 4 * 125f : 615f + shown / 4 * 96f;
                Rect disc = m.R(cx - d * 0.5f, cy - d * 0.5f, d, d);
                // A room disc is highlighted on the wall and floor surfaces whenever it matches.
                // On surface 0 it is highlighted only while the category is "Decor".
                bool on = decorRoom == id && (decorSurface != 0 || decorCategory == "Decor");
                // In demo mode the "sala" disc registers a named anchor, so other code can locate
                // it by that name.
                if (game.demo && id == "sala")
                {
                    Anchor("decor.room.sala", disc);
                }

                if (on)
                {
                    GlowHalo(disc, disc.height * 0.5f, m.k);
                }

                if (BigDisc(disc, IconAccent(id ?? "todo"), HasIcon(icon) ? icon : HasIcon(fallback) ? fallback : "roller", 0.62f, name, true))
                {
                    // Clicking a room always forces surface 0 and category "Decor", and resets
                    // both the tray scroll and the surface scroll.
                    decorSurface = 0;
                    decorCategory = "Decor";
                    decorRoom = id;
                    decorTrayScroll = Vector2.zero;
                    surfaceScroll = Vector2.zero;
                }

                if (on)
                {
                    MintLine(disc, disc.height * 0.5f, m.k);
                }

                shown++;
            }
        }

        /// <summary>
        /// Kind discs are 76 units wide and spaced 88 apart from x 466. The width left between the
        /// last disc plus a 14-unit gap and vw minus 252 goes to the scenery strip.
        /// </summary>
        void DecorKindsRow(Mock m)
        {
            float x = m.F(466f);
            foreach (var (kind, icon, act, label) in DecorKinds)
            {
                Rect disc = new Rect(x, m.o.y + m.F(592f), m.F(76f), m.F(76f));
                bool on = decorCategory == kind;
                if (on)
                {
                    GlowHalo(disc, disc.height * 0.5f, m.k);
                }

                if (BigDisc(disc, IconAccent(kind), RedesignIcon(icon, act), 0.62f, label, true) && !on)
                {
                    decorCategory = kind;
                    decorTrayScroll = Vector2.zero;
                }

                if (on)
                {
                    MintLine(disc, disc.height * 0.5f, m.k);
                }

                x += m.F(88f);
            }

            DecorScenery(new Rect(x + m.F(14f), m.o.y + m.F(598f), vw - m.F(252f) - x - m.F(14f), m.F(64f)));
        }

        /// <summary>
        /// Shows scenery choices only while the selected decor id starts with "window_" and Kit()
        /// returns an object. Tiles are squares as tall as the strip, spaced 6 apart, with artwork
        /// inset 12% on every side. Drawing stops at the first tile that would cross the strip's
        /// right edge.
        /// </summary>
        void DecorScenery(Rect r)
        {
            Interaction it = game.Interaction;
            if (it.DecorDefId == null || !it.DecorDefId.StartsWith("window_") || Kit() == null)
            {
                return;
            }

            float x = r.x, d = r.height, ins = d * 0.12f;
            foreach (KitArt.Scenery sc in kitArt.sceneries)
            {
                if (x + d > r.xMax)
                {
                    return;
                }

                Rect t = new Rect(x, r.y, d, d);
                PieceTile(t, it.WindowScenery == sc.id, false);
                if (sc.texture != null)
                {
                    DrawArtwork(new Rect(x + ins, r.y + ins, d - 2f * ins, d - 2f * ins), sc.texture);
                }

                if (t.Contains(HudMouse))
                {
                    // Falls back to the raw scenery id when SceneryNames has no display name for
                    // it.
                    tip = "Paisaje: " + (KitArt.SceneryNames.TryGetValue(sc.id, out string sn) ? sn : sc.id);
                }

                if (GUI.Button(t, GUIContent.none, GUIStyle.none))
                {
                    it.WindowScenery = sc.id;
                }

                x += d + 6f;
            }
        }

        /// <summary>
        /// Builds a horizontally scrolling strip of wallpaper or floor tiles for the module
        /// selected in Interaction. The wall view moves the strip down from y 615 to 719, leaving
        /// room for the paint row. It also uses smaller tiles and steps, 108 and 120, than the
        /// floor view's 145 and 158.
        /// </summary>
        void DecorSurfaces(Mock m)
        {
            ModuleInstance mod = PlotLogic.Module(S, game.Interaction.SelectedModuleId);
            float x0 = m.F(466f), right = vw - m.F(250f);
            bool walls = decorSurface == 1;
            if (walls)
            {
                PaintRow(m, mod, x0, right);
            }

            float tile = m.F(walls ? 108f : 145f);
            float step = m.F(walls ? 120f : 158f);
            float y = m.F(walls ? 719f : 615f);
            float priceH = m.F(41f);
            // The region is tall enough for a top margin, a tile, a 3-unit gap, the price chip and
            // a 5-unit bottom margin. For floors that is 12 + 145 + 3 + 41 + 5 = 206 scaled units.
            Rect region = new Rect(x0 - m.F(10f), m.o.y + y - m.F(12f), right - x0 + m.F(10f),
                                   m.F(12f) + tile + m.F(3f) + priceH + m.F(5f));
            int count = walls ? R.wallpapers.Count : Palette.FloorStyles.Length;
            // Content width is a 10-unit lead plus one step per tile. Ten floor styles give 10 +
            // 1580 = 1590 units.
            float total = m.F(10f) + count * step;
            TouchScroll(region, ref surfaceScroll, true);
            // The vertical wheel delta, scaled by TailHalf, scrolls the strip sideways. The event
            // is consumed so no other control also reacts to it.
            if (region.Contains(HudMouse) && Event.current.type == EventType.ScrollWheel)
            {
                surfaceScroll.x += Event.current.delta.y * TailHalf;
                Event.current.Use();
            }

            // Clamping runs after both touch and wheel input, keeping the offset in [0, total −
            // width]. When everything fits, the upper bound is 0 and the strip stays at its start.
            surfaceScroll.x = Mathf.Clamp(surfaceScroll.x, 0f, Mathf.Max(0f, total - region.width));
            // Inside the group, tile rects are relative to region and clipped to it. Tiles wholly
            // outside the visible width are skipped.
            GUI.BeginGroup(region);
            for (int i = 0; i < count; i++)
            {
                Rect t = new Rect(m.F(10f) + i * step - surfaceScroll.x, m.F(12f), tile, tile);
                if (t.xMax < 0f || t.x > region.width)
                {
                    continue;
                }

                Rect price = new Rect(t.x, t.yMax + m.F(3f), tile, priceH);
                if (walls)
                {
                    WallpaperTile(t, price, R.wallpapers[i], mod, m);
                }
                else
                {
                    FloorTile(t, price, Palette.FloorStyles[i], mod, m);
                }
            }

            GUI.EndGroup();
            // The scrollbar appears only when content is wider than the region. Its returned value
            // replaces the offset and takes effect on the next pass.
            if (total > region.width)
            {
                surfaceScroll.x = KitScrollbar(new Rect(x0, m.o.y + m.F(878f), right - x0, m.F(16f)),
                                               surfaceScroll.x, total, region.width);
            }
        }

        /// <summary>
        /// Swatch diameter is at most 105 and shrinks so n swatches with 12-unit... gaps of 13 fit
        /// between x0 and right. Smaller swatches are centred vertically in the 105 band. Example:
        /// a span of 800 with 8 swatches gives (800 − 91) / 8 = 88.6 wide, offset down by 8.2.
        /// </summary>
        void PaintRow(Mock m, ModuleInstance mod, float x0, float right)
        {
            int n = WallSwatches.Length;
            float gap = m.F(13f), d = Mathf.Min(m.F(105f), (right - x0 - gap * (n - 1)) / n);
            float y = m.o.y + m.F(597f) + (m.F(105f) - d) * 0.5f;
            for (int i = 0; i < n; i++)
            {
                string swatch = WallSwatches[i];
                Rect r = new Rect(x0 + i * (d + gap), y, d, d);
                // The colour match ignores case. Without a selected module, nothing is marked and
                // a click does nothing.
                bool on = mod != null && string.Equals(mod.wallColor, swatch, StringComparison.OrdinalIgnoreCase);
                if (on)
                {
                    GlowHalo(r, d * 0.5f, m.k);
                }

                PaintSwatch(r, Palette.Hex(swatch));
                if (on)
                {
                    MintLine(r, d * 0.5f, m.k);
                    RedesignCheck(new Rect(r.xMax - m.F(34f), r.y - m.F(5f), m.F(42f), m.F(42f)));
                }

                if (r.Contains(HudMouse))
                {
                    tip = "Pintar las paredes";
                }

                if (GUI.Button(r, GUIContent.none, GUIStyle.none) && mod != null)
                {
                    game.Backend.PaintWalls(mod.id, swatch);
                }
            }
        }

        /// <summary>
        /// Draws a silver round base with a paint-tinted drop over 74% of it. Plain boxes replace
        /// either icon when the kit lacks it.
        /// </summary>
        void PaintSwatch(Rect r, Color paint)
        {
            if (HasIcon("ui_round_tab"))
            {
                DrawIcon(r, "ui_round_tab", Silver);
            }
            else
            {
                MockBox(r, Silver, Ink, 3f, r.height * 0.5f);
            }

            Rect drop = new Rect(r.x + r.width * 0.13f, r.y + r.height * 0.11f, r.width * 0.74f, r.height * 0.74f);
            if (HasIcon("ui_paint_drop"))
            {
                DrawIcon(drop, "ui_paint_drop", paint);
                return;
            }

            MockBox(drop, paint, null, 0f, drop.height * 0.5f);
        }

        /// <summary>
        /// A wallpaper counts as owned when it costs 0 cookies, free building is on, or its id is
        /// in the player's wallpapers. Locked tiles show a lock, plus a season band when the
        /// wallpaper has one.
        /// </summary>
        void WallpaperTile(Rect t, Rect price, WallpaperDef wp, ModuleInstance mod, Mock m)
        {
            bool owned = wp.cookies == 0 || S.freeBuild || S.wallpapers.Contains(wp.id);
            bool on = mod != null && mod.wallStyle == wp.id;
            if (on)
            {
                GlowHalo(t, m.F(16f), m.k);
            }

            PieceTile(t, on, false);
            Rect art = new Rect(t.x + t.width * 0.09f, t.y + t.height * 0.09f, t.width * 0.82f, t.height * 0.82f);
            Texture2D swatch = Palette.WallSwatch(wp.pattern);
            if (swatch != null)
            {
                DrawArtwork(art, swatch);
            }
            else
            {
                // Patterns without a swatch texture are filled with the module's wall colour, or a
                // fixed default when there is no module.
                DrawSolid(art, Palette.Hex(mod?.wallColor ?? "#d9d2c3"));
            }

            if (owned)
            {
                RedesignCheck(new Rect(t.xMax - m.F(37f), t.y - m.F(5f), m.F(42f), m.F(42f)));
            }
            else
            {
                DrawIcon(new Rect(t.center.x - m.F(22f), t.y + m.F(16f), m.F(44f), m.F(50f)), RedesignIcon("lock", "badge_lock"));
                if (!string.IsNullOrEmpty(wp.season))
                {
                    Rect band = new Rect(t.x + m.F(6f), t.y + m.F(73f), t.width - m.F(12f), m.F(24f));
                    MockBox(band, new Color(1f, 0.98f, 0.94f, 0.92f), null, 0f, m.F(8f));
                    CentredText(band, wp.season, KitLabel(m.Font(16f), BoldFont, TextAnchor.MiddleCenter));
                }
            }

            PriceChip(price, "cookie", wp.cookies.ToString("N0", StationSpanish), 0);
            if (t.Contains(HudMouse) || price.Contains(HudMouse))
            {
                tip = "Papel tapiz: " + wp.name + (owned ? "" : " · Comprar pack: " + wp.cookies + " cookies");
            }

            // A click needs a selected module and a wallpaper that is not already applied. An
            // unowned wallpaper is bought first. A failed purchase stops after toasting its
            // message; a successful one applies the style in the same click, producing a second
            // toast.
            if (GUI.Button(t, GUIContent.none, GUIStyle.none) && mod != null && !on)
            {
                if (!owned)
                {
                    OpResult bought = game.Backend.BuyWallpaperPack(wp.id);
                    Toast(bought.message, null);
                    if (!bought.ok)
                    {
                        return;
                    }
                }

                Toast(game.Backend.SetWallStyle(mod.id, wp.id).message, null);
            }
        }

        /// <summary>
        /// Floor textures are loaded from Resources on first use and cached in floorTextures, null
        /// results included, so a missing texture is not looked up again on every pass. Floors
        /// always show the check and a price of 0.
        /// </summary>
        void FloorTile(Rect t, Rect price, string fs, ModuleInstance mod, Mock m)
        {
            if (!floorTextures.TryGetValue(fs, out Texture2D tex))
            {
                floorTextures[fs] = tex = Resources.Load<Texture2D>("Textures/Floors/floor_" + fs);
            }

            // A module with no floorStyle counts as using Palette.DefaultFloor, so that style is
            // shown as selected.
            bool on = mod != null && (mod.floorStyle ?? Palette.DefaultFloor(mod)) == fs;
            if (on)
            {
                GlowHalo(t, m.F(16f), m.k);
            }

            PieceTile(t, on, false);
            Rect art = new Rect(t.x + t.width * 0.08f, t.y + t.height * 0.08f, t.width * 0.84f, t.height * 0.84f);
            if (tex != null)
            {
                DrawArtwork(art, tex);
            }
            else
            {
                DrawIcon(art, RedesignIcon("tab_floors", "house"));
            }

            RedesignCheck(new Rect(t.xMax - m.F(37f), t.y - m.F(5f), m.F(42f), m.F(42f)));
            PriceChip(price, "cookie", "0", 0);
            if (t.Contains(HudMouse))
            {
                tip = "Suelo: " + FloorName(fs);
            }

            if (GUI.Button(t, GUIContent.none, GUIStyle.none) && !on && mod != null)
            {
                game.Backend.SetFloorStyle(mod.id, fs);
            }
        }

        /// <summary>
        /// Any style id not in this list, including unknown ones, is shown as "Alfombra".
        /// </summary>
        static string FloorName(string fs) => fs switch
        {
            "wood" => "Madera",
            "herringbone" => "Espiga",
            "checker" => "Damero",
            "terracotta" => "Terracota",
            "stone" => "Piedra",
            _ => "Alfombra",
        };

        /// <summary>
        /// Rotation is offered when the current decor id resolves to an item and either touch input
        /// is active or the item is placed on the floor or a tabletop. The can flag goes to BigDisc
        /// and the label style. When it is false, the icon is drawn at 40% alpha.
        /// </summary>
        void DecorRotate(Mock m)
        {
            Interaction it = game.Interaction;
            ItemDef def = R.Item(it.DecorDefId);
            bool can = def != null && (TouchInput.Active || def.placement == Placement.Floor || def.placement == Placement.Tabletop);
            Rect disc = TrayRight(1451f, 630f, 183f, 183f);
            if (BigDisc(disc, Accent.Butter, null, 0f, TouchInput.Active ? "Girar" : "Girar (la rueda)", can))
            {
                it.Rotate();
            }

            float side = disc.width * 0.46f;
            DrawIcon(new Rect(disc.center.x - side * 0.5f, disc.y + disc.height * 0.14f, side, side),
                     RedesignIcon("icon_rotate", "act_sort"), can ? Ink : new Color(Ink.r, Ink.g, Ink.b, 0.4f));
            CentredText(new Rect(disc.x, disc.y + disc.height * 0.62f, disc.width, disc.height * 0.18f), "Girar/Rotar",
                        KitLabel(m.Font(23f), BoldFont, TextAnchor.MiddleCenter, can));
        }

        /// <summary>
        /// Turns a price factor into a signed percentage: 1.25 gives "+25%", 0.8 gives "-20%", and
        /// 1.0 gives "+0%".
        /// </summary>
        static string Pct(double f) => (f >= 1 ? "+" : "") + ((f - 1) * 100).ToString("0") + "%";

        /// <summary>
        /// Lookup order matters: a key that is a material is kind 1 even if another rule would also
        /// match. Consumables are 2, "tool_" keys are 3, and everything else is 4.
        /// </summary>
        int MarketKind(string key)
            => R.Material(key) is not null ? 1
             : R.Consumable(key) is not null ? 2
             : key.StartsWith("tool_") ? 3
             : 4;

        /// <summary>
        /// Filter 0 shows everything. Any other filter index i shows only kind i, so the order of
        /// MarketFilters lines up with MarketKind's numbers.
        /// </summary>
        bool MarketShows(string key) => marketFilter == 0 || MarketKind(key) == marketFilter;

        /// <summary>Ventana del mercadillo.</summary>
        void MarketWindow(Rect r)
        {
            // While a purchase popup is open, mouse, key and wheel events are turned into Ignore
            // for the whole window body, so tabs, filters and grid cannot react under it. Other
            // event types, such as repaint, pass through, so the window still draws.
            Event e = Event.current;
            EventType savedType = e.type;
            bool customDialog = marketPurchase is not null &&
                                (e.isMouse || e.isKey || e.type == EventType.ScrollWheel);
            if (customDialog)
            {
                e.type = EventType.Ignore;
            }

            float tw = 220f;
            // Three 220-unit tabs with two 14-unit gaps make 3 × 220 + 28 = 688 units, centred in
            // r. The anchors mark the whole tab row and the second tab.
            float tx = r.x + (r.width - (3f * tw + 28f)) * 0.5f;
            Anchor("market.tabs", new Rect(tx, r.y - 6f, 3f * tw + 28f, DockS));
            Anchor("market.sell", new Rect(tx + tw + 14f, r.y - 6f, tw, DockS));
            for (int i = 0; i < MarketTabs.Length; i++)
            {
                var (iconKey, fallback, label) = MarketTabs[i];
                // The third tab carries a badge with the number of the player's own listings.
                if (TopTab(new Rect(tx + i * (tw + 14f), r.y - 6f, tw, DockS),
                           HasIcon(iconKey) ? iconKey : fallback,
                           label, marketTab == i,
                           i == 2 ? S.market.mine.Count : 0) && marketTab != i)
                {
                    marketTab = i;
                    marketScroll = Vector2.zero;
                }
            }

            float filterY = r.y + 76f;
            // Filter chips and the refresh clock appear only on the first two tabs, where they
            // push the content area down by a further 62 units.
            if (marketTab < 2)
            {
                float fw = 132f;
                // Chips are 132 wide with 12-unit gaps, and the row is centred in r.
                float fx = r.x + (r.width - (MarketFilters.Length * fw + (MarketFilters.Length - 1) * 12f)) * 0.5f;
                for (int i = 0; i < MarketFilters.Length; i++)
                {
                    var (iconKey, fallback, label) = MarketFilters[i];
                    Rect chip = new Rect(fx + i * (fw + 12f), filterY, fw, 50f);
                    bool on = marketFilter == i;
                    if (!KitFrame(chip, "ui_price", on ? (Color?)new Color(1f, 0.82f, 0.42f) : null))
                    {
                        GUI.Box(chip, GUIContent.none, on ? paperOn : paperButton);
                    }

                    DrawIcon(new Rect(chip.center.x - 20f, chip.y + 5f, 40f, 40f), HasIcon(iconKey) ? iconKey : fallback);
                    if (chip.Contains(HudMouse))
                    {
                        tip = label;
                    }

                    if (GUI.Button(chip, GUIContent.none, GUIStyle.none) && !on)
                    {
                        marketFilter = i;
                        marketScroll = Vector2.zero;
                    }
                }

                if (marketTab == 0)
                {
                    Rect clock = new Rect(r.xMax - 110f, filterY + 8f, 100f, 34f);
                    Anchor("market.clock", clock);
                    // Shows the game hours left until the next market refresh, to one decimal
                    // place.
                    PriceChip(clock, "clock",
                              (S.market.nextRefreshAt - S.gameHours).ToString("0.0") + " h", 0);
                    if (clock.Contains(HudMouse))
                    {
                        tip = "Anuncios nuevos en " + (S.market.nextRefreshAt - S.gameHours).ToString("0.0") +
                              " h (bots en el greybox)";
                    }
                }

                filterY += 62f;
            }

            Rect content = new Rect(r.x, filterY, r.width, r.yMax - filterY);
            // Tab 0 buys, tab 1 sells, and any other value shows the player's own listings.
            switch (marketTab)
            {
                case 0:
                    MarketBuy(content);
                    break;
                case 1:
                    MarketSell(content);
                    break;
                default:
                    MarketMine(content);
                    break;
            }

            // The real event type is restored before the popup draws, so only the popup receives
            // this pass's input.
            if (customDialog)
            {
                e.type = savedType;
            }

            if (marketPurchase is not null)
            {
                // The tip is cleared so no hover text from the blocked window shows over the
                // popup.
                tip = null;
                MarketPurchasePopup();
            }
        }

        /// <summary>
        /// When signed in, WantMarket is called on every pass and online offers are listed ahead of
        /// local offers. Offline, only local offers appear. Both are filtered by the current kind
        /// filter.
        /// </summary>
        void MarketBuy(Rect area)
        {
            bool online = game.Online != null && game.Online.SignedIn;
            if (online)
            {
                game.Online.WantMarket();
            }

            var offers = (online ? (IEnumerable<Listing>)game.Online.MarketOffers : System.Linq.Enumerable.Empty<Listing>())
                         .Concat(S.market.offers)
                         .Where(l => MarketShows(l.item))
                         .ToList();
            MarketGrid(area, offers.Count, 52f, (i, t) =>
            {
                Listing o = offers[i];
                // The reference market price is compared with the listing's unit price. VsMarket
                // gives −1 for cheaper, 1 for dearer and 0 for equal, and this marks the price
                // chip.
                int market = Market.Price(R, S, o.item);
                int total = o.qty * o.unitPrice;
                CountMark(new Rect(t.x + 10f, t.y + 6f, 70f, 30f), o.qty);
                Rect havatar = new Rect(t.xMax - 44f, t.y + 6f, 38f, 38f);
                // A positive serverId marks a listing from another player, whose avatar ring is
                // tinted gold.
                bool human = o.serverId > 0;
                if (HasIcon("ui_avatar_ring"))
                {
                    DrawIcon(new Rect(havatar.x + 6f, havatar.y + 6f, 26f, 26f), "cat");
                    DrawIcon(havatar, "ui_avatar_ring", human ? (Color?)new Color(1f, 0.78f, 0.25f) : null);
                }

                if (havatar.Contains(HudMouse))
                {
                    tip = human ? "Lo vende " + o.seller + ", jugador de la prueba" : "Lo vende un comerciante del barrio";
                }

                DrawIcon(new Rect(t.x + 30f, t.y + 32f, t.width - 60f, t.height - 78f), ItemIconId(o.item));
                PriceChip(new Rect(t.x + 22f, t.yMax - 42f, t.width - 44f, 32f), "cookie",
                          o.unitPrice.ToString("N0"), VsMarket(o.unitPrice, market));
                // The tile's tip is skipped while the mouse is over the avatar, so the seller text
                // set above is kept.
                if (t.Contains(HudMouse) && !havatar.Contains(HudMouse))
                {
                    tip = Bag.Name(R, o.item) + " ×" + o.qty + " · " + o.unitPrice + " c/u (mercado " + market + ")";
                }

                Rect tagRect = new Rect(t.x, t.yMax + 6f, t.width, 46f);
                // The buy button is enabled when the player can afford a single unit, not the
                // whole lot. Clicking opens the purchase popup starting at one unit.
                if (CartWide(tagRect, total.ToString("N0"),
                             "Comprar " + Bag.Name(R, o.item) + " ×" + o.qty + " por " + total +
                             (human ? " a " + o.seller : ""), S.cookies >= o.unitPrice))
                {
                    marketPurchase = o;
                    buyUnits = 1;
                }
            }, 170f);
        }

        /// <summary>
        /// Returns −1 when the price is below market, 1 when above, and 0 when equal.
        /// </summary>
        static int VsMarket(int price, int market) => price < market ? -1 : price > market ? 1 : 0;
    }
}
