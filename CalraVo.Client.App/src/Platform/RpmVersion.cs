namespace CalraVo.Client.App.Platform;

/// <summary>
/// RPM's version ordering (rpmvercmp): runs of digits compare numerically, runs of letters
/// compare lexically, and the separators between them carry no weight. <c>~</c> orders before
/// everything, including the end of the string, so a pre-release sorts behind its base version.
/// </summary>
internal static class RpmVersion
{
    internal static int Compare(string? left, string? right)
    {
        // Null compares like the empty string.
        var one = left ?? string.Empty;
        var two = right ?? string.Empty;
        if (string.Equals(one, two, StringComparison.Ordinal))
        {
            return 0;
        }

        var i = 0;
        var j = 0;
        while (i < one.Length || j < two.Length)
        {
            Skip(one, ref i);
            Skip(two, ref j);

            // "~" and "^" are handled before the ordinary segments.
            var markers = CompareMarkers(one, i, two, j);
            if (markers.HasValue)
            {
                // Matching markers are consumed one character each, and comparison continues.
                if (markers.Value is not 0) return markers.Value;
                i++;
                j++;
                continue;
            }
            // One side ran out after its separators; the tail check below decides.
            if (i >= one.Length || j >= two.Length)
            {
                break;
            }

            var ordering = CompareSegments(one, ref i, two, ref j);
            if (ordering is not null)
            {
                return ordering.Value;
            }
        }

        if (i >= one.Length && j >= two.Length) return 0;
        // The side that still has characters is newer, so "1.0" < "1.0.1", while trailing
        // separators alone compare equal: "1.0." equals "1.0".
        return i >= one.Length ? -1 : 1;
    }

    // Everything other than a letter, a digit, "~" or "^" is a separator.
    private static void Skip(string value, ref int at)
    {
        while (at < value.Length && !IsVersionCharacter(value[at]))
        {
            at++;
        }
    }

    private static int? CompareMarkers(string one, int i, string two, int j)
    {
        var tildeOne = i < one.Length && one[i] is '~';
        var tildeTwo = j < two.Length && two[j] is '~';
        if (tildeOne || tildeTwo)
        {
            return tildeOne == tildeTwo ? 0 : tildeOne ? -1 : 1;
        }

        var caretOne = i < one.Length && one[i] is '^';
        var caretTwo = j < two.Length && two[j] is '^';
        if (!caretOne && !caretTwo)
        {
            return null;
        }

        // "1.0^" is newer than "1.0" but still older than "1.0.1".
        if (i >= one.Length) return -1;
        if (j >= two.Length) return 1;
        return caretOne == caretTwo ? 0 : caretOne ? -1 : 1;
    }

    private static int? CompareSegments(string one, ref int i, string two, ref int j)
    {
        var numeric = char.IsAsciiDigit(one[i]);
        var startOne = i;
        var startTwo = j;
        Take(one, ref i, numeric);
        Take(two, ref j, numeric);

        var segmentOne = one.AsSpan(startOne, i - startOne);
        var segmentTwo = two.AsSpan(startTwo, j - startTwo);
        // The kind comes from one[i], so segmentOne is never empty; an empty segmentTwo means two
        // holds the other kind, e.g. "2.1" is newer than "2.a".
        if (segmentTwo.IsEmpty)
        {
            // The segments differ in kind; a numeric segment is newer than a letter segment.
            return numeric ? 1 : -1;
        }

        if (numeric)
        {
            // Numbers compare by length first so that 9 stays below 10, with leading zeros
            // ignored wholesale rather than mattering to the character comparison below.
            segmentOne = segmentOne.TrimStart('0');
            // E.g. "010" against "9": "10" has two digits against one, giving 1; "00" and "0" both
            // trim to empty and tie.
            segmentTwo = segmentTwo.TrimStart('0');
            if (segmentOne.Length != segmentTwo.Length)
            {
                return segmentOne.Length > segmentTwo.Length ? 1 : -1;
            }
        }

        // This comparison is ordinal, so letters compare by character code and uppercase sorts
        // before lowercase.
        var ordering = segmentOne.CompareTo(segmentTwo, StringComparison.Ordinal);
        // Equal segments return null so the loop moves on to the next pair.
        return ordering is 0 ? null : ordering > 0 ? 1 : -1;
    }

    private static void Take(string value, ref int at, bool numeric)
    {
        while (at < value.Length && (numeric ? char.IsAsciiDigit(value[at]) : char.IsAsciiLetter(value[at])))
        {
            at++;
        }
    }

    // "~" and "^" are part of the version, not separators, even though they read as symbols.
    private static bool IsVersionCharacter(char value) =>
        char.IsAsciiLetterOrDigit(value) || value is '~' or '^';
}
