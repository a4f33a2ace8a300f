/*
 * Covers the item market in LocalBackend: buying bot offers whole or in part, listing from the
 * bag, cancelling, the refusal messages, and online listings. Offline listings sell to bots as
 * time ticks; online ones go out through ListingOut and WithdrawOut, wait for MarketListed and
 * MarketWithdrawn, and bots leave them alone.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class MarketTests
    {
        [Fact]
        public void BuyingABotOfferWholeOrInPart()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            Assert.Equal(12, s.market.offers.Count);
            // The large wallet keeps price from limiting the buys; the second offer is a later one
            // with more than one unit, so a partial buy leaves some behind.
            s.cookies = 10000;
            Listing whole = s.market.offers[0], part = s.market.offers.Skip(1).First(l => l.qty > 1);
            int had = Bag.Count(s, whole.item), qty = whole.qty;
            Assert.True(b.MarketBuy(whole.id).ok);
            Assert.Equal(had + qty, Bag.Count(s, whole.item));
            // A whole buy costs qty × unitPrice; for example, 3 units at 5 cookies would take 15
            // from the 10000.
            Assert.Equal(10000 - qty * whole.unitPrice, s.cookies);
            Assert.DoesNotContain(whole, s.market.offers);
            Assert.True(Market.Factor(s, whole.item) > 1);                 // demand raises the price

            int left = part.qty - 1;
            // Buying one unit lowers qty on the same Listing object, which stays in the offers.
            Assert.True(b.BuyListing(part.id, 1).ok);
            Assert.Equal(left, part.qty);
            Assert.Contains(part, s.market.offers);
        }

        [Fact]
        public void BuyingRefusesGoneOffersWrongAmountsAndShortWallets()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            Listing l = s.market.offers[0];
            Assert.Equal("Ese anuncio ya no está", b.MarketBuy("l999").message);
            Assert.Equal("Cantidad no disponible", b.BuyListing(l.id, l.qty + 1).message);
            s.cookies = 0;
            // With an empty wallet, the shortfall is the full unit price of the single unit asked
            // for.
            Assert.Equal($"Te faltan {l.unitPrice} cookies", b.BuyListing(l.id, 1).message);
        }

        [Fact]
        public void AListingLeavesTheBagAndABotBuysItOverTime()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            // The house holds 10 planks; listing 5 takes them from the bag at once, and a day of
            // ticks lets a bot buy all 5 for 5 × 2 = 10 cookies and records one sale.
            Assert.Equal("En venta: 5 Tablón a 2 cookies cada uno", b.MarketList("plank", 5, 2).message);
            Assert.Equal(5, Bag.Count(s, "plank"));
            var events = new List<string>();
            b.Tick(24, events);
            Assert.Empty(s.market.mine);
            Assert.Equal(1, s.market.sold);
            Assert.Contains("Mercado: vendiste 5 Tablón por 10 cookies", events);
        }

        [Fact]
        public void CancellingAListingGivesItBack()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            b.MarketList("plank", 4, 4);
            Listing mine = s.market.mine.Single();
            Assert.Equal("Anuncio retirado: vuelve al bolso", b.MarketCancel(mine.id).message);
            // Listing 4 of the 10 planks and then cancelling restores all 10; a second cancel of
            // the same id finds nothing.
            Assert.Equal(10, Bag.Count(s, "plank"));
            Assert.Empty(s.market.mine);
            Assert.Equal("No encontrado", b.MarketCancel(mine.id).message);
        }

        [Fact]
        public void ListingRefusesWhatTheMarketForbids()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            Assert.Equal("Máximo 10 unidades por anuncio", b.MarketList("plank", 11, 4).message);
            Assert.Equal("Eso no se vende en el mercado (los gatos y las skins van a Steam)", b.MarketList("skin_voucher", 1, 4).message);
            Assert.Equal("No tienes tantos", b.MarketList("brick", 5, 4).message);
            // The price band is 0.5× to 3× the item's value, which is 2 to 12 cookies for a plank,
            // so 13 is refused.
            Assert.Equal("El precio debe estar entre 2 y 12 cookies (0,5× a 3× su valor)", b.MarketList("plank", 1, 13).message);
            for (int i = 0; i < 3; i++) Assert.True(b.MarketList("plank", 1, 4).ok);
            // Three open listings is the cap, so the fourth is refused.
            Assert.Equal("Máximo 3 anuncios", b.MarketList("plank", 1, 4).message);
        }

        [Fact]
        public void AnOnlineListingWaitsForTheServerAndBotsLeaveItAlone()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            b.OnlineMarket = true;
            Listing sent = null, withdrawn = null;
            b.ListingOut += l => sent = l;
            b.WithdrawOut += l => withdrawn = l;
            Assert.Equal("Al mercado de jugadores: 5 Tablón a 2 cookies cada uno", b.MarketList("plank", 5, 2).message);
            // An online listing stays pending and cannot be cancelled until MarketListed confirms
            // it with the server's number, here 42.
            Assert.True(sent.pending);
            Assert.Equal("Espera un momento: está yendo al mercado", b.MarketCancel(sent.id).message);

            b.MarketListed(sent.id, 42);
            b.Tick(24, new List<string>());
            Assert.Contains(sent, s.market.mine);
            Assert.Equal("Retirando el anuncio del mercado de jugadores…", b.MarketCancel(sent.id).message);
            Assert.Same(sent, withdrawn);
            // Cancelling a confirmed online listing only raises WithdrawOut; the five planks stay
            // out of the bag until MarketWithdrawn reports success.
            Assert.Equal(5, Bag.Count(s, "plank"));
            b.MarketWithdrawn(42, true);
            Assert.Equal(10, Bag.Count(s, "plank"));
        }
    }
}
