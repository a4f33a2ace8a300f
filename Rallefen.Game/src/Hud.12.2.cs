/*
 * Holds the per-instance state of the Hud MonoBehaviour: rectangle lists, toasts and their counts,
 * scale and virtual view size, coin fly animations, cook and drag state, the guided-screen queue,
 * menu return targets, and window filters and form fields. Small static helpers test, clamp and
 * scale rectangles against a screen rect. UseArmedOn spends the armed consumable through the
 * backend, either equipping it as a tool or using it, and shows the result message as a toast. It
 * disarms the item once the bag count reaches zero.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using UnityEngine;
using UnityEngine.InputSystem;
#pragma warning disable CS0618
using InputKey = UnityEngine.InputSystem.Key;

namespace Rallefen.Game
{
    public sealed partial class Hud : MonoBehaviour
    {
        readonly List<Rect> uiRects = new List<Rect>();
        readonly List<(string text, float start, string icon, float at)> toasts = new List<(string, float, string, float)>();
        readonly Dictionary<string, int> toastCounts = new Dictionary<string, int>();
        readonly List<Rect> toastRects = new List<Rect>();
        readonly List<Rect> labelRects = new List<Rect>();
        /// <summary>
        /// Scale starts at 1 against a 1920 by 1080 virtual view.
        /// </summary>
        float scale = 1f; float vw = 1920f, vh = 1080f;
        string decorCategory = "Station";
        string houseRename = "";
        sealed class GuideTopic
        {
            public string id, icon, tip, mood;
            public string who = "miga";
            public (string icon, string text)[] pages;
            public string[] anchors;   // one per page: which part of the screen it points at
        }
        sealed class Coin
        {
            public Vector2 from, bend;
            public float start, length, size;
        }
        readonly List<Coin> coins = new List<Coin>();
        Rect cookieCounter = new Rect(18, 12, 44, 44);
        /// <summary>
        /// NaN compares unequal to every number, itself included, so the first cookie count read
        /// never matches it.
        /// </summary>
        double lastCookies = double.NaN;

        readonly List<string> cookUnits = new List<string>();
        readonly HashSet<int> cookAdded = new HashSet<int>();
        /// <summary>
        /// -1 is outside every index of barSlots.
        /// </summary>
        int dragSlot = -1;
        readonly List<Rect> barSlots = new List<Rect>();

        // guided screens
        readonly Queue<string> guideQueue = new Queue<string>();
        readonly Dictionary<string, Rect> anchors = new Dictionary<string, Rect>();
        float introStart = -1f;
        MenuScreen introNext = MenuScreen.Title;
        /// <summary>Frame the menu last changed screen: one uGUI click can arrive as
        /// two Game.ClickUi calls, and the second one reads the mouse over the widget
        /// that just replaced the one that was clicked.</summary>
        public int MenuChangedFrame { get; private set; } = -1;
        MenuScreen optionsReturn = MenuScreen.Title;
        string birthDay = "", birthMonth = "", birthYear = "";
        /// <summary>
        /// One slot for each of six need values.
        /// </summary>
        readonly double[] needValues = new double[6];
        readonly Dictionary<string, Texture2D> icons = new Dictionary<string, Texture2D>();
        int sellQty = 1;
        int expeditionLevel = 1;
        readonly HashSet<string> expeditionGear = new HashSet<string>();
        int tutSpokenStep = -1;
        int bagFilter = -1;
        string bagSearch = "";
        public readonly BookFilter BookFilter = new BookFilter();
        Vector2 bookBubbleAt = new Vector2(0.5f, 0.5f);

        /// <summary>Opens a window already on what a tutorial step points at, for demos.</summary>
        public void DemoBag(int filter, string item) { Window = HudWindow.Bag; bagFilter = filter; bagItem = item; }
        public void DemoShop(int tab) { Window = HudWindow.Shop; shopTab = tab; }

        /// <summary>Uses (or equips) the armed consumable on the given cat. Returns
        /// true when there was one waiting.</summary>
        public bool UseArmedOn(string catId)
        {
            if (ArmedConsumable == null) return false;
            // An id that parses as a tool goes to EquipTool; anything else goes to UseConsumable.
            // Both results carry the message shown next.
            var r = Bag.TryParseTool(ArmedConsumable, out _, out _)
                ? game.Backend.EquipTool(catId, ArmedConsumable)
                : game.Backend.UseConsumable(ArmedConsumable, catId);
            Toast(r.message);
            // Clearing at zero or below makes later calls return false until another consumable is
            // armed.
            if (Bag.Count(S, ArmedConsumable) <= 0) ArmedConsumable = null;
            return true;
        }

        /// <summary>
        /// All four edges must lie inside, so a rect touching the screen edge still fits.
        /// </summary>
        static bool FitsScreen(Rect g, Rect screen) { return g.xMin >= screen.xMin && g.xMax <= screen.xMax && g.yMin >= screen.yMin && g.yMax <= screen.yMax; }
        /// <summary>
        /// For a 1920-wide screen at x 0, a 100-wide rect at x 1900 is moved to x 1820. The y axis
        /// is handled the same way.
        /// </summary>
        static Rect ClampToScreen(Rect g, Rect screen) { return new Rect(Mathf.Clamp(g.x, screen.xMin, screen.xMax - g.width), Mathf.Clamp(g.y, screen.yMin, screen.yMax - g.height), g.width, g.height); }
        bool IsSelectedCat(CatInstance c) { return c.id == game.Interaction.SelectedCatId; }
        /// <summary>
        /// With origin (100,50) and s 2, rect (10,5,20,10) becomes (120,60,40,20).
        /// </summary>
        static Rect PlaceScaled(Rect a, Vector2 origin, float s) { return new Rect(origin.x + a.x * s, origin.y + a.y * s, a.width * s, a.height * s); }
        /// <summary>
        /// The recipe must have an input key starting with "blueprint_", or First throws. Only the
        /// first such key is counted in the bag.
        /// </summary>
        bool HasBlueprint(RecipeDef rc) { return Bag.Count(S, rc.inputs.Keys.First(k => k.StartsWith("blueprint_"))) > 0; } // needs the plan
    }
}
