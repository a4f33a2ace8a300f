/*
 * Draws the cat action grid and its rename and tools panels, the floating shortcuts over a
 * selected cat, the bottom-left dock menu, the toast stack and the quick-settings popover, all as
 * immediate-mode GUI. Each method both draws and handles clicks in the same pass. Game changes go
 * through game.Backend, and most results come back to the player via Toast. Fields such as
 * renameOpenFor, toolsOpenFor, releaseConfirmCat, dockOpen and gearRect carry state between GUI
 * passes. CatActions builds its buttons from CatActionList, then calls CatExtras for any open
 * panel, and each returns the y below what it drew so callers can stack more content.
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
        /// A cat counts as "in house" when moduleId is set. Which actions appear depends on that
        /// and on inHousePanel. Example: a cat with no module shown outside the house panel gets
        /// only the five trailing actions (outfit, tools, rename, sell, release). A housed cat
        /// shown in the house panel, in a room that resolves, gets eleven.
        /// </summary>
        List<(string icon, string title, bool on, bool enabled, Action act)> CatActionList(CatInstance cat, bool inHousePanel)
        {
            var inHouse = cat.moduleId != null;
            // room can be null. It is checked before the job actions use it.
            var room = PlotLogic.Module(S, cat.moduleId);
            var acts = new List<(string, string, bool, bool, Action)>();
            if (inHousePanel || inHouse)
                acts.Add(("store_album", inHouse ? "Guardar en el álbum" : "Invocar a la casa", false, true,
                    () => Toast(inHouse ? game.Backend.RetireCat(cat.id).message
                                        : game.Backend.SummonCat(cat.id, null).message)));
            if (inHouse && inHousePanel)
                acts.Add(("follow", "Seguir con la cámara (3)", false, true,
                    () => game.Interaction.FocusCat()));
            if (!inHousePanel && inHouse)
                acts.Add(("house", "Ver en la casa", false, true, () =>
                {
                    Window = HudWindow.None;
                    game.Interaction.SelectCat(cat.id);
                    game.Interaction.FocusCat();
                }));
            if (inHouse && inHousePanel)
            {
                // pet.ok enables the button. When ok is false, pet.reason replaces the title, so
                // the disabled button explains why.
                var pet = Care.CanPet(R, S, cat);
                acts.Add(("pet", pet.ok ? "Acariciar: +10% durante 1 h" : pet.reason, false, pet.ok,
                    () => { Toast(game.Backend.PetCat(cat.id).message); game.Crowd.Purr(cat.id); }));
                // Always listed in the house panel, but enabled only while cat.tired is set. The
                // title hints at that condition.
                acts.Add(("bed", cat.tired ? "Llevar a la cama" : "Llevar a la cama (cuando esté cansado)", false, cat.tired,
                    () => Toast(game.Backend.RestInBed(cat.id).message)));
            }
            if (inHouse && room != null)
            {
                // Free stations are items in this room whose definition is a Station kind and
                // whose id is not any cat's stationId across all of S.cats. The list is built
                // once, when the action list is built. The callback reads free[0], which is only
                // reachable because the button is disabled when Count is 0.
                var free = room.items.Where(i =>
                {
                    var d = R.Item(i.def);
                    return d != null && d.kind == ItemKind.Station
                        && !S.cats.Any(c => c.stationId == i.id);
                }).ToList();
                acts.Add(("job", free.Count > 0 ? "Trabajar (" + free.Count + " estaciones libres)" : "Sin estación libre en esta habitación", false,
                    free.Count > 0,
                    () => Toast(game.Backend.AssignCatToStation(cat.id, free[0].id).ok
                        ? "Ahora trabaja en " + R.Item(free[0].def).name : "No se pudo")));
                // Enabled only when the cat already has a station. The unassign result is not
                // toasted.
                acts.Add(("job_remove", "Quitar trabajo", false, cat.stationId != null,
                    () => game.Backend.UnassignCat(cat.id)));
            }
            acts.Add(("outfit", "Ropa: los atuendos llegan con el arte", false, true,
                () => Toast("Ropa: los atuendos llegan con el arte")));
            // Clicking again for the same cat sets the field back to null and closes the panel.
            // Clicking for another cat switches the panel to that cat. The "on" flag highlights
            // the button while its panel is open for this cat.
            acts.Add(("tools", "Herramientas", toolsOpenFor == cat.id, true,
                () => toolsOpenFor = toolsOpenFor == cat.id ? null : cat.id));
            acts.Add(("rename", "Renombrar", renameOpenFor == cat.id, true,
                () => renameOpenFor = renameOpenFor == cat.id ? null : cat.id));
            acts.Add(("sell", "Vender en Steam", false, true,
                () => Toast(game.Backend.SellCatOnSteam(cat.id).message)));
            // Release takes two clicks. The first click stores the cat id and a deadline 3 s ahead
            // in unscaled time. A second click before the deadline releases the cat, clears the
            // selection and disarms. After the deadline the title reverts and the next click arms
            // again. confirming is captured when the list is built, so the callback acts on the
            // state of that pass.
            var confirming = releaseConfirmCat == cat.id && Time.unscaledTime < releaseConfirmUntil;
            acts.Add(("release", confirming ? "Pulsa otra vez para liberarlo (+" + Collection.ReleaseValue(R) + " cookies)"
                : "Liberar (+" + Collection.ReleaseValue(R) + " cookies)", confirming, true,
                () => { if (confirming) { Toast(game.Backend.ReleaseCat(cat.id).message); game.Interaction.ClearSelection(); releaseConfirmCat = null; }
                        else { releaseConfirmCat = cat.id; releaseConfirmUntil = Time.unscaledTime + 3f; } }));
            return acts;
        }

        /// <summary>Icon actions plus the rename and tools panels; returns the y below.</summary>
        float CatActions(Rect r, CatInstance cat, bool inHousePanel)
        {
            var act = CatActionList(cat, inHousePanel);
            // Buttons are 60 wide with an 8 gap, giving a 68 pitch. The +8 allows for the missing
            // trailing gap. Example: width 300 gives (308)/68 = 4 columns, and 4*68-8 = 264 fits.
            // At least one column is used.
            var cols = Mathf.Max(1, (int)((r.width + 8) / 68));
            var y = r.y;
            for (var i = 0; i < act.Count; i++)
            {
                var a = act[i];
                // i / cols * cols is the first index of i's row under integer division, so n is
                // how many buttons that row holds. Example: 11 actions, 4 columns, i = 9 → row
                // starts at 8, n = 3.
                var n = Mathf.Min(cols, act.Count - i / cols * cols);
                // Centers each row on its own. Example: width 300, n = 3 → row is 196 wide, so it
                // starts 52 in from r.x.
                var x0 = r.x + (r.width - (n * 68 - 8)) * 0.5f;
                var br = new Rect(x0 + i % cols * 68, y + i / cols * 68, 60, 60);
                // The unassign, sell and release buttons use the Strawberry accent. Every other
                // button uses Auto.
                if (IconButton(br, a.icon, a.title, a.on, a.enabled,
                    a.icon == "job_remove" || a.icon == "sell" || a.icon == "release" ? Accent.Strawberry : Accent.Auto))
                    a.act();
            }
            // Rows are rounded up. Example: 11 actions in 4 columns → 3 rows → y grows by 208.
            y += Mathf.CeilToInt(act.Count / (float)cols) * 68 + 4;
            return CatExtras(r.x, r.width, y, cat);
        }

        /// <summary>Panels a nested action opens; returns the y below.</summary>
        float CatExtras(float x, float width, float y, CatInstance cat)
        {
            // The zero height is unused. Only x and width serve as the column for the panel rows.
            var r = new Rect(x, y, width, 0);
            if (renameOpenFor == cat.id)
            {
                // Reset the text the moment the selection changes (the control is reused).
                if (houseRenameCat != cat.id) { houseRenameCat = cat.id; houseRename = cat.nickname ?? ""; }
                // Names the text field so its keyboard focus can be addressed by the name
                // "rename".
                GUI.SetNextControlName("rename");
                // Input is capped at 20 characters.
                houseRename = GUI.TextField(new Rect(r.x, y, r.width - 64, 34), houseRename, 20);
                if (IconButton(new Rect(r.x + r.width - 56, y - 4, 44, 44), "check", "Guardar el nombre",
                    false, true, Accent.Mint))
                {
                    Toast(game.Backend.RenameCat(cat.id, houseRename).message);
                    // Drops keyboard focus from the text field so it stops taking keys once the
                    // name is saved.
                    GUIUtility.keyboardControl = 0;
                    renameOpenFor = null;
                }
                y += 46;
            }
            if (toolsOpenFor == cat.id)
            {
                // Slots 0–4 are cast to Profession. A nonzero entry is an equipped tool at that
                // level, and it gets a button to unequip it.
                for (var p = 0; p < 5; p++)
                    if (cat.tools[p] != 0)
                    {
                        if (GUI.Button(new Rect(r.x, y, r.width, 28),
                            "Quitar " + Bag.ToolName((Profession)p) + " nv" + cat.tools[p], smallButton))
                            Toast(game.Backend.UnequipTool(cat.id, (Profession)p).message);
                        y += 32;
                    }
                // Lists at most five inventory entries whose key starts with "tool_" and whose
                // count is positive, in key order.
                foreach (var b in S.inventory.Where(k => k.Key.StartsWith("tool_") && k.Value > 0)
                    .OrderBy(k => k.Key).Take(5))
                {
                    if (GUI.Button(new Rect(r.x, y, r.width, 28), "Equipar " + Bag.Name(R, b.Key) + " ×" + b.Value, smallButton))
                        Toast(game.Backend.EquipTool(cat.id, b.Key).message);
                    y += 32;
                }
            }
            return y;
        }

        /// <summary>Floating shortcuts over the selected cat in the house scene
        /// (screen space, clear of the tray and the bar).</summary>
        void CatQuickMenu()
        {
            // Shows only in Play mode and only when no HUD window is open.
            if (Window != HudWindow.None || game.Interaction.Mode != Mode.Play) return;
            var cat = S.cats.FirstOrDefault(c => c.id == game.Interaction.SelectedCatId);
            var agent = cat != null ? game.Crowd.Get(cat.id) : null;
            var cam = game.Rig.Camera;
            // Needs a selected cat with a live agent, a camera, an active object and a room.
            // Otherwise nothing is drawn.
            if (cat == null || agent == null || cam == null || !agent.go.activeSelf || cat.moduleId == null)
                return;
            // Projects a point 0.55 below the agent's position. A z of 0 or less means the point
            // is behind the camera, so the menu is skipped.
            var head = cam.WorldToScreenPoint(agent.go.transform.position + Vector3.down * 0.55f);
            if (head.z <= 0) return;
            // Screen y grows upward and GUI y grows downward, so y is flipped. Both coordinates
            // are then divided by scale into HUD units.
            var h = new Vector2(head.x / scale, (Screen.height - head.y) / scale);
            var room = PlotLogic.Module(S, cat.moduleId);
            // Uses the same free-station rule as CatActionList. An empty list stands in when the
            // room does not resolve, which disables the job button.
            var free = room != null
                ? room.items.Where(i =>
                {
                    var d = R.Item(i.def);
                    return d != null && d.kind == ItemKind.Station && !S.cats.Any(c => c.stationId == i.id);
                }).ToList()
                : new List<ItemInstance>();
            var pet = Care.CanPet(R, S, cat);
            // Four 46-wide buttons at a 52 pitch span 202, so subtracting 101 centers them under
            // the point.
            var x = h.x - 101;
            var y = h.y + 8;
            // The menu is hidden rather than clamped if it would reach the cat panel or sit within
            // 100 of the bottom. Example: h.x = 500 gives x = 399, so it shows only while 607
            // stays left of CatPanelLeft.
            if (x + 208 > CatPanelLeft || y + 46 > vh - 100)
                return;
            if (IconButton(new Rect(x, y, 46, 46), "pet",
                pet.ok ? "Acariciar: +10% durante 1 h" : pet.reason, false, pet.ok))
            { Toast(game.Backend.PetCat(cat.id).message); game.Crowd.Purr(cat.id); }
            if (IconButton(new Rect(x + 52, y, 46, 46), "store_album", "Guardar en el álbum"))
                Toast(game.Backend.RetireCat(cat.id).message);
            if (IconButton(new Rect(x + 104, y, 46, 46), "job",
                free.Count > 0 ? "Trabajar" : "Sin estación libre", false, free.Count > 0))
                Toast(game.Backend.AssignCatToStation(cat.id, free[0].id).ok
                    ? "Ahora trabaja en " + R.Item(free[0].def).name : "No se pudo");
            if (IconButton(new Rect(x + 156, y, 46, 46), "outfit", "Ropa: los atuendos llegan con el arte"))
                Toast("Ropa: los atuendos llegan con el arte");
        }

        /// <summary>
        /// The dock's top edge sits 152 above the bottom of the virtual HUD height.
        /// </summary>
        float DockTop => vh - 142f - 10;

        /// <summary>Menu label below its icon.</summary>
        void DockLabel(Rect buttonRect, string text)
        {
            // The label style is built once and cached in dockLabel. It has word wrap turned off,
            // so long labels stay on one line.
            if (dockLabel == null)
                dockLabel = new GUIStyle(KitLabel(16, BoldFont, TextAnchor.MiddleCenter, true, false))
                { wordWrap = false };
            GUI.Label(new Rect(buttonRect.x, buttonRect.yMax + 6, buttonRect.width, DockLabelH),
                text, dockLabel);
        }

        bool DockButton(Rect r, string icon, string tooltip, string text, bool on = false)
        {
            // The accent follows the icon: hammer, bag and market are Sky; roller and shop are
            // Strawberry; orders is Lilac. Album, friends and settings fall through to Butter.
            var act = icon == "hammer" || icon == "bag" || icon == "market"
                ? Accent.Sky : (icon == "roller" || icon == "shop" ? Accent.Strawberry
                : (icon == "orders" ? Accent.Lilac : Accent.Butter));
            var clicked = IconButton(r, icon, tooltip, on, true, act);
            DockLabel(r, text);
            return clicked;
        }

        /// <summary>
        /// Always false, so every guard that tests it lets folding and toggling proceed.
        /// </summary>
        bool DockForcedOpen => false;

        /// <summary>Demo captures: fold or unfold the dock.</summary>
        public void DemoDock(bool open) { dockOpen = open; }

        /// <summary>Close the dock panel.</summary>
        public void FoldDock() { dockOpen = false; }

        /// <summary>
        /// With a mode tray active, the Build or Decor tray is drawn and the method returns before
        /// the dock is registered or drawn. Otherwise it draws the menu chip with its badge and,
        /// when open, the nine-button panel.
        /// </summary>
        void BottomBar()
        {
            var iact = game.Interaction;
            var inMode = HasModeTray;
            // The tutorial says OPEN THE MENU: show it when a new step asks for it.
            if (game.Tutorial != null && game.Tutorial.Active && S.tutorial != dockShownForStep)
            { dockShownForStep = S.tutorial; dockOpen = true; }
            var panel = !inMode && (dockOpen || DockForcedOpen);
            // One dock chip, bottom-left: the menu opens beside it. The badge
            // counts the orders that can be delivered.
            var gearR = new Rect(DockLabelH, DockTop + 14, DockToggle, DockToggle);
            // The default rect covers only the chip. It is widened further down when the panel is
            // shown.
            dockRect = new Rect(10, DockTop, 112, 84 + 24 + 34);
            gearRect = gearR;
            if (inMode)
            {
                var tray = EarWindow(ModeTray, EarScale(TrayK));
                if (iact.Mode == Mode.Build)
                    BuildTray(tray);
                else
                    DecorRedesignTray(tray);
                return;
            }
            uiRects.Add(dockRect);
            // Real orders, nothing to claim: the badge counts what can be delivered now.
            var dockOrdersReady = S.orders.Count(o => Orders.CanDeliver(S, o));
            void Fold() { if (!DockForcedOpen) dockOpen = false; }
            // While the panel is open, the chip becomes a close button. The same click toggles
            // dockOpen either way.
            var dockClicked = panel
                ? CloseButton(gearR, "Cerrar el menú")
                : IconButton(gearR, RedesignIcon("icon_menu_paw", "paw"), "Menú: construir, decorar, álbum, bolso, tienda, encargos, amigos, mercado y opciones",
                    false, true, Accent.Strawberry);
            if (!panel) RedesignPill(new Rect(gearR.x + 4, gearR.yMax + 6, gearR.width - 8, 28), "Menú", Accent.Cream, 16);
            // When open, the badge is not drawn on the chip. Its rect and count are stored in
            // fields instead.
            if (panel) { dockBadgeRect = gearR; dockBadgeCount = dockOrdersReady; }
            else Badge(gearR, dockOrdersReady, Good);
            // Toggling the dock also returns interaction to Play mode.
            if (dockClicked && !DockForcedOpen) { dockOpen = !dockOpen; iact.SetMode(Mode.Play); }
            // AlbumButtonScreen is set only on Repaint, in screen pixels with a bottom-left
            // origin. It points at the chip when the dock is closed and at the album button when
            // it is open.
            if (!panel && UnityEngine.Event.current.type == EventType.Repaint)
                AlbumButtonScreen = new Vector2(gearR.center.x * scale,
                    Screen.height - gearR.center.y * scale);
            if (panel)
            {
                // The menu: one row of nine buttons on its own bordered panel,
                // with a label below each one.
                var rowW = 806f;
                var panelR = new Rect(gearR.xMax + DockGap, DockTop + 7, rowW, 128);
                // Draws three layers: a border 4 px larger tinted AccentColors[4] with radius 26,
                // then a cream fill, then a 3 px ink outline with radius 22.
                GUI.DrawTexture(new Rect(panelR.x - 4, panelR.y - 4, panelR.width + 8, panelR.height + 8),
                    Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, AccentColors[4], 0f, 26f);
                GUI.DrawTexture(panelR, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, Cream, 0f, 22f);
                GUI.DrawTexture(panelR, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, Ink, 3f, 22f);
                uiRects.Add(panelR);
                // Extends dockRect to cover the chip and the whole open panel.
                dockRect = new Rect(10, DockTop, panelR.xMax - 10, panelR.height + 14);
                var bx = panelR.x + 16;
                var by = panelR.y + 14;
                var s = DockS;
                var g = DockGap;
                // Each button advances bx by s + g, so the order sets the positions. The album
                // slot's screen point is taken from bx before that button is drawn.
                if (DockButton(new Rect(bx, by, s, s), "hammer", "Construir (B)", "Construir"))
                { iact.SetMode(Mode.Build); Fold(); }
                bx += s + g;
                if (DockButton(new Rect(bx, by, s, s), "roller", "Decorar (V)", "Decorar"))
                { iact.SetMode(Mode.Decor); Fold(); }
                bx += s + g;
                if (UnityEngine.Event.current.type == EventType.Repaint)
                    AlbumButtonScreen = new Vector2((bx + s * 0.5f) * scale, Screen.height - (by + s * 0.5f) * scale);
                if (DockButton(new Rect(bx, by, s, s), "album", "Álbum (C)", "Álbum", Window == HudWindow.Book))
                { Open(HudWindow.Book); Fold(); }
                bx += s + g;
                if (DockButton(new Rect(bx, by, s, s), "bag", "Bolso (I) · la despensa con P", "Bolso",
                    Window == HudWindow.Bag || Window == HudWindow.Pantry))
                { Open(HudWindow.Bag); Fold(); }
                bx += s + g;
                if (DockButton(new Rect(bx, by, s, s), "shop", "Tienda (T): sobres, croquetas y decoración", "Tienda",
                    Window == HudWindow.Shop))
                { Open(HudWindow.Shop); Fold(); }
                bx += s + g;
                // Orders with their badge.
                var ordersR = new Rect(bx, by, s, s);
                if (DockButton(ordersR, "orders", "Encargos (O)", "Encargos", Window == HudWindow.Orders))
                { Open(HudWindow.Orders); Fold(); }
                Badge(ordersR, dockOrdersReady, Good);
                bx += s + g;
                if (DockButton(new Rect(bx, by, s, s), "friends", "Amigos (G)", "Amigos",
                    Window == HudWindow.Friends))
                { Open(HudWindow.Friends); Fold(); }
                bx += s + g;
                if (DockButton(new Rect(bx, by, s, s), "market", "Mercado (M)", "Mercado",
                    Window == HudWindow.Market))
                { Open(HudWindow.Market); Fold(); }
                bx += s + g;
                // gearRect moves to the Options button here. SettingsPopover centers on gearRect,
                // so it lines up with the button that is shown.
                gearRect = new Rect(bx, by, s, s);
                if (DockButton(gearRect, "settings", "Opciones", "Opciones", Menu == MenuScreen.Options))
                { OpenMenu(MenuScreen.Options); Fold(); }
            }
        }

        /// <summary>
        /// GUI.Toggle returns the new state. Adding &amp;&amp; !on means only a click that turns
        /// the button on counts, and clicking one already on reports nothing. x advances by the
        /// width plus a 6 gap for the next button.
        /// </summary>
        bool ModeButton(ref float x, float y, float w, string text, bool on)
        {
            var clicked = GUI.Toggle(new Rect(x, y, w, TailHalf), on, text, button) && !on;
            x += w + 6;
            return clicked;
        }

        /// <summary>
        /// Reports any change, on or off, so the caller can open or close that window.
        /// </summary>
        bool WindowButton(ref float x, float y, float w, string text, HudWindow window)
        {
            var on = Window == window;
            var next = GUI.Toggle(new Rect(x, y, w, TailHalf), on, text, button);
            x += w + 6;
            return next != on;
        }

        /// <summary>The game's messages in a cloud frame that grows with the text,
        /// fading in (0.25 s) and out; a plain box when the cloud texture is missing.</summary>
        void Toasts()
        {
            // Expired toasts are dropped before layout, so the counts below include only live
            // ones.
            toasts.RemoveAll(t => t.expire < Time.unscaledTime);
            // Cloud rects are recorded on Repaint only.
            if (UnityEngine.Event.current.type == EventType.Repaint)
                toastRects.Clear();
            // Start height: with a window open, the stack sits above the dock and rises 40 per
            // toast. Otherwise it sits 8 below the banner, or at 72 when there is no banner.
            var y = Window != HudWindow.None ? DockTop - 146 - toasts.Count * 40
                : (bannerBottom > 0 ? bannerBottom + 8 : 72f);
            if (Window == HudWindow.StationUpgrade)
                y = 72f;
            // With a mode tray, the stack is pulled up so it stays clear of the content bottom.
            if (HasModeTray)
                y = Mathf.Min(y, ContentBottom - 80 - toasts.Count * 80);
            // Book and Bag put toasts in a 380-wide column at the right edge. Other cases use a
            // 680-wide area centered on the screen.
            var rightPanel = Window == HudWindow.Book || Window == HudWindow.Bag;
            var cw = rightPanel ? 380f : 680f;
            var x0 = rightPanel ? vw - cw - DockLabelH : vw * 0.5f - 340;
            if (rightPanel) y = DockTop - 10 - toasts.Count * 64;
            var toastText = new GUIStyle(kitText) { wordWrap = true, fontSize = 18,
                alignment = TextAnchor.MiddleLeft };
            foreach (var t in toasts)
            {
                if (!HasIcon("ui_cloud"))
                {
                    // Without the cloud texture, each toast is a plain box at least 36 tall, sized
                    // to its wrapped text.
                    var h = Mathf.Max(36, toast.CalcHeight(new GUIContent(t.text), cw) + 8);
                    GUI.Box(new Rect(x0, y, cw, h), t.text, toast);
                    y += h + 4;
                    continue;
                }
                var now = Time.unscaledTime;
                // Fading in takes 0.25 s from the time the toast appeared.
                var fadeIn = Mathf.Clamp01((now - t.born) / 0.25f);
                // Fades out over the last 0.4 s before expire. Example: a toast born at 10 and
                // expiring at 13 has alpha 0.4 at 10.1 and alpha 0.5 at 12.8, the lesser of the
                // two fades.
                var fadeOut = Mathf.Clamp01((t.expire - now) / 0.4f);
                // 130 px are reserved for the cloud margins and the icon. The cloud is at least
                // 260 wide and 68 tall.
                var maxTextW = cw - 130;
                var textW = Mathf.Min(maxTextW, toastText.CalcSize(new GUIContent(t.text)).x);
                var tw = Mathf.Max(260, textW + 130);
                var th = Mathf.Max(68, toastText.CalcHeight(new GUIContent(t.text), textW) + 34);
                var tx = rightPanel ? x0 + cw - tw
                    : (Window != HudWindow.None ? vw * 0.5f - tw * 0.5f : 96f);
                // While fading in, the cloud slides down 18 px into place.
                var r = new Rect(tx, y - (1 - fadeIn) * 18, tw, th);
                // GUI.color is saved and restored so the fade alpha does not carry over to later
                // drawing.
                var pre = GUI.color;
                GUI.color = new Color(1, 1, 1, Mathf.Min(fadeIn, fadeOut));
                KitFrame(r, "ui_cloud");
                if (UnityEngine.Event.current.type == EventType.Repaint) toastRects.Add(r);
                // The icon fits the cloud height less 22, up to 46. The text starts after it
                // whether or not the icon exists.
                var icons = Mathf.Min(46, th - 22);
                if (HasIcon(t.icon))
                    DrawIcon(new Rect(r.x + 28, r.y + (th - icons) * 0.5f, icons, icons), t.icon);
                GUI.Label(new Rect(r.x + 28 + icons + 12, r.y + 6, textW + 10, th - 12), t.text, toastText);
                GUI.color = pre;
                y += th + 10;
            }
        }

        /// <summary>El panel de opciones rápidas que sale sobre el engranaje de la barra.</summary>
        void SettingsPopover()
        {
            // The 300×288 panel sits above the dock, centered on gearRect and clamped to stay
            // between 10 and vw − 310.
            var pop = Panel(new Rect(Mathf.Clamp(gearRect.center.x - 150f, 10f, vw - 310f), DockTop - 296f, 300f, 288f));
            GUI.Label(new Rect(pop.x + 12f, pop.y + 8f, pop.width - 24f, 26f), "Opciones", title);
            float y = pop.y + TailHalf;
            // A scale not found in the choices is treated as index 1. Minus is enabled above index
            // 0 and plus below the last index, so the stepping never leaves the array.
            int current = Array.IndexOf(GameSettings.UiScaleChoices, GameSettings.UiScale);
            if (current < 0) current = 1;
            if (IconButton(new Rect(pop.x + 12f, y, 44f, 44f), "minus", "Interfaz más pequeña", false, current > 0))
            {
                GameSettings.UiScale = GameSettings.UiScaleChoices[current - 1];
                GameSettings.Save();
            }
            GUI.Label(new Rect(pop.x + 62f, y, pop.width - 124f, 44f),
                "Interfaz " + Mathf.RoundToInt(GameSettings.UiScale * 100f) + " %",
                new GUIStyle(label) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold });
            if (IconButton(new Rect(pop.xMax - 56f, y, 44f, 44f), "plus", "Interfaz más grande", false, current < GameSettings.UiScaleChoices.Length - 1))
            {
                GameSettings.UiScale = GameSettings.UiScaleChoices[current + 1];
                GameSettings.Save();
            }
            y += 54f;
            if (GUI.Button(new Rect(pop.x + 12f, y, 86f, 36f), "Casa (1)", smallButton))
                game.Interaction.FocusHouse();
            if (GUI.Button(new Rect(pop.x + 106f, y, 86f, 36f), "Hab. (2)", smallButton))
                game.Interaction.FocusRoom();
            if (GUI.Button(new Rect(pop.x + 200f, y, 86f, 36f), "Gato (3)", smallButton))
                game.Interaction.FocusCat();
            y += 46f;
            // A click changes the toggle's result compared with S.autoAssign. The change goes
            // through the backend instead of writing the state directly.
            if (GUI.Toggle(new Rect(pop.x + 12f, y, pop.width - 24f, 36f), S.autoAssign,
                    S.autoAssign ? "Trabajo automático: SÍ" : "Trabajo automático: NO", smallButton) != S.autoAssign)
                game.Backend.SetAutoAssign(!S.autoAssign);
            y += 46f;
            if (GUI.Button(new Rect(pop.x + 12f, y, pop.width - 24f, 36f),
                    "Debug (" + GameSettings.KeyName(GameSettings.KeyOf(GameAction.Debug)) + ")", smallButton))
                showDebug = !showDebug;
            y += 46f;
            if (GUI.Button(new Rect(pop.x + 12f, y, pop.width - 24f, 36f), "Más opciones: sonido, pantalla, teclas…", smallButton))
            {
                // Closes this popover before opening the full options menu.
                settingsOpen = false;
                OpenMenu(MenuScreen.Options);
            }
        }
    }
}
