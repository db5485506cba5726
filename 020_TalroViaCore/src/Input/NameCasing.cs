using System;
using System.Collections.Generic;

namespace TalroVia.Core.Input;

        /// <summary>
        /// How a name is cased: the first letter of each word starts with an
        /// upper-case letter.
        /// </summary>
    public static class NameCasing
    {
        /// <summary>
        /// Words that are left in lower case unless they begin the name.
        /// </summary>
        private static readonly HashSet<string> Connectors = new(StringComparer.Ordinal)
        {
            "and", "of", "the", "&", "bin", "bint", "ul", "al", "ud"
        };

        /// <summary>
        /// Capitalises the first letter of each entirely lower-case Latin word.
        /// </summary>
        /// <description>
        /// A word is capitalised by capitalising its first character, and the
        /// rest of it left as it was written: an acronym stays whole, and so
        /// does a word that begins with a figure.
        /// </description>
        public static string Apply(string text)
        {
            ArgumentNullException.ThrowIfNull(text);

            var characters = text.ToCharArray();
            var wordStart = true;
            var i = 0;

            while (i < characters.Length)
            {
                if (IsWordBreak(characters[i]))
                {
                    i++;
                    continue;
                }

                var start = i;
                while (i < characters.Length && !IsWordBreak(characters[i]))
                {
                    i++;
                }

                // The word is read from the original text, so earlier changes to the characters
                // array cannot affect the test.
                var word = text[start..i];

                // A connector is capitalised only as the first word: "the bank of lahore" becomes
                // "The Bank of Lahore".
                if ((!Connectors.Contains(word) || wordStart)
                    && IsUncapitalisedLatinWord(word))
                {
                    characters[start] = char.ToUpperInvariant(characters[start]);
                }

                wordStart = false;
            }

            return new string(characters);
        }

        /// <summary>Whether a character ends a word and starts the next.</summary>
        private static bool IsWordBreak(char c) => char.IsWhiteSpace(c) || c == '-';

        /// <summary>
        /// Whether a word is entirely lower-case Latin script.
        /// </summary>
        /// <description>
        /// Anything else is left alone: capitalising is only applied to Latin
        /// script.
        /// </description>
        private static bool IsUncapitalisedLatinWord(string word)
        {
            // A word that starts with a figure or a symbol is left as written, so "&" and "3rd"
            // are never changed.
            if (word.Length == 0 || !char.IsLetter(word[0]))
            {
                return false;
            }

            foreach (var c in word)
            {
                // Non-letters inside a word, such as an apostrophe, do not stop it being
                // capitalised; a single capital or non-Latin letter does.
                if (char.IsLetter(c) && (!IsLatinLetter(c) || !char.IsLower(c)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Whether a character is a Latin-script letter: ASCII, Latin-1
        /// Supplement, or Latin Extended-A and B.
        /// </summary>
        private static bool IsLatinLetter(char c) =>
            char.IsAsciiLetter(c) || c >= 0xC0 && c <= 0xFF && c != 0xD7 && c != 0xF7 ||
            c >= 0x100 && c <= 0x24F;
    }
