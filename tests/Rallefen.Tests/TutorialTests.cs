/*
 * Tests the tutorial controls of LocalBackend. StartTutorial resets the house to its tutorial
 * layout with no cats and automation off. GiftCat, GiveItems and AddDirt stage it step by step.
 * SetTutorial moves the step forward, and -1 ends it, which turns the automation switches back on.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class TutorialTests
    {
        [Fact]
        public void TheTutorialStartsEmptyGiftsACatAndItemsAndEnds()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            // Starting the tutorial removes every cat, swaps the explorer table for a recycler,
            // leaves 6 kibble and turns auto assign off.
            Assert.Equal("Bienvenido a la mansión", b.StartTutorial().message);
            ModuleInstance lobby = Navigation.Lobby(s);
            Assert.Empty(s.cats);
            Assert.Contains(lobby.items, i => i.def == "recycler");
            Assert.DoesNotContain(lobby.items, i => i.def == "explorer_table");
            Assert.Equal(6, Pantry.Count(s, "kibble"));
            Assert.Equal(0, s.tutorial);
            Assert.False(s.autoAssign);

            // Cat index 3 becomes the tutorial cat and stays unplaced.
            Assert.Equal("Regalo: Canela", b.GiftCat(new[] { 3 }).message);
            CatInstance gift = s.cats.Single();
            Assert.Equal(gift.id, s.tutorialCat);
            Assert.Null(gift.moduleId);

            // With the last argument true, the items count as a mafia delivery.
            Assert.Equal("Cocina, Croquetas ×5", b.GiveItems(new Dictionary<string, int> { { "kitchen", 1 }, { "kibble", 5 } }, true).message);
            Assert.Equal(1, Bag.Count(s, "kitchen"));
            Assert.Equal(1, s.mafiaDeliveries);
            Assert.Equal("8 desechos", b.AddDirt(lobby.id, 8).message);
            Assert.Equal(8, s.dirt.Count);

            // Moving past the gift step to step 4 clears the tutorial cat.
            b.SetTutorial(4);
            Assert.Equal(4, s.tutorial);
            Assert.Null(s.tutorialCat);
            b.SetTutorial(-1);
            Assert.True(s.autoAssign);
            Assert.True(s.autoKibble);
        }

        [Fact]
        public void AnOwnedGiftGivesAnotherCommonAndAnEndedTutorialLeavesTheSwitches()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            b.StartTutorial();
            b.GiftCat(new[] { 3 });
            Assert.True(b.GiftCat(new[] { 3 }).ok);                      // Canela is owned: any common comes
            Assert.Equal(2, s.cats.Count);
            Assert.All(s.cats, c => Assert.Equal(Rarity.Common, b.Rules.Cat(c.def).rarity));

            // Once the tutorial has ended, another -1 leaves auto assign as the player set it.
            b.SetTutorial(-1);
            b.SetAutoAssign(false);
            b.SetTutorial(-1);
            Assert.False(s.autoAssign);
        }
    }
}
