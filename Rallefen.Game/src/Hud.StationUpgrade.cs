/*
 * Draws the immediate-mode HUD for upgrading a station: a clickable level bubble above the
 * selected station in the world, and a window with two tabs. The window fits an 820×830 layout to
 * the screen through upgradeScale and upgradeOrigin, which the rectangles from UpgradeRect are
 * built from. It then shows either the investment tab or a scrollable ladder of all ten levels.
 * The investment tab holds stat gains, a cookie progress bar with an adjustable share, material
 * cards and the action button. Art is drawn first and an invisible GUI.Button is laid over it, so
 * drawing and clicks happen in the same pass. GUI.color, GUI.enabled and GUI.matrix are saved and
 * restored around every local change, and hovering sets the shared tip field.
 */
using System;
using System.Linq;
using Rallefen.Core;
using UnityEngine;
using UnityEngine.InputSystem.UI;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        // The station badge is the cavernous housing around the number. Its two legs
        // meet in the middle of its maximum width and descend to one shared apex; both
        // the number and the housing grow and bounce together after the level-up tap.
        private void StationLevelBadge(Rect r, int level, int fontSize, bool celebrate = false)
        {
            // pop is the time since badgePopAt, on the unscaled clock, so the bounce still plays
            // while the game is paused. Only a celebrating badge within PanelScale seconds of that
            // moment bounces.
            var pop = Time.unscaledTime - badgePopAt;
            // The scale follows half a sine wave from 1 up to 1.3 and back to 1; for example, at
            // pop = PanelScale / 2, sin(π/2) = 1 gives scale 1.3. Before badgePopAt, or after the
            // wave ends, the scale stays at 1.
            var scale = celebrate && pop >= 0 && pop < PanelScale ? 1 + 0.3f * Mathf.Sin(pop / PanelScale * Mathf.PI) : 1;
            // The rectangle is rebuilt around the same center, so the badge grows outward in every
            // direction instead of from its top-left corner.
            r = new Rect(r.center.x - r.width * scale / 2, r.center.y - r.height * scale / 2, r.width * scale, r.height * scale);
            UpgradeBox(new Rect(r.x, r.y, r.width, r.height * 0.78f), AccentColors[4], Ink);
            // An Ink triangle is drawn first and a narrower, shorter accent triangle is drawn over
            // it. The Ink strip left around the second one becomes the outline of the badge's
            // pointed base.
            UpgradeTriangle(new Rect(r.x + r.width * 0.1f, r.y + r.height * 0.7f, r.width * 0.8f, r.height * 0.3f), Ink);
            UpgradeTriangle(new Rect(r.x + r.width * 0.14f, r.y + r.height * 0.7f, r.width * 0.72f, r.height * 0.26f), AccentColors[4]);
            var textRect = new Rect(r.x, r.y - r.height * 0.05f, r.width, r.height * 0.82f);
            var style = KitLabel(fontSize, TitleFont, TextAnchor.MiddleCenter, true, true);
            var previous = GUI.color;
            GUI.color *= Ink;
            // The number is stamped at the four diagonal one-pixel offsets in Ink, and then once
            // in place with the restored color, which gives it a dark outline.
            for (var x = -1; x <= 1; x += 2)
                for (var y = -1; y <= 1; y += 2)
                    GUI.Label(new Rect(textRect.x + x, textRect.y + y, textRect.width, textRect.height), level.ToString(), style);
            GUI.color = previous;
            GUI.Label(textRect, level.ToString(), style);
        }

        private void SelectedStationLevelBubble(ItemInstance station)
        {
            // Both the main camera and the station's transform in the view can be absent, for
            // example while the view is being rebuilt; the bubble is simply skipped in that case.
            var camera = Camera.main;
            var transform = game.View.ItemTransform(station.id);
            if (camera == null || transform == null) return;
            // The anchor point sits 0.7 units above the station's item height h, so the bubble
            // floats above the model.
            var level = camera.WorldToScreenPoint(transform.position + Vector3.up * (R.Item(station.def).h + 0.7f));
            // A point with a depth of zero or less lies behind the camera, and its screen position
            // would be mirrored.
            if (level.z <= 0) return;
            var center = ToGui(level);
            // The bubble is 208×52 and centered on the projected point. It is clamped to stay 8 px
            // from the left edge and 220 px from the right edge, and vertically between 76 px and
            // the dock height from the bottom.
            var bubble = new Rect(Mathf.Clamp(center.x - 104f, 8f, vw - 220f), Mathf.Clamp(center.y - 50f, 76f, vh - DockS), 208f, 52f);
            // If the bubble's right edge would reach the rightmost 480 px of the screen, it is
            // hidden rather than drawn over that area.
            if (bubble.xMax > vw - 480f) return;
            uiRects.Add(bubble);
            UpgradeBox(bubble, Cream, Ink);
            StationLevelBadge(new Rect(bubble.x + 6f, bubble.y + 3f, 44f, 46f), station.level, 24);
            GUI.Label(new Rect(bubble.x + 58f, bubble.y, 146f, 52f), "Nv. " + station.level + " · Mejorar",
                KitLabel(18, TitleFont, TextAnchor.MiddleLeft, true, false));
            if (bubble.Contains(HudMouse)) tip = "Mejorar " + R.Item(station.def).name;
            Anchor("station.level", bubble);
            // The invisible button covers the whole bubble, so a click anywhere on it opens the
            // upgrade window for this station.
            if (GUI.Button(bubble, GUIContent.none, GUIStyle.none)) OpenStationUpgrade(station.id);
        }

        private void StationUpgradeWindow()
        {
            // If the station is missing, def is null, and def?.kind is then null, not Station.
            // Both a vanished station and a non-station item therefore close the window.
            PlotLogic.FindItemModule(S, upgradeStationId, out var station);
            var def = R.Item(station?.def);
            if (def?.kind != ItemKind.Station) { Window = HudWindow.None; return; }
            // The scale is the smallest of 1 and the width and height fits, so the panel shrinks
            // but never grows. For example, with vh = 720 the height fit is (720 − 96) / 830 ≈
            // 0.75.
            upgradeScale = Mathf.Min(1f, (vw - DockLabelH) / 820f, (vh - 96f) / 830f);
            // The panel is centered horizontally and vertically within the area below a 72 px top
            // margin. With vh = 720 and a scale of 0.75, the vertical slack is zero, so the origin
            // y is 72.
            upgradeOrigin = new Vector2((vw - 820f * upgradeScale) / 2f, 72f + (vh - 96f - 830f * upgradeScale) / 2f);
            var panel = WindowPanel(UpgradeRect(0, 0, 820, 830));
            // The inner accent panel is drawn only during Repaint; the other event types carry no
            // visual work.
            if (Event.current.type == EventType.Repaint)
            {
                GUI.DrawTexture(UpgradeRect(DockGap, 38, 784, 774), Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0,
                    AccentColors[2], 4 * upgradeScale, 26 * upgradeScale);
            }
            Anchor("station.upgrade", panel);
            // Closing returns immediately, so nothing after it is drawn or handled in the same
            // pass.
            if (CloseButton(UpgradeRect(742, 46, 54, 54), "Cerrar (Esc)")) { Window = HudWindow.None; return; }
            StationLevelBadge(UpgradeRect(52, 63, 90, 94), station.level, Mathf.RoundToInt(44 * upgradeScale), true);
            UpgradeLabel(UpgradeRect(164, 63, 560, 60), def.name, 44, TitleFont);
            UpgradeLabel(UpgradeRect(166, 123, 540, 36), StationProfession((Profession)def.profession), 26, BoldFont, AccentColors[3], TextAnchor.MiddleLeft);
            if (UpgradeTab(UpgradeRect(48, 184, 356, 54), upgradeTab == 0, "Mejora")) upgradeTab = 0;
            if (UpgradeTab(UpgradeRect(416, 184, 356, 54), upgradeTab == 1, "Niveles")) upgradeTab = 1;
            // Tab 0 shows investment, and any other value shows the level ladder.
            if (upgradeTab == 0) { StationInvestment(station, def); return; }
            StationLadder(station, def);
        }

        private bool UpgradeTab(Rect r, bool on, string text)
        {
            // The drawn box is the fallback for when KitFrame returns false for the tab frame.
            if (!KitFrame(r, on ? "ui_tab_on" : "ui_tab_off")) UpgradeBox(r, on ? Gold : Cream, Ink);
            UpgradeLabel(r, text, 26, TitleFont, null, TextAnchor.MiddleCenter);
            return GUI.Button(r, GUIContent.none, GUIStyle.none);
        }

        private void StationInvestment(ItemInstance station, ItemDef def)
        {
            // nextLevel is capped at 10, so a maxed station still looks up a valid cost and speed
            // for the comparison rows.
            var nextLevel = Math.Min(10, station.level + 1);
            var upgradeCost = StationLevels.Cost(R, nextLevel);
            var maxed = station.level >= 10;
            UpgradeBox(UpgradeRect(48, 254, 330, 250), Cream, AccentColors[4]);
            // The station's own item icon is used if it exists. Otherwise a profession icon is
            // chosen, and any other profession gets the map icon.
            var stationIcon = HasIcon("item_" + station.def)
                ? "item_" + station.def
                : def.profession == Profession.Worker ? "cookie"
                    : def.profession == Profession.Builder ? "hammer"
                    : def.profession == Profession.Cook ? "bowl"
                    : def.profession == Profession.Cleaner ? "broom" : "map";
            var demonstration = stationIcon;
            DrawIcon(UpgradeRect(77, 272, 272, 210), demonstration);
            // The sticker appears only when StationLevels.Look reports a different appearance for
            // the next level than for the current one.
            if (StationLevels.Look(nextLevel) != StationLevels.Look(station.level))
            {
                var sticker = UpgradeRect(38, 264, 246, 42);
                // The matrix is saved before rotating by −7 degrees and restored afterwards, so
                // only the sticker is tilted.
                var matrix = GUI.matrix;
                GUIUtility.RotateAroundPivot(-7, sticker.center);
                UpgradeBox(sticker, AccentColors[7], Ink);
                UpgradeLabel(sticker, "¡Nuevo aspecto!", 23, TitleFont, null, TextAnchor.MiddleCenter);
                GUI.matrix = matrix;
            }
            UpgradeLabel(UpgradeRect(396, 252, 374, 66), "Mejorar esta mesa hace que sus\ngatos trabajen más rápido.", 24, BoldFont, null, TextAnchor.MiddleCenter);
            var workingCat = Crafting.CatAt(S, station);
            if (workingCat != null)
            {
                var catRect = UpgradeRect(392, 328, 70, 70);
                RoundDisc(catRect, Accent.Cream, false, false, true);
                var definition = R.Cat(workingCat.def);
                // If there is no portrait for the cat's number, or no cat definition, the generic
                // cat icon is drawn instead.
                if (definition != null && catPortraits.TryGetValue(definition.number, out var portrait) && portrait != null)
                    GUI.DrawTexture(catRect, portrait);
                else DrawIcon(catRect, "cat");
                DrawIcon(catRect, "ui_avatar_ring");
                if (catRect.Contains(HudMouse)) tip = Collection.DisplayName(R, workingCat);
            }
            UpgradeGain(328f, "clock", Accent.Mint, "Velocidad", "×" + StationLevels.Speed(station.level).ToString("0.00", StationSpanish), "×" + StationLevels.Speed(nextLevel).ToString("0.00", StationSpanish));
            UpgradeGain(398f, "queue", Accent.Lilac, "Cola de trabajos", StationLevels.QueueSize(R, station.level).ToString(), StationLevels.QueueSize(R, nextLevel).ToString());
            if (def.profession == Profession.Worker)
            {
                var current = StationLevels.JarCapacity(R, S, station);
                // The next jar capacity is derived by rescaling the current one from the factor 1
                // + 0.1 × (level − 1) to the factor for the next level. For example, going from
                // level 3 to level 4 gives current × 1.3 / 1.2. At max level both factors match,
                // so the value stays unchanged.
                var upgraded = current * (1 + 0.1 * (nextLevel - 1)) / (1 + 0.1 * (station.level - 1));
                UpgradeGain(468f, "cookie", Accent.Butter, "Torre de galletas", StationNumber(current), StationNumber(upgraded));
            }
            // A maxed station shows a fixed summary and returns before any of the investment
            // controls are drawn.
            if (maxed)
            {
                UpgradeLabel(UpgradeRect(48, 576, 724, 60), "¡Nivel máximo!", 38, TitleFont, UpgradeGreen, TextAnchor.MiddleCenter);
                UpgradeLabel(UpgradeRect(58, 654, 704, DockToggle),
                    "Velocidad ×1,72 · " + StationLevels.QueueSize(R, station.level) + " trabajos en cola\n" +
                    (def.profession == Profession.Worker ? "Torre +90 % · Aspecto final" : "Aspecto final"),
                    26, BoldFont, null, TextAnchor.MiddleCenter);
                return;
            }
            // missing is the number of cookies still needed before materials can be spent, floored
            // at 0 once the investment is complete.
            var missing = Math.Max(0, upgradeCost.cookies - station.invested);
            // investmentChunk is kept between 0 and 3 by disabling − at 0 and + at 3, and it
            // indexes InvestmentShares.
            if (InvestmentStep(UpgradeRect(48, 534, 62, 62), "−", investmentChunk > 0)) investmentChunk--;
            if (InvestmentStep(UpgradeRect(710, 534, 62, 62), "+", investmentChunk < 3)) investmentChunk++;
            // The amount is the chosen share of what is missing, rounded up and capped at missing.
            // For example, missing 1000 with a share of 0.25 gives 250.
            var amount = Math.Min(missing, Math.Ceiling(missing * InvestmentShares[investmentChunk]));
            var track = UpgradeRect(120, 542, 580, 48);
            UpgradeBox(track, Ink);
            KitFrame(track, "ui_status_track");
            // Progress is clamped to 0–1 so that over-investment never draws the fill past the
            // track.
            var progress = Mathf.Clamp01((float)(station.invested / upgradeCost.cookies));
            if (progress > 0) UpgradeBox(new Rect(track.x + 4 * upgradeScale, track.y + 4 * upgradeScale, (track.width - 8 * upgradeScale) * progress, track.height - 8 * upgradeScale), AccentColors[2]);
            var progressText = StationNumber(station.invested) + " / " + StationNumber(upgradeCost.cookies);
            UpgradeLabel(track, progressText, 26, TitleFont, Cream, TextAnchor.MiddleCenter);
            // The group clips to the filled width, so the Ink copy of the text shows only over the
            // fill. The Cream copy stays visible over the empty part.
            if (progress > 0)
            {
                GUI.BeginGroup(new Rect(track.x, track.y, track.width * progress, track.height));
                UpgradeLabel(new Rect(0, 0, track.width, track.height), progressText, 26, TitleFont, Ink, TextAnchor.MiddleCenter);
                GUI.EndGroup();
            }
            UpgradeLabel(UpgradeRect(48, 592, 724, 28), "Invierte para subir a Nv. " + nextLevel + " · " + (InvestmentShares[investmentChunk] * 100) + " % de lo que falta", 22, BoldFont, null, TextAnchor.MiddleCenter);
            Anchor("station.investment", track);
            // Exactly three cards are drawn, whatever the number of materials. A card with no
            // material stays blank Cream, and materials past the third are not shown.
            var sortedMaterials = upgradeCost.materials.ToList();
            for (var i = 0; i < 3; i++)
            {
                var cardX = 245 + i * 116;
                var cardFrame = UpgradeRect(cardX, 628, 98, 98);
                // A card counts as met when the bag holds at least the required amount of that
                // material, and it then takes the accent 2 color instead of accent 7.
                var met = i < sortedMaterials.Count && Bag.Count(S, sortedMaterials[i].Key) >= sortedMaterials[i].Value;
                KitFrame(cardFrame, "ui_slot");
                var card = new Rect(cardFrame.x + 4 * upgradeScale, cardFrame.y + 4 * upgradeScale, cardFrame.width - 8 * upgradeScale, cardFrame.height - 8 * upgradeScale);
                UpgradeBox(card, i >= sortedMaterials.Count ? Cream : AccentColors[met ? 2 : 7], Ink, 2);
                if (i < sortedMaterials.Count)
                {
                    var material = sortedMaterials[i];
                    DrawIcon(UpgradeRect(cardX + 20, 633, 58, 58), ItemIconId(material.Key));
                    UpgradeLabel(UpgradeRect(cardX + 4, 689, 90, 32), Bag.Count(S, material.Key) + "/" + material.Value, 24, TitleFont, met ? Ink : Bad, TextAnchor.MiddleCenter);
                    if (cardFrame.Contains(HudMouse)) tip = MaterialSource(material.Key);
                }
            }
            // Once no cookies are missing, the button switches from investing to the real upgrade,
            // and StationLevels.CanUpgrade replaces CanInvest as the check.
            var canUpgrade = missing <= 0;
            var check = canUpgrade ? StationLevels.CanUpgrade(R, S, station) : StationLevels.CanInvest(R, S, station, amount);
            var buttonRect = UpgradeRect(160, 734, 500, 76);
            // When the check fails, its reason becomes the hover text in place of the action
            // description.
            var message = check.ok ? (canUpgrade ? "Consume los materiales y sube un nivel" : "Invierte " + StationNumber(amount) + " galletas") : check.reason;
            if (InvestmentButton(buttonRect, canUpgrade ? "¡Mejorar a Nv. " + nextLevel + "!" : "Invertir", canUpgrade ? null : StationNumber(amount), canUpgrade, check.ok, message))
            {
                // The upgrade path returns because the station's level, and with it this layout,
                // changes during this pass.
                if (canUpgrade) { UpgradeSelectedStation(); return; }
                Toast(game.Backend.InvestStation(station.id, amount).message);
            }
        }

        private void UpgradeGain(float y, string icon, Accent accent, string label, string current, string next)
        {
            // The two values are compared as displayed strings, so a change too small to show
            // after formatting counts as unchanged.
            var changed = current != next;
            var restore = GUI.color;
            // An unchanged row is drawn at half alpha and gets no upgrade arrow icon; the color is
            // restored at the end either way.
            if (!changed) GUI.color *= new Color(1, 1, 1, 0.5f);
            var marker = UpgradeRect(470, y + 5, 56, 56);
            RoundDisc(marker, accent, false, false, true);
            DrawIcon(UpgradeRect(480, y + 15, 36, 36), icon);
            UpgradeLabel(UpgradeRect(538, y, 240, 26), label, 22);
            UpgradeLabel(UpgradeRect(538, y + 26, 86, 38), current, 26, TitleFont);
            UpgradeTriangle(UpgradeRect(630, y + TailHalf, 14, 18), UpgradeGreen, true);
            UpgradeLabel(UpgradeRect(655, y + DockLabelH, 112, 42), next, 30, TitleFont, UpgradeGreen);
            if (changed) DrawIcon(UpgradeRect(752, y + 6, DockGap, DockGap), "upgrade", UpgradeGreen);
            GUI.color = restore;
        }

        private bool InvestmentStep(Rect r, string symbol, bool enabled)
        {
            RoundDisc(r, Accent.Mint, false, false, enabled);
            UpgradeLabel(r, symbol, 38, TitleFont, null, TextAnchor.MiddleCenter);
            if (r.Contains(HudMouse)) tip = symbol == "+" ? "Invertir una parte mayor" : "Invertir una parte menor";
            // GUI.enabled is switched only around the button, so a disabled step ignores clicks
            // but everything drawn later keeps the caller's state.
            var wasEnabled = GUI.enabled;
            GUI.enabled = enabled;
            var clicked = GUI.Button(r, GUIContent.none, GUIStyle.none);
            GUI.enabled = wasEnabled;
            return clicked;
        }

        private bool InvestmentButton(Rect r, string text, string amount, bool full, bool enabled, string tooltip)
        {
            var restore = GUI.color;
            if (!enabled) GUI.color *= new Color(1, 1, 1, 0.5f);
            // The full-upgrade button is always a green box. The invest button uses the primary
            // kit frame, or a Gold box when KitFrame returns false.
            if (full) UpgradeBox(r, UpgradeGreen, Ink, 3);
            else if (!KitFrame(r, "ui_button_primary"))
                UpgradeBox(r, Gold, Ink);
            // With an amount, a cookie icon fills the left square and the label and amount are
            // stacked on the right. Without one, the text is centered over the whole button.
            if (amount != null)
            {
                DrawIcon(new Rect(r.x + r.height * 0.4f, r.y + r.height * 0.16f, r.height * 0.68f, r.height * 0.68f), "cookie");
                UpgradeLabel(new Rect(r.x + r.height, r.y, r.width - r.height * 1.3f, r.height * 0.5f), text, 28, TitleFont, null, TextAnchor.MiddleCenter);
                UpgradeLabel(new Rect(r.x + r.height, r.y + r.height * 0.43f, r.width - r.height * 1.3f, r.height * 0.57f), amount, 30, TitleFont, null, TextAnchor.MiddleCenter);
            }
            else
                UpgradeLabel(r, text, 28, TitleFont, full ? Cream : null, TextAnchor.MiddleCenter);
            // The color is restored before the button is issued, so the half-alpha dimming applies
            // only to the drawn art.
            GUI.color = restore;
            if (r.Contains(HudMouse)) tip = tooltip;
            Anchor("station.upgrade.action", r);
            var wasEnabled = GUI.enabled;
            GUI.enabled = enabled;
            var clicked = GUI.Button(r, GUIContent.none, GUIStyle.none);
            GUI.enabled = wasEnabled;
            return clicked;
        }

        private string MaterialSource(string key)
        {
            // The first recipe whose output is the key decides where it is made. The station name
            // comes from a station item with the recipe's profession, or from the profession label
            // if none exists.
            var recipe = R.recipes.FirstOrDefault(rc => rc.output == key);
            if (recipe != null)
            {
                var station = R.items.FirstOrDefault(i => i.kind == ItemKind.Station && i.profession == recipe.station);
                return Bag.Name(R, key) + "\nSe fabrica en: " + (station?.name ?? LocalBackend.ProfessionLabel(recipe.station)) + " · " + recipe.name;
            }
            // A material with no recipe lists every expedition area whose resources contain it. If
            // no area does, the list after the colon is empty.
            var areas = R.expeditions.areas.Where(a => a.resources.Contains(key)).Select(a => a.name).ToList();
            return Bag.Name(R, key) + "\nExpediciones: " + string.Join(", ", areas);
        }

        private void StationLadder(ItemInstance station, ItemDef def)
        {
            UpgradeLabel(UpgradeRect(48, 248, 724, 40), "Cada nivel mejora esta mesa. Invierte galletas y reúne materiales.", 22, null, null, TextAnchor.MiddleCenter);
            var viewport = UpgradeRect(48, 300, 724, 480);
            // The content is 1000 design units tall, which fits ten rows of 100 each.
            levelScroll = BeginTouchScrollView(viewport, levelScroll, new Rect(0, 0, 702 * upgradeScale, 1000 * upgradeScale));
            // upgradeOrigin is zeroed while inside the scroll view, so that UpgradeRect places
            // rows in content coordinates. It is restored before EndScrollView so that later
            // rectangles are placed on the window again.
            var outerOrigin = upgradeOrigin; upgradeOrigin = Vector2.zero;
            for (var level = 1; level <= 10; level++)
            {
                // Each row is 100 units tall; for example, level 5 starts at y = 400.
                var y = (level - 1) * 100f;
                // The current level is highlighted with a thicker accent 2 border, and the other
                // levels get a thin accent 4 border.
                UpgradeBox(UpgradeRect(4, y + 4, 690, 90), Cream, level == station.level ? AccentColors[2] : AccentColors[4], level == station.level ? 4 : 1);
                StationLevelBadge(UpgradeRect(16, y + 14, 54, 60), level, Mathf.RoundToInt(26 * upgradeScale));
                var effect = "×" + StationLevels.Speed(level).ToString("0.00", StationSpanish) + " velocidad";
                if (level == 4 || level == 8) effect += " · +1 cola";
                if (level == 4 || level == 7) effect += " · Nuevo aspecto";
                if (def.profession == Profession.Worker && level > 1) effect += " · Torre +10 %";
                UpgradeLabel(UpgradeRect(82, y + 10, 570, 32), effect, 18, TitleFont);
                var cost = StationLevels.Cost(R, level);
                // A level without a cost is treated as the starting level and shows only its queue
                // size.
                if (cost == null) UpgradeLabel(UpgradeRect(82, y + 46, 450, 30), "Nivel inicial · " + StationLevels.QueueSize(R, level) + " trabajos en cola", 18);
                else
                {
                    DrawIcon(UpgradeRect(82, y + 48, 28, 28), "cookie");
                    UpgradeLabel(UpgradeRect(116, y + 46, 110, 32), StationNumber(cost.cookies), 21, TitleFont);
                    var materialIndex = 0;
                    foreach (var material in cost.materials)
                    {
                        // Material entries step 108 units to the right for each material, in the
                        // order the cost enumerates them.
                        var cardX = 246 + materialIndex++ * 108;
                        var card = UpgradeRect(cardX, y + 45, 36, 36);
                        DrawIcon(card, ItemIconId(material.Key));
                        UpgradeLabel(UpgradeRect(cardX + 40, y + 46, 54, 32), "×" + material.Value, 21, TitleFont);
                        if (card.Contains(HudMouse)) tip = MaterialSource(material.Key);
                    }
                }
                // Every level below the current one gets a check stamp, or the text "Listo" when
                // that icon is missing.
                if (level < station.level)
                {
                    var check = UpgradeRect(637, y + 42, 42, 42);
                    if (HasIcon("ui_check_stamp")) DrawIcon(check, "ui_check_stamp");
                    else UpgradeLabel(check, "Listo", 16, null, UpgradeGreen);
                }
            }
            upgradeOrigin = outerOrigin;
            GUI.EndScrollView();
        }

        /// <summary>
        /// Below one hour the value is shown in minutes and below one minute in seconds, both
        /// rounded up. For example, 0.5 gives 30 min, 0.01 gives 36 s, and 1.5 gives 1.5 h.
        /// </summary>
        private static string Hours(double h) => h >= 1 ? h.ToString("0.#") + " h" : h >= 1.0 / 60 ? Mathf.CeilToInt((float)(h * 60)) + " min" : Mathf.CeilToInt((float)(h * 3600)) + " s";

        /// <summary>
        /// Gives a fixed Spanish description of the main and secondary uses for each profession.
        /// Any profession not listed falls to the expedition text.
        /// </summary>
        private static string MainUse(Profession p) => p switch
        {
            Profession.Worker => "Principal: produce galletas que se apilan en la mesa. Secundario: mapas y planos (mientras fabrica no produce cookies).",
            Profession.Builder => "Principal: construye los módulos en obra. Secundario: piezas, muebles y herramientas con plano.",
            Profession.Cook => "Principal: comida y bebida con buff. Secundario: platos grandes para encargos y la casa.",
            Profession.Cleaner => "Principal: limpia la casa y gana cookies. Secundario: recicla los desechos que trae el explorador.",
            _ => "Principal: expediciones por recursos. Secundario: equipo de viaje.",
        };
    }
}
