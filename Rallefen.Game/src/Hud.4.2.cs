/*
 * Draws part of the immediate-mode HUD: stacked toast clouds, labels projected onto the 3D world,
 * a debug panel, the breeding window and the coin burst shown when cookies rise. The drawing
 * methods read the shared state S and definitions R. World points go through the rig camera, and
 * screen coordinates are divided by scale to get GUI units; any point with z <= 0 is behind the
 * camera and is skipped. Rectangles collected while drawing are kept in the fields toastRects,
 * labelRects and uiRects. CoinsFrom or CoinsFromGui sets an origin that lasts 1.2 s, and StepCoins
 * uses it only if cookies grow within that time.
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
        // Notificaciones en nube, apiladas; a la derecha si el libro o la bolsa están abiertos.
        void Toasts()
        {
            // Expired toasts are removed before layout, so the toasts.Count used for the start
            // height counts only live toasts.
            toasts.RemoveAll(t => t.expires < Time.unscaledTime);
            // IMGUI runs this for layout and input events as well as Repaint, so toastRects is
            // cleared and refilled only on Repaint. It then holds exactly one rect per cloud drawn
            // in the current frame.
            if (Event.current.type == EventType.Repaint) toastRects.Clear();
            // The first toast's top edge, with later ones stacked below it. With a window open it
            // starts 250 px above the bottom, moved up 40 px per toast: vh 1080 with 3 toasts
            // gives 710. With no window it is a fixed 132 during an attack or a visit, and 72
            // otherwise.
            float bottom = Window != HudWindow.None ? (vh - 250f - toasts.Count * 40) : (S.attack != null || game.VisitingFriend != null ? 132 : 72);
            bool narrow = Window == HudWindow.Book || Window == HudWindow.Bag;
            float width = narrow ? 380f : 680f;
            float x = narrow ? vw - width - 24f : vw * 0.5f - width * 0.5f;
            // The Book or Bag layout replaces that start with 40 px from the bottom, moved up 64
            // px per toast: vh 1080 with 2 toasts gives 912.
            if (narrow) bottom = vh - 40f - toasts.Count * 64;
            GUIStyle caption = new GUIStyle(kitText) { wordWrap = true, fontSize = 18, alignment = TextAnchor.MiddleLeft };
            foreach (var t in toasts)
            {
                if (!HasIcon("ui_cloud"))
                {
                    // Sin el kit, la cajita de siempre.
                    float h = Mathf.Max(36, toast.CalcHeight(new GUIContent(t.text), width) + 8);
                    GUI.Box(new Rect(x, bottom, width, h), t.text, toast);
                    bottom += h + 4;
                    continue;
                }
                // DOFUS: una nube clara que flota y se desvanece, con el icono del aviso al lado del texto.
                float age = Time.unscaledTime;
                // Despite its name, age holds the current time. appear rises from 0 to 1 over the
                // first 0.25 s after t.shown: 0.1 s in gives 0.4. fade drops from 1 to 0 over the
                // last 0.4 s before expiry.
                float appear = Mathf.Clamp01((age - t.shown) / 0.25f);
                float fade = Mathf.Clamp01((t.expires - age) / 0.4f);
                // Text width is capped at width - 130 to leave room for the icon and padding, and
                // the cloud is never narrower than 260. With width 680 and text 700 px wide, textW
                // is 550 and w is 680.
                float textW = Mathf.Min(width - 130f, caption.CalcSize(new GUIContent(t.text)).x);
                float w = Mathf.Max(260f, textW + 130f);
                float h2 = Mathf.Max(68f, caption.CalcHeight(new GUIContent(t.text), textW) + 34f);
                // In the narrow layout each cloud is right-aligned to the column's right edge.
                // Otherwise it is centred on the screen.
                float cx = narrow ? x + width - w : vw * 0.5f - w * 0.5f;
                // While appearing, the cloud starts 18 px higher and slides down into place as
                // appear reaches 1.
                Rect r = new Rect(cx, bottom - (1 - appear) * 18f, w, h2);
                // GUI.color is global, so the fade tint is saved here and restored after the
                // label. Without that, everything drawn later would inherit the transparency.
                Color was = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, Mathf.Min(appear, fade));
                KitFrame(r, "ui_cloud");
                if (Event.current.type == EventType.Repaint) toastRects.Add(r);
                // The icon is at most 46 px and shrinks on short clouds. The minimum height of 68
                // gives exactly 46.
                float icon = Mathf.Min(46f, h2 - 22f);
                if (HasIcon(t.icon)) DrawIcon(new Rect(r.x + 28f, r.y + (h2 - icon) * 0.5f, icon, icon), t.icon);
                GUI.Label(new Rect(r.x + 28f + icon + 12f, r.y + 6f, textW + 10f, h2 - 12f), t.text, caption);
                GUI.color = was;
                // The next cloud moves down by this cloud's real height plus a 10 px gap, not by
                // the fixed per-toast estimate used for the start.
                bottom += h2 + 10f;
            }
        }

        // Carteles sobre el mundo: obras, averías, puertas cerradas, puestos y estancias.
        void WorldLabels()
        {
            Camera cam = game.Rig.Camera;
            // With any window open the method returns before clearing labelRects, so the previous
            // contents stay.
            if (cam == null || Window != HudWindow.None) return;
            labelRects.Clear();
            float distance = game.Rig.Distance;
            // edge is the GUI x where a side panel begins: 480 px from the right for a selected
            // station, 410 for a selected cat or module, and the full width otherwise. Labels that
            // would cross it are skipped.
            float edge = game.Interaction.SelectedStationId != null ? vw - 480f
                : game.Interaction.SelectedCatId != null || game.Interaction.SelectedModuleId != null ? vw - 410f : vw;
            // Obras de mejora de una estancia, sobre su suelo. Si el panel las cubre, no se dibujan.
            foreach (ModuleInstance m in S.modules.Where(mm => mm.upgradeHoursLeft > 0))
            {
                Vector3 w = cam.WorldToScreenPoint(game.View.RoomCenter(m));
                if (w.z <= 0) continue;
                // Screen y grows upward, so it is flipped against Screen.height before dividing by
                // scale. At height 1080, w.y 700 and scale 1, the point is at y 380 and the box
                // top at 340.
                Rect r = new Rect(w.x / scale - 120f, (Screen.height - w.y) / scale - 40f, 240f, 26f);
                if (r.x + r.width > edge) continue;
                GUI.Box(r, "Mejorando a nivel " + (m.roomLevel + 1) + ": " + m.upgradeHoursLeft.ToString("0.0") + " h", bubble);
            }
            // Edificio en construcción: hasta que esté terminado no cuenta como estancia, así que su cartel es el aviso a la vista.
            foreach (ModuleInstance m in S.modules.Where(mm => mm.buildHoursLeft > 0))
            {
                Vector3 w = cam.WorldToScreenPoint(game.View.RoomCenter(m));
                if (w.z <= 0) continue;
                // Build labels sit 14 px above the room centre, lower than upgrade labels. Unlike
                // upgrade labels, they are not checked against edge.
                Rect r = new Rect(w.x / scale - 110f, (Screen.height - w.y) / scale - 14f, 220f, 26f);
                // manned is true if any Constructor item in any module has its cat present. The
                // check is house-wide, so every build label shows the same value.
                bool manned = S.modules.SelectMany(mm => mm.items).Any(i => R.Item(i.def)?.profession == Profession.Constructor && Crafting.Present(S, Crafting.CatAt(S, i)));
                GUI.Box(r, "En obra: " + m.buildHoursLeft.ToString("0.0") + " h" + (manned ? "" : " · falta constructor"), bubble);
            }
            // Aviso de gato suelto y mensaje salido de la sala, junto a la cabeza del gato.
            game.Bubbles.Draw(cam, scale, edge, distance);
            NeedsBubbles(cam, edge);
            ItemBubble(cam);
            // Avería activa sobre su punto, con el icono de la pista que la delata.
            foreach (Breakdown b in S.breakdowns.ToList())
            {
                Vector3 at = cam.WorldToScreenPoint(game.View.BreakdownSpot(b) + Vector3.up * 0.9f);
                if (at.z <= 0) continue;
                Vector2 g = ToGui(at);
                if (g.x + 30 > edge) continue;
                // The 56 px alert button is centred 0.9 units above the spot and added to uiRects.
                Rect ar = new Rect(g.x - 28f, g.y - 28f, 56f, 56f);
                uiRects.Add(ar);
                // Only the first breakdown drawn while no "breakdown" anchor exists gets
                // registered under that key.
                if (!anchors.ContainsKey("breakdown")) Anchor("breakdown", ar);
                // Only the kind "cable" gets the cable icon and text; every other kind is shown as
                // a pipe.
                if (IconButton(ar, b.kind == "cable" ? "alert_cable" : "alert_pipe",
                    (b.kind == "cable" ? "Cable roto" : "Tubería rota") + ": clic para arreglarlo (o espera al reciclador)", false, true))
                    Toast(game.Backend.RepairBreakdown(b.id).message, b.kind == "cable" ? "alert_cable" : "alert_pipe");
            }
            // Cada puerta cerrada con su candado, salvo que la vista ya lo pinte.
            if (!game.View.HasDoorLock)
            {
                foreach ((string id, Vector3 world) in game.View.ClosedDoors())
                {
                    Vector3 at = cam.WorldToScreenPoint(world);
                    if (at.z <= 0f) continue;
                    Vector2 g = ToGui(at);
                    if (g.x + 20 > edge) continue;
                    // The "lock" icon is used when the kit has no "door_locked" icon.
                    DrawIcon(new Rect(g.x - 18, g.y - 18, 36, 36), HasIcon("door_locked") ? "door_locked" : "lock");
                }
            }
            // De cerca, un cartel sobre cada puesto: frasco del cocinero, receta en curso e hiper.
            if (distance < 40f)
                foreach (ModuleInstance m in S.modules)
                    foreach (ItemInstance i in m.items)
                    {
                        ItemDef d = R.Item(i.def);
                        if (d?.kind != ItemKind.Workstation) continue;
                        // Stations that are not the Cook's are labelled only while they have
                        // queued recipes or hyper time left.
                        if (d.profession != Profession.Cook && i.queue.Count == 0 && i.hyperSeconds <= 0) continue;
                        Transform tf = game.View.ItemTransform(i.id);
                        if (tf == null) continue;
                        Vector3 at = cam.WorldToScreenPoint(tf.position + Vector3.up * 1.1f);
                        if (at.z <= 0f) continue;
                        Vector2 g = new Vector2(at.x / scale, (Screen.height - at.y) / scale);
                        // An idle cook station shows its jar truncated to an integer. Any other
                        // station starts with an empty label.
                        string wl = d.profession == Profession.Cook && i.queue.Count == 0 ? "Frasco " + (int)i.jar : "";
                        if (i.queue.Count > 0)
                        {
                            RecipeDef rc = R.Recipe(i.queue[0].recipe);
                            // The label shows the first queued recipe's progress as a clamped
                            // fraction formatted with P0, plus the number of further entries. For
                            // example, 1.5 of 4 hours with 3 queued gives roughly "38 % +2". If
                            // the recipe is unknown, the label is empty.
                            wl = rc == null ? "" : rc.name + " " + Mathf.Clamp01((float)(i.queue[0].progress / rc.hours)).ToString("P0") + (i.queue.Count > 1 ? " +" + (i.queue.Count - 1) : "");
                        }
                        if (i.hyperSeconds > 0) wl += "  HYPER " + (int)i.hyperSeconds + " s";
                        // The edge check comes after the text is built, so a label cut by a panel
                        // is simply not drawn.
                        if (g.x + 110 > edge) continue;
                        Rect wr = new Rect(g.x - 110f, g.y - 22f, 220f, 22f);
                        if (!LabelCovered(wr)) GUI.Box(wr, wl, bubble);
                    }
            else
            {
                // De lejos, el nombre y la ocupación de cada estancia.
                HashSet<string> unconnected = new HashSet<string>(Navigation.Unconnected(R, S).Select(mm => mm.id));
                foreach (ModuleInstance m in S.modules)
                {
                    // The anchor point is the floor origin moved half the room width to the right,
                    // and up to 0.5 below the room's top.
                    Vector3 at = cam.WorldToScreenPoint(game.View.FloorOrigin(m) + new Vector3(m.width * R.plot.cellWidth * 0.5f, m.height * R.plot.levelHeight - 0.5f, 0f));
                    if (at.z <= 0f) continue;
                    Vector2 g = new Vector2(at.x / scale, (Screen.height - at.y) / scale);
                    // Las estancias sin conexión lo señalan al lado de su nombre.
                    string nm = Navigation.IsConnector(R, m) ? (Navigation.IsStairs(R, m) ? "Escalera" : "Ascensor")
                        : (R.Module(m.def)?.name ?? m.def).Split(' ')[0] + "  " + PlotLogic.CatsIn(S, m.id) + "/" + PlotLogic.CatCapacity(R, m)
                          + (unconnected.Contains(m.id) ? "  SIN CONEXIÓN" : "");
                    string wl = nm;
                    Rect rwl = new Rect(g.x - 90f, g.y - 12f, 180f, 22f);
                    if (!LabelCovered(rwl)) GUI.Box(rwl, wl, bubble);
                }
            }
        }

        // ---------------------------------------------------------------- depuración

        void DebugWindow()
        {
            Rect r = Panel(new Rect(vw * 0.5f - 230f, 120f, 460f, 504f));
            GUI.Label(new Rect(r.x + 12f, r.y + 8f, 400, 28f), "Debug del greybox", title);
            float y = r.y + 44f;
            float x = r.x + 12f;
            // Inside this loop, scale is the time multiplier and hides the scale field used for
            // GUI conversion elsewhere. A value of 0 stands for pause.
            foreach (float scale in new[] { 0f, 1f, 60f, 600f, 3600f })
            {
                // The pause toggle is on while the game is paused. A speed toggle is on only when
                // the game is running at approximately that timeScale.
                bool current = scale == 0f ? game.paused : !game.paused && Mathf.Approximately(game.timeScale, scale);
                bool pick = GUI.Toggle(new Rect(x, y, 82, 34), current, scale == 0f ? "Pausa" : "×" + scale, smallButton);
                // Only switching an inactive toggle on has an effect. Clicking the active one does
                // nothing, so one option always stays selected.
                if (pick && !current)
                {
                    if (scale == 0f) game.paused = true;
                    else { game.paused = false; game.timeScale = scale; }
                }
                x += 88f;
            }
            y += 46f;
            if (GUI.Button(new Rect(r.x + 12f, y, 210f, 34f), "+1.000 cookies", button)) game.Backend.DebugAddCookies(1000);
            if (GUI.Button(new Rect(r.x + 236f, y, 210f, 34f), "+50 de cada material", button)) game.Backend.DebugAddMaterials(50);
            y += 42f;
            if (GUI.Button(new Rect(r.x + 12f, y, 210f, 34f), "+100 gatos (hasta llenar)", button)) Toast(game.Backend.DebugSpawnCats(100).message);
            if (GUI.Button(new Rect(r.x + 236f, y, 210f, 34f), S.freeBuild ? "Construcción gratis: SÍ" : "Construcción gratis: NO", button))
                game.Backend.DebugSetFreeBuild(!S.freeBuild);
            y += 42f;
            if (GUI.Button(new Rect(r.x + 12f, y, 210f, 34f), "Casa de muestra", button)) game.BuildSampleHouse();
            if (GUI.Button(new Rect(r.x + 236f, y, 210f, 34f), "Aprender recetas", button)) { game.Backend.DebugLearnAllRecipes(); Toast("Todas las recetas aprendidas"); }
            y += 42f;
            if (GUI.Button(new Rect(r.x + 12f, y, 210f, 34f), "Simular sabotaje", button))
                Toast(game.Backend.DebugAttackMe(new[] { "dirt", "power", "theft" }[UnityEngine.Random.Range(0, 3)]).message);
            y += 42f;
            if (GUI.Button(new Rect(r.x + 12f, y, 210f, 34f), "Guardar", button)) { game.Save(); Toast("Guardado"); }
            if (GUI.Button(new Rect(r.x + 236f, y, 210f, 34f), "Nueva partida", button)) game.NewGame();
            y += 42f;
            if (GUI.Button(new Rect(r.x + 12f, y, 210f, 34f), "Empezar el tutorial", button)) { showDebug = false; game.Tutorial.Begin(); }
            y += 42f;
            if (GUI.Button(new Rect(r.x + 12f, y, 434f, 34f), "Repetir la verificación de edad (pruebas)", button))
            { GameSettings.AgeAsked = false; GameSettings.Save(); showDebug = false; OpenMenu(MenuScreen.AgeGate); }
            y += 48f;
            GUI.Label(new Rect(r.x + 12f, y, 436f, 60f),
                "Ratón: clic selecciona, mantener y mover arrastra un gato (suéltalo rápido para lanzarlo), doble clic acerca, botón derecho gira, rueda acerca, botón central o WASD mueve.", small);
        }

        // ---------------------------------------------------------------- cría

        public void OpenBreeding(string catId)
        {
            breedCat = catId;
            // The scroll position is reset so the mate list for a newly chosen cat starts at the
            // top.
            breedScroll = Vector2.zero;
            Window = HudWindow.Breeding;
        }

        // Probabilidades de rareza del gatito: común, poco común, rara y legendaria.
        static string OddsText(double[] o)
        {
            // Expects at least four percentages, ordered common, uncommon, rare, legendary.
            return string.Format("C {0:0.#}% · PC {1:0.#}% · R {2:0.#}% · L {3:0.#}%", o[0], o[1], o[2], o[3]);
        }

        void BreedingWindow(Rect r)
        {
            CatInstance cat = S.cats.FirstOrDefault(c => c.id == breedCat);
            Rect left = new Rect(r.x, r.y, 380f, r.height);
            // With no matching cat, for example when breedCat is null or the cat is gone, only a
            // prompt is drawn.
            if (cat == null)
            {
                GUI.Label(new Rect(left.x, left.y, left.width, 60f), "Elige un gato de la casa y pulsa «Criar».", label);
                return;
            }
            CatDef def = R.Cat(cat.def);
            GUI.Label(new Rect(left.x, left.y, left.width, 28f), string.Format("#{0:000} {1}", def?.number, Collection.DisplayName(R, cat)), title);
            GUI.Label(new Rect(left.x, left.y + 30f, left.width, 22f),
                Packs.RarityLabel(def?.rarity ?? default(Rarity)) + " · " + (cat.sex == Sex.Male ? "macho" : "hembra"), small);
            // A null Blocker means the cat is ready; otherwise the returned text is shown in red.
            string blocker = Breeding.Blocker(R, S, cat);
            GUI.Label(new Rect(left.x, left.y + 56f, left.width, 40f),
                blocker == null ? "<color=#2f7d32>Lista para criar</color>" : "<color=#b8352a>" + blocker + "</color>", rich);
            float y = left.y + 100f;
            // The rules text comes from R.breeding. The parent cooldown is shown in days as hours
            // / 24, so 72 h reads 3. The clause about the mother depends on whether gestationHours
            // is above zero.
            GUI.Label(new Rect(left.x, y, left.width, 100f), string.Format(
                "Cuesta {0} cookies y {1} comidas del cocinero (no croquetas). Puede fallar ({2:0}% entre comunes, más con padres raros): se gasta el costo y pueden reintentar en {3:0} h. Si sale, {4} el gatito crece {5:0} h; cada padre espera {6:0} días.",
                R.breeding.cookies, R.breeding.mealsPerParent * 2, R.breeding.failChance[0], R.breeding.failCooldownHours,
                R.breeding.gestationHours > 0 ? string.Format("la madre queda embarazada {0:0} h (no trabaja) y luego", R.breeding.gestationHours) : "nace al momento y",
                R.breeding.growHours, R.breeding.cooldownHours / 24d), small);
            y += 104f;
            // Without the adult setting only a note is shown; with it, the button flips
            // S.safeBreeding through the backend.
            if (!GameSettings.Adult)
                GUI.Label(new Rect(left.x, y, left.width, 32f), "Escena: la cortina del amor (Opciones › Contenido)", small);
            else if (GUI.Button(new Rect(left.x, y, left.width, 32f), S.safeBreeding ? "Escena: versión segura (cambiar a pícara)" : "Escena: versión pícara (cambiar a segura)", smallButton))
                Toast(game.Backend.SetSafeBreeding(!S.safeBreeding).message);
            y += 44f;
            // Embarazos y gatitos que están creciendo ahora mismo.
            GUI.Label(new Rect(left.x, y, left.width, 24f), "En la casa", bold);
            y += 26f;
            // At most five pregnancies and five growing kittens are listed, so the column stays a
            // fixed length.
            foreach (CatInstance mother in S.cats.Where(c => c.pregnancy != null).Take(5))
            {
                GUI.Label(new Rect(left.x, y, left.width, 22f), string.Format("· {0} embarazada: nace en {1:0.0} h", Collection.DisplayName(R, mother), mother.pregnancy.bornAt - S.gameHours), small);
                y += 22f;
            }
            foreach (CatInstance kitten in S.cats.Where(c => c.growingUntil > S.gameHours).Take(5))
            {
                GUI.Label(new Rect(left.x, y, left.width, 22f), string.Format("· Gatito {0}: crece {1:0.0} h", Collection.DisplayName(R, kitten), kitten.growingUntil - S.gameHours), small);
                y += 22f;
            }
            // The placeholder appears only when no kitten has ever been born and no cat is
            // pregnant.
            if (S.kittensBorn == 0 && !S.cats.Any(c => c.pregnancy != null))
                GUI.Label(new Rect(left.x, y, left.width, 22f), "Todavía no ha nacido ningún gatito", small);

            // Parejas posibles: del otro sexo y al alcance de su estancia, las raras y las listas primero.
            Rect right = new Rect(left.xMax + 24f, r.y, r.xMax - left.xMax - 24f, r.height);
            GUI.Label(new Rect(right.x, right.y, right.width, 24f), "Pareja (rareza del gatito según los dos)", bold);
            ModuleInstance home = PlotLogic.Module(S, cat.moduleId);
            // reach holds the module ids reachable from the cat's home. A cat with no home gets an
            // empty set, which leaves no mates.
            HashSet<string> reach = home != null ? Navigation.Reachable(R, S, home) : new HashSet<string>();
            // Mates are cats of the other sex that sit in a room reachable from the home. They are
            // sorted by rarity from highest down, then ready cats first (false sorts before true),
            // then by catalog number, and the list is capped at 60.
            List<CatInstance> mates = S.cats
                .Where(c => c.sex != cat.sex && c.moduleId != null && reach.Contains(c.moduleId))
                .OrderByDescending(c =>
                {
                    CatDef cd = R.Cat(c.def);
                    return cd == null ? 0 : (int)cd.rarity;
                })
                .ThenBy(c => Breeding.Blocker(R, S, c) != null)
                .ThenBy(c => R.Cat(c.def)?.number ?? 0)
                .Take(60)
                .ToList();
            Rect view = new Rect(right.x, right.y + 30f, right.width, right.height - 30f);
            // Each row takes 58 px of content height, so 10 mates need a scroll area 580 px tall.
            breedScroll = GUI.BeginScrollView(view, breedScroll, new Rect(0f, 0f, view.width - 20f, mates.Count * 58));
            for (int n = 0; n < mates.Count; n++)
            {
                CatInstance mate = mates[n];
                CatDef md = R.Cat(mate.def);
                float top = n * 58;
                GUI.Box(new Rect(0f, top, view.width - 22f, 54f), GUIContent.none);
                GUI.Label(new Rect(8f, top + 4f, view.width - 170f, 22f), string.Format("<b>#{0:000} {1}</b> · {2} · {3}",
                    md?.number, Collection.DisplayName(R, mate), Packs.RarityLabel(md?.rarity ?? default(Rarity)), RoomName(PlotLogic.Module(S, mate.moduleId))), rich);
                // CanBreed decides both the row text (odds and failure chance, or the reason) and
                // whether the button is enabled.
                Check check = Breeding.CanBreed(R, S, cat, mate);
                GUI.Label(new Rect(8f, top + 28f, view.width - 170f, 22f), check.ok
                    ? OddsText(Breeding.Odds(R, cat, mate)) + string.Format(" · <color=#b8352a>fallo {0:0}%</color>", Breeding.FailChance(R, cat, mate) * 100d)
                    : "<color=#8a7f86>" + check.reason + "</color>", rich);
                // GUI.enabled is set again to true after each row so the disabled state does not
                // carry into later controls.
                GUI.enabled = check.ok;
                if (GUI.Button(new Rect(view.width - 150f, top + 10f, 120f, 34f), "Criar", button))
                {
                    OpResult result = game.Backend.Breed(cat.id, mate.id);
                    if (!result.ok) Toast(result.message);
                    else
                    {
                        // Se cierra la ventana y la cámara va a la estancia de la madre.
                        Window = HudWindow.None;
                        // Whichever of the pair is female is treated as the mother, and the camera
                        // selects and focuses her room.
                        CatInstance mother = cat.sex == Sex.Female ? cat : mate;
                        game.Interaction.SelectModule(mother.moduleId);
                        game.Interaction.FocusRoom();
                    }
                }
                GUI.enabled = true;
            }
            GUI.EndScrollView();
        }

        // ---------------------------------------------------------------- monedas

        // Marca un punto del mundo como origen de las próximas monedas que suban al contador.
        public void CoinsFrom(Vector3 world)
        {
            // Without a rig camera no origin can be computed, so the call is ignored.
            if (game.Rig == null || game.Rig.Camera == null) return;
            Vector3 at = game.Rig.Camera.WorldToScreenPoint(world);
            if (at.z <= 0f) return;
            CoinsFromGui(ToGui(at));
            // Besides the HUD origin, the view also plays a 4-coin pop at the world point.
            game.View.CoinPop(world, 4);
        }

        public void CoinsFromGui(Vector2 gui)
        {
            coinSource = gui;
            // The origin expires 1.2 s later, so the cookie gain must arrive within that time to
            // produce coins.
            coinSourceUntil = Time.unscaledTime + 1.2f;
        }

        // Si han entrado cookies y hay un origen reciente, suelta un puñado de monedas desde él.
        void StepCoins()
        {
            if (S == null) return;
            double now = S.cookies;
            // NaN marks that there is no baseline yet. The first call only records the balance, so
            // the starting cookies never spawn coins.
            if (double.IsNaN(lastCookies)) { lastCookies = now; return; }
            double gained = now - lastCookies;
            // The baseline is updated on every call, so gains with no recent origin are dropped
            // rather than saved for later, and losses just lower the baseline.
            lastCookies = now;
            if (gained < 0.5) return;
            // Gains under 0.5 are ignored, and the origin is used once and then cleared.
            if (!coinSource.HasValue || Time.unscaledTime > coinSourceUntil) return;
            Vector2 origin = coinSource.Value;
            coinSource = null;
            // The count is 3 plus one coin per 15 cookies, clamped to 3..14: a gain of 100 gives
            // 9, and a gain of 200 gives 16, capped at 14.
            int count = Mathf.Clamp(3 + (int)(gained / 15d), 3, 14);
            for (int n = 0; n < count; n++)
            {
                // Each coin starts within 26 px of the origin. It curves upward by a random bend,
                // starts 0.05 s after the previous coin (9 coins spread over 0.4 s) and flies for
                // 0.6 to 0.85 s.
                Vector2 jitter = UnityEngine.Random.insideUnitCircle * 26f;
                coins.Add(new Coin
                {
                    @from = origin + jitter,
                    bend = new Vector2(UnityEngine.Random.Range(-120f, 120f), UnityEngine.Random.Range(-220f, -120f)),
                    start = Time.unscaledTime + n * 0.05f,
                    length = UnityEngine.Random.Range(0.6f, 0.85f),
                    size = UnityEngine.Random.Range(30f, 40f)
                });
            }
            // The gain amount is kept for display for 1.6 s.
            gainShown = (float)gained;
            gainUntil = Time.unscaledTime + 1.6f;
        }
    }
}
