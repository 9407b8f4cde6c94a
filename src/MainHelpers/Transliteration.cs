using System.Collections.Generic;
using System.Text;

namespace MainHelpers
{
    /// <summary>
    /// Writes Cyrillic text in Latin letters, e.g. "Щука" gives "Shchuka". Other characters stay.
    /// </summary>
    public static class Transliteration
    {
        static readonly Dictionary<char, string> Letters = new Dictionary<char, string>
        {
            ['а'] = "a", ['б'] = "b", ['в'] = "v", ['г'] = "g", ['д'] = "d", ['е'] = "e", ['ё'] = "yo",
            ['ж'] = "zh", ['з'] = "z", ['и'] = "i", ['й'] = "y", ['к'] = "k", ['л'] = "l", ['м'] = "m",
            ['н'] = "n", ['о'] = "o", ['п'] = "p", ['р'] = "r", ['с'] = "s", ['т'] = "t", ['у'] = "u",
            ['ф'] = "f", ['х'] = "kh", ['ц'] = "ts", ['ч'] = "ch", ['ш'] = "sh", ['щ'] = "shch", ['ъ'] = "",
            ['ы'] = "y", ['ь'] = "", ['э'] = "e", ['ю'] = "yu", ['я'] = "ya",
        };

        public static string Get(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            var result = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                var lower = char.ToLowerInvariant(c);
                if (!Letters.TryGetValue(lower, out var latin))
                {
                    result.Append(c);
                    continue;
                }

                // An upper-case letter keeps its first Latin letter upper-case ("Ж" gives "Zh").
                if (c != lower && latin.Length > 0)
                    latin = char.ToUpperInvariant(latin[0]) + latin.Substring(1);
                result.Append(latin);
            }
            return result.ToString();
        }
    }
}
