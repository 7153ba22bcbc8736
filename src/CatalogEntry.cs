/*
 * Holds one catalog row and writes it back out as a single line of fields separated by " | ".
 */
namespace OneMapToRuleThemAll
{
    public sealed class CatalogEntry
    {
        public string Biome;
        public string Type;
        public string Keyword;
        public string Display;
        public string Abbr;
        public string Icon;
        public string Prefabs;
        public string Source = "";
        public bool DefaultOff;

        public string Serialize()
        {
            var s = Biome + " | " + Type + " | " + Keyword + " | " + Display + " | " + Abbr + " | " + Icon;
            // Prefabs is added only when non-empty, so such rows end after six fields.
            if (!string.IsNullOrEmpty(Prefabs)) s += " | " + Prefabs;
            // Default-off rows get a "# " prefix.
            return DefaultOff ? "# " + s : s;
        }
    }
}
