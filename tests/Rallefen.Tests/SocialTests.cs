/*
 * Drives the social actions of LocalBackend: gifts and help to friends, help requests, letters out
 * to real neighbours and letters in, and sabotage with its card game, guards and repairs. Outgoing
 * letters are watched through the LetterOut event. Incoming letters go through ReceiveLetter,
 * which takes a letter id, a kind string and its payload and applies caps and protections before
 * changing GameState. Sabotage is a two-step flow: StartSabotage charges 50 cookies and deals
 * cards into s.sabotage, and FlipSabotageCard resolves exactly one of them.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class SocialTests
    {
        [Fact]
        public void GiftHelpAndAskFriendsForHelp()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            Letter sent = null;
            b.LetterOut += l => sent = l;
            Assert.Equal("La mafia lleva tu regalo a Marta: 20 cookies", b.GiftFriend("f1", 20).message);
            Assert.Equal(480, s.cookies);
            // The bag starts with 10 planks, so helping with 3 leaves 7.
            Assert.Equal("La mafia lleva 3 Tablón a Marta", b.HelpFriend("f1", "plank", 3).message);
            Assert.Equal(7, Bag.Count(s, "plank"));
            Assert.Null(sent);                                            // simulated friends get no letters

            Assert.True(b.AskHelp("brick").ok);
            Assert.Equal("brick", s.helpRequest);
            // After two game hours the open request is answered: it is cleared and the 4 starting
            // bricks have grown.
            b.Tick(2, new List<string>());
            Assert.Null(s.helpRequest);
            Assert.True(Bag.Count(s, "brick") > 4);
        }

        [Fact]
        public void GiftAndHelpRefuseWhatTheirChecksForbid()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            Assert.Equal("No encontrado", b.GiftFriend("f99", 10).message);
            Assert.Equal("Un regalo es de 1 a 50 cookies", b.GiftFriend("f1", 51).message);
            // A successful gift to f1 is what makes the next one to the same friend fail as
            // already given today.
            b.GiftFriend("f1", 10);
            Assert.Equal("Ya le regalaste hoy", b.GiftFriend("f1", 10).message);
            s.cookies = 5;
            Assert.Equal("No tienes tantas cookies", b.GiftFriend("f2", 10).message);

            Assert.Equal("No encontrado", b.HelpFriend("f99", "plank", 1).message);
            Assert.Equal("Una ayuda es de 1 a 5 cosas", b.HelpFriend("f1", "plank", 6).message);
            Assert.Equal("No tienes tantos", b.HelpFriend("f1", "beam", 1).message);
            b.HelpFriend("f1", "plank", 1);
            Assert.Equal("Ya le ayudaste hoy", b.HelpFriend("f1", "plank", 1).message);
            Assert.Equal("Elige qué pedir", b.AskHelp("").message);
        }

        [Fact]
        public void LettersGoOutOnlyToRealNeighbours()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            var sent = new List<Letter>();
            b.LetterOut += l => sent.Add(l);
            long now = 1_800_000_000;
            // A neighbour with account 7 appears as friend "u7" and replaces the simulated
            // friends, so Single finds only this one.
            b.SetNeighbours(new List<NeighbourInfo> { new NeighbourInfo { id = 7, name = "Ana", rooms = 3, created = now - 30 * 86400, seen = now } }, now);
            FriendState ana = s.friends.Single();
            Assert.Equal("u7", ana.id);
            Assert.True(ana.neighbour);

            b.GiftFriend("u7", 10);
            b.HelpFriend("u7", "plank", 2);
            b.Visited("u7");
            // Gift, help and visit each send one letter to the neighbour's account, in that order,
            // carrying the cookies or quantity sent.
            Assert.Equal(new[] { "regalo", "ayuda", "visita" }, sent.Select(l => l.kind));
            Assert.All(sent, l => Assert.Equal(7, l.account));
            Assert.Equal("Ana", sent[0].to);
            Assert.Equal(10, sent[0].cookies);
            Assert.Equal(2, sent[1].qty);

            // Passing null drops the neighbours and brings back the 5 simulated friends.
            b.SetNeighbours(null, now);
            Assert.Equal(5, s.friends.Count);
            Assert.DoesNotContain(s.friends, f => f.neighbour);
        }

        [Fact]
        public void LettersInAreTakenOnceAndKeepToTheRules()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            var events = new List<string>();
            // The 500-cookie gift is capped at 50, so 500 becomes 550. Receiving letter id 1 again
            // returns false and changes nothing.
            Assert.True(b.ReceiveLetter(1, "regalo", "Ana", 500, null, 0, null, events));
            Assert.Equal(550, s.cookies);                                // a gift is at most 50
            Assert.False(b.ReceiveLetter(1, "regalo", "Ana", 500, null, 0, null, events));
            Assert.Equal(550, s.cookies);

            s.helpRequest = "brick";
            // Nine bricks are capped at 5 on top of the 4 the house holds, and receiving them
            // answers the open request.
            b.ReceiveLetter(2, "ayuda", "Ana", 0, "brick", 9, null, events);
            Assert.Equal(4 + 5, Bag.Count(s, "brick"));                  // help is at most 5
            Assert.Null(s.helpRequest);

            // The listing gets market id 42. The sale letter naming 42 removes it and pays its 16
            // cookies: 550 + 16 = 566.
            b.MarketList("plank", 4, 4);
            b.MarketListed(s.market.mine[0].id, 42);
            b.ReceiveLetter(3, "venta", "Ana", 16, "plank", 4, null, events, 42);
            Assert.Empty(s.market.mine);
            Assert.Equal(566, s.cookies);

            // A purchase letter costs 30 cookies and brings 3 glass into the bag: 566 − 30 = 536.
            b.ReceiveLetter(4, "compra", "Ana", 30, "glass", 3, null, events);
            Assert.Equal(536, s.cookies);
            Assert.Equal(3, Bag.Count(s, "glass"));

            b.ReceiveLetter(5, "visita", "Ana", 0, null, 0, null, events);
            Assert.Equal("Ana visitó tu casa", s.socialLog[0]);

            b.ReceiveLetter(6, "sabotaje", "Ana", 0, null, 0, "power", events);
            Assert.Null(s.attack);                                       // a new house is shielded
            // Moving bornAt back ages the house past its shield, so the same sabotage letter now
            // applies and cuts the power.
            s.bornAt -= 100;
            b.ReceiveLetter(7, "sabotaje", "Ana", 0, null, 0, "power", events);
            Assert.Equal("power", s.attack.kind);
            Assert.True(s.powerCut);
        }

        [Fact]
        public void ASabotageDealsFiveCardsAndTheTheftCardSteals()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            FriendState marta = Friends.Friend(s, "f1");
            int meals = marta.pantryMeals, jars = marta.jarCookies;
            Assert.True(b.StartSabotage("f1").ok);
            // Starting costs 50, and five different cards are dealt.
            Assert.Equal(450, s.cookies);
            SabotageGame g = s.sabotage;
            Assert.Equal(5, g.cards.Distinct().Count());

            Assert.StartsWith("¡Robo! Tu mafia le quitó a Marta", b.FlipSabotageCard(g.cards.IndexOf(SabotageCard.Theft)).message);
            // The theft takes half the target's pantry meals, rounded down, as kibble; with 7
            // meals it takes 3 and leaves 4. The player's kibble is counted across pantry and bag
            // because what the pantry cannot hold goes to the bag. The player also gets a quarter
            // of the target's jar, at most 300, and the target is left repairing.
            Assert.Equal(meals - meals / 2, marta.pantryMeals);
            Assert.Equal(20 + meals / 2, Pantry.Count(s, "kibble") + Bag.Count(s, "kibble"));   // the overflow waits in the bag
            Assert.Equal(450 + System.Math.Min(300, jars / 4), s.cookies);
            Assert.True(marta.repairedAt > s.gameHours);
            // Only one card is flipped per game; after that there is nothing left to flip.
            Assert.Equal("No hay cartas que dar vuelta", b.FlipSabotageCard(0).message);
        }

        [Fact]
        public void SabotageRefusesProtectedHousesAndShortWallets()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            Assert.Equal("No encontrado", b.StartSabotage("f99").message);
            Assert.Equal("Nerea es nuevo: protegido sus primeros 3 días", b.StartSabotage("f5").message);
            Assert.Equal("Pablo lleva más de 24 h fuera: protegido", b.StartSabotage("f4").message);
            // Hour 23 keeps the next attack on the same day as this one.
            s.gameHours = 23;
            b.StartSabotage("f1");
            b.FlipSabotageCard(s.sabotage.cards.IndexOf(SabotageCard.Dirt));
            Assert.Equal("Ya atacaste a Marta hoy", b.StartSabotage("f1").message);
            s.gameHours = 24;                                            // the next day, before her repair ends
            Assert.Equal("La casa de Marta todavía se está reparando", b.StartSabotage("f1").message);
            s.cookies = 49;
            Assert.Equal("La mafia cobra 50 cookies", b.StartSabotage("f2").message);
            // While the player's own house is under attack, no sabotage can be started.
            b.DebugAttackMe("dirt");
            Assert.Equal("Primero repara tu casa", b.StartSabotage("f2").message);
        }

        [Fact]
        public void TheDefenceCardSetsGuardsAndTheLosingCardTurnsOnThePlayer()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            b.StartSabotage("f1");
            b.FlipSabotageCard(s.sabotage.cards.IndexOf(SabotageCard.Defence));
            // The defence card gives 2 guards. Stopping one attack brings them to 0 and leaves no
            // attack in place.
            Assert.Equal(2, s.guards);
            Assert.Equal("Los guardias pararon el ataque", b.DebugAttackMe("power").message);
            Assert.Equal(0, s.guards);
            Assert.Null(s.attack);

            b.StartSabotage("f2");
            // The losing card turns the sabotage on the player and sets an attack on their own
            // house.
            Assert.Equal("¡Carta perdedora! La mafia te sabotea a ti", b.FlipSabotageCard(s.sabotage.cards.IndexOf(SabotageCard.Loss)).message);
            Assert.NotNull(s.attack);
        }

        [Fact]
        public void APowerCutIsMendedAtTheFusesAndTheHiddenCatsAreFedByHand()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            Assert.Equal("La luz funciona", b.ClickFuse().message);
            // A power attack locks the house, so a second attack of any kind is refused while it
            // lasts.
            Assert.Equal("Sabotaje: power", b.DebugAttackMe("power").message);
            Assert.Equal("La casa ya está paralizada", b.DebugAttackMe("dirt").message);
            List<string> hidden = s.attack.hidden;
            Assert.Equal(4, hidden.Count);                               // every cat indoors hides
            Assert.Equal("Primero repara el daño del sabotaje", b.FeedHiddenCat(hidden[0]).message);

            // The first click on the fuses starts a 10-minute repair. Twenty more clicks, 21 in
            // all, bring the light back.
            Assert.Equal("Reparando fusibles: 10 min", b.ClickFuse().message);
            for (int i = 0; i < 19; i++) b.ClickFuse();
            Assert.Equal("¡Luz!", b.ClickFuse().message);
            Assert.False(s.powerCut);

            // Hidden cats can be fed only once the power is back, once each. The fourth feeding
            // ends the attack, and each feeding takes one kibble from the pantry: 20 − 4 = 16.
            Assert.Equal("Comió y se calmó (1/4)", b.FeedHiddenCat(hidden[0]).message);
            Assert.Equal("Ya comió", b.FeedHiddenCat(hidden[0]).message);
            Assert.Equal("Ese gato no está escondido", b.FeedHiddenCat("c999").message);
            b.FeedHiddenCat(hidden[1]);
            b.FeedHiddenCat(hidden[2]);
            Assert.Equal("¡La casa vuelve a la normalidad!", b.FeedHiddenCat(hidden[3]).message);
            Assert.Null(s.attack);
            Assert.Equal(16, Pantry.Count(s, "kibble"));
        }
    }
}
