using Newtonsoft.Json;

namespace Rallefen.Core
{
    // Parsea el JSON de reglas y el de gatos y deja el resultado en un RulesData ya indexado.
    public static class RulesLoader
    {
        /// <summary>
        /// The cats catalog replaces whatever cats the rules JSON held; Index runs last so lookups
        /// include them.
        /// </summary>
        public static RulesData Parse(string rulesJson, string catsJson)
        {
            RulesData d = JsonConvert.DeserializeObject<RulesData>(rulesJson);
            var cats = JsonConvert.DeserializeObject<CatCatalog>(catsJson);
            d.cats = cats.cats;
            d.Index();
            return d;
        }
    }
}
