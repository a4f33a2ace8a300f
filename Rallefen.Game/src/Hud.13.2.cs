/*
 * Nested helpers for Hud that draw shop tiles, act on purchases and filter bag entries. Each
 * Draw…Tile method takes an index into its list and a tile rect, draws the icon and badges, sets
 * the hover tooltip, and returns the cost, the button label and whether the button is primary.
 * Each paired Buy method sends the item at the same index to the game backend and shows the
 * returned message as a toast. BagQuery reads Hud's state to decide whether a bag entry passes the
 * category and text filters.
 */
using System;
using System.Collections.Generic;
using Rallefen.Core;
using Newtonsoft.Json;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        private struct ScaleFrame { public Vector2 origin; public float s; }

        private sealed partial class fj
        {
            internal (int cost, string label, bool primary) DrawFoodTile(int i, Rect t)
            {
                (ConsumableDef d, int n) e = this.food[i];
                ConsumableDef d = e.d; int n = e.n;
                // The count mark is drawn only for bundles of more than one.
                if (n > 1) this.axy.CountMark(new Rect(t.x + 10f, t.y + 6f, 60f, 30f), n);
                this.axy.DrawIcon(new Rect(t.x + 20f, t.y + 24f, t.width - Hud.TailHalf, t.height - Hud.TailHalf), this.axy.ItemIconId(d.id), null);
                int in2 = Bag.Count(this.axy.S, d.id);
                if (in2 > 0) this.axy.NumberBadge(new Rect(t.xMax - 36f, t.y + 6f, 30f, 30f), in2);
                // For example, n = 3 with two already held gives "Name ×3 · en el bolso: 2".
                if (t.Contains(Event.current.mousePosition)) this.axy.tip = d.name + ((n > 1) ? (" ×" + n.ToString()) : "") + " · en el bolso: " + in2.ToString();
                // The cost scales with the bundle: shopCookies 5 and n = 3 give 15. Food buttons
                // are always primary.
                return (d.shopCookies * n, "Comprar: " + d.name + ((n > 1) ? (" ×" + n.ToString()) : ""), true);
            }
            internal void BuyFood(int i)
            {
                // The index must match the one used to draw the tile, so the bought item and its
                // amount are the ones shown.
                this.axy.Toast(this.axy.game.Backend.BuyItem(this.food[i].Item1.id, this.food[i].Item2).message, this.axy.ItemIconId(this.food[i].Item1.id));
            }
        }

        private sealed class WallpaperTiles
        {
            public List<WallpaperDef> packs;
            public Hud hud;
            internal (int cost, string label, bool primary) DrawWallpaperTile(int i, Rect t)
            {
                WallpaperDef w = this.packs[i];
                bool owned = this.hud.S.wallpapers.Contains(w.id);
                Texture2D sw = Palette.WallSwatch(w.pattern);
                Rect r = new Rect(t.x + 18f, t.y + 18f, t.width - 36f, t.height - 36f);
                // Texture coordinates run from 0 to 1.5 on both axes. With no swatch, the tab icon
                // is drawn instead.
                if (sw != null) GUI.DrawTextureWithTexCoords(r, sw, new Rect(0f, 0f, 1.5f, 1.5f));
                else this.hud.DrawIcon(r, "tab_wallpaper", null);
                if (owned && this.hud.HasIcon("check")) this.hud.DrawIcon(new Rect(t.xMax - Hud.TailHalf, t.y + 6f, 34f, 34f), "check", null);
                if (t.Contains(Event.current.mousePosition)) this.hud.tip = "Papel tapiz: " + w.name + (string.IsNullOrEmpty(w.season) ? "" : " · " + w.season) + (owned ? " · ya es tuyo" : "");
                // An owned pack keeps its cost, but its button is relabelled and is not primary.
                return (w.cookies, owned ? "Ya es tuyo" : ("Comprar el papel " + w.name), !owned);
            }
            internal void BuyWallpaper(int i)
            {
                this.hud.Toast(this.hud.game.Backend.BuyWallpaperPack(this.packs[i].id).message, "roller");
            }
        }

        private struct ScreenArea { public Rect screen; }

        private sealed class BagQuery
        {
            public Hud hud;
            public string q;
            /// <summary>
            /// A negative bagFilter accepts every category.
            /// </summary>
            internal bool MatchesCategory(KeyValuePair<string, int> kv) { return this.hud.bagFilter < 0 || (int)Bag.Category(this.hud.R, kv.Key) == this.hud.bagFilter; }
            /// <summary>
            /// q is compared with the lowercased name, so an empty q matches everything, and a q
            /// with uppercase letters never matches.
            /// </summary>
            internal bool MatchesQuery(KeyValuePair<string, int> kv) { return this.q.Length == 0 || Bag.Name(this.hud.R, kv.Key).ToLowerInvariant().Contains(this.q); }
            internal BagCategory CategoryOf(KeyValuePair<string, int> kv) { return Bag.Category(this.hud.R, kv.Key); }
            internal string NameOf(KeyValuePair<string, int> kv) { return Bag.Name(this.hud.R, kv.Key); }
            internal bool IsSelectedCat(CatInstance c) { return c.id == this.hud.game.Interaction.SelectedCatId; }
        }
    }
}
