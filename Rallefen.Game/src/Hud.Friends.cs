/*
 * Draws the friends side of the HUD: a card per friend with visit, gift, help and sabotage discs,
 * the player's own "ask for help" list, a scrolling feed parsed from social log strings, the
 * sabotage card-flip window, the top banners, and helpers for the station-upgrade window. Each
 * action calls game.Backend and toasts the returned OpResult message. Friends.CanGift, CanHelp and
 * CanSabotage decide whether a disc is enabled, and their reason is added to its tooltip. Hovering
 * writes the shared tip field, so the last hovered rectangle in a frame wins. Positions are
 * mock-sheet coordinates, scaled by m.k through Sub or through m.R and m.F.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Rallefen.Core;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        /// <summary>
        /// Lays out one friend card in mock coordinates relative to r. The house picture, name,
        /// status dot and level badge sit above a row of four 100-unit discs at y 173: visit, gift,
        /// help and sabotage.
        /// </summary>
        void FriendCard(Rect r, FriendState f, Mock m)
        {
            // Every Sub call and stroke width below is multiplied by this mock scale, so the card
            // keeps its proportions at any panel size.
            float s = m.k;
            MockBox(r, CardCream, Ink, 2.5f * s, 16f * s);
            FriendAvatar(Sub(r, s, 15, 13, 136, 136), f.name);
            Rect levelRect = Sub(r, s, 17, 108, 48, 50);
            StationLevelBadge(levelRect, f.level, m.Font(22), false);
            if (levelRect.Contains(HudMouse)) tip = "Nivel " + f.level;
            // Per-friend house picture.
            string scene = "house_" + (char)('a' + (int)(FriendPictureIndex(f.id) % 6));
            // The scene id built above uses FriendPictureIndex modulo 6, so a friend always gets
            // one of six pictures, 'a' to 'f'. For example, index 8 gives 8 % 6 = 2, which is
            // "house_c".
            DrawIcon(Sub(r, s, 235, 19, 175, 131), RedesignIcon(scene, "house"));
            Rect nameR = Sub(r, s, 158, 32, 74, 44);
            // FitText gives back a font size (Item1) and the string to draw (Item2) that fit
            // nameR's width. The smaller size bound never goes below 12.
            var fit = FitText(f.name, BoldFont, m.Font(DockLabelH), Mathf.Max(12, m.Font(15)), nameR.width);
            CentredText(nameR, fit.Item2, KitLabel(fit.Item1, BoldFont, TextAnchor.MiddleLeft));
            if (nameR.Contains(HudMouse)) tip = f.name;
            Rect statusR = Sub(r, s, 163, 80, 23, 23);
            // An awaySince of -1 means online and shows the Good colour; any other value shows
            // grey. A radius of half the height turns the square into a circle.
            MockBox(statusR, f.awaySince == -1 ? Good : Palette.Hex("#a29aa5"), Ink, 1.5f * s, statusR.height * 0.5f);
            if (statusR.Contains(HudMouse)) tip = f.awaySince == -1 ? "En línea" : "Fuera";

            // The visit disc is always enabled and needs no check.
            if (BigDisc(Sub(r, s, 11, 173, 100, 100), Accent.Sky, "house", 0.6f, "Visitar su casa", true, 0f, PanelScale))
                game.Visit(f.id);

            // Gift: the cookie icon with the amount beside it.
            Check gift = Friends.CanGift(R, S, f, R.social.giftMaxCookies);
            // The reason from a failed check is added after a middle dot, so a disabled disc still
            // explains itself on hover.
            string giftTip = "Regalar " + R.social.giftMaxCookies + " cookies" + (gift.ok ? "" : " · " + gift.reason);
            Rect giftR = Sub(r, s, 113, 173, 100, 100);
            // The disc is enabled only when gift.ok. A gift always sends exactly giftMaxCookies.
            if (BigDisc(giftR, Accent.Mint, "gift", 0.42f, giftTip, gift.ok, giftR.height * 0.16f, PanelScale))
                Toast(game.Backend.GiftFriend(f.id, R.social.giftMaxCookies).message);
            // The cookie sits in the lower-left of the disc, 30% of its width, and the amount is
            // drawn to its right. Both are dimmed when the gift is not allowed.
            Rect giftIcon = new Rect(giftR.x + giftR.width * 0.17f, giftR.y + giftR.height * 0.56f, giftR.width * 0.3f, giftR.width * 0.3f);
            DrawIcon(giftIcon, "cookie", gift.ok ? (Color?)null : new Color(1, 1, 1, 0.5f));
            CentredText(new Rect(giftR.x + giftR.width * 0.48f, giftR.y + giftR.height * 0.55f, giftR.width * 0.42f, giftR.height * 0.32f), R.social.giftMaxCookies.ToString(), KitLabel(m.Font(24), BoldFont, TextAnchor.MiddleLeft, gift.ok));

            // Help: the friend's request, else the biggest sack, only if the player has it.
            string pick = f.helpRequest != null && Bag.Count(S, f.helpRequest) > 0 ? f.helpRequest
                : S.inventory.Where(kv => kv.Value > 0 && R.Material(kv.Key) != null).OrderByDescending(kv => kv.Value).Select(kv => kv.Key).FirstOrDefault();
            // When the request can't be filled, pick is the material with the largest stack. Ties
            // keep inventory order. The amount is capped by helpMaxItems and by what the player
            // holds: with a cap of 5 and 3 planks held, want is 3. With nothing to give, want is
            // 0.
            int want = pick == null ? 0 : Mathf.Min(R.social.helpMaxItems, Bag.Count(S, pick));
            // With nothing to give, the check fails locally and Friends.CanHelp is not called.
            Check help = pick == null ? Check.Fail("Nada que dar") : Friends.CanHelp(R, S, f, pick, want);
            string helpTip = pick != null ? "Ayudar con " + want + " " + Bag.Name(R, pick) : "Ayudar";
            if (!help.ok) helpTip += " · " + help.reason;
            Rect helpR = Sub(r, s, 215, 173, 100, 100);
            // With no pick the disc still needs an icon, so it shows the plank icon.
            if (BigDisc(helpR, Accent.Butter, RedesignIcon(ItemIconId(pick ?? "plank"), "sack"), 0.52f, helpTip, help.ok, helpR.height * 0.1f, PanelScale))
                Toast(game.Backend.HelpFriend(f.id, pick, want).message);
            // Shows "x0" when nothing can be given.
            CentredText(new Rect(helpR.x, helpR.y + helpR.height * 0.64f, helpR.width, helpR.height * 0.26f), "x" + want, KitLabel(m.Font(22), BoldFont, TextAnchor.MiddleCenter, help.ok));

            Check sab = Friends.CanSabotage(R, S, f);
            // A non-null value means the friend is protected. The tooltip then shows the
            // protection time and shield instead of the sabotage price.
            string protectedUntil = FriendProtection(f);
            string sabTip = protectedUntil != null ? "Protegido: " + protectedUntil + " · " + Friends.Shield(R, S, f)
                : "Sabotear (" + R.social.sabotageCookies + " cookies)" + (sab.ok ? "" : " · " + sab.reason);
            Rect sabR = Sub(r, s, 317, 173, 100, 100);
            string shieldIconId = RedesignIcon("icon_mafia_shield", RedesignIcon("mafia", "lock"));
            // A protected friend's disc is drawn at a fixed 0.8 scale, which leaves room for the
            // badge below it.
            if (BigDisc(sabR, Accent.Strawberry, shieldIconId, 0.64f, sabTip, sab.ok, 0f, protectedUntil != null ? 0.8f : PanelScale))
            {
                OpResult op = game.Backend.StartSabotage(f.id);
                Toast(op.message);
                // The sabotage window opens only when the backend accepts. SabotageWindow then
                // reads S.sabotage and closes itself if that is null.
                if (op.ok) Window = HudWindow.Sabotage;
            }
            if (protectedUntil != null)
            {
                // Only a live protection shows the badge under the sabotage disc.
                Rect shieldBadge = Sub(r, s, 307, 261, 120, 39);
                MockBox(shieldBadge, Cream, AccentColors[7], 2.5f*s, shieldBadge.height*0.5f);
                PillContent(shieldBadge, RedesignIcon("icon_hourglass", "clock"), protectedUntil, KitLabel(m.Font(21), BoldFont, TextAnchor.MiddleLeft), m.F(DockLabelH), m.F(4));
            }
            // The hover area is widened 10 units on each side and 34 below, so hovering the
            // protection badge also shows the sabotage tooltip.
            if (new Rect(sabR.x - m.F(10), sabR.y, sabR.width + m.F(20), sabR.height + m.F(34)).Contains(HudMouse)) tip = sabTip;
        }

        // Friends request help on their own cards; here the player's notes on YOUR board.
        void FriendRequests(Mock m)
        {
            CentredText(m.R(1088, 121, 400, 50), "Pedir ayuda", KitLabel(m.Font(38), TitleFont, TextAnchor.MiddleLeft));
            // Lists up to four distinct items that the player's orders need and the player has
            // none of. If there are none, it falls back to three fixed materials so the list is
            // never empty.
            List<string> needs = S.orders.SelectMany(o => o.lines).Select(l => l.item).Where(k => Bag.Count(S, k) == 0).Distinct().Take(4).ToList();
            if (needs.Count == 0) needs = new List<string> { "plank", "brick", "beam" };
            int n = needs.Count;
            // Rows share 312 units with 13-unit gaps, capped at 145 each. With n=4 a row is
            // (312-39)/4 = 68.25, with n=3 about 95.3, and with n=1 it is capped at 145. The rows
            // end before the divider at 505.
            float rowH = Mathf.Min(145, (312f - 13f * (n - 1)) / Mathf.Max(1, n));
            // Only one request can be pending. While S.helpRequest is set, every button is
            // disabled and the tooltip names the item being waited for.
            bool idle = S.helpRequest == null;
            for (int i = 0; i < n; i++)
            {
                string item = needs[i];
                float y = 185 + i * (rowH + 13);
                Rect row = m.R(1083, y, 412, rowH);
                MockBox(row, CardCream, new Color(Ink.r, Ink.g, Ink.b, 0.35f), m.F(2), m.F(16));
                float iconSize = rowH - 12;
                float iconW = Mathf.Min(193, iconSize * 1.48f);
                DrawIcon(m.R(1087, y + 6, iconW, iconSize), RedesignIcon(ItemIconId(item), "sack"));
                // The button is at most 112 units and 14 less than the row height. It sits 10
                // units from the right edge, and the name label stops 6 units before it.
                float btnS = Mathf.Min(112, rowH - 14);
                Rect btn = m.R(1495 - btnS - 10, y + (rowH - btnS) * 0.5f, btnS, btnS);
                float labelX = 1087 + iconW + 6;
                GUI.Label(m.R(labelX, y, 1495 - btnS - 16 - labelX, rowH), Bag.Name(R, item), WrapLabel(m.Font(rowH >= 120 ? 23 : 19), BoldFont, TextAnchor.MiddleLeft));
                string tipText = idle ? "Pedir " + Bag.Name(R, item) : "Esperando: " + Bag.Name(R, S.helpRequest);
                if (BigDisc(btn, Accent.Mint, "paw", 0.42f, tipText, idle, btn.height*0.13f, PanelScale))
                { helpItem = item; Toast(game.Backend.AskHelp(item).message); }
                // The label font scales with the button, at btnS/112 of size 21, and never goes
                // below 11.
                CentredText(new Rect(btn.x, btn.y + btn.height*0.6f, btn.width, btn.height*0.24f), "Pedir", KitLabel(Mathf.Max(11, Mathf.RoundToInt(m.Font(21) * btnS / 112f)), BoldFont, TextAnchor.MiddleCenter, idle));
                if (row.Contains(HudMouse)) tip = tipText;
            }
            DrawSolid(m.R(1083, 505, 412, 2), DividerTan);
        }

        // Splits a social log entry into sender, icon and short text.
        (string from, string icon, string text) FriendEvent(string entry)
        {
            // The longest friend name that prefixes the entry wins, so a friend named "X Y" is
            // matched before a friend named "X". If no name matches, the first word is taken as
            // the sender.
            string from = S.friends.Where(f => !string.IsNullOrEmpty(f.name) && entry.StartsWith(f.name + " ", StringComparison.Ordinal))
                .OrderByDescending(f => f.name.Length).FirstOrDefault()?.name ?? entry.Split(' ')[0];
            // If the sender plus a space isn't a prefix, which happens when the entry has no
            // space, the whole entry is kept as the text.
            string text = entry.StartsWith(from + " ", StringComparison.Ordinal) ? entry.Substring(from.Length + 1) : entry;
            // This is the first run of digits, or an empty string when there is none, which gives
            // a bare "+".
            string num = Regex.Match(text, @"\d+").Value;
            // Keywords are checked in order and the first one found decides the icon and short
            // text.
            if (text.Contains("visitó")) return (from, "house", "visitó tu casa");
            if (text.Contains("regaló")) return (from, "gift", "+" + num);
            if (text.Contains("ayudó")) return (from, FriendEventItem(text), "+" + num);
            if (text.Contains("compró")) return (from, FriendEventItem(text), "compró " + num);
            if (text.Contains("me gusta")) return (from, RedesignIcon("heart", "pet"), "+1");
            // Any other entry keeps its text, and anything over 38 characters is cut to 35 plus an
            // ellipsis.
            return (from, "paw", text.Length > 38 ? text.Substring(0, 35) + "…" : text);
        }

        string FriendEventItem(string text)
        {
            // Searches the material, item and consumable names in that order, ignoring case, and
            // the longest name found in the text wins. If nothing matches, FirstOrDefault returns
            // the default tuple, whose id is null, so the plank icon is used.
            string itemId = R.materials.Select(d => (d.id, d.name))
                .Concat(R.items.Select(d => (d.id, d.name)))
                .Concat(R.consumables.Select(d => (d.id, d.name)))
                .Where(d => !string.IsNullOrEmpty(d.name) && text.IndexOf(d.name, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderByDescending(d => d.name.Length).FirstOrDefault().id;
            return RedesignIcon(ItemIconId(itemId ?? "plank"), "sack");
        }

        void FriendFeed(Mock m)
        {
            CentredText(m.R(1088, 508, 400, 50), "Novedades", KitLabel(m.Font(38), TitleFont, TextAnchor.MiddleLeft));
            Rect feed = m.R(1083, 560, 412, 280);
            uiRects.Add(feed);
            // Only the first eight log entries are shown.
            int rows = Mathf.Min(8, S.socialLog.Count);
            // Rows step 71 units but boxes are 64 high, which leaves a 7-unit gap.
            float rowH = m.F(71);
            float contentH = rows * rowH;
            if (feed.Contains(HudMouse) && Event.current.type == EventType.ScrollWheel)
            {
                // The wheel moves 30 units per delta step. Use() consumes the event so nothing
                // else scrolls on the same wheel turn.
                friendsScroll.y += Event.current.delta.y * 30f;
                Event.current.Use();
            }
            // The offset is clamped to the range from 0 to content height minus view height, and
            // it stays at 0 while all rows fit.
            friendsScroll.y = Mathf.Clamp(friendsScroll.y, 0, Mathf.Max(0, contentH - feed.height));
            friendsScroll = BeginTouchScrollView(feed, friendsScroll, new Rect(0, 0, feed.width, Mathf.Max(feed.height, contentH)), GUIStyle.none, GUIStyle.none);
            for (int i = 0; i < rows; i++)
            {
                Rect row = new Rect(0, i * rowH, feed.width, m.F(64));
                // Row tints cycle through FeedAccents, blended 45% toward cream.
                MockBox(row, Color.Lerp(Cream, AccentColors[(int)FeedAccents[i % FeedAccents.Length]], 0.45f), default, 0, m.F(18));
                var (from, icon, text) = FriendEvent(S.socialLog[i]);
                FriendAvatar(Sub(row, m.k, 17, 2, 60, 60), from);
                DrawIcon(Sub(row, m.k, 110, 4, 56, 56), icon);
                CentredText(Sub(row, m.k, 184, 0, 222, 64), text, KitLabel(m.Font(21), BoldFont, TextAnchor.MiddleLeft));
                // The tooltip shows the full raw entry, because the row text may be shortened.
                if (row.Contains(HudMouse)) tip = S.socialLog[i];
            }
            GUI.EndScrollView();
        }

        // Sabotage: five face-down cards; the player flips one.
        void SabotageWindow(Rect r)
        {
            var s = S.sabotage;
            // If the sabotage state has gone, the window closes itself.
            if (s == null) { Window = HudWindow.None; return; }
            FriendState who = Friends.Friend(S, s.friendId);
            // If the friend isn't found, who?.name is null and the name is left blank.
            GUI.Label(new Rect(r.x, r.y, r.width, 26), "Sabotaje a " + who?.name + ": la mafia reparte 5 cartas. Da vuelta una.", bold);
            GUI.Label(new Rect(r.x, r.y + 28, r.width, 22), "3 de ataque (suciedad, apagón o robo) · 1 perdedora (la mafia te sabotea a ti) · 1 de defensa (2 guardias cuidan tu casa)", small);
            // Both arrays are indexed by the card value cast to int, so their order must match the
            // card enum.
            string[] names = { "Suciedad", "Apagón", "Robo", "Perdedora", "Defensa" };
            Color[] cols = { Palette.Hex("#8a6d3b"), Palette.Hex("#3a5dbd"), Palette.Hex("#2f8f5b"),
                             Palette.Hex("#b23a3a"), Palette.Hex("#c9a227") };
            // Five 170-wide cards with four 24-unit gaps take 946 units, centred in r.
            float cw = 170, gap = 24, x0 = r.x + (r.width - (5 * cw + 4 * gap)) * 0.5f;
            for (int i = 0; i < s.cards.Count; i++)
            {
                Rect c = new Rect(x0 + i * (cw + gap), r.y + 90, cw, 240);
                // One flip reveals all cards at once, because the flipped index is shared.
                bool flipped = s.flipped >= 0;
                Color prev = GUI.backgroundColor;
                GUI.backgroundColor = flipped ? cols[(int)s.cards[i]] : Palette.Hex("#3b2250");
                string label = flipped ? names[(int)s.cards[i]] + (i == s.flipped ? "\n\n(tu carta)" : "") : "?\n\nMafia";
                GUIStyle st = new GUIStyle(button) { fontSize = flipped ? 20 : 34, font = BoldFont, fontStyle = FontStyle.Normal };
                // Face-up cards are boxes and can't be clicked. A face-down card is a button that
                // sends its index to the backend.
                if (flipped) GUI.Box(c, label, st);
                else if (GUI.Button(c, label, st)) Toast(game.Backend.FlipSabotageCard(i).message);
                // The background colour is restored per card, so the tint doesn't leak into later
                // GUI calls.
                GUI.backgroundColor = prev;
                // A thin bar above a card marks the one the player chose.
                if (flipped && i == s.flipped) GUI.Box(new Rect(c.x - 4, c.y - 4, c.width + 8, 6), GUIContent.none);
            }
            if (s.flipped >= 0)
            {
                GUI.Label(new Rect(r.x, r.y + 350, r.width, 60), s.result, new GUIStyle(title) { alignment = TextAnchor.MiddleCenter, wordWrap = true });
                // Closing clears S.sabotage locally as well as hiding the window.
                if (GUI.Button(new Rect(r.x + r.width * 0.5f - 100, r.y + 420, 200, 36), "Cerrar", button))
                { S.sabotage = null; Window = HudWindow.None; }
            }
        }

        // Top-center banners: visiting a friend, or an active sabotage on the house.
        void Banners()
        {
            // Reset every frame, so it stays 0 when no banner is shown.
            bannerBottom = 0;
            if (game.VisitingFriend != null)
            { if (EventCard("house", "De visita", Ink, "Estás en la casa de " + game.VisitingFriend + " (solo mirar)", null)) game.ReturnHome(); return; }
            if (S.attack == null) return;
            // Passing a repair step makes EventCard draw a checklist row instead of a button, so
            // its result here is always false.
            EventCard("warning", "¡Sabotaje de " + S.attack.by + "!", SabotageRed,
                "La casa está paralizada: los gatos se esconden y las estaciones paran.", Friends.RepairTask(R, S));
        }

        // true when the action-less (visitor) primary was pressed this frame
        bool EventCard(string icon, string heading, Color headingColour, string text, RepairStep step)
        {
            // The width follows the view but stays between 520 and 760. A view 1920 wide gives
            // 1260, clamped to 760; a view 1000 wide gives 340, raised to 520.
            float w = Mathf.Clamp(vw - 660f, 520f, 760f);
            // This subtracts 24-unit margins on both sides, the 64-unit icon and a 16-unit gap.
            float contentW = Mathf.Max(0f, w - 48f - 64 - 16);
            // The style is created once. Its colour is set on every call because callers pass
            // different heading colours.
            bannerTitle ??= new GUIStyle(KitLabel(28, TitleFont, TextAnchor.MiddleLeft));
            bannerTitle.normal.textColor = headingColour;
            GUIStyle bannerBody = WrapLabel(19, BodyFont, TextAnchor.UpperLeft);
            measured.text = text;
            // The body height is measured with the shared measured GUIContent at the real text
            // width, so wrapped lines grow the card.
            float bodyH = bannerBody.CalcHeight(measured, contentW);
            // The body area is at least 64, the icon height.
            float bodyArea = Mathf.Max(64f, TailHalf + bodyH);
            float headerH = 39.84f;
            float heightScale = 0.62f;
            // Height is header, body, a 12-unit gap, the 54-unit button row and 26 extra.
            // EarWindow returns the rect actually drawn, and every later position comes from it.
            Rect card = EarWindow(new Rect(vw * 0.5f - w * 0.5f, DockS, w, headerH + bodyArea + 12 + 54 + 26), heightScale);
            // Other HUD code can read bannerBottom to find where the banner ends.
            bannerBottom = card.yMax;
            float bodyY = card.y + headerH;
            float bodyX = card.x + 24 + 64 + 16;
            DrawIcon(new Rect(card.x + 24, bodyY + (bodyArea - 64) * 0.5f, 64, 64), icon);
            GUI.Label(new Rect(bodyX, bodyY, contentW, TailHalf), heading, bannerTitle);
            GUI.Label(new Rect(bodyX, bodyY + TailHalf, contentW, bodyH + 4), text, bannerBody);
            Rect inner = new Rect(card.x + 24, bodyY + bodyArea + 12, w - 48, 54);
            if (step == null) return KitButton(new Rect(inner.center.x - 150, inner.y, 300, 54), "house", "Volver a casa (Esc)", null, true, "ui_button_primary");
            ChecklistRow(inner, step);
            return false;
        }

        void ChecklistRow(Rect row, RepairStep step)
        {
            MockBox(row, ChecklistButter, new Color(Ink.r, Ink.g, Ink.b, 0.18f), 2, 16);
            Rect check = new Rect(row.x + 10, row.center.y - 17, 34, 34);
            RoundDisc(check, Accent.Butter, false, false, true);
            // Only step 2 shows "2"; any other value shows "1".
            CentredText(check, step.step == 2 ? "2" : "1", KitLabel(18, BoldFont, TextAnchor.MiddleCenter));
            // "fuse" and "fusing" share the power-cut icon, and any unknown kind falls back to the
            // cat icon.
            string taskIcon = step.kind == "dirt" ? "dirt" : (step.kind == "fuse" || step.kind == "fusing") ? "power_cut" : step.kind == "meals" ? "feed" : "cat";
            DrawIcon(new Rect(row.x + 54, row.center.y - 19, 38, 38), taskIcon);
            float right = row.xMax - 10;
            // The count pill is drawn only when there is a count. It moves the right edge of the
            // task text left by its width plus 8.
            if (!string.IsNullOrEmpty(step.count))
            {
                GUIStyle pillStyle = KitLabel(18, BoldFont, TextAnchor.MiddleCenter);
                float pw = TextWidth(step.count, pillStyle) + 34;
                Rect pillRect = new Rect(right - pw, row.center.y - 18, pw, 36);
                // If KitFrame can't draw the price frame, a plain box is used instead.
                if (!KitFrame(pillRect, "ui_price")) MockBox(pillRect, AccentColors[6], Ink, 2, 18);
                CentredText(pillRect, step.count, pillStyle);
                right = pillRect.x - 8;
            }
            CentredText(new Rect(row.x + 102, row.y, right - (row.x + 102), row.height), step.task, KitLabel(19, BoldFont, TextAnchor.MiddleLeft));
            if (row.Contains(HudMouse) && !string.IsNullOrEmpty(step.hint)) tip = step.hint;
        }

        public void DemoMarket(int tab, string item = null, int qty = 1, int price = 0)
        {
            Window = HudWindow.Market;
            marketPurchase = null;
            marketTab = tab;
            // A price of zero or less falls back to the market price for the item.
            if (item != null) { sellItem = item; sellQty = qty; sellPrice = price > 0 ? price : Market.Price(R, S, item); }
        }

        // Opens the upgrade window for a station item; anything else is ignored.
        public void OpenStationUpgrade(string itemId)
        {
            Rallefen.Core.ItemInstance item; PlotLogic.FindItemModule(S, itemId, out item);
            // A missing item or a non-station item leaves the window unchanged.
            var def = R.Item(item?.def); if (def == null || def.kind != ItemKind.Station) return;
            // Each opening starts on the first tab with chunk 1 and the scroll reset. Clearing
            // keyboardControl removes text-field focus.
            upgradeStationId = itemId; upgradeTab = 0; investmentChunk = 1; levelScroll = Vector2.zero;
            Window = HudWindow.StationUpgrade; GUIUtility.keyboardControl = 0;
        }

        /// <summary>
        /// Only tabs 0 and 1 exist.
        /// </summary>
        public void DemoStationUpgradeTab(int tab)
        { upgradeTab = Mathf.Clamp(tab, 0, 1); levelScroll = Vector2.zero; }

        public void UpgradeSelectedStation()
        {
            Rallefen.Core.ItemInstance item; PlotLogic.FindItemModule(S, upgradeStationId, out item);
            if (item == null) return;
            // The display level is recorded before upgrading. The view is rebuilt only if a
            // successful upgrade changes it.
            int before = StationLevels.Look(item.level);
            Transform node = game.View.ItemTransform(item.id);
            // The dust position is taken before the upgrade, one unit above the station.
            Vector3 dust = node != null ? node.position + Vector3.up : Vector3.zero;
            OpResult r = game.Backend.UpgradeStation(item.id);
            Toast(r.message);
            // On failure the toast is the only feedback. Success also starts the badge pop timer.
            if (!r.ok) return; badgePopAt = Time.unscaledTime;
            if (StationLevels.Look(item.level) != before) game.View.ForceRebuild();
            if (node != null) game.Crowd.GetComponent<ConstructionEffects>()?.Puff(dust);
        }

        /// <summary>
        /// Maps design coordinates into the upgrade window using upgradeOrigin and upgradeScale.
        /// </summary>
        Rect UpgradeRect(float x, float y, float w, float h)
        { return new Rect(upgradeOrigin.x + x * upgradeScale, upgradeOrigin.y + y * upgradeScale, w * upgradeScale, h * upgradeScale); }
        /// <summary>
        /// Formats with no decimals and the StationSpanish culture's group separators.
        /// </summary>
        static string StationNumber(double value) => value.ToString("N0", StationSpanish);
        /// <summary>
        /// Any profession not listed, including future ones, shows as "Explorador".
        /// </summary>
        static string StationProfession(Profession profession) =>
            profession == Profession.Worker ? "Trabajador" : profession == Profession.Builder ? "Constructor" :
            profession == Profession.Cook ? "Cocinero" : profession == Profession.Cleaner ? "Reciclador" : "Explorador";

        void UpgradeLabel(Rect r, string text, int size, Font font = null, Color? color = null, TextAnchor align = TextAnchor.MiddleLeft)
        {
            // Tints text by multiplying GUI.color, then restores the previous colour so later
            // labels are unaffected.
            Color previous = GUI.color; GUI.color = previous * (color ?? Color.white);
            GUI.Label(r, text, KitLabel(Mathf.Max(11, Mathf.RoundToInt(size * upgradeScale)), font ?? BoldFont, align, true, color != null));
            GUI.color = previous;
        }

        static void UpgradeBox(Rect r, Color fill, Color? rim = null, float line = 2)
        {
            // Draws only during Repaint. Corner radius is 16% of height, and the rim is a border
            // of width line.
            if (Event.current.type != EventType.Repaint) return;
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, fill, 0f, r.height*0.16f);
            if (rim != null) GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f, rim.Value, line, r.height*0.16f);
        }

        static void UpgradeTriangle(Rect r, Color color, bool right = false)
        {
            if (Event.current.type != EventType.Repaint) return;
            // Builds the triangle from 20 strips that shrink linearly. It points right when right
            // is true, otherwise down, and each strip overlaps the next by one pixel so no seams
            // show.
            for (int i = 0; i < 20; i++)
            {
                float u = 1 - i / 20f;
                if (right) DrawSolid(new Rect(r.x + i * r.width / 20, r.center.y - r.height * u / 2, r.width / 20 + 1, r.height * u), color);
                else DrawSolid(new Rect(r.center.x - r.width * u / 2, r.y + i * r.height / 20, r.width * u, r.height / 20 + 1), color);
            }
        }
    }
}
