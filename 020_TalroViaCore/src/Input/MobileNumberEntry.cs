using System;

namespace TalroVia.Core.Input;

    /// <summary>
    /// A mobile number being typed one key at a time, into a box with no
    /// keyboard.
    /// </summary>
    /// <description>
    /// <para>
    /// A number may be tapped in as a dialling code followed by the number, a
    /// trunk prefix followed by it, or the number on its own.
    /// </para>
    /// <para>
    /// Which format a finished number is stored in is the business of
    /// <see cref="MobileNumberPattern.ToE164"/>, not of the keypad.
    /// </para>
    /// </description>
public sealed class MobileNumberEntry
{
    private readonly MobileNumberPattern _pattern;
    /// <summary>
    /// This counts the trunk prefix digits held back while nothing of the number proper has been
    /// typed yet.
    /// </summary>
    private int _trunkPos;
    private string _digits = string.Empty;
    /// <summary>
    /// -1 means no plus has been typed, so the dialling code is not being matched; 0 or more counts
    /// how many of its digits have been matched so far.
    /// </summary>
    private int _diallingMatched = -1;

    /// <summary>Builds an entry that types the given number.</summary>
    /// <exception cref="ArgumentNullException"><paramref name="pattern"/> is <see langword="null"/>.</exception>
    public MobileNumberEntry(MobileNumberPattern pattern)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        _pattern = pattern;
    }

    /// <summary>Every digit typed, with nothing of the mask in it.</summary>
    public string Digits => _digits;

    /// <summary>The number as it is written, to keep or to show.</summary>
    public string Shown => _pattern.Display(_digits);

    /// <summary>What of the mask is not yet typed, for a hint behind the typed digits.</summary>
    public string Remainder => _pattern.Remainder(_digits);

    /// <summary>Whether the digits typed are long enough to be a number.</summary>
    public bool IsComplete => _digits.Length >= _pattern.MinDigitCount;

    /// <summary>
    /// Takes in one key. Returns whether the key was used.
    /// </summary>
    /// <description>
    /// Only digits, and a plus before any digit, are ever used.
    /// </description>
    public bool Type(char typed)
    {
        if (typed == '+' && _digits.Length == 0)
        {
            _diallingMatched = 0;
            return true;
        }

        if (!char.IsAsciiDigit(typed))
        {
            return false;
        }

        var dialling = _pattern.DiallingDigits;
        // Dialling code digits typed after a plus are swallowed and never stored, so "+92"
        // followed by "3" leaves only "3" in the digits.
        if (_diallingMatched >= 0 && _diallingMatched < dialling.Length && typed == dialling[_diallingMatched])
        {
            _diallingMatched++;
            return true;
        }

        // The first digit that does not match the dialling code ends dialling-code matching for
        // good, until a Backspace, Clear, Paste or Load resets it.
        _diallingMatched = -1;

        var trunk = _pattern.TrunkPrefixDigits;
        if (_digits.Length == 0 && trunk.Length > 0 && typed == trunk[_trunkPos])
        {
            // The position wraps to zero after the whole prefix, so a completed prefix is
            // swallowed and the next key starts the number itself.
            _trunkPos = (_trunkPos + 1) % trunk.Length;
            return true;
        }

        // A partly typed prefix that the next key does not continue was not a prefix after all, so
        // its digits are put back into the number ahead of the key.
        if (_trunkPos > 0)
        {
            var letBack = trunk[.._trunkPos];
            _trunkPos = 0;
            foreach (var digit in letBack)
            {
                if (!_pattern.Fits(_digits, digit))
                {
                    // If a restored digit does not fit the mask, the key is refused, but the
                    // prefix counter has already been reset to zero.
                    return false;
                }
                _digits += digit;
            }
        }

        if (!_pattern.Fits(_digits, typed))
        {
            return false;
        }

        _digits += typed;
        return true;
    }

    /// <summary>
    /// Takes in a whole number at once, as a pasted one arrives:
    /// "+92 310 1234567", "0310-1234567" or "923101234567" all stand for the
    /// same <c>"3101234567"</c>. Punctuation is dropped.
    /// </summary>
    /// <returns>
    /// Whether the number was used whole. Returns <c>false</c> if not.
    /// </returns>
    public bool Paste(string pasted)
    {
        ArgumentNullException.ThrowIfNull(pasted);

        var digits = _pattern.ReadWhole(pasted);
        if (digits is null)
        {
            return false;
        }

        _digits = digits;
        _diallingMatched = -1;
        _trunkPos = 0;
        return true;
    }

    /// <summary>
    /// Removes the key most recently typed.
    /// </summary>
    public void Backspace()
    {
        _diallingMatched = -1;

        // A held trunk prefix digit is removed before any stored digit, but only when no digit has
        // been stored yet.
        if (_digits.Length == 0 && _trunkPos > 0)
        {
            _trunkPos--;
            return;
        }

        if (_digits.Length > 0)
        {
            _digits = _digits[..^1];
        }
    }

    /// <summary>
    /// Puts the entry back to nothing typed.
    /// </summary>
    public void Clear()
    {
        _diallingMatched = -1;
        _trunkPos = 0;
        _digits = string.Empty;
    }

    /// <summary>
    /// Takes up a number kept before, as a box's text is set from its model:
    /// either its <see cref="Digits"/> or its <see cref="Shown"/> may come back
    /// through here, as may a whole number in any form a paste accepts.
    /// </summary>
    /// <returns>
    /// Whether the text was a number. Returns <c>false</c> if not.
    /// </returns>
    public bool Load(string shown)
    {
        ArgumentNullException.ThrowIfNull(shown);

        _diallingMatched = -1;
        _trunkPos = 0;

        // The displayed form is tried first; the looser whole-number reading is the fallback, so
        // both Digits and Shown round-trip through here.
        var digits = _pattern.DigitsOf(shown) ?? _pattern.ReadWhole(shown);
        // On failure the entry is left empty rather than holding its previous number.
        _digits = digits ?? string.Empty;

        return digits is not null;
    }
}
