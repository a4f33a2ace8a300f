/*
 * Runs several HUD pieces that share per-frame state: coins that fly to the cookie counter when
 * cookies rise, a three-step cook-by-hand window, mapping between the real or demo cursor and HUD
 * units, ✕ buttons that are hit-tested during layout and drawn later on top, the decor/build tray
 * with hints kept clear of it, slow-station warnings, bubble tails, the decor shop tab, and
 * drag-and-drop from cards or the hotbar onto bar slots, feeders or cats. StepCoins must run
 * before DrawCoins, and CloseButton only queues entries that DrawCloses paints and clears each
 * repaint. A drag starts in StartDrag, is advanced by StepDrag each frame, and ends in Drop on
 * release. Several methods set the shared tip field for whatever is under the cursor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Rallefen.Core;

namespace Rallefen.Game
{
    /// <summary>
    /// Immediate-mode HUD: themed windows with a rounded ✕, a hotbar, toasts, the decor
    /// trays, drag-and-drop onto the farm and the cooking minigame, all driven by the
    /// Backend in Core.
    /// </summary>
    public sealed partial class Hud : MonoBehaviour
    {
        // ---- coins flying to the cookie counter ------------------------------
        void StepCoins()
        {
            // With no game state loaded there is nothing to compare, so no coins spawn.
            if (S == null) return;
            double cookies = S.cookies;
            // lastCookies being NaN marks the first sample: it only records the baseline, so an
            // already large balance never spawns a burst.
            if (double.IsNaN(lastCookies)) { lastCookies = cookies; return; }
            double gain = cookies - lastCookies;
            lastCookies = cookies;
            // Gains under half a cookie, and any drop in cookies, spawn nothing, though the
            // baseline is still updated above.
            if (gain < 0.5) return;
            // Coins fly only when a source point was set and its deadline has not passed; the
            // source is cleared next, so one source serves at most one gain.
            if (!coinSource.HasValue || Time.unscaledTime > coinSourceUntil) return;
            var origin = coinSource.Value;
            coinSource = null;
            // Coin count grows by one per 15 cookies gained, clamped to 3..14: a gain of 100 gives
            // 3 + 6 = 9 coins, a gain of 300 gives 3 + 20 = 23, clamped to 14.
            int count = Mathf.Clamp(3 + (int)(gain / 15d), 3, 14);
            for (int i = 0; i < count; i++)
            {
                // Each coin starts up to 26 px off the origin and 0.05 s after the previous one,
                // so the burst spreads in space and time.
                var jitter = UnityEngine.Random.insideUnitCircle * 26f;
                coins.Add(new Coin
                {
                    from = origin + jitter,
                    bend = new Vector2(UnityEngine.Random.Range(-120f, 120f), UnityEngine.Random.Range(-220f, -120f)),
                    start = Time.unscaledTime + i * 0.05f,
                    length = UnityEngine.Random.Range(0.6f, 0.85f),
                    size = UnityEngine.Random.Range(30f, TailHalf)
                });
            }
            // The "+gain" label under the counter shows for 1.6 s from now.
            gainShown = (float)gain;
            gainUntil = Time.unscaledTime + 1.6f;
        }

        void DrawCoins()
        {
            // Drawing happens only on Repaint, so layout and input events do not advance or draw
            // the animation twice.
            if (Event.current.type != EventType.Repaint) return;
            var target = cookieCounter.center;
            float now = Time.unscaledTime;
            // Finished coins are removed before drawing, so the list holds only coins still in
            // flight or waiting to start.
            coins.RemoveAll(c => now > c.start + c.length);
            foreach (var coin in coins)
            {
                float t = (now - coin.start) / coin.length;
                // Staggered coins whose start time has not come yet have negative t and are
                // skipped, not drawn at the origin.
                if (t < 0f) continue;
                // Smoothstep easing: t = 0.5 stays 0.5, while t = 0.25 gives 0.156, so coins start
                // and end slowly.
                float eased = t * t * (3f - 2f * t);
                // The control point sits 35% of the way to the counter, pushed by the coin's bend;
                // the bend's y is always negative, so in GUI space the path arcs upward.
                var control = Vector2.Lerp(coin.from, target, 0.35f) + coin.bend;
                var near = Vector2.Lerp(coin.from, control, eased);
                var far = Vector2.Lerp(control, target, eased);
                // Lerping the two lerps is a quadratic Bézier evaluated at the eased time.
                var p = Vector2.Lerp(near, far, eased);
                // Coins shrink to 65% near the target and grow in over the first 12% of flight: at
                // t = 0.06 the size factor is 0.5.
                float size = coin.size * Mathf.Lerp(1f, 0.65f, eased) * (t < 0.12f ? t / 0.12f : 1f);
                // The coin's width is scaled by |cos| of elapsed time while its height is kept,
                // which reads as a spinning coin.
                float spin = Mathf.Abs(Mathf.Cos((now - coin.start) * 9f));
                DrawIcon(new Rect(p.x - size * spin * 0.5f, p.y - size * 0.5f, size * spin, size), "logo_coin");
            }
            if (now < gainUntil)
            {
                // The label is fully opaque until its last 0.5 s, then fades linearly to zero.
                float alpha = Mathf.Clamp01((gainUntil - now) / 0.5f);
                var style = new GUIStyle(numberSmall) { fontSize = 22, alignment = TextAnchor.MiddleLeft };
                style.normal.textColor = new Color(0.55f, 0.36f, 0.05f, alpha);
                GUI.Label(new Rect(cookieCounter.x + 6f, cookieCounter.yMax + 4f, 200f, 28f), "+" + gainShown.ToString("N0"), style);
            }
        }

        // ---- cooking-by-hand minigame (used by the demo controller) --------
        public void OpenCooking(string stationId)
        {
            // The station is looked up by id and CanCookByHand decides whether it can be cooked;
            // on refusal only a toast shows and no minigame state changes.
            PlotLogic.FindItemModule(S, stationId, out var item);
            var by = Crafting.CanCookByHand(R, S, item);
            if (!by.ok)
            {
                Toast(by.reason);
                return;
            }
            // All minigame state is reset here, so reopening a station always starts again at step
            // 0.
            cookStation = stationId;
            cookStep = 0;
            cookUnits.Clear();
            cookAdded.Clear();
            cookTurns = 0f;
            cookStirring = false;
            // The recipe comes from the first entry in the station's queue.
            var recipe = R.Recipe(item!.queue[0].recipe);
            // Each input is expanded into one unit per required count: inputs {A: 2, B: 1} give
            // three units and three buttons.
            foreach (var kv in recipe.inputs)
                for (int i = 0; i < kv.Value; i++) cookUnits.Add(kv.Key);
            Window = HudWindow.Cooking;
        }

        void CookingWindow()
        {
            PlotLogic.FindItemModule(S, cookStation, out var item);
            // The window closes itself when the station disappears or its queue empties while it
            // is open.
            if (item == null || item.queue.Count == 0) { Window = HudWindow.None; return; }
            var recipe = R.Recipe(item.queue[0].recipe);
            var r = WindowPanel(new Rect(vw * 0.5f - 420f, 120f, 840f, 600f));
            GUI.Label(new Rect(r.x + 16f, r.y + 38f, 700f, TailHalf), $"Cocinar a mano: {recipe.name}", title);
            if (CloseButton(new Rect(r.xMax - 48f, r.y + 38f, 34f, 34f))) { Window = HudWindow.None; return; }
            // Step captions are shown bold for the current step and greyed for the others.
            var stepNames = new[] { "1. Echa los ingredientes", "2. Remueve (3 vueltas)", "3. Emplata" };
            for (int i = 0; i < 3; i++)
                GUI.Label(new Rect(r.x + 16f + i * 270, r.y + DockToggle, 260f, 30f),
                    (i == cookStep ? "<b>" : "<color=#8a7f86>") + stepNames[i] + (i == cookStep ? "</b>" : "</color>"), rich);

            var area = new Rect(r.x + r.width * 0.5f - 150f, r.y + 150f, 300f, 300f);
            GUI.Box(area, GUIContent.none);
            var col = GUI.color;
            GUI.color = new Color(0.55f, 0.42f, 0.30f);
            GUI.Box(new Rect(area.x + 30f, area.y + 30f, 240f, 240f), GUIContent.none);
            GUI.color = col;
            // The pot caption follows the step: units added so far, turns stirred capped at 3,
            // then ready to serve.
            GUI.Label(new Rect(area.x, area.y + 120f, area.width, 60f),
                cookStep == 0 ? $"Olla: {cookAdded.Count}/{cookUnits.Count}"
                : cookStep == 1 ? $"Removiendo {Mathf.Min(cookTurns, 3f):0.0}/3"
                : "¡Listo para servir!", new GUIStyle(title) { alignment = TextAnchor.MiddleCenter });

            switch (cookStep)
            {
                case 0:
                    float ax = r.x + DockLabelH, ay = r.yMax - 110f;
                    for (int i = 0; i < cookUnits.Count; i++)
                    {
                        // cookAdded holds unit indices, not ingredient keys, so two units of the
                        // same ingredient are separate buttons, each disabled once clicked.
                        GUI.enabled = !cookAdded.Contains(i);
                        if (GUI.Button(new Rect(ax, ay, 150f, TailHalf), Bag.Name(R, cookUnits[i]), smallButton)) cookAdded.Add(i);
                        GUI.enabled = true;
                        ax += 158f;
                        // Buttons wrap to a new row, 46 px lower, when the next one would pass the
                        // panel's right edge minus 160 px.
                        if (ax > r.xMax - 160f) { ax = r.x + DockLabelH; ay += 46f; }
                    }
                    // Once every unit is added the window moves on to stirring; the switch happens
                    // on this frame's events.
                    if (cookAdded.Count >= cookUnits.Count) cookStep = 1;
                    break;
                case 1:
                    GUI.Label(new Rect(r.x + DockLabelH, r.yMax - 80f, r.width - 48f, 26f),
                        "Mantén el botón y mueve el ratón en círculos sobre la olla.", label);
                    // stir rotation around the pot
                    var e = Event.current;
                    var center = area.center;
                    // Stirring starts only with a press inside the pot area, but any release stops
                    // it, even outside the pot.
                    if (e.type == EventType.MouseDown && area.Contains(e.mousePosition)) { cookStirring = true; cookLastAngle = Angle(e.mousePosition - center); }
                    if (e.type == EventType.MouseUp) cookStirring = false;
                    if (e.type == EventType.MouseDrag && cookStirring)
                    {
                        float a = Angle(e.mousePosition - center);
                        // DeltaAngle takes the short way round: going from 170° to -170° counts
                        // 20°, not 340°. Taking the absolute value lets either direction, or
                        // swinging back and forth, add to the turns.
                        cookTurns += Mathf.Abs(Mathf.DeltaAngle(cookLastAngle, a)) / 360f;
                        cookLastAngle = a;
                        // The drag is consumed so other controls in the window do not also react
                        // to it.
                        e.Use();
                    }
                    // stir bar
                    var bar = new Rect(r.x + DockLabelH, r.yMax - 46f, r.width - 48f, DockGap);
                    GUI.Box(bar, GUIContent.none);
                    GUI.color = new Color(0.95f, 0.70f, 0.30f);
                    GUI.Box(new Rect(bar.x, bar.y, bar.width * Mathf.Clamp01(cookTurns / 3f), bar.height), GUIContent.none);
                    GUI.color = col;
                    // Three accumulated turns finish the step; the progress bar above is clamped
                    // at full.
                    if (cookTurns >= 3f) cookStep = 2;
                    break;
                default:
                    if (GUI.Button(new Rect(r.x + r.width * 0.5f - 120f, r.yMax - 90f, 240f, 50f), "Servir", button))
                    {
                        // Serving asks the backend to cook at this station, toasts its message,
                        // and closes the window whatever the outcome.
                        Serve();
                    }
                    break;
            }
        }

        /// <summary>
        /// Angle in degrees from atan2, in the range -180..180, measured in GUI space where y
        /// points down.
        /// </summary>
        static float Angle(Vector2 v) => Mathf.Atan2(v.y, v.x) * Mathf.Rad2Deg;

        void Serve()
        {
            // The result message comes from Backend.CookByHand; the HUD itself does not decide
            // success.
            Toast(game.Backend.CookByHand(cookStation).message);
            Window = HudWindow.None;
        }

        // One step of the minigame per call, for the demo.
        public void DemoCook()
        {
            // Does nothing unless the cooking window is open, so a demo calling it early is
            // harmless.
            if (Window != HudWindow.Cooking) return;
            if (cookStep == 0)
            {
                // Marks every unit as added at once, skipping the per-button clicks.
                for (int i = 0; i < cookUnits.Count; i++) cookAdded.Add(i);
                cookStep = 1;
            }
            else if (cookStep == 1)
            {
                // Each call adds one full turn, so three calls finish stirring and the fourth
                // serves.
                cookTurns++;
                if (cookTurns >= 3f) cookStep = 2;
            }
            else Serve();
        }

        public int CookStep => cookStep;

        // ---- where the cursor is: real mouse, or the demo's driven one -----
        Vector2 HudMouse => GUIUtility.ScreenToGUIPoint(game.demo && demoMouse.HasValue ? demoMouseScreen : pointerScreen);

        // Both in GUIToScreenPoint space: the HUD origin plus pixels from the top left. The
        // pointer's y is flipped, and the demo's point is in HUD units, so it is scaled.
        Vector2 pointerScreen => hudScreenOrigin + new Vector2(TouchInput.Position.x, Screen.height - TouchInput.Position.y);
        /// <summary>
        /// demoMouse is in HUD units, so it is scaled to pixels before the HUD origin is added;
        /// with no demo position, zero gives the origin.
        /// </summary>
        Vector2 demoMouseScreen => hudScreenOrigin + demoMouse.GetValueOrDefault() * scale;

        public void DemoMouse(Vector2? position)
        {
            // Outside demo mode the position is ignored and the real pointer stays in use.
            if (game.demo) demoMouse = position;
        }

        /// <summary>Names a rect for the demo and the guide, in HUD units even when drawn inside a
        /// group or a scroll view.</summary>
        void Anchor(string key, Rect r)
        {
            // GUIToScreenPoint undoes any group or scroll offset; the result minus the HUD origin,
            // divided by scale, stores the position in HUD units.
            var min = GUIUtility.GUIToScreenPoint(r.position);
            anchors[key] = new Rect((min - hudScreenOrigin) / scale, r.size);
        }

        public Vector2? DemoAnchor(string key)
        {
            // Outside demo mode, or for a key not yet anchored this session, there is no answer.
            if (!game.demo || !anchors.TryGetValue(key, out var rect)) return null;
            return rect.center;
        }

        // ---- the rounded ✕: clicked now, drawn later on top of everything ---
        bool CloseButton(Rect r, string tip = "Cerrar (Esc)")
        {
            // The ✕ is stored in screen space so DrawCloses, which runs outside the group it was
            // laid out in, can map it back.
            var min = GUIUtility.GUIToScreenPoint(r.position);
            var max = GUIUtility.GUIToScreenPoint(new Vector2(r.xMax, r.yMax));
            var screenRect = new Rect(min, max - min);
            // A ✕ with either corner outside the current clip rect is neither queued nor
            // clickable, so a half-scrolled-away ✕ cannot be hit.
            if (closeClip.HasValue && (!closeClip.Value.Contains(min) || !closeClip.Value.Contains(max))) return false;
            var mouse = game.demo && demoMouse.HasValue ? demoMouseScreen : pointerScreen;
            // Each ✕ is queued together with its tooltip and also recorded in HUD units among the
            // UI rects.
            closes.Add((screenRect, tip));
            uiRects.Add(new Rect((min - hudScreenOrigin) / scale, screenRect.size / scale));
            var e = Event.current;
            // Only a left press inside the ✕ counts, and only while GUI.enabled is set; the event
            // is used so nothing underneath also gets it.
            if (e.type == EventType.MouseDown && e.button == 0 && screenRect.Contains(mouse) && GUI.enabled)
            {
                e.Use();
                return true;
            }
            return false;
        }

        void DrawCloses()
        {
            // The queue is drawn and cleared only on Repaint, after the rest of the HUD, so ✕s sit
            // on top of every window.
            if (Event.current.type != EventType.Repaint) return;
            foreach (var (screenRect, closeTip) in closes)
            {
                // Maps the stored screen rect back into the current GUI space for drawing and the
                // hover test.
                var min = GUIUtility.ScreenToGUIPoint(screenRect.position);
                var max = GUIUtility.ScreenToGUIPoint(new Vector2(screenRect.xMax, screenRect.yMax));
                var r = new Rect(min, max - min);
                DrawCloseX(r);
                if (r.Contains(HudMouse)) tip = closeTip;
            }
            // Each frame queues its own ✕s and its own badge again.
            closes.Clear();
            // A dock badge requested this frame is drawn after the ✕s and then dropped; it must be
            // requested again next frame to stay.
            if (dockBadgeRect.HasValue) Badge(dockBadgeRect.Value, dockBadgeCount, Good);
            dockBadgeRect = null;
        }

        void DrawCloseX(Rect r)
        {
            RoundDisc(r, Accent.Strawberry, false, false, true);
            float s = r.width * 0.62f;
            // The cross glyph takes 62% of the disc width; an "act_close" icon is used when no
            // "cross" icon exists.
            DrawIcon(new Rect(r.center.x - s * 0.5f, r.center.y - s * 0.5f, s, s), HasIcon("cross") ? "cross" : "act_close");
        }

        // ---- the decor/build tray and hints that keep clear of it ----------
        Rect ModeTray
        {
            get
            {
                var m = TrayMock;
                // The tray rect extends above the rim by 32 units scaled with the mock scale, so
                // the ears on top are inside it.
                float ears = 32f * EarScale(m.k);
                return new Rect(m.F(14f), m.o.y + m.F(522f) - ears, vw - m.F(28f), m.F(393f) + ears);
            }
        }

        /// <summary>
        /// The rim height without ears; ContentBottom uses it so content stops at the rim while the
        /// ears may overlap.
        /// </summary>
        float ModeTrayRimTop => TrayMock.o.y + TrayMock.F(522f);

        bool HasModeTray => game.Interaction.Mode == Mode.Decor || game.Interaction.Mode == Mode.Build;

        float ContentBottom => HasModeTray ? ModeTrayRimTop : DockTop;

        Rect PointerHintRect(Vector2 mouse, float w, float h)
        {
            // The hint sits DockGap down and right of the pointer, clamped to stay at least 8 px
            // inside the view on every side.
            var r = new Rect(Mathf.Clamp(mouse.x + DockGap, 8f, vw - w - 8f), Mathf.Clamp(mouse.y + DockGap, 8f, vh - h - 8f), w, h);
            // While a decor or build tray is up, a hint that would touch the tray, or a pointer
            // over the tray, moves the hint above it, but never above y = 8.
            if (HasModeTray && (ModeTray.Contains(mouse) || ModeTray.Overlaps(r)))
                r.y = Mathf.Max(8f, ModeTray.y - h - 8f);
            return r;
        }

        void PlacementHint()
        {
            if (Event.current.type != EventType.Repaint) return;
            if (hintFailure == null)
            {
                // The failure style is created lazily on first use and then reused each frame.
                hintFailure = new GUIStyle(tipStyle);
                hintFailure.normal.textColor = Palette.Hex("#a83e36");
            }
            string text = game.Interaction.HoverText;
            var style = game.Interaction.HoverFailure ? hintFailure : tipStyle;
            // Width fits the text but is kept between 100 and 380 px; height is the wrapped height
            // at that width, so long hints grow taller, not wider.
            float w = Mathf.Clamp(style.CalcSize(new GUIContent(text)).x, 100f, 380f);
            float h = style.CalcHeight(new GUIContent(text), w);
            var col = GUI.color;
            // Failure hints are also tinted reddish through GUI.color, which is restored right
            // after.
            if (game.Interaction.HoverFailure) GUI.color *= new Color(1f, 0.85f, 0.8f);
            GUI.Box(PointerHintRect(HudMouse, w, h), text, style);
            GUI.color = col;
        }

        // ---- why a station works slowly ------------------------------------
        void SlowWarning(Rect rect, ModuleInstance m, ItemInstance station, CatInstance cat)
        {
            // Without a cat at the station nothing is shown.
            if (cat == null) return;
            // Slow reasons are cached per station id and recomputed at most every 0.25 s instead
            // of every GUI event.
            if (!slowCache.TryGetValue(station.id, out var cached) || cached.Item1 <= Time.unscaledTime)
            {
                cached = (Time.unscaledTime + 0.25f, Crafting.SlowReasons(R, S, m, cat));
                slowCache[station.id] = cached;
            }
            // The default cause means no slowdown, so no icon, tooltip or anchor is produced.
            if (cached.Item2 == default(SlowCause)) return;
            DrawIcon(rect, "warning");
            // The cause value indexes the tips table built by MakeSlowTips.
            if (rect.Contains(HudMouse)) tip = SlowTips[(int)cached.Item2];
            Anchor("station.slow", rect);
        }

        static string[] MakeSlowTips()
        {
            // Sixteen entries cover every combination of four cause bits; index 0 is left null,
            // and SlowWarning returns before any lookup for the default cause.
            var tips = new string[16];
            for (int causes = 1; causes < tips.Length; causes++)
            {
                string s = "";
                // Each set bit adds its phrase, joined with " · ": causes = 5 (bits 1 and 4) gives
                // "Cansado · Faltan cosas en la sala".
                if ((causes & 1) != 0) s = "Cansado";
                if ((causes & 2) != 0) s += (s.Length > 0 ? " · " : "") + "Sucio";
                if ((causes & 4) != 0) s += (s.Length > 0 ? " · " : "") + "Faltan cosas en la sala";
                if ((causes & 8) != 0) s += (s.Length > 0 ? " · " : "") + "Casa sucia";
                tips[causes] = s;
            }
            return tips;
        }

        // ---- paper bubble tails --------------------------------------------
        static void PaperTriangle(Rect r, bool down = true)
        {
            // Like the other draw-only helpers it paints only on Repaint.
            if (Event.current.type != EventType.Repaint) return;
            // The triangle is drawn as 12 horizontal slices that narrow by 1/12 each: slice 6 is
            // half the full width. Each slice is 1 px taller than its share so no seam shows
            // between slices.
            for (int i = 0; i < 12; i++)
            {
                float w = r.width * (1f - i / 12f);
                float y = down ? r.y + i * r.height / 12f : r.yMax - (i + 1) * r.height / 12f;
                DrawSolid(new Rect(r.center.x - w * 0.5f, y, w, r.height / 12f + 1f), Ink);
                // A cream fill inset 3 px on each side covers the first nine slices while they are
                // wider than 6 px; the last slices stay ink and form the tip, so the tail has an
                // ink outline.
                if (w > 6f && i < 9)
                    DrawSolid(new Rect(r.center.x - w * 0.5f + 3f, y, w - 6f, r.height / 12f + 1f), Cream);
            }
        }

        void BubbleTail(Rect panel, Vector2 at)
        {
            if (Event.current.type != EventType.Repaint) return;
            // The tail's x is clamped to 16 px inside the panel edges, and it starts 3 px above
            // the panel bottom so it joins the panel's border.
            PaperTriangle(new Rect(Mathf.Clamp(at.x, panel.x + 16f, panel.xMax - 16f) - 12f, panel.yMax - 3f, DockLabelH, DockGap), true);
        }

        // ---- decor by room: shop tab and placement tray ---------------------
        int RoomTabCount => DecorRooms.Count(k => DecorOfRoom(k.Item1).Any());

        public void DemoDecorRoom(string room)
        {
            Window = HudWindow.Shop;
            // Tab 2 is the decor tab drawn by DecorShopTab.
            shopTab = 2;
            decorRoom = room;
        }

        public void DemoDecorCategory(string kind, string room = null)
        {
            decorCategory = kind;
            decorRoom = room;
            // Choosing a category also resets decorSurface to 0.
            decorSurface = 0;
        }

        static bool InRoom(ItemDef d, string room)
        {
            // A null room means every room; the "otros" room selects items with no room at all.
            if (room == null) return true;
            return room == "otros" ? d.room == null : d.room == room;
        }

        string FurnitureIcon(ItemDef d) => HasIcon(ItemIconId(d.id)) ? ItemIconId(d.id) : "roller";

        void RoomTabs(Rect r, float size)
        {
            float x = r.x;
            foreach (var (room, icon, fallback, caption) in DecorRooms)
            {
                // Rooms with nothing for sale get no tab, so the tab row has no gaps.
                if (!DecorOfRoom(room).Any()) continue;
                // The tab icon falls back to the room's fallback icon, then to "roller".
                if (RoundTab(new Rect(x, r.y, size, size), HasIcon(icon) ? icon : HasIcon(fallback) ? fallback : "roller",
                        caption, decorRoom == room, IconAccent(room ?? "todo")))
                {
                    decorRoom = room;
                    // Switching rooms resets both scroll positions so the new list starts at its
                    // beginning.
                    shopScroll = Vector2.zero;
                    decorTrayScroll = Vector2.zero;
                }
                x += size + 8f;
            }
        }

        IEnumerable<ItemDef> DecorOfRoom(string room) =>
            R.items.Where(i => i.kind == ItemKind.Decor && i.cookies > 0 && InRoom(i, room));

        bool FurnitureTile(Rect t, ItemDef def, bool on, bool frame = true, bool badge = true)
        {
            int owned = Bag.Count(S, def.id);
            // A tile is locked only when none are owned and the item cannot be afforded now;
            // owning one unlocks it for placing.
            bool locked = owned == 0 && !FurnitureAffordable(def);
            if (frame) PieceTile(t, on, locked);
            float pad = t.width * 0.09f;
            DrawIcon(new Rect(t.x + pad, t.y + pad, t.width - 2f * pad, t.height - 2f * pad), FurnitureIcon(def));
            float b = Mathf.Clamp(t.width * 0.24f, 20f, 34f);
            // The count badge is 24% of the tile width, kept within 20..34 px.
            if (owned > 0 && badge) NumberBadge(new Rect(t.xMax - b - 4f, t.y + 4f, b, b), owned);
            if (t.Contains(HudMouse)) tip = def.name + (locked ? " · Faltan cookies o materiales" : "");
            // An invisible button covering the whole tile reports the click, so the caller decides
            // what a click does.
            return GUI.Button(t, GUIContent.none, GUIStyle.none);
        }

        bool FurnitureAffordable(ItemDef def)
        {
            // Free-build mode makes every item affordable; otherwise cookies and every listed
            // material must each be covered.
            if (S.freeBuild) return true;
            if (S.cookies < def.cookies) return false;
            foreach (var kv in def.materials)
                if (Bag.Count(S, kv.Key) < kv.Value) return false;
            return true;
        }

        void DecorShopTab(Rect area)
        {
            float tab = 64f;
            // Tabs are 64 px with 8 px gaps: three tabs take 3 × 72 − 8 = 208 px, and the row is
            // centred when narrower than the area.
            float tabsWidth = RoomTabCount * (tab + 8f) - 8f;
            RoomTabs(new Rect(area.x + Mathf.Max(0f, (area.width - tabsWidth) * 0.5f), area.y, area.width, tab), tab);
            var list = DecorOfRoom(decorRoom).ToList();
            ShopGrid(new Rect(area.x, area.y + tab + 12f, area.width, area.height - tab - 12f), list.Count,
                (i, t) =>
                {
                    FurnitureTile(t, list[i], false, false, true);
                    // The tile is drawn without a frame; the returned price, tooltip and flag feed
                    // ShopGrid's price button.
                    return (list[i].cookies, "Comprar: " + list[i].name, true);
                },
                i => Toast(game.Backend.BuyItem(list[i].id, 1).message, FurnitureIcon(list[i])),
                false);
        }

        void DecorTray(Mock m)
        {
            var interaction = game.Interaction;
            // Categories are matched by the item kind's name; the room filter applies only to the
            // "Decor" category.
            var defs = R.items.Where(d => d.kind.ToString() == decorCategory && (decorCategory != "Decor" || InRoom(d, decorRoom))).ToList();
            float left = m.F(466f);
            float tile = m.F(128f);
            float step = m.F(140f);
            float chipH = m.F(38f);
            var strip = new Rect(left - m.F(10f), m.o.y + m.F(676f), vw - m.F(250f) - left + m.F(10f),
                m.F(10f) + tile + m.F(4f) + chipH + m.F(6f));
            Anchor("decor.tiles", strip);
            // Content width is the left padding plus one step per item; scroll is later clamped so
            // the last tile stops at the strip's right edge.
            float content = m.F(10f) + defs.Count * step;
            TouchScroll(strip, ref decorTrayScroll, true);
            if (strip.Contains(HudMouse) && Event.current.type == EventType.ScrollWheel)
            {
                // A vertical mouse wheel over the strip scrolls it sideways, and the event is used
                // so nothing behind it scrolls.
                decorTrayScroll.x += Event.current.delta.y * TailHalf;
                Event.current.Use();
            }
            decorTrayScroll.x = Mathf.Clamp(decorTrayScroll.x, 0f, Mathf.Max(0f, content - strip.width));
            // Inside the group, tile coordinates are relative to the strip and anything outside it
            // is clipped.
            GUI.BeginGroup(strip);
            for (int j = 0; j < defs.Count; j++)
            {
                var def = defs[j];
                var t = new Rect(m.F(10f) + j * step - decorTrayScroll.x, m.F(10f), tile, tile);
                // Tiles fully outside the strip are skipped, so only visible ones are drawn and
                // can be clicked.
                if (t.xMax < 0f || t.x > strip.width) continue;
                bool on = interaction.DecorDefId == def.id;
                if (on) GlowHalo(t, m.F(16f), m.k);
                // Clicking a tile sets it as the item to place; the glow marks the current choice.
                if (FurnitureTile(t, def, on, true, false)) interaction.DecorDefId = def.id;
                var chip = new Rect(t.x, t.yMax + m.F(4f), tile, chipH);
                int owned = Bag.Count(S, def.id);
                // Owned items show the bag count; unowned ones show a price, cookies first,
                // otherwise the first material's amount.
                if (owned > 0)
                {
                    PriceChip(chip, "bag", "×" + owned, 0, true);
                    if (chip.Contains(HudMouse)) tip = "En el bolso: " + owned;
                }
                else
                {
                    var cost = Costs.Item(def);
                    string icon = cost.cookies > 0 ? "cookie" : cost.materials.Count > 0 ? ItemIconId(cost.materials.Keys.First()) : null;
                    // With no cookie cost, no materials, or no icon for the chosen one, the chip
                    // is left empty.
                    if (icon != null && HasIcon(icon))
                        PriceChip(chip, icon, cost.cookies > 0 ? cost.cookies.ToString("N0", StationSpanish) : cost.materials.Values.First().ToString(), 0, true);
                }
            }
            GUI.EndGroup();
            if (content > strip.width)
                decorTrayScroll.x = KitScrollbar(new Rect(left, m.o.y + m.F(878f), strip.width - m.F(10f), m.F(16f)), decorTrayScroll.x, content, strip.width);
        }

        // --- drag a card/piece onto the hotbar or the farm -------------------
        // Drop targets: a hotbar slot, a feeder under the pointer, or a cat.
        public bool Dragging => dragging;

        // Pressing is recorded, not acted on — a press that never becomes a drag is a
        // tap, and the tap behaviour below (card stays, hotbar selects) is unchanged.
        void StartDrag(string key, int fromSlot)
        {
            // A press is only recorded here: no key or no pointer means no drag starts, and
            // dragging stays false until the pointer moves.
            if (string.IsNullOrEmpty(key)) return;
            var down = TouchInput.Present ? TouchInput.Pointer : null;
            if (down == null) return;
            dragKey = key; dragSlot = fromSlot; dragStart = down.Position; dragging = false;
        }

        void StepDrag()
        {
            if (dragKey == null) return;
            // A cancelled touch, or one that turned into a scroll, ends the drag doing nothing.
            if (TouchInput.Active)
            {
                bool scrolling = touchScrollArea.HasValue;
                // When a scroll area holds the touch and it has moved more than 12 px, the drag is
                // abandoned so scrolling wins.
                if (TouchInput.Cancelled || (scrolling && TouchInput.TapMoved > 12f)) { dragKey = null; dragSlot = -1; dragging = false; return; }
            }
            var p = TouchInput.Present ? TouchInput.Pointer : null;
            // If the pointer disappears the drag is dropped without any action.
            if (p == null) { dragKey = null; dragging = false; return; }
            var screen = p.Position;
            // 144 is 12 px squared: moving more than 12 px from the press turns it into a drag,
            // and it stays a drag until release.
            if (!dragging && (screen - dragStart).sqrMagnitude > 144f) dragging = true;
            if (p.Up)
            {
                // Releasing a real drag drops it; releasing a tap only clears the state, so taps
                // keep their own behaviour.
                if (dragging) Drop(screen);
                dragKey = null; dragSlot = -1; dragging = false; return;
            }
        }

        /// <summary>Only consumables and tools go on the bar.</summary>
        bool CanGoOnBar(string key) => R.Consumable(key) != null || Bag.TryParseTool(key, out _, out _);

        void Drop(Vector2 screen)
        {
            // Screen y grows upward, so it is flipped against the screen height, and both axes are
            // divided by scale into the HUD units of barSlots.
            var mouse = new Vector2(screen.x / scale, (Screen.height - screen.y) / scale);
            for (int index = 0; index < barSlots.Count; index++)
                if (barSlots[index].Contains(mouse))
                {
                    // Dropping a non-bar item on a slot shows a toast and stops; it does not fall
                    // through to the farm.
                    if (!CanGoOnBar(dragKey)) { Toast("En la barra van consumibles y herramientas"); return; }
                    // Dragging from one slot to another swaps them: moving slot 2 onto slot 5 puts
                    // slot 5's old key, or "" when the hotbar is shorter, into slot 2 first.
                    if (dragSlot >= 0 && dragSlot != index) game.Backend.SetHotbarSlot(dragSlot, S.hotbar.Count > index ? S.hotbar[index] : "");
                    game.Backend.SetHotbarSlot(index, dragKey);
                    Toast($"{Bag.Name(R, dragKey)} en la casilla {index + 1}");
                    return;
                }
            // The farm is live only with no window open.
            if (Window != HudWindow.None || game.Rig == null || game.Rig.Camera == null) return;
            // Rays go up to 600 units, hit every layer including triggers, and are sorted nearest
            // first because RaycastAll does not order its hits.
            var hits = Physics.RaycastAll(game.Rig.Camera.ScreenPointToRay(screen), 600f, ~0, QueryTriggerInteraction.Collide)
                .OrderBy(h => h.distance).ToArray();
            foreach (var hit in hits)
            {
                var item = hit.collider.GetComponent<ItemTag>();
                if (item == null) continue;
                PlotLogic.FindItemModule(S, item.itemId, out var feeder);
                // The nearest tagged item whose module has pantry capacity gets the fill; nearer
                // items without capacity are skipped.
                if (feeder != null && Pantry.CapacityOf(R, feeder) > 0)
                { Toast(game.Backend.FillFeeder(item.moduleId, item.itemId, dragKey).message); return; }
            }
            // No feeder under the drop: a tool can be handed to a cat. Feeding stays the
            // one thing you do with food; tools and consumables both go in your hands.
            var cat = hits.Select(h => h.collider.GetComponent<CatTag>()).FirstOrDefault(t => t != null);
            if (cat != null)
            {
                Profession profession = default;
                int level = 0;
                // Keys that parse as tools are equipped on the cat; any other key is used on it as
                // a consumable, and the backend's message is toasted either way.
                if (Bag.TryParseTool(dragKey, out profession, out level)) Toast(game.Backend.EquipTool(cat.catId, dragKey).message);
                else Toast(game.Backend.UseConsumable(dragKey, cat.catId).message);
            }
        }

        // The demo sets what its cursor carries and where.
        public void DemoCarry(string key, Vector2 at) { demoKey = key; demoAt = at; }

        /// <summary>Where the demo's carried item leaves from: its slot on the food bar, or the menu
        /// chip when the bar doesn't hold it.</summary>
        public Vector2 DemoSlotCentre(string key)
        {
            int slot = S.hotbar.IndexOf(key);
            // An item not on the bar, or one whose slot index has no slot rect, leaves from the
            // gear chip instead.
            return slot >= 0 && slot < barSlots.Count ? barSlots[slot].center : gearRect.center;
        }

        /// <summary>The dragged item under the pointer, or the demo's carried one where it is.</summary>
        void DrawDrag()
        {
            if (Event.current.type != EventType.Repaint) return;
            // A real drag takes precedence; otherwise the demo's carried key, if any, is drawn at
            // the demo's point.
            string key = dragging ? dragKey : demoKey;
            if (key == null) return;
            var at = dragging ? HudMouse : demoAt;
            // The icon is 72 px, centred on the pointer.
            DrawIcon(new Rect(at.x - 36f, at.y - 36f, 72f, 72f), ItemIconId(key));
        }
    }
}
