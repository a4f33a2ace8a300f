using System.IO;
using Rallefen.Core;

namespace Rallefen.Tests
{
    /// <summary>The shipped rules and cats, parsed as GameBootstrap.Init parses them, and a fresh house on them.</summary>
    static class Shipped
    {
        public static RulesData Rules()
        {
            string dir = Path.Combine(System.AppContext.BaseDirectory, "Rules");
            return RulesLoader.Parse(File.ReadAllText(Path.Combine(dir, "rules.json")), File.ReadAllText(Path.Combine(dir, "cats.json")));
        }

        public static LocalBackend NewHouse(int seed = 7)
        {
            RulesData r = Rules();
            var rng = new SystemRandom(seed);
            return new LocalBackend(r, LocalBackend.NewGame(r, rng), rng);
        }
    }
}
