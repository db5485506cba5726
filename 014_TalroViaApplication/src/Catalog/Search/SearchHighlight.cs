/*
 * Finds where the words of a search query occur in a product's text fields, and turns those hits
 * into character spans on the stored text plus one lead field to show next to the name. Compute
 * builds one Element for each non-empty field value. Each Element folds its text through Folded,
 * which keeps a source range for every folded character, and generates whole-word, split-piece and
 * joined-pair candidates. For each query word it then records either the strict folded ranges it
 * matched or, failing those, one typo text. Compute uses these per-word results to find the words
 * that the name, options or SKU already account for, and picks a lead from the other fields or, as
 * a last resort, a close-match text. Spans runs the same per-element matching on one text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TalroVia.Core.Search;

namespace TalroVia.Application.Catalog.Search;

/// <summary>
/// Computes highlight spans over source text, for one product at a time.
/// 
/// <para>Each text is folded with <see cref="TalroVia.Core.Search.SearchNormaliser"/>, one
/// source letter at a time, and every folded character remembers the source range it came
/// from. Matches are found in the folded text and mapped back, so a painted span always
/// points at the letters as they are stored.</para>
/// 
/// <para>These are display-only. Nothing in this class affects matching, ranking, scoring or
/// any persisted data.</para>
/// </summary>
public static class SearchHighlight
{
    /// <summary>Order in which fields are tried as the lead.</summary>
    private static readonly HighlightField[] LeadOrder =
    {
        HighlightField.Brand,
        HighlightField.Category,
        HighlightField.GenericName,
        HighlightField.SaltComposition,
        HighlightField.Tag,
        HighlightField.Barcode,
        HighlightField.DeviceCode,
    };

    public static ProductHighlight Compute(string query, ProductFields fields)
        => Compute(HighlightQuery.Parse(query), fields);

    public static ProductHighlight Compute(HighlightQuery query, ProductFields fields)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(fields);
        // An empty query returns the shared None result before any text is folded.
        if (query.IsEmpty)
        {
            return ProductHighlight.None;
        }

        // Each Element below holds per-word arrays indexed like this array, so index i in Strict,
        // Typo and the two flag arrays refers to the same typed word.
        TypedWord[] words = query.Words;
        List<Element> elements = new();
        // Elements are added in a fixed field order: name, options, brand, category, generic name,
        // salt composition, tags, SKU, barcodes, device codes. Both the lead search and the
        // close-match fallback take the first qualifying element in this order. SKU, barcodes and
        // device codes are matched as codes.
        Add(elements, HighlightField.Name, fields.Name, isCode: false, words);
        if (fields.OptionWords is not null)
        {
            foreach (string option in fields.OptionWords)
            {
                Add(elements, HighlightField.Options, option, isCode: false, words);
            }
        }
        Add(elements, HighlightField.Brand, fields.Brand, isCode: false, words);
        Add(elements, HighlightField.Category, fields.Category, isCode: false, words);
        Add(elements, HighlightField.GenericName, fields.GenericName, isCode: false, words);
        Add(elements, HighlightField.SaltComposition, fields.SaltComposition, isCode: false, words);
        if (fields.Tags is not null)
        {
            foreach (string tag in fields.Tags)
            {
                Add(elements, HighlightField.Tag, tag, isCode: false, words);
            }
        }
        Add(elements, HighlightField.Sku, fields.Sku, isCode: true, words);
        if (fields.Barcodes is not null)
        {
            foreach (string barcode in fields.Barcodes)
            {
                Add(elements, HighlightField.Barcode, barcode, isCode: true, words);
            }
        }
        if (fields.DeviceCodes is not null)
        {
            foreach (string deviceCode in fields.DeviceCodes)
            {
                Add(elements, HighlightField.DeviceCode, deviceCode, isCode: true, words);
            }
        }

        // explainedElsewhere[i] is set when word i has a strict hit in any element.
        // hasExactEvidence[i] is set only when that hit is in the name, an option or the SKU, so
        // it implies explainedElsewhere.
        bool[] explainedElsewhere = new bool[words.Length];
        bool[] hasExactEvidence = new bool[words.Length];
        foreach (Element element in elements)
        {
            for (int index = 0; index < words.Length; index++)
            {
                if (element.Strict[index].Count == 0)
                {
                    continue;
                }
                explainedElsewhere[index] = true;
                if (element.Field is HighlightField.Name or HighlightField.Options or HighlightField.Sku)
                {
                    hasExactEvidence[index] = true;
                }
            }
        }

        // Every element with at least one strict span becomes a FieldHighlight. The name is held
        // apart, and all other fields keep element order, so each of several tags or barcodes can
        // appear.
        List<FieldHighlight> fields1 = new();
        FieldHighlight? nameHighlight = null;
        foreach (Element element in elements)
        {
            List<HighlightSpan> spans = element.SpansOriginal();
            if (spans.Count == 0)
            {
                continue;
            }
            FieldHighlight highlight = new(element.Field, element.Text, spans);
            if (element.Field == HighlightField.Name)
            {
                nameHighlight = highlight;
            }
            else
            {
                fields1.Add(highlight);
            }
        }

        // The lead is the first field in LeadOrder that has an element with a strict hit on a word
        // the name, options and SKU leave unexplained; those three fields are not in LeadOrder.
        // Example: query 'para cold' on name 'Paracetamol' with category 'Cold & Flu'. 'para' has
        // exact evidence from the name, but 'cold' does not, so the category leads.
        FieldHighlight? lead = null;
        foreach (HighlightField candidate in LeadOrder)
        {
            foreach (Element element in elements)
            {
                if (element.Field != candidate || !LeadsFor(element, hasExactEvidence))
                {
                    continue;
                }
                // A leading element has strict hits, so its FieldHighlight was added to fields1
                // above. Matching on field and ordinal text finds it; for duplicate texts it finds
                // the first such entry, whose spans are the same.
                lead = fields1.First(each => each.Field == candidate && string.Equals(each.Text, element.Text, StringComparison.Ordinal));
                break;
            }
            if (lead is not null)
            {
                break;
            }
        }
        // With no strict lead, each word that no element matched strictly is tried in turn. The
        // first element holding a typo text for that word becomes the lead, and the outer loop
        // stops as soon as a lead is set.
        if (lead is null)
        {
            for (int index = 0; index < words.Length && lead is null; index++)
            {
                if (explainedElsewhere[index] || hasExactEvidence[index])
                {
                    continue;
                }
                foreach (Element element in elements)
                {
                    string? raw = element.Typo[index];
                    if (raw is null)
                    {
                        continue;
                    }
                    // The span covers the whole typo text because Typo already holds just the
                    // source slice of the matched word.
                    lead = new FieldHighlight(HighlightField.CloseMatch, raw, new[] { new HighlightSpan(0, raw.Length) });
                    break;
                }
            }
        }

        // A product with no name hit, no field hit and no lead gets ProductHighlight.None rather
        // than an empty highlight.
        bool matched = nameHighlight is not null || fields1.Count > 0 || lead is not null;
        return matched ? new ProductHighlight(nameHighlight, fields1, lead) : ProductHighlight.None;
    }

    /// <summary>The explicit per-field entry, for one specific element.</summary>
    public static IReadOnlyList<HighlightSpan> Spans(HighlightQuery query, string text, HighlightField field)
    {
        ArgumentNullException.ThrowIfNull(query);
        ArgumentNullException.ThrowIfNull(text);
        // An empty query or an empty text yields an empty array without building an Element.
        if (query.IsEmpty || text.Length == 0)
        {
            return Array.Empty<HighlightSpan>();
        }
        // The field decides whether the text is matched as a code, the same choice Compute makes
        // for SKU, barcodes and device codes.
        Element element = new(field, text, query.Words, isCode: field is HighlightField.Sku or HighlightField.Barcode or HighlightField.DeviceCode);
        return element.SpansOriginal();
    }

    /// <summary>
    /// Returns true when this element strictly matches at least one word whose flag is false.
    /// Compute passes hasExactEvidence, so the element must account for a word the name, options
    /// and SKU do not.
    /// </summary>
    private static bool LeadsFor(Element element, bool[] explainedOnRow)
    {
        for (int index = 0; index < explainedOnRow.Length; index++)
        {
            if (!explainedOnRow[index] && element.Strict[index].Count > 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Null and empty values produce no element, so absent fields take no part in matching or
    /// highlighting.
    /// </summary>
    private static void Add(List<Element> elements, HighlightField field, string? text, bool isCode, TypedWord[] words)
    {
        if (!string.IsNullOrEmpty(text))
        {
            elements.Add(new Element(field, text, words, isCode));
        }
    }

    // --- One element, with every fold computed exactly once. -------------------------

    private sealed class Element
    {
        private readonly Folded folded;

        /// <summary>
        /// Folds the text and generates its candidates once. Then, for each typed word, it tries
        /// three stages, each only when the earlier ones found nothing: direct matches, then the
        /// word's parts, then typo matches (only for non-code text with a typo budget).
        /// </summary>
        internal Element(HighlightField field, string text, TypedWord[] words, bool isCode)
        {
            Field = field;
            Text = text;
            folded = Folded.Of(text);
            Strict = new List<(int Start, int End)>[words.Length];
            Typo = new string[words.Length];
            List<Candidate> candidates = folded.Candidates();
            for (int index = 0; index < words.Length; index++)
            {
                Strict[index] = new List<(int Start, int End)>();
                Match(words[index], candidates, isCode, Strict[index]);
                if (Strict[index].Count == 0 && words[index].Parts is { } parts)
                {
                    MatchParts(parts, candidates, isCode, Strict[index]);
                }
                if (Strict[index].Count == 0 && !isCode && words[index].TypoBudget > 0)
                {
                    MatchTypo(words[index], candidates, index);
                }
            }
        }

        internal HighlightField Field { get; }

        internal string Text { get; }

        /// <summary>
        /// For each typed word, the folded-text ranges [Start, End) of its strict hits. An empty
        /// list means no strict hit.
        /// </summary>
        internal List<(int Start, int End)>[] Strict { get; }

        /// <summary>
        /// For each typed word, the source text of the first candidate within the typo budget, or
        /// null.
        /// </summary>
        internal string?[] Typo { get; }

        /// <summary>
        /// Maps every strict folded range back to source positions and merges overlapping or
        /// touching ones into HighlightSpan(start, length) values in start order. Example: source
        /// 'Para Cold' with words 'para' and 'cold' gives folded ranges (0,4) and (5,9), mapped to
        /// source 0–4 and 5–9. Since 5 &gt; 4 they stay as two spans, (0,4) and (5,4).
        /// </summary>
        internal List<HighlightSpan> SpansOriginal()
        {
            List<(int Start, int End)> folded2 = new();
            foreach (List<(int Start, int End)> ranges in Strict)
            {
                folded2.AddRange(ranges);
            }
            if (folded2.Count == 0)
            {
                return new List<HighlightSpan>();
            }
            // Ranges from different words may overlap; sorting by start lets a single pass merge
            // them.
            folded2.Sort((left, right) => left.Start.CompareTo(right.Start));
            List<HighlightSpan> result = new();
            int runStart = -1;
            int runEnd = -1;
            foreach ((int start, int end) in folded2)
            {
                int original = folded.OriginalStart(start);
                // End is exclusive, so the last folded character is end - 1, and its recorded
                // source end is exclusive too. A letter that folded to several characters is
                // therefore painted whole.
                int originalEnd = folded.OriginalEnd(end - 1);
                // A range that starts at or before the current run's end joins the run, which
                // grows only if the new end is larger.
                if (runStart >= 0 && original <= runEnd)
                {
                    runEnd = Math.Max(runEnd, originalEnd);
                }
                else
                {
                    if (runStart >= 0)
                    {
                        result.Add(new HighlightSpan(runStart, runEnd - runStart));
                    }
                    runStart = original;
                    runEnd = originalEnd;
                }
            }
            result.Add(new HighlightSpan(runStart, runEnd - runStart));
            return result;
        }

        /// <summary>
        /// Adds a range for every matching candidate, so one word can produce several hits in the
        /// same text.
        /// </summary>
        private static void Match(TypedWord typed, List<Candidate> candidates, bool isCode, List<(int Start, int End)> into)
        {
            foreach (Candidate candidate in candidates)
            {
                (int Start, int End)? range = StrictRange(typed, candidate, isCode);
                if (range is { } hit)
                {
                    into.Add(hit);
                }
            }
        }

        /// <summary>Every part of this word must match, or none is recorded.</summary>
        private static void MatchParts(TypedWord[] parts, List<Candidate> candidates, bool isCode, List<(int Start, int End)> into)
        {
            // Hits are gathered separately and copied into the word's list only after every part
            // has matched. One part with no hit discards them all.
            List<(int Start, int End)> collected = new();
            foreach (TypedWord part in parts)
            {
                List<(int Start, int End)> partHits = new();
                Match(part, candidates, isCode, partHits);
                if (partHits.Count == 0)
                {
                    return;
                }
                collected.AddRange(partHits);
            }
            into.AddRange(collected);
        }

        /// <summary>
        /// Compares every whole, Latin-only word candidate with the typed word by prefix distance,
        /// and keeps the source text of the first one within the budget.
        /// </summary>
        private void MatchTypo(TypedWord typed, List<Candidate> candidates, int index)
        {
            int budget = typed.TypoBudget;
            // One scratch buffer, sized for this word's length and budget, is reused for every
            // candidate.
            int[] scratch = new int[TypoDistance.ScratchLength(typed.Text.Length, budget)];
            foreach (Candidate candidate in candidates)
            {
                if (candidate.Kind != CandidateKind.Word || !WordText.IsLatinOnly(candidate.Word.AsSpan()))
                {
                    continue;
                }
                int distance = TypoDistance.Prefix(typed.Text.AsSpan(), candidate.Word.AsSpan(), budget, scratch);
                // A distance of 0 means the typed text is a prefix of the candidate, which the
                // strict pass already covers unless the word is exact-only. A distance of budget
                // plus one means too far. Both are skipped.
                if (distance < 1 || distance > budget)
                {
                    continue;
                }
                // ??= keeps the first qualifying candidate. The source slice runs from the first
                // folded character's start to the last one's exclusive end.
                Typo[index] ??= Text[folded.OriginalStart(candidate.Start)..folded.OriginalEnd(candidate.End - 1)];
            }
        }

        /// <summary>Returns the folded-text span of the strict match, if any.</summary>
        private static (int Start, int End)? StrictRange(TypedWord typed, Candidate candidate, bool isCode)
        {
            // The rules are tried in order and the first that applies decides: exact or
            // plural-stripped equality, then prefix, then code suffix, then inside a Latin word.
            string query = typed.Text;
            string word = candidate.Word;
            // Equality with the typed word, or with its 's'- or 'es'-stripped form, covers the
            // whole candidate whatever its kind.
            if (string.Equals(word, query, StringComparison.Ordinal)
                || (typed.WithoutS is not null && string.Equals(word, typed.WithoutS, StringComparison.Ordinal))
                || (typed.WithoutEs is not null && string.Equals(word, typed.WithoutEs, StringComparison.Ordinal)))
            {
                return (candidate.Start, candidate.End);
            }
            // Prefix matching is off for exact-only words. For a word or a split piece, only the
            // typed length is painted. A joined pair counts only when the typed text runs past the
            // left word, and then the whole pair is painted. Example: 'paracet' against 'para
            // cetamol' meets the joined 'paracetamol' with LeftLength 4; since 7 > 4 it returns
            // folded range (0,12). 'par' (3 ≤ 4) is left to the word 'para'.
            if (!typed.ExactOnly && word.StartsWith(query, StringComparison.Ordinal))
            {
                if (candidate.Kind != CandidateKind.Joined || query.Length > candidate.LeftLength)
                {
                    return candidate.Kind == CandidateKind.Joined
                        ? (candidate.Start, candidate.End)
                        : (candidate.Start, candidate.Start + query.Length);
                }
            }
            // Code text stops here. Besides equality and prefix, it allows only a suffix of three
            // or more characters on a whole word, never an inside match. Example: typed '567' on
            // barcode '8901234567' gives folded range (7,10).
            if (isCode)
            {
                return query.Length >= 3
                    && candidate.Kind == CandidateKind.Word
                    && word.EndsWith(query, StringComparison.Ordinal)
                    ? (candidate.End - query.Length, candidate.End)
                    : null;
            }
            // An inside match needs CanInside on the typed word and a Latin-only whole word. Only
            // the first occurrence is checked, and one at position 0 is not returned here.
            if (typed.CanInside && candidate.Kind == CandidateKind.Word
                && WordText.IsLatinOnly(word.AsSpan()))
            {
                int position = word.IndexOf(query, StringComparison.Ordinal);
                if (position > 0)
                {
                    return (candidate.Start + position, candidate.Start + position + query.Length);
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Start and End form a [Start, End) range in folded text. LeftLength is the left word's length
    /// for joined pairs and 0 otherwise.
    /// </summary>
    private readonly record struct Candidate(string Word, int Start, int End, CandidateKind Kind, int LeftLength = 0);

    // --- The case fold -----------------------------------------------------------------

    /// <summary>The index's normalisation, mapped back to source positions.</summary>
    private sealed class Folded
    {
        private readonly string text;
        /// <summary>
        /// starts[i] and ends[i] give the source range [start, end) of folded character i. The
        /// arrays can be longer than text, and only the first text.Length entries are meaningful.
        /// </summary>
        private readonly int[] starts;
        private readonly int[] ends;

        private Folded(string text, int[] starts, int[] ends)
        {
            this.text = text;
            this.starts = starts;
            this.ends = ends;
        }

        internal int OriginalStart(int foldedIndex) => starts[foldedIndex];

        internal int OriginalEnd(int foldedIndex) => ends[foldedIndex];

        /// <summary>Folds each source letter on its own and records, for every folded
        /// character, the source range it came from.
        ///
        /// <para>Spaces and letters that fold to nothing collapse into one pending space,
        /// which is only written once a following letter is; nonspacing marks and format
        /// controls are dropped without leaving a space. A trailing space run is never
        /// recorded.</para></summary>
        internal static Folded Of(string source)
        {
            // Capacity starts at twice the source length and is doubled when an expansion would
            // fill it; the three arrays are kept the same length.
            char[] result = new char[source.Length * 2];
            int[] starts = new int[result.Length];
            int[] ends = new int[result.Length];
            int length = 0;
            bool pendingSpace = false;
            int pendingStart = 0;
            for (int index = 0; index < source.Length; index++)
            {
                int consumed = 1;
                char source_char = source[index];
                string part;
                if (source_char < 128)
                {
                    // The common case: ASCII folds without a substring or a code-point decode.
                    part = AsciiFold(source_char);
                }
                else
                {
                    // A valid surrogate pair is folded as one code point and consumes two chars;
                    // an unpaired surrogate stays a single char.
                    if (char.IsHighSurrogate(source_char) && index + 1 < source.Length && char.IsLowSurrogate(source[index + 1]))
                    {
                        consumed = 2;
                    }
                    ReadOnlySpan<char> one = source.AsSpan(index, consumed);
                    // skip drops marks and format controls without touching the pending space, and
                    // the loop still advances past the whole code point.
                    part = FoldOne(one, out bool skip);
                    if (skip)
                    {
                        index += consumed - 1;
                        continue;
                    }
                }
                if (part.Length == 0)
                {
                    // A letter folding to nothing leaves a pending space, unless nothing
                    // has been written yet.
                    pendingSpace = length > 0;
                    // pendingStart tracks the latest gap character, so a written space points at
                    // one source character of the gap.
                    pendingStart = index;
                    index += consumed - 1;
                    continue;
                }
                string expansion = part;
                // Every character of one letter's expansion maps to that letter's full source
                // range [index, index + consumed).
                for (int expansionIndex = 0; expansionIndex < expansion.Length; expansionIndex++)
                {
                    char character = expansion[expansionIndex];
                    if (length + 1 >= result.Length)
                    {
                        Array.Resize(ref result, result.Length * 2);
                        Array.Resize(ref starts, result.Length);
                        Array.Resize(ref ends, result.Length);
                    }
                    // A space inside an expansion is also deferred, so it merges with neighbouring
                    // gaps and is dropped if nothing follows.
                    if (character == ' ')
                    {
                        pendingSpace = true;
                        pendingStart = index;
                        continue;
                    }
                    if (pendingSpace)
                    {
                        // A run between two words becomes one space.
                        result[length] = ' ';
                        starts[length] = pendingStart;
                        ends[length] = pendingStart + 1;
                        length++;
                        pendingSpace = false;
                    }
                    result[length] = character;
                    starts[length] = index;
                    ends[length] = index + consumed;
                    length++;
                }
                index += consumed - 1;
            }
            // A trailing space run is not recorded.
            return new Folded(new string(result, 0, length), starts, ends);
        }

        // --- Candidate generation. ------------------------------------------------------

        /// <summary>Every space-separated run of this folded text as a word, the pieces
        /// <see cref="WordText.TrySplitAtBoundaries"/> splits it into, and each pair of
        /// adjacent Latin words of at least two letters each joined without their space.</summary>
        internal List<Candidate> Candidates()
        {
            // Runs are collected first so each word can be paired with the next one for joined
            // candidates.
            List<Candidate> result = new();
            List<(int Start, int End)> runs = new();
            int runStart = -1;
            // The loop goes one past the end so the final run is closed by that end boundary.
            for (int index = 0; index <= text.Length; index++)
            {
                bool boundary = index == text.Length || text[index] == ' ';
                if (!boundary)
                {
                    if (runStart < 0)
                    {
                        runStart = index;
                    }
                    continue;
                }
                if (runStart >= 0)
                {
                    runs.Add((runStart, index));
                    runStart = -1;
                }
            }
            List<string> pieces = new();
            for (int run = 0; run < runs.Count; run++)
            {
                (int start, int end) = runs[run];
                string unit = text[start..end];
                result.Add(new Candidate(unit, start, end, CandidateKind.Word));
                // Split pieces are laid out one after another from the word's start, their offsets
                // summed from the piece lengths.
                if (WordText.TrySplitAtBoundaries(unit, pieces))
                {
                    int offset = 0;
                    foreach (string segment in pieces)
                    {
                        result.Add(new Candidate(segment, start + offset, start + offset + segment.Length, CandidateKind.Part));
                        offset += segment.Length;
                    }
                }
                if (run + 1 < runs.Count)
                {
                    string right = text[runs[run + 1].Start..runs[run + 1].End];
                    // A joined pair needs both words to be at least two characters long and
                    // Latin-only. Each run pairs only with the next one, so three qualifying words
                    // give two joined candidates.
                    if (unit.Length >= 2 && right.Length >= 2
                        && WordText.IsLatinOnly(unit.AsSpan()) && WordText.IsLatinOnly(right.AsSpan()))
                    {
                        result.Add(new Candidate(unit + right, start, runs[run + 1].End, CandidateKind.Joined, unit.Length));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// ASCII letters are lower-cased and digits are kept. Every other ASCII char, spaces and
        /// punctuation included, folds to nothing and so becomes a word gap.
        /// </summary>
        private static string AsciiFold(char character) => character switch
        {
            >= 'A' and <= 'Z' => ((char)(character + ('a' - 'A'))).ToString(),
            (>= '0' and <= '9') or (>= 'a' and <= 'z') => character.ToString(),
            _ => string.Empty,
        };

        /// <summary>
        /// Each non-ASCII code point goes through SearchNormaliser on its own, so every folded
        /// character can be traced back to one source letter.
        /// </summary>
        private static string FoldOne(ReadOnlySpan<char> one, out bool skip)
        {
            skip = false;
            if (one.Length == 1 && char.IsSurrogate(one[0]))
            {
                // An unpaired surrogate folds to nothing.
                return string.Empty;
            }
            UnicodeCategory category = CharUnicodeInfo.GetUnicodeCategory(one[0]);
            if (category is UnicodeCategory.NonSpacingMark or UnicodeCategory.Format)
            {
                // Removed, not turned into a space.
                skip = true;
                return string.Empty;
            }
            try
            {
                return SearchNormaliser.Normalise(one.ToString());
            }
            catch (ArgumentException)
            {
                // A letter that cannot be normalised folds to nothing.
                return string.Empty;
            }
        }
    }

    /// <summary>Which part of a folded candidate was matched.</summary>
    private enum CandidateKind
    {
        /// <summary>A whole word.</summary>
        Word,
        /// <summary>A segment obtained by splitting a word.</summary>
        Part,
        /// <summary>Two adjacent words joined without their space.</summary>
        Joined,
    }
}
