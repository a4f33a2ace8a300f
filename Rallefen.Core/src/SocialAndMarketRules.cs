using System.Collections.Generic;
using Newtonsoft.Json;

namespace Rallefen.Core
{
    public sealed class SocialRules
    {
        public int giftMaxCookies = 50;
        public int helpMaxItems = 5;
        public int sabotageCookies = 50;
        public int dirtSpots = 25;
        /// <summary>
        /// Minutes of game time; the click value is what one click removes.
        /// </summary>
        public double fuseRepairMinutes = 10;
        public double fuseClickMinutes = 0.5;

        // Robo a otro jugador: proporciones de la despensa y potes, y topes absolutos.
        public double theftPantryFraction = 0.5;   // la mitad de las comidas
        /// <summary>
        /// Fractions apply to the victim's stock and the Max values cap the result in absolute
        /// units.
        /// </summary>
        public double theftJarFraction = 0.25;     // un cuarto de los potes
        public int theftJarMax = 300;
        public double theftCookieFraction = 0.20;  // un 20% de las cookies
        public int theftCookieMax = 2000;

        /// <summary>
        /// hiddenCatsToFeed is how many hidden cats an attack involves; guards is a count, not a
        /// chance.
        /// </summary>
        public int hiddenCatsToFeed = 5;
        public int guards = 2;

        /// <summary>Protección de principiante, en días.</summary>
        public double shieldNewDays = 3;

        /// <summary>Chance diario de que un vecino te haga un regalo.</summary>
        public double friendGiftChancePerDay = 0.5;

        /// <summary>Chance diario de que un vecino pase a ayudarte.</summary>
        public double friendVisitChancePerDay = 0.8;

        /// <summary>Chance diario de que un vecino te ataque.</summary>
        public double friendAttackChancePerDay = 0.15;

        /// <summary>Nombres de los vecinos simulados.</summary>
        public List<string> friendNames = new List<string>();

        /// <summary>Ausencia mínima, en horas, para la protección.</summary>
        public double shieldAwayHours = 24;
    }

    public sealed class MarketRules
    {
        // Bandas como múltiplos del valor base del producto.
        public double bandMin = 0.5;
        /// <summary>
        /// Multiples of the base value: a base of 40 gives prices from 20 to 120.
        /// </summary>
        public double bandMax = 3.0;

        public int botListings = 12;           // ofertas mostradas en el mercado
        public double refreshHours = 4;        // cada cuánto rotan
        public int maxPlayerListings = 5;
        public int maxListingUnits = 10;       // unidades como mucho en un anuncio propio
        /// <summary>
        /// Listing 5 units lowers the factor by 0.10; each purchase raises it by 0.05.
        /// </summary>
        public double supplyPerUnit = 0.02;    // -2% por unidad puesta a la venta
        public double demandPerPurchase = 0.05;
        /// <summary>
        /// Fraction of the remaining distance to 1 closed per hour.
        /// </summary>
        public double driftPerHour = 0.02;     // el factor se acerca a 1
    }
}
