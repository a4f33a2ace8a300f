/*
 * Checks the backend's cat-care actions on a fresh house: petting, bathing, play, bed rest and
 * litter boxes. Each action answers through its OpResult message and shows as a change on the cat
 * or the item. Items are placed in the lobby first, and the litter test relies on Tick to fill a
 * box over time.
 */
using System.Collections.Generic;
using System.Linq;
using Rallefen.Core;
using Xunit;

namespace Rallefen.Tests
{
    public class CareTests
    {
        [Fact]
        public void PettingBathingAndPlayingCheerACat()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            CatInstance cat = s.cats[0];
            cat.fun = 0.2;
            Assert.Equal($"{Collection.DisplayName(b.Rules, cat)} ronronea: +10% durante 1 h", b.PetCat(cat.id).message);
            // Petting raised fun from 0.2 to 0.5, a gain of 0.3.
            Assert.Equal(0.5, cat.fun, 6);
            Assert.StartsWith("Ya lo acariciaste: otra vez en 60 min", b.PetCat(cat.id).message);

            ModuleInstance lobby = Navigation.Lobby(s);
            string bath = b.PlaceItem(lobby.id, "bath", 6, 1, 0).id;
            string post = b.PlaceItem(lobby.id, "scratching_post", 9, 1, 0).id;
            cat.hygiene = 0.1;
            Assert.True(b.Bathe(cat.id, bath).ok);
            Assert.True(cat.hygiene > 0.9);
            Assert.Equal("Eso no es una bañera ni una ducha", b.Bathe(cat.id, post).message);
            // With services off, bathing is blocked, while play at the scratching post below still
            // works.
            s.servicesOn = false;
            Assert.Equal("Sin agua: paga la factura", b.Bathe(cat.id, bath).message);
            Assert.True(b.PlayAt(cat.id, post).ok);
            Assert.Equal("Eso no es un rascador", b.PlayAt(cat.id, bath).message);
        }

        [Fact]
        public void ATiredCatRestsSoonerInBed()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            CatInstance cat = s.cats[0];
            Assert.EndsWith("no está cansado", b.RestInBed(cat.id).message);
            cat.tired = true;
            cat.restUntil = s.gameHours + 3;
            // Tired, with 3 hours of rest still ahead, the cat may now go to bed; this sets
            // bedRest and moves restUntil to now plus the economy's bedRestHours.
            Assert.True(b.RestInBed(cat.id).ok);
            Assert.True(cat.bedRest);
            Assert.Equal(s.gameHours + b.Rules.economy.bedRestHours, cat.restUntil, 6);
        }

        [Fact]
        public void LitterBoxesFillAndAreCleanedByHand()
        {
            LocalBackend b = Shipped.NewHouse();
            GameState s = b.State;
            ModuleInstance lobby = Navigation.Lobby(s);
            string id = b.PlaceItem(lobby.id, "litter_box", 6, 1, 0).id;
            ItemInstance box = lobby.items.Single(i => i.id == id);
            // Just short of full, so one ticked hour pushes it over, and the tick reports this
            // through the events list.
            box.litterUsed = 39.9;
            var events = new List<string>();
            b.Tick(1, events);
            Assert.True(Litter.IsFull(b.Rules, box));
            Assert.Contains("El arenero de recibidor está lleno: tócalo para limpiarlo", events);
            Assert.Equal("Arenero limpio", b.CleanLitter(box.id).message);
            Assert.False(Litter.IsFull(b.Rules, box));
            // The lobby's first item is not a litter box, so cleaning it is refused; a modern box
            // cleans itself and is refused too.
            Assert.Equal("Eso no es un arenero", b.CleanLitter(lobby.items.First().id).message);
            string modern = b.PlaceItem(lobby.id, "litter_box_modern", 8, 1, 0).id;
            Assert.Equal("Este arenero se limpia solo", b.CleanLitter(modern).message);
        }
    }
}
