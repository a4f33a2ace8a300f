/*
 * Draws the HUD's immediate-mode overlays that follow the 3D scene, plus several panels: progress
 * and status labels over rooms, stations, breakdowns and locked doors, the action bubble of the
 * open piece of furniture, a debug window, the account form and the breeding picker. World points
 * are projected with the rig camera and turned into HUD units by flipping y and dividing by scale,
 * the same math as ToGui. Each pass, WorldLabels first empties labelRects; ItemBubble then adds
 * its box before the station or module labels are tested with LabelCovered. Interactive rectangles
 * are appended to uiRects as they are drawn.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Runs once per GUI pass and draws nothing without a camera or while any HUD window is
        /// open. Camera distance picks the final block: below 40 it shows one label per busy
        /// station, otherwise one label per module.
        /// </summary>
        void WorldLabels()
        {
            // Carteles sobre los huecos del plano de obra: construcciones y mejoras en curso (y cuánto falta).
            var cam = game.Rig.Camera;
            if (cam == null || Window != HudWindow.None) return;
            // Emptied here, before the bubbles and ItemBubble run, so no rectangle survives from
            // the previous pass.
            labelRects.Clear();
            // Read once and used both by the bubble drawer and by the near/far switch at 40.
            float dist = game.Rig.Distance;
            // Todo lo que llega al borde izquierdo desaparece antes de verse medio tapado.
            float limit = game.Interaction.SelectedStationId != null ? vw - 480f
                : game.Interaction.SelectedCatId != null ? CatPanelLeft
                : game.Interaction.SelectedModuleId != null ? vw - 410f
                : vw;
            // Only modules still upgrading get a label, and the label names the level being
            // reached, roomLevel + 1.
            foreach (var m in S.modules.Where(mm => mm.upgradeHoursLeft > 0))
            {
                var s = cam.WorldToScreenPoint(game.View.RoomCenter(m));
                // A non-positive depth means the point is behind the camera, where the projected x
                // and y are meaningless.
                if (s.z <= 0) continue;
                // Unity screen y grows upward and GUI y grows downward, so y is flipped before
                // dividing by the HUD scale.
                var g = new Vector2(s.x / scale, (Screen.height - s.y) / scale);
                // The right edge of this 240-wide label is g.x + 120. Example: vw 1920 with a
                // station selected gives limit 1440, so a label centred at 1330 ends at 1450 and
                // is skipped.
                if (g.x + 120f > limit) continue;
                GUI.Box(new Rect(g.x - 120f, g.y - TailHalf, 240f, 26f), string.Format("Mejorando a nivel {0}: {1:0.0} h", m.roomLevel + 1, m.upgradeHoursLeft), bubble);
            }
            // Construction labels take no limit test and are always drawn when in front of the
            // camera.
            foreach (var m in S.modules.Where(mm => mm.buildHoursLeft > 0))
            {
                var s = cam.WorldToScreenPoint(game.View.RoomCenter(m));
                if (s.z <= 0) continue;
                var g = new Vector2(s.x / scale, (Screen.height - s.y) / scale);
                // This does not depend on m: it is true when any item anywhere has the Builder
                // profession and its cat counts as present. With one manned builder station, no
                // site shows "falta constructor".
                bool manned = S.modules.SelectMany(mm => mm.items).Any(i => R.Item(i.def) is { profession: Profession.Builder } && Crafting.Present(S, Crafting.CatAt(S, i)));
                GUI.Box(new Rect(g.x - 110f, g.y - 14f, 220f, 26f), "En obra: " + m.buildHoursLeft.ToString("0.0") + " h" + (manned ? "" : " · falta constructor"), bubble);
            }
            // Rótulo con burbuja encima de los gatos (solo de los que caben en pantalla).
            game.Bubbles.Draw(cam, scale, limit, dist);
            NeedsBubbles(cam, limit);
            ItemBubble(cam);
            // The loop runs over a copy, so it is not disturbed if RepairBreakdown changes
            // S.breakdowns during the loop.
            foreach (var bb in S.breakdowns.ToList())
            {
                // The icon sits 0.9 units above the breakdown spot.
                var bs = cam.WorldToScreenPoint(game.View.BreakdownSpot(bb) + Vector3.up * 0.9f);
                if (bs.z <= 0f) continue;
                var bg = ToGui(bs);
                if (bg.x + 30f > limit) continue;
                var brr = new Rect(bg.x - 28f, bg.y - 28f, 56f, 56f);   // lo mismo en móvil y en ratón
                // The icon is recorded in uiRects along with the other interactive HUD areas.
                uiRects.Add(brr);
                // Only the first breakdown drawn registers the "breakdown" anchor; later ones find
                // the key already there.
                if (!anchors.ContainsKey("breakdown")) Anchor("breakdown", brr);
                // Only the kind "cable" gets the cable icon and text; every other kind is shown as
                // a pipe.
                if (IconButton(brr, bb.kind == "cable" ? "alert_cable" : "alert_pipe", (bb.kind == "cable" ? "Cable roto" : "Tubería rota") + ": clic para arreglarlo (o espera al reciclador)"))
                    Toast(game.Backend.RepairBreakdown(bb.id).message, bb.kind == "cable" ? "alert_cable" : "alert_pipe");
            }
            // Las puertas que esperan llave se muestran cerradas hasta que alguno la coge.
            if (!game.View.HasDoorLock)
                foreach (var (moduleId, door) in game.View.ClosedDoors())
                {
                    // This block is drawn only when the view reports no door lock. The icon falls
                    // back to "lock" when "door_locked" is missing.
                    var ds = cam.WorldToScreenPoint(door);
                    if (ds.z <= 0f) continue;
                    var dg = ToGui(ds);
                    if (dg.x + 20f > limit) continue;
                    DrawIcon(new Rect(dg.x - 18f, dg.y - 18f, 36f, 36f), HasIcon("door_locked") ? "door_locked" : "lock");
                }
            if (dist < 40f)
            {
                // De cerca, un cartel por muestrario en curso.
                foreach (var m in S.modules) foreach (var it in m.items)
                    {
                        var itemDef = R.Item(it.def);
                        // Items without a definition, or whose kind is not Station, are skipped.
                        if (itemDef?.kind != ItemKind.Station) continue;   // solo el muestrario tiene cola de pasteles
                        // Worker stations are always labelled. Other stations are labelled only
                        // with a queue or with hyper time left.
                        if (itemDef.profession != Profession.Worker && it.queue.Count == 0 && it.hyperSeconds <= 0) continue;
                        var t = game.View.ItemTransform(it.id);
                        if (t == null) continue;
                        var s = cam.WorldToScreenPoint(t.position + Vector3.up * 1.1f);
                        if (s.z <= 0f) continue;
                        var g = new Vector2(s.x / scale, (Screen.height - s.y) / scale);
                        if (g.x + 110f > limit) continue;
                        // A Worker station with an empty queue shows its jar as a whole number.
                        // Any other case starts with empty text.
                        string text = itemDef.profession == Profession.Worker && it.queue.Count == 0 ? "Galletas " + (int)it.jar : "";
                        // The head job's progress is divided by its job hours, clamped to 0..1 and
                        // shown as a percent. Example: progress 1.5 of a 3 h job with three queued
                        // shows 50% and "+2". An unknown recipe shows empty text.
                        if (it.queue.Count > 0) { var rc = R.Recipe(it.queue[0].recipe); text = rc is null ? "" : rc.name + " " + Mathf.Clamp01((float)(it.queue[0].progress / Crafting.JobHours(R, S, rc))).ToString("P0") + (it.queue.Count > 1 ? $" +{it.queue.Count - 1}" : ""); }
                        if (it.hyperSeconds > 0) text += "  HYPER " + (int)it.hyperSeconds + " s";
                        var rr = new Rect(g.x - 110f, g.y - 22f, 220f, 22f);
                        // A label that LabelCovered reports as covered is not drawn, and it gets
                        // no slow-warning icon.
                        if (LabelCovered(rr)) continue;
                        GUI.Box(rr, text, bubble);
                        // The 20×20 warning sits inside the label's right end and only appears
                        // while something is queued.
                        if (it.queue.Count > 0) SlowWarning(new Rect(rr.xMax - 22f, rr.y, 20f, 20f), m, it, Crafting.CatAt(S, it));
                    }
            }
            else
            {
                // De lejos: nombre de módulo y ocupación.
                var unlinked = new HashSet<string>(Navigation.Unconnected(R, S).Select(mm => mm.id));
                foreach (var m in S.modules)
                {
                    // The anchor is half the module's width in cells to the right of its floor
                    // origin, and half a unit under its top.
                    var s = cam.WorldToScreenPoint(game.View.FloorOrigin(m) + new Vector3(m.width * R.plot.cellWidth * 0.5f, m.height * R.plot.levelHeight - 0.5f, 0));
                    if (s.z <= 0f) continue;
                    var g = new Vector2(s.x / scale, (Screen.height - s.y) / scale);
                    // Connectors are named stairs or lift. Other modules show the first word of
                    // their name, or the def id without a definition, then occupants over
                    // capacity. Example: "Cocina grande" holding 2 of 4 shows "Cocina  2/4", and
                    // unlinked ones add "SIN CONEXIÓN".
                    string text = Navigation.IsConnector(R, m) ? (Navigation.IsStairs(R, m) ? "Escalera" : "Ascensor") : $"{(R.Module(m.def)?.name ?? m.def).Split(' ')[0]}  {PlotLogic.CatsIn(S, m.id)}/{PlotLogic.CatCapacity(R, m)}" + (unlinked.Contains(m.id) ? "  SIN CONEXIÓN" : "");
                    var rr = new Rect(g.x - 90f, g.y - 12f, 180f, 22f);
                    if (LabelCovered(rr)) continue;
                    GUI.Box(rr, text, bubble);
                }
            }
        }

        /// <summary>El bocadillo sobre el mueble abierto: girarlo, moverlo, guardarlo o venderlo; en el
        /// comedero, además, las raciones y el botón de llenarlo desde el bolso, y en el arenero el de
        /// limpiarlo.</summary>
        void ItemBubble(Camera cam)
        {
            string id = game.Interaction.BubbleItemId;
            // Nothing is drawn when no bubble is open, when the item can't be found in any module,
            // when it has no transform, or when it is behind the camera.
            if (id == null) return;
            var m = PlotLogic.FindItemModule(S, id, out var item);
            var t = game.View.ItemTransform(id);
            if (item == null || t == null) return;
            var s = cam.WorldToScreenPoint(t.position + Vector3.up * 1.2f);
            if (s.z <= 0f) return;
            var g = ToGui(s);
            // A capacity above zero is what marks the item as a feeder further down.
            int cap = Pantry.CapacityOf(R, item);
            // The fill or clean row of a feeder or litter box goes over the four piece buttons.
            float h = cap > 0 || Litter.IsBox(R, item) ? 176f : 132f;
            // The box grows upward from 16 units above the anchor point, so the taller feeder or
            // litter layout keeps its bottom edge fixed.
            var box = new Rect(g.x - 130f, g.y - 16f - h, 260f, h);
            uiRects.Add(box);
            // The box goes into labelRects as well, so the station or module labels drawn after it
            // in WorldLabels can be tested against it.
            labelRects.Add(box);
            // When the kit frame is not drawn, a plain paper box takes its place.
            if (!KitFrame(box, "ui_tooltip")) GUI.Box(box, GUIContent.none, paperTag);
            BubbleTail(box, g);
            GUI.Label(new Rect(box.x + 12f, box.y + 6f, box.width - 24f, 28f), R.Item(item.def)?.name ?? item.def,
                KitLabel(17, BoldFont, TextAnchor.MiddleCenter, true));
            var act = new Rect(box.x + 12f, box.y + 40f, box.width - 24f, 40f);
            // Two rows of two at the foot: turn and move, store and sell.
            Rect Cell(int i) => new Rect(act.x + i % 2 * 120f, box.yMax - 88f + i / 2 * 42f, 116f, 38f);
            if (KitButton(Cell(0), RedesignIcon("icon_rotate", "act_sort"), "Girar"))
                Toast(game.Backend.RotateItem(id).message);
            if (KitButton(Cell(1), "btn_move", "Mover", "Guardarlo y ponerlo en otro sitio"))
            {
                // Moving is done by storing the item first. If the store fails, only its message
                // is shown and the mode is left unchanged.
                var stored = game.Backend.StoreItem(id);
                Toast(stored.message, "bag");
                // As the bag's "Colocar", with the room still to choose; the first placement
                // goes back to play.
                if (stored.ok)
                {
                    // The decor category follows the item's kind and keeps its previous value when
                    // the definition is missing.
                    decorCategory = R.Item(item.def)?.kind.ToString() ?? decorCategory;
                    // The stored def and rotation are preset, the module is deselected and Decor
                    // mode is entered. MoveOnce is set for this single placement.
                    game.Interaction.DecorDefId = item.def; game.Interaction.DecorRot = item.rot;
                    game.Interaction.SelectModule(null); game.Interaction.SetMode(Mode.Decor); game.Interaction.MoveOnce = true;
                }
            }
            if (KitButton(Cell(2), "bag", "Guardar", "Al bolso (no devuelve las cookies)"))
                Toast(game.Backend.StoreItem(id).message, "bag");
            // The hint shows what SellCookies gives for this item's definition.
            if (KitButton(Cell(3), "sell", "Vender", "+" + LocalBackend.SellCookies(R.Item(item.def)) + " cookies"))
                Toast(game.Backend.SellItem(id).message, "sell");
            if (Litter.IsBox(R, item))
            {
                bool full = Litter.IsFull(R, item);
                // Cleaning is only enabled when the box is full. The return keeps the feeder row
                // from also being drawn.
                if (KitButton(act, "broom", full ? "Limpiar" : "Está limpio", "Vaciar el arenero", full, "ui_button_primary"))
                    Toast(game.Backend.CleanLitter(item.id).message, "broom");
                return;
            }
            // Items that are neither litter boxes nor feeders end with the four piece buttons.
            if (cap <= 0) return;
            // It is topped up with what it holds, or with the first meal in the bag.
            string food = item.servings > 0 ? item.food
                : S.inventory.Where(kv => kv.Value > 0 && Pantry.Holds(R, kv.Key)).Select(kv => kv.Key).FirstOrDefault();
            // The fill button shows servings over capacity. It is enabled only when some food was
            // found, the feeder is below capacity and the bag holds at least one of that food. A
            // feeder that still holds servings is tied to its current food even when the bag has
            // none of it.
            if (KitButton(act, "feed", item.servings + "/" + cap,
                    food != null ? "Llenar con " + Bag.Name(R, food) : "No hay comida en el bolso",
                    food != null && item.servings < cap && Bag.Count(S, food) > 0, "ui_button_primary"))
                Toast(game.Backend.FillFeeder(m.id, item.id, food).message, "pot");
        }

        void DebugWindow()
        {
            var r = Panel(new Rect(vw * 0.5f - 230f, 120f, 460f, 504f));
            GUI.Label(new Rect(r.x + 12f, r.y + 8f, 400f, 28f), "Debug del greybox", title);
            float x = r.x + 12f, y = r.y + 44f;
            foreach (var ts in new[] { 0f, 1f, 60f, 600f, 3600f })
            {
                // Pause counts as on while paused. A speed counts as on only while unpaused with a
                // matching timeScale.
                bool on = ts == 0 ? game.paused : (!game.paused && Mathf.Approximately(game.timeScale, ts));
                // Clicking a toggle that is already on does nothing. Pausing keeps timeScale, so
                // choosing a speed again unpauses and sets it.
                if (GUI.Toggle(new Rect(x, y, 82f, 34f), on, ts == 0 ? "Pausa" : "×" + ts, smallButton) && !on) { if (ts == 0) game.paused = true; else { game.paused = false; game.timeScale = ts; } }
                x += 88f;
            }
            y += 46f;
            if (GUI.Button(new Rect(r.x + 12f, y, 210f, 34f), "+1.000 cookies", button)) game.Backend.DebugAddCookies(1000);
            if (GUI.Button(new Rect(r.x + 236f, y, 210f, 34f), "+50 de cada material", button)) game.Backend.DebugAddMaterials(50);
            y += 42f;
            if (GUI.Button(new Rect(r.x + 12f, y, 210f, 34f), "+100 gatos (hasta llenar)", button)) Toast(game.Backend.DebugSpawnCats(100).message);
            if (GUI.Button(new Rect(r.x + 236f, y, 210f, 34f), S.freeBuild ? "Construcción gratis: SÍ" : "Construcción gratis: NO", button)) game.Backend.DebugSetFreeBuild(!S.freeBuild);
            y += 42f;
            if (GUI.Button(new Rect(r.x + 12f, y, 210f, 34f), "Casa de muestra", button)) game.BuildSampleHouse();
            if (GUI.Button(new Rect(r.x + 236f, y, 210f, 34f), "Aprender recetas", button)) { game.Backend.DebugLearnAllRecipes(); Toast("Todas las recetas aprendidas"); }
            y += 42f;
            // Random.Range with int bounds excludes the upper bound, so one of the three kinds is
            // picked.
            if (GUI.Button(new Rect(r.x + 12f, y, 210f, 34f), "Simular sabotaje", button)) Toast(game.Backend.DebugAttackMe(new[] { "dirt", "power", "theft" }[Random.Range(0, 3)]).message);
            y += 42f;
            if (GUI.Button(new Rect(r.x + 12f, y, 210f, 34f), "Guardar", button)) { game.Save(); Toast("Guardado"); }
            if (GUI.Button(new Rect(r.x + 236f, y, 210f, 34f), "Nueva partida", button)) game.NewGame();
            y += 42f;
            // The debug window is closed first so it does not stay over the tutorial.
            if (GUI.Button(new Rect(r.x + 12f, y, 210f, 34f), "Empezar el tutorial", button)) { showDebug = false; game.Tutorial.Begin(); }
            y += 42f;
            if (GUI.Button(new Rect(r.x + 12f, y, 434f, 34f), "Repetir la verificación de edad (pruebas)", button))
            {
                // The flag is cleared and saved before the age gate opens, so the question comes
                // back on later launches too.
                GameSettings.AgeAsked = false; GameSettings.Save();
                showDebug = false; OpenMenu(MenuScreen.AgeGate);
            }
            y += 48f;
            GUI.Label(new Rect(r.x + 12f, y, 436f, 60f), "Ratón: clic selecciona, mantener y mover arrastra un gato (suéltalo rápido para lanzarlo), doble clic acerca, botón derecho gira, rueda acerca, botón central o WASD mueve.", small);
        }

        public void DemoCloseMenu() => CloseMenu();

        /// <summary>
        /// Fills the account form directly and clears any earlier error message.
        /// </summary>
        public void DemoAccountForm(string user, string pin, bool register)
        {
            accountUser = user;
            accountPin = pin;
            accountRegister = register;
            accountError = null;
        }
        // Cuentas: normaliza un PIN al vuelo (solo cuatro dígitos).
        static string Digits(string typed)
        {
            // Keeps the first four ASCII digits and drops every other character; null counts as
            // empty. Example: "12a3-456" becomes "1234".
            var sb = new System.Text.StringBuilder(4);
            string t = typed ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                if (c >= '0' && c <= '9' && sb.Length < 4) sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Campo de texto normal (el usuario, a la vista; el PIN, oculto).</summary>
        string AccountField(Rect r, string caption, string value, int max, bool secret, string name)
        {
            // The caption takes a fixed 170-unit column and the field fills the rest of the row,
            // inset 4 units top and bottom.
            GUI.Label(new Rect(r.x, r.y, 170f, r.height), caption, new GUIStyle(menuText) { alignment = TextAnchor.MiddleLeft });
            var field = new Rect(r.x + 170f, r.y + 4f, r.width - 170f, r.height - 8f);
            uiRects.Add(field);
            // The control name is set just before the field, so it applies to that field.
            GUI.SetNextControlName(name);
            var style = new GUIStyle(FormField) { alignment = TextAnchor.MiddleLeft };
            // Both fields cap input at max characters; the secret one shows each character as '•'.
            return secret ? GUI.PasswordField(field, value, '•', max, style) : GUI.TextField(field, value, max, style);
        }

        void AccountScreen()
        {
            var line = game.Online;
            var r = MenuCard(820f, 660f);
            GUI.Label(new Rect(r.x, r.y + DockLabelH, r.width, 44f), "Tu cuenta", menuTitle);
            float x = r.x + 60f, w = r.width - 120f;
            float y = r.y + 96f;
            // With no online line, a fixed notice is shown. Otherwise a local or sign-in error
            // wins over the line's own status.
            string status = line == null ? "El juego en línea no está disponible" : accountError ?? line.Status;

            if (line != null && line.SignedIn)
            {
                // Ya has entrado: tu casa y tu estado, y el botón para salir.
                DrawIcon(new Rect(x, y, 72f, 72f), "cat");
                GUI.Label(new Rect(x + 90f, y, w - 90f, 36f), "<b>" + line.Name + "</b>", new GUIStyle(menuText) { richText = true, fontSize = 26 });
                GUI.Label(new Rect(x + 90f, y + 36f, w - 90f, 30f), "Usuario: " + line.User, menuSmall);
                y += 96f;
                GUI.Label(new Rect(x, y, w, 96f), "Tu casa se guarda en tu cuenta cada minuto y al cerrar el juego. Entra con el mismo usuario y PIN en el PC o en el celular: se carga la casa más nueva.", menuSmall);
                y += PanelBottom;
                // Both account buttons are disabled while the line is busy, and each clears the
                // old error before starting.
                if (MenuButton(new Rect(x, y, w, 68f), "menu_save", "Guardar ahora en mi cuenta", null, !line.Busy)) { accountError = null; line.SaveNow(null); }
                y += 80f;
                if (MenuButton(new Rect(x, y, w, 68f), "menu_back", "Salir de la cuenta", "La casa se guarda antes y sigue en este PC", !line.Busy))
                { accountError = null; line.SignOut(null); }                                                                                                                                       // se guarda antes
            }
            else
            {
                var choice = Segments(new Rect(x, y, w, 52f), new[] { "Entrar", "Crear cuenta" }, accountRegister ? 1 : 0);
                // Switching between the two tabs clears the error left by the other one.
                if ((choice == 1) != accountRegister) { accountRegister = choice == 1; accountError = null; }
                y += 72f;
                accountUser = AccountField(new Rect(x, y, w, 60f), "Usuario", accountUser, 16, false, "account_user"); y += DockS;
                // The PIN is passed through Digits on every pass, so non-digits and extra digits
                // are dropped from the field.
                accountPin = Digits(AccountField(new Rect(x, y, w, 60f), "PIN", accountPin, 4, true, "account_pin")); y += DockS;
                // A missing line also counts as busy. That disables the button, so SignIn below is
                // never reached with a null line.
                bool busy = line == null || line.Busy;
                if (MenuButton(new Rect(x, y, w, 68f), accountRegister ? "menu_new" : "menu_play", accountRegister ? "Crear la cuenta" : "Entrar", null, !busy))
                {
                    // Only when the local check passes is the request sent. The callback stores
                    // the server's error, or empties the PIN on success.
                    accountError = Accounts.Check(accountUser, accountPin);            // primero el error local (como el aviso del login)
                    if (accountError == null) line.SignIn(accountUser, accountPin, accountRegister, error => { accountError = error; if (error == null) accountPin = ""; });
                }
                y += 80f;
                GUI.Label(new Rect(x, y, w, 100f), accountRegister ? "Es una prueba: elige un usuario y un PIN de 4 números solo para Rallefen, sin datos reales ni una clave que uses en otro sitio. Al crear la cuenta empiezas una casa nueva." : "Entra con el mismo usuario y PIN en el PC y en el celular: los dos juegan la misma casa. Si olvidas tu PIN, pide uno nuevo a quien organiza la prueba.", menuSmall);
            }

            if (!string.IsNullOrEmpty(status))
                GUI.Label(new Rect(r.x + TailHalf, r.yMax - 150f, r.width - 80f, TailHalf), status,
                    new GUIStyle(menuText) { alignment = TextAnchor.MiddleCenter, font = BoldFont, fontStyle = FontStyle.Normal, normal = { textColor = accountError != null ? Bad : Ink } });
            // There is no way back while startupWaiting is set.
            if (!startupWaiting && MenuButton(new Rect(r.center.x - 150f, r.yMax - 92f, 300f, 64f), "menu_back", "Volver")) MenuBack();
        }


        /// <summary>Abre el selector de cría para el gato elegido.</summary>
        public void OpenBreeding(string catId)
        {
            // Resets the partner list to the top for each new cat.
            breedCat = catId; breedScroll = Vector2.zero; Window = HudWindow.Breeding;
        }

        /// <summary>
        /// Reads the first four odds in a fixed order, each with at most one decimal.
        /// </summary>
        static string OddsText(double[] o) => $"C {o[0]:0.#}% · PC {o[1]:0.#}% · R {o[2]:0.#}% · L {o[3]:0.#}%";

        void BreedingWindow(Rect r)
        {
            var cat = S.cats.FirstOrDefault(c => c.id == breedCat);
            var left = new Rect(r.x, r.y, 380f, r.height);
            // When the chosen cat no longer exists, only a prompt is shown.
            if (cat == null) { GUI.Label(new Rect(left.x, left.y, left.width, 60f), "Elige un gato de la casa y pulsa «Criar».", label); return; }
            var def = R.Cat(cat.def);
            GUI.Label(new Rect(left.x, left.y, left.width, 28f), $"#{def?.number:000} {Collection.DisplayName(R, cat)}", title);
            GUI.Label(new Rect(left.x, left.y + 30f, left.width, 22f), $"{Packs.RarityLabel(def != null ? def.rarity : Rarity.Common)} · {(cat.sex == Sex.Male ? "macho" : "hembra")}", small);
            string blocker = Breeding.Blocker(R, S, cat);
            // A null blocker means the cat is ready to breed; otherwise the reason is shown in
            // red.
            GUI.Label(new Rect(left.x, left.y + 56f, left.width, 40f), blocker == null ? "<color=#2f7d32>Lista para criar</color>" : $"<color=#b8352a>{blocker}</color>", rich);
            float y = left.y + 100f;
            // Every number comes from R.breeding. Meals are per parent times two, the fail chance
            // quoted is index 0, and the cooldown is shown in days, hours / 24. The birth clause
            // depends on whether gestationHours is positive.
            GUI.Label(new Rect(left.x, y, left.width, 100f),
                string.Format("Cuesta {0} cookies y {1} comidas del cocinero (no croquetas). Puede fallar ({2:0}% entre comunes, más con padres raros): se gasta el costo y pueden reintentar en {3:0} h. Si sale, {4} el gatito crece {5:0} h; cada padre espera {6:0} días.",
                    R.breeding.cookies, R.breeding.mealsPerParent * 2, R.breeding.failChance[0], R.breeding.failCooldownHours, R.breeding.gestationHours > 0 ? string.Format("la madre queda embarazada {0:0} h (no trabaja) y luego", R.breeding.gestationHours) : "nace al momento y", R.breeding.growHours, R.breeding.cooldownHours / 24d),
                small);
            y += PanelBottom;
            // Opciones › Contenido: sin adultos solo se avisa; con adultos se elige la versión de la escena.
            if (!GameSettings.Adult)
                GUI.Label(new Rect(left.x, y, left.width, 32f), "Escena: la cortina del amor (Opciones › Contenido)", small);
            else if (GUI.Button(new Rect(left.x, y, left.width, 32f), S.safeBreeding ? "Escena: versión segura (cambiar a pícara)" : "Escena: versión pícara (cambiar a segura)", smallButton))
                Toast(game.Backend.SetSafeBreeding(!S.safeBreeding).message);
            y += 44f;
            // Lo hecho hasta ahora, aunque no sea útil para esta pareja.
            GUI.Label(new Rect(left.x, y, left.width, DockLabelH), "En la casa", bold); y += 26f;
            // At most five pregnancies and five growing kittens are listed, each with hours left
            // from gameHours.
            foreach (var c in S.cats.Where(c => c.pregnancy != null).Take(5))
            { GUI.Label(new Rect(left.x, y, left.width, 22f), string.Format("· {0} embarazada: nace en {1:0.0} h", Collection.DisplayName(R, c), c.pregnancy.bornAt - S.gameHours), small); y += 22f; }
            foreach (var c in S.cats.Where(c => c.growingUntil > S.gameHours).Take(5))
            { GUI.Label(new Rect(left.x, y, left.width, 22f), string.Format("· Gatito {0}: crece {1:0.0} h", Collection.DisplayName(R, c), c.growingUntil - S.gameHours), small); y += 22f; }
            if (S.kittensBorn == 0 && !S.cats.Any(c => c.pregnancy != null))
                GUI.Label(new Rect(left.x, y, left.width, 22f), "Todavía no ha nacido ningún gatito", small);

            // Lista de compañeros viables con las probabilidades.
            var right = new Rect(left.xMax + DockLabelH, r.y, r.xMax - left.xMax - DockLabelH, r.height);
            GUI.Label(new Rect(right.x, right.y, right.width, DockLabelH), "Pareja (rareza del gatito según los dos)", bold);
            // A cat with no known module gets an empty reach set, which leaves no partners.
            var mod = PlotLogic.Module(S, cat.moduleId); var reach = mod != null ? Navigation.Reachable(R, S, mod) : new HashSet<string>();
            // Partners are of the other sex and in a reachable module. They are ordered by rarity,
            // highest first, then ready before blocked since false sorts first, then by number,
            // and capped at 60.
            var partners = S.cats.Where(c => c.sex != cat.sex && c.moduleId != null && reach.Contains(c.moduleId))
                .OrderByDescending(c => R.Cat(c.def) is { } dc ? (int)dc.rarity : (int)Rarity.Common).ThenBy(c => Breeding.Blocker(R, S, c) != null).ThenBy(c => R.Cat(c.def)?.number ?? 0)
                .Take(60).ToList();
            var listArea = new Rect(right.x, right.y + 30f, right.width, right.height - 30f);
            // Each row is 58 units tall, so the scroll content is partners.Count × 58.
            breedScroll = BeginTouchScrollView(listArea, breedScroll, new Rect(0, 0, listArea.width - 20f, partners.Count * 58f));
            for (int i = 0; i < partners.Count; i++)
            {
                var p = partners[i]; var pd = R.Cat(p.def); float yy = i * 58f;
                GUI.Box(new Rect(0f, yy, listArea.width - 22f, 54f), GUIContent.none);
                GUI.Label(new Rect(8f, yy + 4f, listArea.width - 170f, 22f), $"<b>#{(pd != null ? pd.number.ToString("000") : "")} {Collection.DisplayName(R, p)}</b> · {Packs.RarityLabel(pd != null ? pd.rarity : Rarity.Common)} · {RoomName(PlotLogic.Module(S, p.moduleId))}", rich);
                var ok = Breeding.CanBreed(R, S, cat, p);
                // FailChance returns a fraction, so it is multiplied by 100 for the percent.
                GUI.Label(new Rect(8f, yy + 28f, listArea.width - 170f, 22f), ok.ok ? OddsText(Breeding.Odds(R, cat, p)) + string.Format(" · <color=#b8352a>fallo {0:0}%</color>", Breeding.FailChance(R, cat, p) * 100d) : $"<color=#8a7f86>{ok.reason}</color>", rich);
                GUI.enabled = ok.ok;
                if (GUI.Button(new Rect(listArea.width - 150f, yy + 10f, 120f, 34f), "Criar", button))
                {
                    // A failed breed shows its message. On success the window closes and the
                    // camera focuses on the mother's room.
                    var res = game.Backend.Breed(cat.id, p.id);
                    if (!res.ok) Toast(res.message);
                    if (res.ok)
                    {
                        Window = HudWindow.None;
                        var mother = cat.sex == Sex.Female ? cat : p;
                        game.Interaction.SelectModule(mother.moduleId); game.Interaction.FocusRoom();
                    }
                }
                GUI.enabled = true;
            }
            GUI.EndScrollView();
        }

        /// <summary>Un punto de la pantalla (píxeles desde abajo) en unidades del HUD: la y se da la
        /// vuelta y todo se divide por la escala.</summary>
        public Vector2 ToGui(Vector3 screen) => new Vector2(screen.x / scale, (Screen.height - screen.y) / scale);

        /// <summary>Cookies que salen de un punto del mundo hacia el monedero de la interfaz.</summary>
        public void CoinsFrom(Vector3 world)
        {
            // Does nothing without a rig or camera, or when the point is behind the camera.
            if (game.Rig == null || game.Rig.Camera == null) return;
            var s = game.Rig.Camera.WorldToScreenPoint(world);
            if (s.z <= 0f) return;
            // Example: scale 2, screen height 1080 and screen point (400, 1000) give the HUD point
            // (200, 40).
            CoinsFromGui(ToGui(s));
            game.View.CoinPop(world, 4);
        }

        /// <summary>
        /// The source stays active for 1.2 s of unscaled time, so pausing or changing the time
        /// scale does not change how long it lasts.
        /// </summary>
        public void CoinsFromGui(Vector2 gui) { coinSource = gui; coinSourceUntil = Time.unscaledTime + 1.2f; }
    }
}
