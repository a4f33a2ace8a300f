/*
 * Drives the HUD windows of the sample house toward actions the rules refuse, then checks that the
 * game state did not change. The refused actions are a summon with no room, an order the bag
 * cannot cover, hand cooking with an empty queue, a second gift the same day, a sabotage of a
 * guarded friend and a fourth market listing. Each test boots through Playing.ToSampleHouse and
 * opens its window with a key. It finds controls by text, kind or position in the last drawn GUI,
 * and lets frames run after each input before reading anything back.
 */
using System.Linq;
using Rallefen.Core;
using Rallefen.Game;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.StandIn;
using Xunit;

namespace Rallefen.Tests.Game
{
    /// <summary>What the HUD windows refuse, and that a refusal leaves the house as it was.</summary>
    [Collection("Game")]
    public class WindowFaultTests
    {

        /// <summary>
        /// Two frames run after the key, so the GUI read afterwards is one drawn once the key has
        /// been handled.
        /// </summary>
        static void Press(Key key)
        {
            Host.PressKey(key);
            Host.RunFrames(2);
        }

        [Fact]
        public void TheBookHidesCardsNotOwnedAndKeepsTheCatWhenTheHouseIsFull()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            Press(Key.C);
            // A cat kind that no owned cat uses; First throws if the house already owns every kind
            // in the rules.
            CatDef stranger = game.Rules.cats.First(d => game.State.cats.All(c => c.def != d.id));
            // The card is selected straight through the HUD, so no page turning is needed to reach
            // it.
            game.Hud.BookSelectAt(stranger.id, new Vector2(0.5f, 0.5f));
            Host.RunFrames(2);
            Assert.True(Playing.Shows($"#{stranger.number:000} ???") && Playing.Shows("Aún no la tienes"));
            Assert.False(Playing.Shows("Invocar a la casa"));

            Press(Key.C);
            Press(Key.F1);
            Playing.Click("+100 gatos (hasta llenar)");
            Playing.Click("+100 gatos (hasta llenar)");                    // the sample house takes more than a hundred
            Press(Key.F1);
            Press(Key.C);
            // After the two fills, at least one cat has no module and so waits in the book; First
            // throws if every cat found a place.
            CatInstance waiting = game.State.cats.First(c => c.moduleId == null);
            game.Hud.BookSelectAt(waiting.def, new Vector2(0.5f, 0.5f));
            Host.RunFrames(2);
            Playing.Click("Invocar a la casa");
            Assert.Null(waiting.moduleId);
            Assert.True(Playing.Shows("No hay espacio en la casa"));
        }

        [Fact]
        public void OrdersAndTheKitchenRefuseWhatTheHouseCannotDo()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            Press(Key.O);
            // The cards follow the orders drawn; the one taken is the first the bag cannot cover.
            OrderInstance[] open = game.State.orders.Where(o => o.lines.Count > 0).ToArray();
            // Counts the leading orders the bag can deliver, which makes card the index of the
            // first one it cannot; with orders 0 and 1 deliverable and order 2 not, card is 2.
            int card = open.TakeWhile(o => Orders.CanDeliver(game.State, o)).Count();
            Assert.True(card < open.Length, "the bag covers every order");
            // Each order card draws one reward label, so the card-th such label belongs to the
            // chosen order.
            GuiItem row = Host.Gui.Where(i => i.Text != null && i.Text.Contains("Recompensa: ")).ElementAt(card);
            // The deliver button is the one whose right edge lines up with the label's right edge
            // within 2 px and whose top lies less than 40 px below the label's top.
            GuiItem deliver = Host.Gui.First(i => i.Text == "Entregar" && Mathf.Abs(i.Rect.x + i.Rect.width - row.Rect.x - row.Rect.width) < 2f
                && i.Rect.y > row.Rect.y && i.Rect.y < row.Rect.y + 40f);
            // The button is drawn disabled; it is clicked anyway, and no order may count as
            // delivered.
            Assert.False(deliver.Enabled);
            Host.ClickGui(deliver);
            Host.RunFrames(2);
            Assert.Equal(0, game.State.ordersDelivered);
            Press(Key.O);

            // A kitchen with a dish queued but no cook at it: the hand cooking stays shut.
            ItemInstance kitchen = game.State.modules.SelectMany(m => m.items).First(i => game.Rules.Item(i.def)?.profession == Profession.Cook);
            // ClickOn seeks a screen point where the kitchen is the first thing a click takes, so
            // cats walking in front do not take the click.
            Playing.ClickOn(game.View.ItemTransform(kitchen.id));
            GuiItem cook = Host.Gui.First(i => i.Text != null && i.Text.StartsWith("Cocinar a mano"));
            Assert.Equal("Cocinar a mano: No hay nada en la cola", cook.Text);
            Assert.False(cook.Enabled);
            Host.ClickGui(cook);
            Host.RunFrames(2);
            // The disabled button must not open the cooking window.
            Assert.NotEqual(HudWindow.Cooking, game.Hud.Window);
        }

        [Fact]
        public void FriendsRefuseASecondGiftTheSameDayAndTheSabotageOfAProtectedHouse()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            Press(Key.G);
            FriendState friend = game.State.friends[0];
            GuiItem name = Host.Gui.First(i => i.Text == friend.name);
            // The friend's text-less buttons whose centres lie in a 520 by 300 px area starting
            // 200 px left of the name, sorted left to right; index 1 is the gift disc, the same
            // order FriendDiscs gives in WindowTests.
            GuiItem gift = Host.Gui.Where(i => i.Kind == "Button" && string.IsNullOrEmpty(i.Text)
                && new Rect(name.Rect.x - 200f, name.Rect.y, 520f, 300f).Contains(i.Rect.center)).OrderBy(i => i.Rect.x).ElementAt(1);
            Host.ClickGui(gift);
            Host.RunFrames(2);
            // Cookies after the first gift; the repeat gift must leave this amount as it is.
            double cookies = game.State.cookies;
            Host.ClickGui(gift);
            Host.RunFrames(2);
            // The last argument rounds both doubles to 0 decimal places before comparing them.
            Assert.Equal(cookies, game.State.cookies, 0);

            // A friend the CanSabotage check turns down; First throws if every friend can be
            // sabotaged.
            FriendState guarded = game.State.friends.First(f => !Friends.CanSabotage(game.Rules, game.State, f).ok);
            name = Host.Gui.First(i => i.Text == guarded.name);
            GuiItem sabotage = Host.Gui.Where(i => i.Kind == "Button" && string.IsNullOrEmpty(i.Text)
                && new Rect(name.Rect.x - 200f, name.Rect.y, 520f, 300f).Contains(i.Rect.center)).OrderBy(i => i.Rect.x).ElementAt(3);
            Host.ClickGui(sabotage);
            Host.RunFrames(2);
            Assert.Null(game.State.sabotage);
            // The refusal keeps the friends window open rather than moving on to the sabotage
            // window.
            Assert.Equal(HudWindow.Friends, game.Hud.Window);
        }

        [Fact]
        public void TheMarketTakesThreeListingsAtMost()
        {
            GameBootstrap game = Playing.ToSampleHouse();
            Press(Key.M);
            // The market's tabs are the buttons exactly 220 px wide; tabs[1] is the selling tab.
            GuiItem[] tabs = Host.Gui.Where(i => i.Kind == "Button" && i.Rect.width == 220f).ToArray();
            Host.ClickGui(tabs[1]);
            Host.RunFrames(2);
            for (int i = 0; i < 4; i++)
            {
                // Each pass takes the i-th bag tile, a 150 px square button, and then the last
                // button 56 px high to list it; the fourth pass is the one that must be refused.
                Host.ClickGui(Host.Gui.Where(t => t.Kind == "Button" && t.Rect.width == 150f && t.Rect.height == 150f).ElementAt(i));
                Host.RunFrames(2);
                Host.ClickGui(Host.Gui.Last(t => t.Kind == "Button" && t.Rect.height == 56f));
                Host.RunFrames(2);
            }
            // Four listing attempts leave three listings in the state.
            Assert.Equal(3, game.State.market.mine.Count);
        }
    }
}
