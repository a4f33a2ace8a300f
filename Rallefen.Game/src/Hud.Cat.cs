/*
 * Draws two parts of the immediate-mode HUD: the room inspector inside the places panel and the
 * panel for the selected cat, plus helpers for portraits, tool slots and tooltips. RoomInfo picks
 * one view per module: a finished connector, a room under construction, the kit view, or the needs
 * report with an upgrade button that goes through the backend. PrepareCatPortrait and MakePortrait
 * fill the catPortraits cache, keyed by card number, and CatPanel only reads that cache when it
 * draws. CatPanel lays out every element in mock units scaled by k, sets the shared tip string on
 * hover, and draws the action hover label last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;

namespace Rallefen.Game;

public sealed partial class Hud
{
    // ----------------------- room inspector (drawn inside the places panel) -----------------------

    private void RoomInfo(Rect r, float y, ModuleInstance m)
    {
        RoomReport report = Needs.Room(R, S, m);
        GUI.Label(new Rect(r.x + 10, y, r.width - 20, 28), RoomName(m), title);
        y += 30;
        // Only a finished stairway or lift gets this view, and it returns early; a connector still
        // being built falls through to the construction view below.
        if (Navigation.IsConnector(R, m) && m.buildHoursLeft <= 0)
        {
            GUI.Label(new Rect(r.x + 10, y, r.width - 20, 24), Navigation.Describe(R, S, m), label);
            y += 28;
            // Any connector that IsStairs rejects gets the lift text.
            string role = Navigation.IsStairs(R, m)
                ? "Escalera: barata y lenta; se coloca en un piso y abre sola el de arriba (ocupa una celda en cada uno). Para subir más, otra escalera en otra columna."
                : "Ascensor: se construye en pareja, este piso y el de arriba o el de abajo (R cambia); junto a una columna suma un piso más. Rápido, pero se para sin luz.";
            GUI.Label(new Rect(r.x + 10, y, r.width - 20, 90), role + " No tiene gatos ni estaciones: los gatos pasan por aquí.", small);
            return;
        }

        // A room with build hours left shows the remaining work and returns before any stats, kit
        // or buttons are drawn.
        if (m.buildHoursLeft > 0)
        {
            // Free builders (no queue at their bench, cat present) work on the first room still under construction.
            int builders = S.modules.SelectMany(mm => mm.items)
                .Count(i => R.Item(i.def)?.profession == Profession.Builder
                    && i.queue.Count == 0 && Crafting.Present(S, Crafting.CatAt(S, i)));
            // Reference comparison: only the first module in S.modules order that still has build
            // hours is reported as being worked on, and every later one shows the waiting text.
            bool first = S.modules.FirstOrDefault(mm => mm.buildHoursLeft > 0) == m;
            // The "0.0" format keeps one decimal, so 3.14 hours shows as "3.1".
            GUI.Label(new Rect(r.x + 10, y, r.width - 20, 24), "En obra: faltan " + m.buildHoursLeft.ToString("0.0") + " h de trabajo", label);
            y += 26;
            GUI.Label(new Rect(r.x + 10, y, r.width - 20, 96),
                (first ? builders + " constructor(es) libre(s) trabajando en ella. " : "Espera a que terminen la obra anterior. ")
                + "Los constructores construyen cuando su banco no tiene cola; más constructores o mejores martillos terminan antes. Sin gatos ni muebles hasta terminar.", small);
            return;
        }

        // With a kit active, RoomKit replaces the stats view, drawn 4 px lower.
        if (HasKit)
        {
            RoomKit(r, y + 4, m);
            return;
        }

        // Shows present cats against capacity, stations in the room against slots, and the room
        // level.
        GUI.Label(new Rect(r.x + 10, y, r.width - 20, 24),
            $"Gatos {report.cats}/{PlotLogic.CatCapacity(R, m)}   Estaciones {PlotLogic.StationsIn(R, m)}/{PlotLogic.StationSlots(R, m)}   Nivel {m.roomLevel}", label);
        y += 28;
        foreach (NeedStatus status in report.needs)
        {
            // A need with nothing uncovered shows "OK"; otherwise the count is wrapped in a colour
            // tag, which the rich style renders.
            string short_ = status.uncovered == 0 ? "OK" : "<color=#b8352a>faltan " + status.uncovered + "</color>";
            GUI.Label(new Rect(r.x + 10, y, r.width - 20, 22), $"{Needs.Label(status.need)}: atiende {status.serves} · {short_}", rich);
            y += 22;
        }
        // The multiplier is shown with two decimals, so 0.9 reads "×0.90".
        GUI.Label(new Rect(r.x + 10, y, r.width - 20, 22), (report.firstAid ? "Botiquín: sí" : "Botiquín: no") + $"   Producción por necesidades ×{report.needMultiplier:0.00}", small);
        y += 26;

        // Next gives the following level definition, or null at the top level, which leads to the
        // "Nivel máximo" branch.
        var next = Rooms.Next(R, m);
        // An upgrade already under way takes priority over offering the next one.
        if (m.upgradeHoursLeft > 0)
        {
            GUI.Label(new Rect(r.x + 10, y, r.width - 20, 22), $"Mejorando a nivel {m.roomLevel + 1}: faltan {m.upgradeHoursLeft:0.0} h de constructor", small);
        }
        else if (next != null)
        {
            // Joins each cost entry as amount and item name, so a cost of 3 of one item and 2 of
            // another reads "3 X + 2 Y", in dictionary enumeration order.
            string costText = string.Join(" + ", Rooms.Cost(R, m, next).Select(kv => kv.Value + " " + Bag.Name(R, kv.Key)));
            Check can = Rooms.CanUpgrade(R, S, m);
            // GUI.enabled false greys the button and ignores clicks; it is reset to true right
            // after so the controls below stay usable.
            GUI.enabled = can.ok;
            // The "0.###" format drops trailing zeros, so 1.5 hours shows "1.5" and 2 shows "2".
            if (GUI.Button(new Rect(r.x + 10, y - 2, r.width - 20, 30),
                $"Mejorar a nivel {next.level}: {costText}, {Rooms.UpgradeHours(R, S, next):0.###} h", smallButton))
            {
                // The backend's message is toasted whatever the outcome of the call.
                Toast(game.Backend.UpgradeModule(m.id).message);
            }
            GUI.enabled = true;
            // When the upgrade is blocked, the reason goes on an extra row 30 px lower.
            if (!can.ok)
            {
                y += 30;
                GUI.Label(new Rect(r.x + 10, y, r.width - 20, 22), can.reason, small);
            }
        }
        else
        {
            GUI.Label(new Rect(r.x + 10, y, r.width - 20, 22), "Nivel máximo", small);
        }
        y += 34;
        if (GUI.Button(new Rect(r.x + 10, y, 120, 30), "Acercar (2)", button))
        {
            game.Interaction.FocusRoom();
        }
        if (GUI.Button(new Rect(r.x + 136, y, 120, 30), "Decorar (V)", button))
        {
            game.Interaction.SetMode(Mode.Decor);
        }
    }

    // ----------------------- cat panel -----------------------

    private float CatPanelLeft => vw - DockGap - 507f * MockToCanvas - 10;

    /// <summary>
    /// Shrinks a rect by d on every side: (0, 0, 100, 100) with d = 10 gives (10, 10, 80, 80).
    /// </summary>
    private static Rect Inset(Rect r, float d) => new(r.x + d, r.y + d, r.width - 2 * d, r.height - 2 * d);

    /// <summary>
    /// Makes sure textures exist in the cache before CatPanel draws. It does nothing while a menu
    /// is open or game state is missing, and per call it creates at most one portrait for the
    /// selected cat or station plus up to two friends.
    /// </summary>
    private void PrepareCatPortrait()
    {
        if (game == null || S == null || game.Interaction == null || MenuOpen)
        {
            return;
        }
        string shown = game.Interaction.SelectedCatId;
        CatInstance cat = null;
        foreach (CatInstance c in S.cats)
        {
            if (c.id == shown)
            {
                cat = c;
                break;
            }
        }
        // A selected or upgraded station shows its worker's portrait.
        if (cat == null)
        {
            // In the station upgrade window the station being upgraded is used instead of the
            // selected one; only the item from the out parameter is needed.
            PlotLogic.FindItemModule(S, Window == HudWindow.StationUpgrade ? upgradeStationId : game.Interaction.SelectedStationId, out ItemInstance invitem);
            if (invitem != null)
            {
                cat = Crafting.CatAt(S, invitem);
            }
        }
        if (cat != null)
        {
            // MakePortrait returns at once for cached cards, so calling it on every pass costs
            // only a lookup.
            MakePortrait(R.Cat(cat.def));
        }
        // The Friends window prepares up to two new friend portraits per call.
        if (Window != HudWindow.Friends)
        {
            return;
        }
        // Counts only portraits that were actually built this call. Cached ones and ones with no
        // card return false and don't count, so the loop moves past them, and the texture
        // readbacks are spread over several calls.
        int shown2 = 0;
        foreach (FriendState f in S.friends)
        {
            if (MakePortrait(FriendCat(f.name)))
            {
                if (++shown2 >= 2)
                {
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Crops the cat's face from its album card into a circular texture and caches it by card number.
    /// </summary>
    private bool MakePortrait(CatDef def)
    {
        // A cached null, meaning the card is missing, also returns false, so a missing card is
        // looked up only once.
        if (def == null || catPortraits.ContainsKey(def.number))
        {
            return false;
        }
        // The flag stops Resources.Load from being retried every call when the album asset doesn't
        // exist.
        if (!portraitAlbumTried)
        {
            portraitAlbumTried = true;
            portraitAlbum = Resources.Load<AlbumArt>("Album/AlbumArt");
        }
        Texture2D card = portraitAlbum != null ? portraitAlbum.Card(def.number) : null;
        if (card == null)
        {
            catPortraits[def.number] = null;
            return false;
        }
        const int n = 128;
        RenderTexture tmp = RenderTexture.GetTemporary(n, n, 0, RenderTextureFormat.ARGB32);
        // ReadPixels reads from RenderTexture.active, so the current target is saved here and
        // restored after the copy.
        RenderTexture prev = RenderTexture.active;
        // Blit samples the source at uv * scale + offset, so the square covers x 0.10–0.90 and y
        // 0.34–0.90 of the card, stretched to 128×128; in Unity texture space y grows upward, so
        // this is the upper part of the card.
        Graphics.Blit(card, tmp, new Vector2(0.80f, 0.56f), new Vector2(0.10f, 0.34f));
        RenderTexture.active = tmp;
        var tex = new Texture2D(n, n, TextureFormat.RGBA32, false)
        {
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp,
        };
        // Copies the blitted square from the active render texture set just above into the
        // CPU-side texture.
        tex.ReadPixels(new Rect(0, 0, n, n), 0, 0);
        Color32[] px = tex.GetPixels32();
        for (int row = 0; row < n; row++)
        {
            for (int col = 0; col < n; col++)
            {
                // Distance from this pixel's centre to the texture centre (64, 64).
                float d = new Vector2(col + 0.5f - n / 2f, row + 0.5f - n / 2f).magnitude;
                int i = row * n + col;
                // Alpha is scaled by clamp(64 − d): full inside radius 63, zero beyond 64, and
                // linear between, which gives a one-pixel soft circular edge; for example d = 63.5
                // halves an alpha of 255 to 127.
                px[i].a = (byte)(px[i].a * Mathf.Clamp01(n / 2f - d));
            }
        }
        tex.SetPixels32(px);
        // Uploads without mipmaps and marks the texture non-readable, which drops the CPU copy;
        // later pixel reads on it would fail.
        tex.Apply(false, true);
        RenderTexture.active = prev;
        RenderTexture.ReleaseTemporary(tmp);
        catPortraits[def.number] = tex;
        return true;
    }

    /// <summary>
    /// Destroys the built textures (null entries only mark missing cards) and empties the cache, so
    /// MakePortrait rebuilds portraits on demand.
    /// </summary>
    private void ClearCatPortraits()
    {
        foreach (Texture2D t in catPortraits.Values)
        {
            if (t != null)
            {
                Destroy(t);
            }
        }
        catPortraits.Clear();
    }

    /// <summary>Selected cat panel: portrait, name, rarity, workplace, tools, needs and actions.</summary>
    private void CatPanel(CatInstance cat)
    {
        // An open tool list adds 32 px per row plus 8 px of padding; 2 fitted tools and 3 spare
        // ones give 5 rows and 168 px.
        float toolsRows = toolsOpenFor == cat.id ? CatToolRows(cat) * 32f + 8f : 0f;
        float extra = (renameOpenFor == cat.id ? 46f : 0f) + toolsRows;
        float top = 76 + trackerHeight;
        float panelBottom = HasModeTray ? ContentBottom - 10 : DockTop - 34;
        // Picks the scale that fits the 655-unit mock height into the space left after the extras,
        // capped at MockToCanvas and floored at 0.5; with 524 px free, k = 0.8 if MockToCanvas
        // allows it.
        float k = Mathf.Max(0.5f, Mathf.Min(MockToCanvas, (panelBottom - top - extra) / 655f));
        var mp = new Mock(new Vector2(vw - DockGap - 507f * k, top), k);
        // The rename and tool extras are added in canvas pixels on top of the scaled mock height.
        Rect panel = EarWindow(new Rect(mp.o.x, mp.o.y, mp.F(507), mp.F(655) + extra), EarScale(k));
        Anchor("cat.panel", panel);

        // Closing clears the selection and stops drawing the rest of the panel for this pass.
        if (CloseButton(mp.R(455f, 24f, 48f, 48f), "Cerrar"))
        {
            game.Interaction.ClearSelection();
            return;
        }

        CatDef def = R.Cat(cat.def);
        ModuleInstance m = PlotLogic.Module(S, cat.moduleId);

        // Round portrait: ink ring, white mat, teal disc and the cropped card face on top.
        Rect portrait = mp.R(21f, 55f, 178f, 178f);
        // The three rounded boxes use half their own height as the radius, so they draw as
        // concentric circles; each inner radius is cut by its inset.
        MockBox(portrait, Ink, null, 0, portrait.height * 0.5f);
        MockBox(Inset(portrait, mp.F(3)), Color.white, null, 0, portrait.height * 0.5f - mp.F(3));
        MockBox(Inset(portrait, mp.F(9)), PortraitTeal, null, 0, portrait.height * 0.5f - mp.F(9));
        // A cached null, or a card with no portrait yet, falls back to the generic cat icon.
        if (def != null && catPortraits.TryGetValue(def.number, out Texture2D artwork) && artwork != null)
        {
            DrawArtwork(Inset(portrait, mp.F(11)), artwork, null, ScaleMode.ScaleToFit);
        }
        else
        {
            DrawIcon(Inset(portrait, mp.F(40)), "cat");
        }
        if (portrait.Contains(HudMouse))
        {
            // With no definition the null-conditional parts give null, and the text reads "Carta
            // #: ".
            tip = "Carta #" + def?.number.ToString("000") + ": " + def?.name;
        }

        // Where the cat works: its station's module, otherwise its own module.
        ModuleInstance where = cat.stationId != null ? PlotLogic.FindItemModule(S, cat.stationId, out _) : m;
        // item is set only for a cat with a station; it selects the profession badge, the
        // workplace icon and the place name.
        ItemInstance item = null;
        if (cat.stationId != null)
        {
            PlotLogic.FindItemModule(S, cat.stationId, out item);
        }
        // prof is null when the cat has no station or its item definition isn't found, and the
        // badge then shows the idle icon.
        Profession? prof = item != null ? R.Item(item.def)?.profession : null;

        // Profession badge on the portrait.
        Rect roleBtn = mp.R(32f, 206f, 81f, 81f);
        RoundDisc(roleBtn, Accent.Butter, false);
        // The badge shows the tier-1 tool icon for the profession.
        DrawIcon(Inset(roleBtn, roleBtn.width * 0.2f), prof.HasValue ? ItemIconId(Bag.ToolKey(prof.Value, 1)) : "job");
        if (roleBtn.Contains(HudMouse))
        {
            // ProfessionNames is indexed by the profession's enum value.
            tip = prof.HasValue ? "Profesión: " + ProfessionNames[(int)prof.Value] : "Sin trabajo: pasea";
        }

        // Sex symbol, name and paw, centred on one line.
        string name = Collection.DisplayName(R, cat);
        Rect nameRect = mp.R(203f, 62f, 290f, 56f);
        // FitText gets a target size, a floor of at least 14, and the width left after the symbol,
        // paw and both gaps; the string it returns may differ from the name.
        float sexSize = mp.F(34), pawSize = mp.F(40), gap = mp.F(8);
        (int desiredSize, string displayName) = FitText(name, TitleFont, mp.Font(44f), Mathf.Max(14, mp.Font(17f)), nameRect.width - sexSize - pawSize - 2 * gap);
        GUIStyle nameStyle = KitLabel(desiredSize, TitleFont, TextAnchor.MiddleLeft);
        float width = TextWidth(displayName, nameStyle);
        // Centres the whole row: x is the rect centre minus half the combined width of symbol,
        // gap, text, gap and paw.
        float x = nameRect.center.x - (sexSize + gap + width + gap + pawSize) * 0.5f;
        // The style is created once and reused; its size and colour are set again every pass
        // because scale and sex change.
        if (genderStyle == null)
        {
            genderStyle = new GUIStyle(kitText) { font = GenderFont, alignment = TextAnchor.MiddleCenter };
        }
        genderStyle.fontSize = mp.Font(34f);
        genderStyle.normal.textColor = cat.sex == Sex.Male ? MaleBlue : FemalePink;
        Rect sex = new(x, nameRect.y, sexSize, nameRect.height);
        CentredText(sex, cat.sex == Sex.Male ? "♂" : "♀", genderStyle);
        if (sex.Contains(HudMouse))
        {
            tip = cat.sex == Sex.Male ? "Macho" : "Hembra";
        }
        Rect nameBox = new(x + sexSize + gap, nameRect.y, width + 2, nameRect.height);
        CentredText(nameBox, displayName, nameStyle);
        // The full name shows as a tooltip only when the displayed name differs from it.
        if (displayName != name && nameBox.Contains(HudMouse))
        {
            tip = name;
        }
        Rect pawRect = new(nameBox.x + width + gap, nameRect.center.y - pawSize * 0.5f, pawSize, pawSize);
        DrawIcon(pawRect, "paw");
        if (pawRect.Contains(HudMouse))
        {
            tip = "Carta #" + def?.number.ToString("000") + ": " + def?.name;
        }

        // Rarity ribbon.
        Rarity rarity = def != null ? def.rarity : Rarity.Common;
        // The clamp maps any out-of-range rarity value to the first or last ribbon.
        Rect ribbon = mp.R(250f, 124f, 197f, 41f);
        Ribbon(ribbon, RarityRibbons[Mathf.Clamp((int)rarity, 0, RarityRibbons.Length - 1)], Packs.RarityLabel(rarity), mp.Font(22f), k);
        if (ribbon.Contains(HudMouse))
        {
            tip = "Rareza: " + Packs.RarityLabel(rarity);
        }

        // Workplace card: station icon and station or room name.
        Rect location = mp.R(203f, 183f, 280f, 88f);
        MockBox(location, CardCream, Ink, mp.F(2), mp.F(14));
        DrawIcon(Sub(location, k, 8, 6, 150, 76), item != null ? ItemIconId(item.def) : "house");
        // Name order: the station's item, then the cat's room, then "Álbum" when the cat is in no
        // module.
        string place = item != null ? R.Item(item.def)?.name : where != null ? R.Module(where.def)?.name : "Álbum";
        Rect placeRect = Sub(location, k, 164, 4, 110, 80);
        GUIStyle placeStyle = WrapLabel(mp.Font(19f), BoldFont, TextAnchor.MiddleLeft);
        measured.text = place;
        // If the wrapped text at size 19 overflows the box, it drops to 15; there is no further
        // shrink.
        if (placeStyle.CalcHeight(measured, placeRect.width) > placeRect.height)
        {
            placeStyle = WrapLabel(mp.Font(15f), BoldFont, TextAnchor.MiddleLeft);
        }
        GUI.Label(placeRect, place, placeStyle);
        if (location.Contains(HudMouse))
        {
            tip = (item != null ? "Trabaja en: " + R.Item(item.def)?.name : "Sin estación")
                + " · " + (where != null ? RoomName(where) : "Guardado en el Álbum")
                + (cat.expedition != null ? " · Expedición: nivel " + cat.expedition.level + ", vuelve en " + Hours(cat.expedition.endsAt - S.gameHours) : "");
        }

        // Three tool slots, filled with the fitted tools in order; the rest show as empty.
        int tool = 0;
        // cat.tools is indexed by profession with the tier as value, and zeros are skipped; tools
        // [0, 2, 0, 1] fill slot 0 with profession 1 tier 2, slot 1 with profession 3 tier 1, and
        // leave slot 2 empty.
        for (int slot = 0; slot < 3; slot++)
        {
            while (tool < cat.tools.Length && cat.tools[tool] <= 0)
            {
                tool++;
            }
            Rect slotRect = mp.R(127 + slot * 93, 283f, 66f, 65f);
            CatHeadSlot(slotRect, k);
            // fitted is true only when the search above stopped on a non-zero tier.
            bool fitted = tool < cat.tools.Length;
            Rect icon = new(
                slotRect.x + slotRect.width * 0.17f,
                slotRect.y + slotRect.height * 0.20f,
                slotRect.width * 0.66f,
                slotRect.height * 0.66f);
            if (fitted)
            {
                // The icon key comes from the profession index and its tier.
                DrawIcon(icon, ItemIconId(Bag.ToolKey((Profession)tool, cat.tools[tool])));
            }
            else
            {
                DrawIcon(icon, "cat", new Color(1f, 1f, 1f, 0.16f));
            }
            if (slotRect.Contains(HudMouse))
            {
                tip = fitted
                    ? Bag.ToolName((Profession)tool) + " · nivel " + cat.tools[tool] + (cat.stressed ? " · Estresado: no se puede quitar" : "")
                    : "Herramienta: hueco vacío";
            }
            // The last slot lists any further fitted tools in its tooltip.
            if (slot == 2 && fitted && slotRect.Contains(HudMouse))
            {
                for (int more = tool + 1; more < cat.tools.Length; more++)
                {
                    if (cat.tools[more] > 0)
                    {
                        tip += " · También: " + Bag.ToolName((Profession)more) + " nivel " + cat.tools[more];
                    }
                }
            }
            // Steps past the drawn tool so the next slot's search starts at the following index.
            if (fitted)
            {
                tool++;
            }
        }

        // Status strip: last meal, last drink and mood.
        MockBox(mp.R(32f, 355f, 441f, 67f), StatusCream, new Color(Ink.r, Ink.g, Ink.b, 0.12f), mp.F(2), mp.F(18f));
        // Mood is read as a fraction: "P0" shows 0.45 as 45 %, and the disc colour switches at 0.6
        // and 0.3.
        double mood = Wellbeing.Mood(R, S, cat);
        Rect hunger = mp.R(130f, 362f, 54f, 54f);
        Rect drink = mp.R(198f, 364f, 48f, 50f);
        Rect mind = mp.R(318f, 362f, 54f, 54f);
        DrawIcon(hunger, cat.lastMeal != null ? ItemIconId(cat.lastMeal) : "need_hunger");
        // The "water" drink has no item icon, so it shows the drop icon, and its tooltip names the
        // drinking fountain.
        DrawIcon(drink, cat.lastDrink != null && cat.lastDrink != "water" ? ItemIconId(cat.lastDrink) : "drop");
        DrawSolid(mp.R(282, 368, 2, 42), DividerTan);
        // Mood: disc behind the glyph (green above 60 %, yellow above 30 %, red below)
        Hud.Accent toneAccent = mood > 0.6 ? Accent.Mint : mood > 0.3 ? Accent.Butter : Accent.Strawberry;
        RoundDisc(mind, toneAccent, false);
        DrawIcon(Inset(mind, mind.width * 0.14f), "need_mood");
        if (hunger.Contains(HudMouse))
        {
            tip = "Última comida: " + (cat.lastMeal != null ? Bag.Name(R, cat.lastMeal) : "Nada aún")
                + (cat.missedMeals > 0 ? " · Tiene hambre" : "")
                + (Food.AtWork(S, cat) ? " · Próxima comida en " + Hours(Math.Max(0, cat.nextMealAt - S.gameHours)) : " · Come cuando trabaja");
        }
        if (drink.Contains(HudMouse))
        {
            tip = "Última bebida: " + (cat.lastDrink == "water" ? "Agua del bebedero" : cat.lastDrink != null ? Bag.Name(R, cat.lastDrink) : "Nada aún")
                + (cat.missedDrinks > 0 ? " · Tiene sed" : "");
        }
        if (mind.Contains(HudMouse))
        {
            // A tired cat with a rest time still ahead shows a rest countdown; otherwise it shows
            // the half-speed notice.
            tip = "Ánimo: " + mood.ToString("P0")
                + (cat.tired ? (cat.restUntil > S.gameHours ? " · Descansando: " + Hours(cat.restUntil - S.gameHours) : " · Cansado: mitad de velocidad") : "")
                + (cat.stressed ? " · Estresado" : "")
                + (cat.injuredUntil > S.gameHours ? " · Herido: " + Hours(cat.injuredUntil - S.gameHours) : "")
                + (cat.pettedUntil > S.gameHours ? " · Acariciado: +10 %" : "")
                + (Buffs.Bonus(S, cat) > 0 ? " · Bonificación: +" + Buffs.Bonus(S, cat).ToString("P0") : "")
                + (cat.pregnancy != null ? " · Embarazada: nace en " + Hours(cat.pregnancy.bornAt - S.gameHours) : "")
                + (cat.growingUntil > S.gameHours ? " · Gatito: crece en " + Hours(cat.growingUntil - S.gameHours) : "");
        }

        // Action buttons in two centred rows: smaller ones on top, larger ones below.
        var actions = CatActionList(cat, true);
        // The upper row takes the larger half: 5 actions give 3 on top and 2 below, and 4 give 2
        // and 2.
        int secondRow = (actions.Count + 1) / 2;
        Rect hoverTarget = default;
        string hoverText = null;
        for (int i = 0; i < actions.Count; i++)
        {
            (string icon, string hover, bool enabled, bool selected, Action action) = actions[i];
            bool upper = i < secondRow;
            int col = upper ? i : i - secondRow;
            int cols = upper ? secondRow : actions.Count - secondRow;
            float size = upper ? 76f : 86f, pitch = upper ? 82f : 97f;
            // A row's width is cols × pitch less one trailing gap; 3 upper buttons take 3 × 82 − 6
            // = 240, so startX = (507 − 240) / 2 = 133.5.
            float startX = (507f - (cols * pitch - (pitch - size))) * 0.5f;
            Rect b = mp.R(startX + col * pitch, upper ? 446f : 540f, size, size);
            if (game.demo)
            {
                Anchor("cat.action." + icon, b);
            }
            // The action runs immediately inside the GUI pass when the button reports a click.
            if (IconButton(b, icon, null, enabled, selected, CatActionAccent(icon)))
            {
                action();
            }
            // Only the hovered button is remembered; its label is drawn after CatExtras so it sits
            // on top of everything else.
            if (b.Contains(HudMouse))
            {
                hoverTarget = b;
                hoverText = hover;
            }
        }

        CatExtras(mp.o.x + mp.F(24), mp.F(459), mp.o.y + mp.F(634), cat);
        if (hoverText != null)
        {
            HoverLabel(hoverTarget, hoverText, mp);
        }
    }

    /// <summary>Tint for each cat action button.</summary>
    private static Accent CatActionAccent(string icon)
    {
        switch (icon)
        {
            case "store_album": return Accent.Sky;
            case "follow": return Accent.Lilac;
            case "pet": return Accent.Mint;
            case "bed": return Accent.Peach;
            case "job": return Accent.Lilac;
            case "job_remove": return Accent.Strawberry;
            case "outfit": return Accent.Sky;
            case "tools": return Accent.Sky;
            case "rename": return Accent.Butter;
            case "sell": return Accent.Butter;
            case "release": return Accent.Peach;
            default: return Accent.Auto;
        }
    }

    /// <summary>
    /// Rows for the tool list: every fitted tool plus inventory stacks whose key starts with
    /// "tool_", counting stacks rather than quantities and at most 5; 2 fitted and 7 stacks give 7
    /// rows.
    /// </summary>
    private int CatToolRows(CatInstance cat)
    {
        int fitted = 0, spare = 0;
        foreach (int tier in cat.tools)
        {
            if (tier > 0)
            {
                fitted++;
            }
        }
        foreach (KeyValuePair<string, int> it in S.inventory)
        {
            if (it.Value > 0 && it.Key.StartsWith("tool_") && spare < 5)
            {
                spare++;
            }
        }
        return fitted + spare;
    }

    /// <summary>Tool slot shaped like a cat head: two outlined ears over a rounded cream box.</summary>
    private static void CatHeadSlot(Rect r, float k)
    {
        // The shape is drawn only on repaint events; other events skip the work.
        if (Event.current.type != EventType.Repaint)
        {
            return;
        }
        Color line = new(Ink.r, Ink.g, Ink.b, 0.28f);
        float earW = r.width * 0.34f, earH = r.height * 0.32f;
        EarShape(new Rect(r.x + r.width * 0.05f, r.y, earW, earH), line);
        EarShape(new Rect(r.xMax - r.width * 0.05f - earW, r.y, earW, earH), line);
        // The body starts at 55 % of the ear height so the ears overlap its top edge.
        MockBox(new Rect(r.x, r.y + earH * 0.55f, r.width, r.height - earH * 0.55f), SlotCream, line, 2 * k, r.width * 0.42f);
    }

    /// <summary>
    /// Builds a triangle from 12 strips that widen downward, each 1 px taller than its step so no
    /// seams show. Each strip is filled with the line colour and then a cream fill inset 2 px,
    /// leaving an outline; strips 4 px wide or less stay solid line colour.
    /// </summary>
    private static void EarShape(Rect r, Color line)
    {
        const int layers = 12;
        for (int index = 0; index < layers; index++)
        {
            float w = r.width * (index + 1) / layers;
            float y = r.y + index * r.height / layers;
            DrawSolid(new Rect(r.center.x - w * 0.5f, y, w, r.height / layers + 1), line);
            if (w > 4f)
            {
                DrawSolid(new Rect(r.center.x - w * 0.5f + 2, y + 1, w - 4, r.height / layers + 1), SlotCream);
            }
        }
    }

    /// <summary>Kit tooltip over a control.</summary>
    private void HoverLabel(Rect button, string text, Mock m)
    {
        // Null or empty text draws nothing.
        if (string.IsNullOrEmpty(text))
        {
            return;
        }
        GUIStyle st = WrapLabel(m.Font(19f), BoldFont, TextAnchor.MiddleCenter);
        float pad = m.F(14);
        measured.text = text;
        // Width is capped at 420 mock units, and longer text wraps, growing the height.
        float width = Mathf.Min(m.F(420), st.CalcSize(measured).x + 2 * pad);
        float height = Mathf.Max(m.F(40), st.CalcHeight(measured, width - 2 * pad) + m.F(12));
        // Centred on the control, kept at least 8 px from the canvas edges, and placed 6 units
        // above it.
        Rect r = new(Mathf.Clamp(button.center.x - width * 0.5f, 8, vw - width - 8), button.y - height - m.F(6), width, height);
        // When the kit tooltip frame can't be drawn, a white rounded box with an ink border stands
        // in.
        if (!KitFrame(r, "ui_tooltip", null, 0f))
        {
            MockBox(r, Color.white, Ink, 2, height * 0.5f);
        }
        CentredText(new Rect(r.x + pad, r.y, r.width - 2 * pad, r.height), text, st);
    }

    /// <summary>
    /// Builds the same action list as the panel, with false as the flag, only to count it.
    /// </summary>
    private int CountCatActions(CatInstance cat) => CatActionList(cat, false).Count;

    /// <summary>
    /// Selects and zooms to the module of the first breakdown of the given kind; with no such
    /// breakdown nothing changes.
    /// </summary>
    private void FocusBreakdown(string kind)
    {
        Breakdown first = S.breakdowns.FirstOrDefault(x => x.kind == kind);
        if (first == null)
        {
            return;
        }
        game.Interaction.SelectModule(first.moduleId);
        game.Interaction.FocusRoom();
    }
}
