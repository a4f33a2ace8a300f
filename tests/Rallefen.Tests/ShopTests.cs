/*
 * Checks the shop side of LocalBackend on a fresh shipped house: opening and buying packs, buying
 * items into the bag, and refusals that leave cookies and the bag unchanged. Each test builds its
 * own house, and the expected numbers follow from its 500 starting cookies and 4 cats.
 */
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class ShopTests
    {
        [Fact]
        public void APackPutsANewCatInTheBook()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            CatInstance shown = null;
            // The handler keeps the cat it is given, so the test can check it is the very object
            // added to s.cats.
            b.PackOpened += (p, c) => shown = c;
            OpResult r = b.OpenPack();
            Assert.True(r.ok, r.message);
            CatInstance cat = s.cats.Single(c => c.id == r.id);
            Assert.Same(cat, shown);
            Assert.Null(cat.moduleId);
            Assert.True(cat.isNew);
            // A pack costs 100, so 500 drops to 400; the new cat is unplaced (null moduleId) and
            // flagged new.
            Assert.Equal(400, s.cookies);
            Assert.Equal(1, s.packsOpened);
        }

        [Fact]
        public void PacksAreSoldByTheBundleOrByThePiece()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            s.cookies = 1200;
            // Ten packs from 1200 leave 300, so the bundle costs 900 rather than 10 × 100; the
            // cats go from 4 to 14.
            Assert.Equal("10 sobres abiertos: mira el libro", b.BuyPacks(10).message);
            Assert.Equal(300, s.cookies);
            Assert.Equal(14, s.cats.Count);
            // Three more are charged at the single price of 100 each, emptying the wallet. The two
            // refused buys after this do not count, so packsOpened ends at 10 + 3.
            Assert.True(b.BuyPacks(3).ok);
            Assert.Equal(0, s.cookies);
            Assert.Equal("Te faltan 100 cookies", b.BuyPacks(1).message);
            Assert.Equal("Un sobre cuesta 100 cookies", b.OpenPack().message);
            Assert.Equal(13, s.packsOpened);
        }

        [Fact]
        public void TheShopSellsConsumablesAndDecorToTheBag()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            Assert.Equal("+10 Croquetas al bolso", b.BuyItem("kibble", 10).message);
            Assert.Equal("+1 Planta al bolso", b.BuyItem("plant", 1).message);
            // Kibble is 5 each (10 for 50) and a plant is 12.
            Assert.Equal(500 - 50 - 12, s.cookies);
            Assert.Equal(10, Bag.Count(s, "kibble"));
            Assert.Equal(1, Bag.Count(s, "plant"));
        }

        [Fact]
        public void TheShopRefusesWhatItDoesNotSellOrCannotBePaid()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            Assert.Equal("Eso no se vende en la tienda", b.BuyItem("coffee", 1).message);        // no shop price
            Assert.Equal("Eso no se vende en la tienda", b.BuyItem("worker_desk", 1).message);   // a station, not decor
            Assert.Equal("Eso no se vende en la tienda", b.BuyItem("kibble", 0).message);
            // 120 kibble at 5 each is 600, and the message gives the 100 that 500 cookies falls
            // short by.
            Assert.Equal("Te faltan 100 cookies", b.BuyItem("kibble", 120).message);
            Assert.Equal("Comprar cookies con dinero real llega con Steam, en la fase online", b.BuyCookies(0).message);
            Assert.Equal(500, s.cookies);
            Assert.Equal(0, Bag.Count(s, "kibble"));
        }
    }
}
