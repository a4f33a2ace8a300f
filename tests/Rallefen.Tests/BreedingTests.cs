/*
 * Checks breeding through LocalBackend on a new house. By hand, breeding costs 100 cookies and 2
 * grilled_fish and gives the mother a pregnancy whose kitten is born on a later tick. Its refusals
 * are checked one by one, each with its own message. A male and a female shut alone in a room
 * breed by chance during ticks. A chance breeding needs only a free male and female and costs
 * nothing. DebugNextBreed decides whether the next breeding fails, and Pair fixes the sexes of the
 * first two starting cats so each test knows its parents.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class BreedingTests
    {
        /// <summary>The first two starting cats as a male and a female.</summary>
        static (CatInstance dad, CatInstance mom) Pair(GameState s)
        {
            // Whatever sexes the new house gave these two cats are overwritten; cats[2] and
            // cats[3] keep theirs unless a test sets them.
            s.cats[0].sex = Sex.Male;
            s.cats[1].sex = Sex.Female;
            return (s.cats[0], s.cats[1]);
        }

        [Fact]
        public void BreedingByHandPaysAndTheKittenIsBornAfterTheGestation()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            var (dad, mom) = Pair(s);
            Bag.Add(s, "grilled_fish", 2);
            BreedResult bred = null;
            CatInstance born = null;
            b.Bred += r => bred = r;
            b.KittenBorn += c => born = c;
            // With false the next breeding succeeds, as the asserts below show; with true it
            // fails.
            b.DebugNextBreed(false);
            double cookies = s.cookies;

            OpResult r = b.Breed(dad.id, mom.id);
            Assert.True(r.ok, r.message);
            Assert.Same(mom, bred.mother);
            Assert.Equal(cookies - 100, s.cookies);
            Assert.Equal(0, Bag.Count(s, "grilled_fish"));
            // The due time is compared to 6 decimal places, and the 24-unit tick below is enough
            // to pass it and bring the birth.
            Assert.Equal(33, mom.pregnancy.bornAt, 6);

            b.Tick(24, new List<string>());
            Assert.Null(mom.pregnancy);
            Assert.NotNull(born);
            Assert.Equal(mom.id, born.mother);
            Assert.Equal(dad.id, born.father);
            Assert.Contains(born, s.cats);
            // kittensBorn counts each birth, so one kitten gives 1.
            Assert.Equal(1, s.kittensBorn);
        }

        [Fact]
        public void BreedingByHandRefusesWhatItsChecksForbid()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            var (dad, mom) = Pair(s);
            // The refusals are reached in turn: the same cat twice, two males, no cook's meals, 99
            // cookies against the 100 needed, a retired mother, and parents in rooms that are not
            // connected.
            Assert.Equal("Elige dos gatos", b.Breed(dad.id, dad.id).message);
            s.cats[2].sex = Sex.Male;
            Assert.Equal("Hace falta un macho y una hembra", b.Breed(dad.id, s.cats[2].id).message);
            Assert.Equal("Hacen falta 2 comidas del cocinero (no croquetas)", b.Breed(dad.id, mom.id).message);
            Bag.Add(s, "grilled_fish", 4);
            s.cookies = 99;
            Assert.Equal("Hacen falta 100 cookies", b.Breed(dad.id, mom.id).message);
            s.cookies = 500;
            // Retiring puts the mother in the book, and SummonCat below brings her back into the
            // new small room.
            b.RetireCat(mom.id);
            Assert.Equal(Collection.DisplayName(b.Rules, mom) + " está en el libro", b.Breed(dad.id, mom.id).message);

            ModuleInstance small = PlotLogic.Module(s, b.BuyModule("small", 1, 0).id);
            b.SummonCat(mom.id, small.id);
            // Toggling the door at 1,0 leaves the parents unable to meet, and the second toggle
            // after the assert opens the way again.
            b.ToggleDoor(1, 0);
            Assert.Equal("No pueden encontrarse: conecta sus habitaciones", b.Breed(dad.id, mom.id).message);
            b.ToggleDoor(1, 0);

            // a failed breeding is paid and both parents rest a day
            b.DebugNextBreed(true);
            // Cookies go from 500 to 400, so the 100 cookies are paid even when the breeding
            // fails, and no pregnancy starts.
            Assert.StartsWith("No hubo suerte", b.Breed(dad.id, mom.id).message);
            Assert.Equal(400, s.cookies);
            Assert.Null(mom.pregnancy);
            // An immediate second try is refused because the parents now rest; the message names
            // the father.
            Assert.StartsWith(Collection.DisplayName(b.Rules, dad) + " puede volver a criar en ", b.Breed(dad.id, mom.id).message);
        }

        [Fact]
        public void APairLockedInARoomBreedsByChance()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            var (dad, mom) = Pair(s);
            s.cats[2].sex = s.cats[3].sex = Sex.Male;                    // nobody else can pair up
            ModuleInstance small = PlotLogic.Module(s, b.BuyModule("small", 1, 0).id);
            b.MoveCat(dad.id, small.id);
            b.MoveCat(mom.id, small.id);
            // With the door toggled, the pair is shut in the small room together, and the 5-unit
            // tick below, with success forced, lets them breed by chance.
            b.ToggleDoor(1, 0);
            b.DebugNextBreed(false);
            b.Tick(5, new List<string>());
            Assert.NotNull(mom.pregnancy);
            Assert.Equal(dad.id, mom.pregnancy.fatherId);
        }

        [Fact]
        public void BreedingByChanceNeedsOnlyAFreeMaleAndFemale()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            var (dad, mom) = Pair(s);
            // With cookies at 0, a successful chance breeding shows that it costs nothing; the
            // third argument true asks for breeding by chance.
            s.cookies = 0;
            s.cats[2].sex = Sex.Male;
            Assert.Equal("Hace falta un macho y una hembra", b.Breed(dad.id, s.cats[2].id, true).message);
            // A tired mother is refused, and she is set back to not tired before the breeding that
            // succeeds.
            mom.tired = true;
            Assert.Equal(Collection.DisplayName(b.Rules, mom) + " está cansado", b.Breed(dad.id, mom.id, true).message);
            mom.tired = false;
            b.DebugNextBreed(false);
            Assert.True(b.Breed(dad.id, mom.id, true).ok);
            Assert.Equal(0, s.cookies);
            Assert.NotNull(mom.pregnancy);
        }
    }
}
