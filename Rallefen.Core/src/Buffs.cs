namespace Rallefen.Core
{
    /// <summary>Temporary cat and house bonuses that add to the work speed.</summary>
    public static class Buffs
    {
        public static double Bonus(GameState s, CatInstance c)
        {
            double b = 0;
            // Bonuses add together; petting always adds 0.1, so petting plus a 0.2 meal gives
            // +0.3.
            if (c.pettedUntil > s.gameHours) b += 0.1;
            if (c.mealBuffUntil > s.gameHours) b += c.mealBuff;
            if (c.drinkBuffUntil > s.gameHours) b += c.drinkBuff;
            if (s.houseBuffUntil > s.gameHours) b += s.houseBuff;
            return b;
        }
    }
}
