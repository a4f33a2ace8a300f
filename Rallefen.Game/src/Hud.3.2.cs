/*
 * Draws the per-cat action buttons, a small quick menu next to the selected cat, the bottom dock
 * with its build and decor trays, and the settings popover, all with Unity's immediate-mode GUI,
 * which reruns this code on every GUI event. CatActionList turns a cat's state into tuples of
 * icon, tooltip, highlight, enabled flag and callback; CatActions lays them out in a grid. Most
 * callbacks call game.Backend and show the returned message with Toast. Fields such as
 * toolsOpenFor, renameOpenFor, releaseConfirmCat and houseRename keep open panels, typed text and
 * the release confirmation alive from one redraw to the next. BottomBar stores dockRect, gearRect
 * and AlbumButtonScreen, and SettingsPopover reads gearRect to place itself.
 */
using System;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Las acciones de un gato, las mismas en el álbum y en el panel de la casa.
        /// </summary>
        private System.Collections.Generic.List<(string Icon, string Tip, bool On, bool Enabled, System.Action Do)> CatActionList(CatInstance cat, bool inHousePanel)
        {
            // A cat counts as placed in the house when it has a moduleId. The lookup result can be
            // null, which the station block further down checks before using it.
            bool inHouse = cat.moduleId != null;
            ModuleInstance mod = PlotLogic.Module(S, cat.moduleId);
            var actions = new System.Collections.Generic.List<(string Icon, string Tip, bool On, bool Enabled, System.Action Do)>();
            // The store/summon entry is shown in the house panel, and in the album only for placed
            // cats. Its tooltip and action come from inHouse as read when the list was built, so a
            // click acts on that state.
            if (inHousePanel || inHouse)
                actions.Add(("store_album",
                    inHouse ? "Guardar en el álbum" : "Invocar a la casa",
                    false,
                    true,
                    () => Toast(inHouse ? game.Backend.RetireCat(cat.id).message : game.Backend.SummonCat(cat.id).message)));
            // Follow appears only in the house panel. FocusCat is passed no cat id here.
            if (inHouse && inHousePanel)
                actions.Add(("follow",
                    "Seguir con la cámara (3)",
                    false,
                    true,
                    () => game.Interaction.FocusCat()));
            // In the album a placed cat gets "see in house". The steps close the window first,
            // then select the cat, and only then call FocusCat, which takes no id, so the
            // selection has to be set before it.
            if (!inHousePanel && inHouse)
                actions.Add(("house",
                    "Ver en la casa",
                    false,
                    true,
                    () =>
                    {
                        Window = HudWindow.None;
                        game.Interaction.SelectCat(cat.id);
                        game.Interaction.FocusCat();
                    }));
            // Petting and bed exist only in the house panel for a placed cat. Petting is enabled
            // by Care.CanPet, and a refusal shows its reason as the tooltip. Bed is enabled only
            // while the cat is tired.
            if (inHouse && inHousePanel)
            {
                Check pet = Care.CanPet(R, S, cat);
                actions.Add(("pet",
                    pet.ok ? "Acariciar: +10% durante 1 h" : pet.reason,
                    false,
                    pet.ok,
                    () => { Toast(game.Backend.PetCat(cat.id).message); game.Crowd.Purr(cat.id); }));
                actions.Add(("bed",
                    cat.tired ? "Llevar a la cama" : "Llevar a la cama (cuando esté cansado)",
                    false,
                    cat.tired,
                    () => Toast(game.Backend.RestInBed(cat.id).message)));
            }
            // A free station is an item in this room whose definition kind is Estacion and whose
            // id no cat in S has as stationId. Example: a room with three stations, one of them
            // taken, gives "Trabajar (2 estaciones libres)", and a click assigns the cat to
            // free[0], the first free one in mod.items order.
            if (inHouse && mod != null)
            {
                var free = mod.items.Where(i => R.Item(i.def)?.kind == ItemKind.Estacion &&
                                                !S.cats.Any(c => c.stationId == i.id)).ToList();
                bool any = free.Count > 0;
                actions.Add(("job",
                    any ? $"Trabajar ({free.Count} estaciones libres)" : "Sin estación libre en esta habitación",
                    false,
                    any,
                    () => Toast(game.Backend.AssignCatToStation(cat.id, free[0].id).ok
                        ? $"Ahora trabaja en {R.Item(free[0].def).name}"
                        : "No se pudo")));
                // Enabled only when the cat already has a station. The unassign result is not
                // toasted.
                actions.Add(("job_remove",
                    "Quitar trabajo",
                    false,
                    cat.stationId != null,
                    () => game.Backend.UnassignCat(cat.id)));
            }
            // Always present and only shows a toast; no backend call is made.
            actions.Add(("outfit", "Ropa: los atuendos llegan con el arte", false, true,
                () => Toast("Ropa: los atuendos llegan con el arte")));
            // Tools and rename are toggles. They are highlighted while their panel is open for
            // this cat, and a second click sets the field back to null. Because each is one field,
            // opening it for one cat closes it for any other.
            actions.Add(("tools", "Herramientas", toolsOpenFor == cat.id, true,
                () => toolsOpenFor = toolsOpenFor == cat.id ? null : cat.id));
            actions.Add(("rename", "Renombrar", renameOpenFor == cat.id, true,
                () => renameOpenFor = renameOpenFor == cat.id ? null : cat.id));
            actions.Add(("sell", "Vender en Steam", false, true,
                () => Toast(game.Backend.SellCatOnSteam(cat.id).message)));
            // Release needs two clicks within three seconds of unscaled time, so pausing or
            // slowing Time.timeScale does not change the window. Example: a click at t=10 arms it
            // until 13, and a click at 12 releases the cat. A click at 14 only re-arms it until
            // 17. confirming is read when the list is built, so the tooltip and highlight follow
            // the same state.
            bool confirming = releaseConfirmCat == cat.id && Time.unscaledTime < releaseConfirmUntil;
            actions.Add(("release",
                confirming ? $"Pulsa otra vez para liberarlo (+{Rallefen.Core.Collection.ReleaseValue(R)} cookies)" : $"Liberar (+{Rallefen.Core.Collection.ReleaseValue(R)} cookies)",
                confirming,
                true,
                () =>
                {
                    if (confirming)
                    {
                        // After the release the selection is cleared and the arming is dropped, so
                        // no stale confirmation points at the removed cat.
                        Toast(game.Backend.ReleaseCat(cat.id).message);
                        game.Interaction.ClearSelection();
                        releaseConfirmCat = null;
                    }
                    else
                    {
                        releaseConfirmCat = cat.id;
                        releaseConfirmUntil = Time.unscaledTime + 3f;
                    }
                }));
            return actions;
        }

        /// <summary>
        /// Los botones de un gato en una rejilla, con el cuadro de renombrar y la lista de
        /// herramientas debajo cuando están abiertos.
        ///   Devuelve la y donde termina lo dibujado.
        /// </summary>
        private float CatActions(Rect r, CatInstance cat, bool inHousePanel = false)
        {
            // The list is rebuilt on every call, so enabled states and tooltips always match the
            // current frame.
            var actions = CatActionList(cat, inHousePanel);
            // Cells are 56 px wide on a 64 px pitch. Adding 8 lets the last cell fit without its
            // trailing gap. Example: width 248 gives (256)/64 = 4 columns; width 40 gives 0, which
            // Max raises to 1.
            int columns = Mathf.Max(1, (int)((r.width + 8f) / 64f));
            float y = r.y;
            for (int i = 0; i < actions.Count; i++)
            {
                var act = actions[i];
                // Row-major placement: with 4 columns, action 5 lands in column 1 of row 1.
                var cell = new Rect(r.x + (i % columns) * 64f, y + (i / columns) * 64f, 56f, 56f);
                if (IconButton(cell, act.Icon, act.Tip, act.On, act.Enabled))
                    act.Do();
            }
            // Moves y below the grid by whole rows. Example: 11 actions in 4 columns make
            // ceil(2.75) = 3 rows, so y grows by 192 + 4 = 196.
            y += Mathf.CeilToInt(actions.Count / (float)columns) * 64f + 4f;
            if (renameOpenFor == cat.id)
            {
                // houseRenameCat records which cat the edit buffer belongs to. The buffer is
                // seeded from the nickname, or empty when there is none, only when the field opens
                // for a different cat, so the player's typing is not overwritten each frame.
                if (houseRenameCat != cat.id)
                {
                    houseRenameCat = cat.id;
                    houseRename = cat.nickname ?? "";
                }
                GUI.SetNextControlName("rename");
                // The text field accepts at most 20 characters and leaves room on the right for
                // the confirm button.
                houseRename = GUI.TextField(new Rect(r.x, y, r.width - 64f, 34f), houseRename, 20);
                // The 44 px confirm button sits 4 px higher than the 34 px field so the two line
                // up by their centers.
                if (IconButton(new Rect(r.x + r.width - 56f, y - 4f, 44f, 44f), "check", "Guardar el nombre"))
                {
                    Toast(game.Backend.RenameCat(cat.id, houseRename).message);
                    // Clearing keyboardControl takes focus away from the text field before the
                    // field disappears.
                    GUIUtility.keyboardControl = 0;
                    renameOpenFor = null;
                }
                y += 46f;
            }
            if (toolsOpenFor == cat.id)
            {
                // The tools array is indexed by Profession cast from 0 to 4. A zero entry is
                // skipped, and any other value is shown as the level.
                for (int p = 0; p < 5; p++)
                {
                    if (cat.tools[p] == 0) continue;
                    if (GUI.Button(new Rect(r.x, y, r.width, 28f),
                        "Quitar " + Bag.ToolName((Profession)p) + " nv" + cat.tools[p], smallButton))
                        Toast(game.Backend.UnequipTool(cat.id, (Profession)p).message);
                    y += 32f;
                }
                // Equippable tools are inventory keys that start with "tool_" and have a positive
                // count, sorted by key. Only the first five are listed.
                foreach (var kv in S.inventory.Where(k => k.Key.StartsWith("tool_") && k.Value > 0)
                                              .OrderBy(k => k.Key).Take(5))
                {
                    if (GUI.Button(new Rect(r.x, y, r.width, 28f),
                        $"Equipar {Bag.Name(R, kv.Key)} ×{kv.Value}", smallButton))
                        Toast(game.Backend.EquipTool(cat.id, kv.Key).message);
                    y += 32f;
                }
            }
            // The returned y lies below everything drawn, so the caller can stack more content
            // under it.
            return y;
        }

        /// <summary>Unos pocos botones pegados al gato seleccionado, para cuidarlo sin abrir el álbum.</summary>
        private void CatQuickMenu()
        {
            // The quick menu shows only when no window is open and the game is in Play mode.
            if (Window != HudWindow.None || game.Interaction.Mode != Mode.Play) return;
            var cat = S.cats.FirstOrDefault(c => c.id == game.Interaction.SelectedCatId);
            var agent = cat != null ? game.Crowd.Get(cat.id) : null;
            var cam = game.Rig.Camera;
            // It also needs the cat, its crowd agent, a camera, an active agent object and a room.
            // Any missing piece hides the menu for this frame.
            if (cat == null || agent == null || cam == null || !agent.go.activeSelf || cat.moduleId == null)
                return;
            // The anchor is 0.55 world units below the agent's position, so the buttons appear
            // under the cat.
            Vector3 anchor = cam.WorldToScreenPoint(agent.go.transform.position + Vector3.down * 0.55f);
            // A non-positive z means the point is behind the camera and its screen position is
            // meaningless.
            if (anchor.z <= 0f) return;
            // Screen pixels with a bottom-left origin become GUI coordinates with a top-left
            // origin, divided by the HUD scale.
            var center = new Vector2(anchor.x / scale, (Screen.height - anchor.y) / scale);
            ModuleInstance mod = PlotLogic.Module(S, cat.moduleId);
            // This uses the same free-station rule as CatActionList, with an empty list when the
            // room lookup fails.
            var free = mod != null
                ? mod.items.Where(i => R.Item(i.def)?.kind == ItemKind.Estacion &&
                                       !S.cats.Any(c => c.stationId == i.id)).ToList()
                : new System.Collections.Generic.List<ItemInstance>();
            Check pet = Care.CanPet(R, S, cat);
            // Four 46 px buttons on a 52 px pitch span 202 px. Starting 101 px left of the anchor
            // centers them under the cat, 8 px below it.
            float ix = center.x - 101f, iy = center.y + 8f;
            // The whole menu is skipped when it would reach into the 410 px strip on the right or
            // the 100 px strip at the bottom. It is not clamped into place.
            if (ix + 208f > vw - 410f || iy + 46f > vh - 100f) return;
            if (IconButton(new Rect(ix, iy, 46f, 46f), "pet", pet.ok ? "Acariciar: +10% durante 1 h" : pet.reason, false, pet.ok))
            {
                Toast(game.Backend.PetCat(cat.id).message);
                game.Crowd.Purr(cat.id);
            }
            if (IconButton(new Rect(ix + 52f, iy, 46f, 46f), "store_album", "Guardar en el álbum"))
                Toast(game.Backend.RetireCat(cat.id).message);
            // The job button is disabled when there is no free station, and otherwise assigns the
            // cat to the first free one.
            if (IconButton(new Rect(ix + 104f, iy, 46f, 46f), "job",
                free.Count > 0 ? "Trabajar" : "Sin estación libre", false, free.Count > 0))
                Toast(game.Backend.AssignCatToStation(cat.id, free[0].id).ok
                    ? $"Ahora trabaja en {R.Item(free[0].def).name}" : "No se pudo");
            if (IconButton(new Rect(ix + 156f, iy, 46f, 46f), "outfit", "Ropa: los atuendos llegan con el arte", false, true))
                Toast("Ropa: los atuendos llegan con el arte");
        }

        /// <summary>
        /// Top edge of the dock, measured up from the bottom of the virtual screen using the toggle
        /// size and two margins.
        /// </summary>
        float DockTop => vh - DockToggle - 16f - 14f;

        /// <summary>
        /// While a tutorial is active the dock is forced open, and the toggle and CloseDock do not
        /// close it.
        /// </summary>
        bool DockForcedOpen => game.Tutorial != null && game.Tutorial.Active;

        /// <summary>
        /// This sets the flag directly. DockForcedOpen still keeps the dock open whatever value is
        /// passed.
        /// </summary>
        public void DemoDock(bool open) => dockOpen = open;

        /// <summary>
        /// La barra de abajo: el botón del menú y, abierta, los modos y las ventanas; encima, la
        /// bandeja de construir o de decorar según el modo.
        /// </summary>
        private void BottomBar()
        {
            Interaction interaction = game.Interaction;
            bool decorating = interaction.Mode == Mode.Build || interaction.Mode == Mode.Decor;
            bool open = dockOpen || DockForcedOpen;
            float cell = DockS;
            float gap = 8f;
            // When closed the dock is a square of PanelBottom. When open it adds a 14 px margin,
            // three mode cells, a 14 px separator, seven window cells and a 14 px margin, minus
            // the last gap. Example with cell 48: 14 + 168 + 14 + 392 - 8 = 580 extra.
            float width = PanelBottom + (open ? 14f + 3f * (cell + gap) + 14f + 7f * (cell + gap) - gap : 0f);
            var dock = Panel(new Rect(10f, DockTop, width, PanelBottom));
            // dockRect keeps the dock's rectangle for use outside this method.
            dockRect = dock;
            float x = dock.x + 8f;
            float y = dock.y + 8f;
            var toggle = new Rect(x, y, DockToggle, DockToggle);
            // The number of orders that can be delivered now feeds the badge on the closed toggle
            // and on the orders button.
            int completable = S.orders.Count(o => Orders.CanDeliver(S, o));
            // Picking a mode or window closes the dock, except while a tutorial forces it open.
            void CloseDock()
            {
                if (!DockForcedOpen) dockOpen = false;
            }
            // Clicks on the toggle are ignored while the dock is forced open. Closing the dock
            // also closes the settings popover.
            if (IconButton(toggle, open ? "act_close" : (HasIcon("all_items") ? "all_items" : "menu_content"),
                    open ? "Cerrar el menú" : "Menú: jugar, construir, decorar, álbum, bolso, tienda, encargos, amigos, mercado y opciones",
                    open, true) && !DockForcedOpen)
            {
                dockOpen = !dockOpen;
                if (!dockOpen) settingsOpen = false;
            }
            // With the dock closed, the popover anchors to the toggle. The open branch replaces
            // this with the settings button.
            gearRect = toggle;
            if (!open)
            {
                Badge(toggle, completable, Good);
                // AlbumButtonScreen is written only on Repaint, in screen pixels with a
                // bottom-left origin, which reverses the conversion used for the quick menu. It
                // points at the toggle when closed and at the album button when open.
                if (Event.current.type == EventType.Repaint)
                    AlbumButtonScreen = new Vector2(toggle.center.x * scale,
                        Screen.height - toggle.center.y * scale);
            }
            else
            {
                x += DockToggle + 14f;
                // Centers the smaller cells vertically against the toggle.
                y += (DockToggle - cell) * 0.5f;
                if (IconButton(new Rect(x, y, cell, cell), "paw", "Jugar", interaction.Mode == Mode.Play, true))
                {
                    interaction.SetMode(Mode.Play);
                    CloseDock();
                }
                x += cell + gap;
                if (IconButton(new Rect(x, y, cell, cell), "hammer", "Construir (B)", interaction.Mode == Mode.Build, true))
                {
                    interaction.SetMode(Mode.Build);
                    CloseDock();
                }
                x += cell + gap;
                if (IconButton(new Rect(x, y, cell, cell), "roller", "Decorar (V)", interaction.Mode == Mode.Decor, true))
                {
                    interaction.SetMode(Mode.Decor);
                    CloseDock();
                }
                // The extra 14 px separates the three mode buttons from the window buttons.
                x += cell + gap + 14f;
                if (Event.current.type == EventType.Repaint)
                    AlbumButtonScreen = new Vector2((x + cell * 0.5f) * scale,
                        Screen.height - (y + cell * 0.5f) * scale);
                if (IconButton(new Rect(x, y, cell, cell), "album", "Álbum (C)", Window == HudWindow.Book, true))
                {
                    Open(HudWindow.Book);
                    CloseDock();
                }
                x += cell + gap;
                if (IconButton(new Rect(x, y, cell, cell), "bag", "Bolso (I) · la despensa con P", Window == HudWindow.Bag || Window == HudWindow.Pantry, true))
                {
                    Open(HudWindow.Bag);
                    CloseDock();
                }
                x += cell + gap;
                if (IconButton(new Rect(x, y, cell, cell), "shop", "Tienda (T): sobres, croquetas y decoración", Window == HudWindow.Shop, true))
                {
                    Open(HudWindow.Shop);
                    CloseDock();
                }
                x += cell + gap;
                var ordersRect = new Rect(x, y, cell, cell);
                if (IconButton(ordersRect, "orders", "Encargos (O)", Window == HudWindow.Orders, true))
                {
                    Open(HudWindow.Orders);
                    CloseDock();
                }
                Badge(ordersRect, completable, Good);
                x += cell + gap;
                if (IconButton(new Rect(x, y, cell, cell), "friends", "Amigos (G)", Window == HudWindow.Friends, true))
                {
                    Open(HudWindow.Friends);
                    CloseDock();
                }
                x += cell + gap;
                if (IconButton(new Rect(x, y, cell, cell), "market", "Mercado (M)", Window == HudWindow.Market, true))
                {
                    Open(HudWindow.Market);
                    CloseDock();
                }
                x += cell + gap;
                gearRect = new Rect(x, y, cell, cell);
                // Unlike the other buttons, settings only toggles the popover and leaves the dock
                // open.
                if (IconButton(gearRect, "settings", "Opciones: la cámara, el tamaño de la interfaz, el trabajo automático", settingsOpen, true))
                    settingsOpen = !settingsOpen;
            }
            // Outside build and decor the tray is just the dock and no tray is drawn. Decor gets a
            // full-width 210 px tray above the dock, and build gets a 100 px panel.
            Rect tray = !decorating
                ? dock
                : interaction.Mode == Mode.Decor
                    ? TrayPanel(new Rect(0f, DockTop - 214f, vw, 210f))
                    : Panel(new Rect(0f, DockTop - PanelBottom, vw, 100f));
            if (interaction.Mode == Mode.Build)
            {
                float px = 10f;
                // GUI.Toggle returns the toggle's state, so the selected module keeps reassigning
                // its own id every frame, and a click on another module switches BuildDefId to it.
                foreach (ModuleDef module in R.modules.Where(d => d.buyable))
                {
                    Cost cost = Costs.Module(R, S, module);
                    var moduleRect = new Rect(px, tray.y + 10f, 258f, 80f);
                    // The cost may be null, in which case the second line of the label is empty.
                    if (GUI.Toggle(moduleRect, interaction.BuildDefId == module.id, module.name + "\n" + cost?.ToString(), smallButton))
                        interaction.BuildDefId = module.id;
                    px += 264f;
                }
            }
            else if (interaction.Mode == Mode.Decor)
            {
                float tx = 14f;
                float ty = tray.y + 12f;
                // Category tabs sit 46 px apart. A tab uses its fallback icon when its own icon is
                // missing.
                foreach (var (kindId, kindIcon, kindFallback, kindName) in DecorKinds)
                {
                    if (RoundTab(new Rect(tx, ty, TailHalf, TailHalf), HasIcon(kindIcon) ? kindIcon : kindFallback, kindName, decorCategory == kindId))
                        decorCategory = kindId;
                    tx += 46f;
                }
                tx += 18f;
                ModuleInstance mod = PlotLogic.Module(S, interaction.SelectedModuleId);
                if (HasIcon("roller"))
                    DrawIcon(new Rect(tx, ty + 6f, 28f, 28f), "roller");
                tx += 32f;
                foreach (string hex in WallSwatches)
                {
                    var swatchRect = new Rect(tx, ty + 4f, 32f, 32f);
                    // Hex colors are compared without regard to case, so "#D9D2C3" matches
                    // "#d9d2c3".
                    bool current = mod != null && string.Equals(mod.wallColor, hex, StringComparison.OrdinalIgnoreCase);
                    PieceTile(swatchRect, current, false);
                    DrawSolid(new Rect(swatchRect.x + 5f, swatchRect.y + 5f, swatchRect.width - 10f, swatchRect.height - 10f), Palette.Hex(hex));
                    // The swatch is an invisible button over the drawn tile, and a click does
                    // nothing while no room is selected.
                    if (GUI.Button(swatchRect, GUIContent.none, GUIStyle.none) && mod != null)
                        game.Backend.PaintWalls(mod.id, hex);
                    if (swatchRect.Contains(Event.current.mousePosition))
                        tip = "Pintar las paredes";
                    tx += 35f;
                }
                tx += 10f;
                foreach (WallpaperDef wallpaper in R.wallpapers)
                {
                    // A wallpaper counts as owned when it costs zero cookies or is in
                    // S.wallpapers. Unowned ones are drawn locked but stay clickable, and the
                    // backend's message reports the outcome.
                    bool owned = wallpaper.cookies == 0 || S.wallpapers.Contains(wallpaper.id);
                    var paperRect = new Rect(tx, ty, TailHalf, TailHalf);
                    bool current = mod != null && mod.wallStyle == wallpaper.id;
                    PieceTile(paperRect, current, !owned);
                    Texture2D swatch = Palette.WallSwatch(wallpaper.pattern);
                    var inner = new Rect(paperRect.x + 6f, paperRect.y + 6f, paperRect.width - 12f, paperRect.height - 12f);
                    // Without a pattern texture, the tile shows the room's wall color, or a
                    // default color when the room or its color is missing.
                    if (swatch != null)
                        GUI.DrawTextureWithTexCoords(inner, swatch, new Rect(0f, 0f, 1f, 1f));
                    else
                        DrawSolid(inner, mod != null ? Palette.Hex(mod.wallColor ?? "#d9d2c3") : Palette.Hex("#d9d2c3"));
                    if (!owned && HasIcon("badge_lock"))
                        DrawIcon(new Rect(paperRect.xMax - 16f, paperRect.yMax - 18f, 16f, 18f), "badge_lock");
                    if (GUI.Button(paperRect, GUIContent.none, GUIStyle.none) && mod != null && !current)
                        Toast(game.Backend.SetWallStyle(mod.id, wallpaper.id).message);
                    if (paperRect.Contains(Event.current.mousePosition))
                        tip = "Papel tapiz: " + wallpaper.name + (owned ? "" : " (en la tienda)");
                    tx += 44f;
                }
                tx += 14f;
                foreach (string floor in Palette.FloorStyles)
                {
                    var floorRect = new Rect(tx, ty, TailHalf, TailHalf);
                    var texture = Resources.Load<Texture2D>("Textures/Floors/floor_" + floor);
                    // A room with no floor style is compared using Palette.DefaultFloor, so its
                    // default floor shows as current.
                    bool current = mod != null && (mod.floorStyle ?? Palette.DefaultFloor(mod)) == floor;
                    PieceTile(floorRect, current, false);
                    if (texture != null)
                        GUI.DrawTexture(new Rect(floorRect.x + 6f, floorRect.y + 6f, floorRect.width - 12f, floorRect.height - 12f), texture, ScaleMode.ScaleAndCrop);
                    if (GUI.Button(floorRect, GUIContent.none, GUIStyle.none) && !current && mod != null)
                        game.Backend.SetFloorStyle(mod.id, floor);
                    if (floorRect.Contains(Event.current.mousePosition))
                        tip = "Suelo: " + floor;
                    tx += 44f;
                }
                // Window sceneries are offered only while a decor item whose id starts with
                // "window_" is chosen and Kit() returns non-null. The row is drawn from
                // kitArt.sceneries.
                if (interaction.DecorDefId != null && interaction.DecorDefId.StartsWith("window_") && Kit() != null)
                {
                    tx += 14f;
                    if (HasIcon("place_wall"))
                        DrawIcon(new Rect(tx, ty + 6f, 28f, 28f), "place_wall");
                    tx += 32f;
                    foreach (KitArt.Scenery scenery in kitArt.sceneries)
                    {
                        var sceneryRect = new Rect(tx, ty, TailHalf, TailHalf);
                        bool current = interaction.WindowScenery == scenery.id;
                        PieceTile(sceneryRect, current, false);
                        if (scenery.texture != null)
                            GUI.DrawTexture(new Rect(sceneryRect.x + 6f, sceneryRect.y + 6f, sceneryRect.width - 12f, sceneryRect.height - 12f), scenery.texture, ScaleMode.ScaleAndCrop);
                        if (GUI.Button(sceneryRect, GUIContent.none, GUIStyle.none) && !current)
                            interaction.WindowScenery = scenery.id;
                        if (sceneryRect.Contains(Event.current.mousePosition))
                            tip = "Paisaje: " + (KitArt.SceneryNames.TryGetValue(scenery.id, out var sceneryName) ? sceneryName : scenery.id);
                        tx += 44f;
                    }
                }
                // The decor item list is drawn 62 px below the tray top, under the tabs and swatch
                // rows.
                DecorTray(tray, tray.y + 62f);
            }
        }

        /// <summary>El panel de opciones rápidas que sale sobre el engranaje de la barra.</summary>
        private void SettingsPopover()
        {
            // The 300 px popover is centered on the gear and clamped to stay 10 px inside both
            // screen edges. It sits 8 px above the dock, since 296 = 288 + 8.
            var pop = Panel(new Rect(Mathf.Clamp(gearRect.center.x - 150f, 10f, vw - 310f), DockTop - 296f, 300f, 288f));
            GUI.Label(new Rect(pop.x + 12f, pop.y + 8f, pop.width - 24f, 26f), "Opciones", title);
            float y = pop.y + TailHalf;
            // An unknown scale is treated as index 1. Example: with choices {0.75, 1, 1.25} and a
            // stored 1.1, minus gives 0.75 and plus gives 1.25.
            int current = Array.IndexOf(GameSettings.UiScaleChoices, GameSettings.UiScale);
            if (current < 0) current = 1;
            if (IconButton(new Rect(pop.x + 12f, y, 44f, 44f), "minus", "Interfaz más pequeña", false, current > 0))
            {
                GameSettings.UiScale = GameSettings.UiScaleChoices[current - 1];
                // Each scale change is saved immediately. The +/- buttons are disabled at the ends
                // of the list, so the index never leaves it.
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
            // The toggle returns a new state that differs from S.autoAssign only on a click. The
            // change then goes through the backend instead of being written to S here.
            if (GUI.Toggle(new Rect(pop.x + 12f, y, pop.width - 24f, 36f), S.autoAssign,
                    S.autoAssign ? "Trabajo automático: SÍ" : "Trabajo automático: NO", smallButton) != S.autoAssign)
                game.Backend.SetAutoAssign(!S.autoAssign);
            y += 46f;
            // The label shows the key currently bound to the debug action.
            if (GUI.Button(new Rect(pop.x + 12f, y, pop.width - 24f, 36f),
                    "Debug (" + GameSettings.KeyName(GameSettings.KeyOf(GameAction.Debug)) + ")", smallButton))
                showDebug = !showDebug;
            y += 46f;
            if (GUI.Button(new Rect(pop.x + 12f, y, pop.width - 24f, 36f), "Más opciones: sonido, pantalla, teclas…", smallButton))
            {
                // The popover is closed before the full options menu opens, so it does not stay
                // drawn over it.
                settingsOpen = false;
                OpenMenu(MenuScreen.Options);
            }
        }

        /// <summary>
        /// This returns true only when a toggle that is currently off is clicked, so pressing the
        /// active mode does nothing. x advances by the width plus 6 px.
        /// </summary>
        private bool ModeButton(ref float x, float y, float w, string text, bool on)
        {
            bool pressed = GUI.Toggle(new Rect(x, y, w, TailHalf), on, text, button) && !on;
            x += w + 6f;
            return pressed;
        }

        /// <summary>
        /// Unlike ModeButton, this reports a click either way, both when opening and when closing
        /// the window, and the caller decides what to do.
        /// </summary>
        private bool WindowButton(ref float x, float y, float w, string text, HudWindow window)
        {
            bool on = Window == window;
            bool changed = GUI.Toggle(new Rect(x, y, w, TailHalf), on, text, button) != on;
            x += w + 6f;
            return changed;
        }
    }
}
