/*
 * Draws and handles the shop grids and the bag filtering inside the HUD. FoodShop and
 * WallpaperShop each draw one tile for an index into their list and return the price, the button
 * label and whether buying is enabled. A matching Buy for that same index calls the game backend
 * and shows its reply as a toast. Both read the player state through hud and set hud.tip while the
 * mouse is over the tile. BagQuery supplies predicates and keys over bag entries keyed by item id,
 * for filtering by category, searching by name and sorting.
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
        public enum Accent { Auto, Cream, Mint, Peach, Lilac, Sky, Butter, Strawberry }

        private struct ScreenArea { public Rect screen; }

        private sealed partial class FoodShop
        {
            public List<(ConsumableDef food, int n)> food;
            public Hud hud;

            /// <summary>
            /// Draws a bundle of n units of one food. The count mark appears only for bundles, and
            /// the badge shows how many the bag already holds.
            /// </summary>
            internal (int, string, bool) DrawTile(int i, Rect t)
            {
                var (food, n) = this.food[i];
                if (n > 1)
                {
                    this.hud.CountMark(new Rect(t.x + 10f, t.y + 6f, 60f, 30f), n);
                }

                this.hud.DrawIcon(new Rect(t.x + 20f, t.y + Hud.DockLabelH, t.width - Hud.TailHalf, t.height - Hud.TailHalf), this.hud.ItemIconId(food.id), null);
                int inBag = Bag.Count(this.hud.S, food.id);
                if (inBag > 0)
                {
                    this.hud.NumberBadge(new Rect(t.xMax - 36f, t.y + 6f, 30f, 30f), inBag);
                }

                if (t.Contains(this.hud.HudMouse))
                {
                    this.hud.tip = food.name + ((n > 1) ? (" ×" + n) : "") + " · en el bolso: " + inBag;
                }

                // The price scales with the bundle: shopCookies 5 and n 3 give 15, and the label
                // gets a " ×3" suffix. Food is always buyable here.
                return (food.shopCookies * n, "Comprar: " + food.name + ((n > 1) ? (" ×" + n) : ""), true);
            }

            internal void Buy(int i)
            {
                // Item1 and Item2 are the food definition and the bundle size at index i, so the
                // purchase asks for the whole bundle.
                this.hud.Toast(this.hud.game.Backend.BuyItem(this.food[i].Item1.id, this.food[i].Item2).message, this.hud.ItemIconId(this.food[i].Item1.id));
            }
        }

        private sealed class WallpaperShop
        {
            public List<WallpaperDef> packs;
            public Hud hud;

            internal (int, string, bool) DrawTile(int i, Rect t)
            {
                WallpaperDef wallpaperDef = this.packs[i];
                bool owned = this.hud.S.wallpapers.Contains(wallpaperDef.id);
                Texture2D swatch = Palette.WallSwatch(wallpaperDef.pattern);
                Rect position = new Rect(t.x + Hud.DockGap, t.y + Hud.DockGap, t.width - 36f, t.height - 36f);
                if (swatch != null)
                {
                    // Texture coordinates that run to 1.5 fit one and a half swatch widths into
                    // the rect, so the pattern is drawn smaller.
                    GUI.DrawTextureWithTexCoords(position, swatch, new Rect(0f, 0f, 1.5f, 1.5f));
                }
                else
                {
                    this.hud.DrawIcon(position, "tab_wallpaper", null);
                }

                if (owned && this.hud.HasIcon("check"))
                {
                    this.hud.DrawIcon(new Rect(t.xMax - Hud.TailHalf, t.y + 6f, 34f, 34f), "check", null);
                }

                if (t.Contains(this.hud.HudMouse))
                {
                    this.hud.tip = "Papel tapiz: " + wallpaperDef.name + (string.IsNullOrEmpty(wallpaperDef.season) ? "" : (" · " + wallpaperDef.season)) + (owned ? " · ya es tuyo" : "");
                }

                // An owned pack keeps its price but returns false, which disables the tile's
                // action, and its label switches to an owned notice.
                return (wallpaperDef.cookies, owned ? "Ya es tuyo" : ("Comprar el papel " + wallpaperDef.name), !owned);
            }

            internal void Buy(int i)
            {
                this.hud.Toast(this.hud.game.Backend.BuyWallpaperPack(this.packs[i].id).message, "roller");
            }
        }

        private sealed class BagQuery
        {
            public Hud hud;
            public string query;

            internal bool MatchesFilter(KeyValuePair<string, int> kv)
            {
                // A negative bagFilter means no category filter. Otherwise the filter is compared
                // with the category's integer value.
                return this.hud.bagFilter < 0 || (int)Bag.Category(this.hud.R, kv.Key) == this.hud.bagFilter;
            }

            internal bool MatchesSearch(KeyValuePair<string, int> kv)
            {
                // The item name is lowercased before the check, so query must be lowercase to
                // match. An empty query accepts every entry.
                return this.query.Length == 0 || Bag.Name(this.hud.R, kv.Key).ToLowerInvariant().Contains(this.query);
            }

            internal BagCategory CategoryOf(KeyValuePair<string, int> kv)
            {
                return Bag.Category(this.hud.R, kv.Key);
            }

            internal string NameOf(KeyValuePair<string, int> kv)
            {
                return Bag.Name(this.hud.R, kv.Key);
            }

            internal bool IsSelected(CatInstance c)
            {
                // True for the cat whose id equals the selected cat id held by the interaction
                // state.
                return c.id == this.hud.game.Interaction.SelectedCatId;
            }
        }
    }
}
