// Stand-in for the game's Localization: replaces each $token in a text with its English word from a small table (an
// unknown token shows without its '$'), and reports the selected language, which the host sets (SetLanguage).
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
    private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
    {
        { "item_wood", "Wood" }, { "item_stone", "Stone" }, { "item_flint", "Flint" }, { "item_coal", "Coal" },
        { "ui_chest", "Chest" }, { "ui_stackall", "Stack all" }, { "ui_takeall", "Take all" }, { "ui_stacked", "Stacked {0} items" }
    };
    private static readonly Regex Token = new Regex(@"\$([A-Za-z0-9_]+)");
    private static Localization s_instance;
    private string m_language = "English";

    public static Localization instance => s_instance ??= new Localization();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Token.Replace(text, match => Words.TryGetValue(match.Groups[1].Value, out string word) ? word : match.Groups[1].Value);
    }

    public string GetSelectedLanguage() => m_language;

    // Stand-in only: the language a person picked in the game's settings.
    public void SetLanguage(string language) => m_language = language;
}
