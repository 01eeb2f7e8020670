/*
 * Turns free-form region or location labels into lowercase two-letter country codes and city
 * names, and finds a small flag image file for a label. TryParseCountryCode is the core: it first
 * looks up whole labels and comma-separated parts in a table of normalized country names, then
 * falls back to two-letter tokens found by the regexes. The location and city parsers build on
 * that same table and those regexes. TryResolveExistingSmPath turns a code into
 * "<root>/flags/<code>-sm.png" and checks several candidate roots. It logs each unresolved label
 * at most once through a shared, locked set.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;

namespace Evvanex.App;

internal static class RegionFlagPaths
{
    /// <summary>
    /// Matches a two-letter token after a final comma at the end of the label, e.g. "Frankfurt, DE"
    /// captures "DE".
    /// </summary>
    private static readonly Regex TrailingCommaCountry =
        new(@",\s*([a-zA-Z]{2})\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches a two-letter token in parentheses at the end, e.g. "Tokyo (JP)" captures "JP".
    /// </summary>
    private static readonly Regex TrailingParenCountry =
        new(@"\(\s*([a-zA-Z]{2})\s*\)\s*$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches two letters at the very start followed by '-', '_' or '/', e.g. "US-East" captures
    /// "US".
    /// </summary>
    private static readonly Regex LeadingCountryPrefix =
        new(@"^([a-zA-Z]{2})[-_/]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches two letters at the start followed by whitespace, e.g. "NL Amsterdam" captures "NL";
    /// a longer first word such as "New York" does not match.
    /// </summary>
    private static readonly Regex LeadingTwoLettersSpace =
        new(@"^\s*([a-zA-Z]{2})\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Used only on a head or tail already known to be two characters, so it acts as a check that
    /// both are letters.
    /// </summary>
    private static readonly Regex TwoLetterWordStart =
        new(@"^([a-zA-Z]{2})\b", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Keys are names passed through NormalizeForMap, and the comparer is ordinal, so lookups must
    /// normalize the input the same way.
    /// </summary>
    private static readonly Dictionary<string, string> FullNameToCode = BuildFullNameToCode();

    /// <summary>
    /// Labels already logged as unresolved; it is shared across callers and only touched under a
    /// lock on itself.
    /// </summary>
    private static readonly HashSet<string> LoggedUnresolved = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Several aliases map to one code, such as "Czechia" and "Czech Republic", and short forms
    /// like "UK", "USA" and "UAE" become keys "uk", "usa" and "uae". Because of this, those exact
    /// labels resolve through the name table before any two-letter regex is tried.
    /// </summary>
    private static Dictionary<string, string> BuildFullNameToCode()
    {
        var pairs = new (string Name, string Code)[]
        {
            ("Afghanistan", "af"), ("Albania", "al"), ("Algeria", "dz"), ("Andorra", "ad"), ("Angola", "ao"),
            ("Antigua and Barbuda", "ag"), ("Argentina", "ar"), ("Armenia", "am"), ("Australia", "au"),
            ("Austria", "at"), ("Azerbaijan", "az"), ("Bahamas", "bs"), ("Bahrain", "bh"), ("Bangladesh", "bd"),
            ("Barbados", "bb"), ("Belarus", "by"), ("Belgium", "be"), ("Belize", "bz"), ("Benin", "bj"),
            ("Bhutan", "bt"), ("Bolivia", "bo"), ("Bosnia and Herzegovina", "ba"), ("Botswana", "bw"),
            ("Brazil", "br"), ("Brunei", "bn"), ("Bulgaria", "bg"), ("Burkina Faso", "bf"), ("Burundi", "bi"),
            ("Cabo Verde", "cv"), ("Cape Verde", "cv"), ("Cambodia", "kh"), ("Cameroon", "cm"), ("Canada", "ca"),
            ("Central African Republic", "cf"), ("Chad", "td"), ("Chile", "cl"), ("China", "cn"),
            ("Colombia", "co"), ("Comoros", "km"), ("Congo", "cg"), ("Democratic Republic of the Congo", "cd"),
            ("DR Congo", "cd"), ("Congo Kinshasa", "cd"), ("Costa Rica", "cr"), ("Croatia", "hr"), ("Cuba", "cu"),
            ("Cyprus", "cy"), ("Czech Republic", "cz"), ("Czechia", "cz"), ("Denmark", "dk"), ("Djibouti", "dj"),
            ("Dominica", "dm"), ("Dominican Republic", "do"), ("Ecuador", "ec"), ("Egypt", "eg"),
            ("El Salvador", "sv"), ("Equatorial Guinea", "gq"), ("Eritrea", "er"), ("Estonia", "ee"),
            ("Eswatini", "sz"), ("Swaziland", "sz"), ("Ethiopia", "et"), ("Fiji", "fj"), ("Finland", "fi"),
            ("France", "fr"), ("Gabon", "ga"), ("Gambia", "gm"), ("Georgia", "ge"), ("Germany", "de"),
            ("Ghana", "gh"), ("Greece", "gr"), ("Grenada", "gd"), ("Guatemala", "gt"), ("Guinea", "gn"),
            ("Guinea-Bissau", "gw"), ("Guyana", "gy"), ("Haiti", "ht"), ("Honduras", "hn"), ("Hong Kong", "hk"),
            ("Hungary", "hu"), ("Iceland", "is"), ("India", "in"), ("Indonesia", "id"), ("Iran", "ir"),
            ("Iraq", "iq"), ("Ireland", "ie"), ("Israel", "il"), ("Italy", "it"), ("Ivory Coast", "ci"),
            ("Cote dIvoire", "ci"), ("Jamaica", "jm"), ("Japan", "jp"), ("Jordan", "jo"), ("Kazakhstan", "kz"),
            ("Kenya", "ke"), ("Kiribati", "ki"), ("Kuwait", "kw"), ("Kyrgyzstan", "kg"), ("Laos", "la"),
            ("Latvia", "lv"), ("Lebanon", "lb"), ("Lesotho", "ls"), ("Liberia", "lr"), ("Libya", "ly"),
            ("Liechtenstein", "li"), ("Lithuania", "lt"), ("Luxembourg", "lu"), ("Madagascar", "mg"),
            ("Malawi", "mw"), ("Malaysia", "my"), ("Maldives", "mv"), ("Mali", "ml"), ("Malta", "mt"),
            ("Marshall Islands", "mh"), ("Mauritania", "mr"), ("Mauritius", "mu"), ("Mexico", "mx"),
            ("Micronesia", "fm"), ("Moldova", "md"), ("Monaco", "mc"), ("Mongolia", "mn"), ("Montenegro", "me"),
            ("Morocco", "ma"), ("Mozambique", "mz"), ("Myanmar", "mm"), ("Burma", "mm"), ("Namibia", "na"),
            ("Nauru", "nr"), ("Nepal", "np"), ("Netherlands", "nl"), ("New Zealand", "nz"), ("Nicaragua", "ni"),
            ("Niger", "ne"), ("Nigeria", "ng"), ("North Korea", "kp"), ("North Macedonia", "mk"),
            ("Macedonia", "mk"), ("Norway", "no"), ("Oman", "om"), ("Pakistan", "pk"), ("Palau", "pw"),
            ("Palestine", "ps"), ("Panama", "pa"), ("Papua New Guinea", "pg"), ("Paraguay", "py"), ("Peru", "pe"),
            ("Philippines", "ph"), ("Poland", "pl"), ("Portugal", "pt"), ("Qatar", "qa"), ("Romania", "ro"),
            ("Russia", "ru"), ("Russian Federation", "ru"), ("Rwanda", "rw"), ("Saint Kitts and Nevis", "kn"),
            ("Saint Lucia", "lc"), ("Saint Vincent and the Grenadines", "vc"), ("Samoa", "ws"),
            ("San Marino", "sm"), ("Sao Tome and Principe", "st"), ("Saudi Arabia", "sa"), ("Senegal", "sn"),
            ("Serbia", "rs"), ("Seychelles", "sc"), ("Sierra Leone", "sl"), ("Singapore", "sg"),
            ("Slovakia", "sk"), ("Slovenia", "si"), ("Solomon Islands", "sb"), ("Somalia", "so"),
            ("South Africa", "za"), ("South Korea", "kr"), ("Korea", "kr"), ("Republic of Korea", "kr"),
            ("South Sudan", "ss"), ("Spain", "es"), ("Sri Lanka", "lk"), ("Sudan", "sd"), ("Suriname", "sr"),
            ("Sweden", "se"), ("Switzerland", "ch"), ("Syria", "sy"), ("Tajikistan", "tj"), ("Tanzania", "tz"),
            ("Thailand", "th"), ("Timor-Leste", "tl"), ("East Timor", "tl"), ("Togo", "tg"), ("Tonga", "to"),
            ("Trinidad and Tobago", "tt"), ("Tunisia", "tn"), ("Turkey", "tr"), ("Turkiye", "tr"),
            ("Türkiye", "tr"), ("Turkmenistan", "tm"), ("Tuvalu", "tv"), ("Uganda", "ug"), ("Ukraine", "ua"),
            ("United Arab Emirates", "ae"), ("UAE", "ae"), ("Emirates", "ae"), ("United Kingdom", "gb"),
            ("UK", "gb"), ("Great Britain", "gb"), ("Britain", "gb"), ("England", "gb"), ("Scotland", "gb"),
            ("Wales", "gb"), ("United States", "us"), ("United States of America", "us"), ("USA", "us"),
            ("America", "us"), ("Uruguay", "uy"), ("Uzbekistan", "uz"), ("Vanuatu", "vu"),
            ("Vatican City", "va"), ("Venezuela", "ve"), ("Vietnam", "vn"), ("Viet Nam", "vn"), ("Yemen", "ye"),
            ("Zambia", "zm"), ("Zimbabwe", "zw"), ("Taiwan", "tw"),
        };

        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Assignment by indexer means two names that normalize to the same key keep the later code
        // instead of throwing.
        foreach (var (name, code) in pairs)
            map[NormalizeForMap(name)] = code;
        return map;
    }

    /// <summary>
    /// Lowercases the string and keeps letters and digits, including non-ASCII ones such as 'ü'.
    /// Spaces and hyphens become single spaces, and all other characters are dropped. For example,
    /// "Guinea-Bissau" becomes "guinea bissau", "  Hong   Kong " becomes "hong kong", and
    /// "Frankfurt, DE" becomes "frankfurt de".
    /// </summary>
    private static string NormalizeForMap(string s)
    {
        var lower = s.Trim().ToLowerInvariant();
        var sb = new StringBuilder(lower.Length);
        foreach (var ch in lower)
        {
            if (char.IsLetterOrDigit(ch))
                sb.Append(ch);
            else if (ch is ' ' or '-')
                sb.Append(' ');
        }

        var result = sb.ToString();
        // Collapses runs of spaces left by adjacent separators, e.g. "a - b" first becomes "a   b"
        // and then "a b".
        while (result.Contains("  "))
            result = result.Replace("  ", " ");
        return result.Trim();
    }

    /// <summary>
    /// Lowercases a captured token and rewrites "uk" to "gb" and "el" to "gr". Any other pair is
    /// returned unchanged, without checking that it is a real country code.
    /// </summary>
    private static string NormalizeCountryCode(string twoLetter)
    {
        var code = twoLetter.ToLowerInvariant();
        if (code == "uk")
            return "gb";
        if (code == "el")
            return "gr";
        return code;
    }

    /// <summary>
    /// Returns null for null, blank and "Fastest" labels, and for labels where no step matches. The
    /// order matters: full-name lookups run before two-letter heuristics, so "Germany, Berlin"
    /// yields "de" from the head before any regex can pick up a stray pair of letters.
    /// </summary>
    public static string? TryParseCountryCode(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return null;

        var trimmed = label.Trim();
        if (trimmed.Equals("Fastest", StringComparison.OrdinalIgnoreCase))
            return null;

        // Whole-label lookup, e.g. "United Kingdom" becomes "gb" and "UK" also becomes "gb"
        // through its own key.
        if (FullNameToCode.TryGetValue(NormalizeForMap(trimmed), out var wholeCode))
            return wholeCode;

        // Requiring firstComma > 0 skips labels that begin with a comma, which would otherwise
        // have an empty head.
        var firstComma = trimmed.IndexOf(',');
        if (firstComma > 0)
        {
            var head = trimmed[..firstComma].Trim();
            if (FullNameToCode.TryGetValue(NormalizeForMap(head), out var headCode))
                return headCode;
        }

        // The bounds check skips a comma at the very end, so the tail is never empty before
        // trimming. "Frankfurt, Germany" yields "de" here.
        var lastComma = trimmed.LastIndexOf(',');
        if (lastComma >= 0 && lastComma < trimmed.Length - 1)
        {
            var tail = trimmed[(lastComma + 1)..].Trim();
            if (FullNameToCode.TryGetValue(NormalizeForMap(tail), out var tailCode))
                return tailCode;
        }

        // Reached only when no name matched. "Frankfurt, DE" has tail "de", which is not a key, so
        // this regex yields "de".
        var trailingComma = TrailingCommaCountry.Match(trimmed);
        if (trailingComma.Success)
            return NormalizeCountryCode(trailingComma.Groups[1].Value);

        var trailingParen = TrailingParenCountry.Match(trimmed);
        if (trailingParen.Success)
            return NormalizeCountryCode(trailingParen.Groups[1].Value);

        // Covers a bare code before the comma. For "DE, Frankfurt" the trailing regexes fail, the
        // head is "DE" (length 2), and the result is "de".
        if (firstComma > 0)
        {
            var head = trimmed[..firstComma].Trim();
            var word = TwoLetterWordStart.Match(head);
            if (word.Success && head.Length == 2)
                return NormalizeCountryCode(word.Groups[1].Value);
        }

        // Covers a two-letter tail whose trailing regex failed, e.g. when something non-letter
        // follows inside the trimmed tail.
        if (lastComma >= 0 && lastComma < trimmed.Length - 1)
        {
            var tail = trimmed[(lastComma + 1)..].Trim();
            var word = TwoLetterWordStart.Match(tail);
            if (word.Success && tail.Length == 2)
                return NormalizeCountryCode(word.Groups[1].Value);
        }

        // For "US-East" no comma exists, so the prefix regex yields "us".
        var prefix = LeadingCountryPrefix.Match(trimmed);
        if (prefix.Success)
            return NormalizeCountryCode(prefix.Groups[1].Value);

        var leadingSpace = LeadingTwoLettersSpace.Match(trimmed);
        if (leadingSpace.Success)
            return NormalizeCountryCode(leadingSpace.Groups[1].Value);

        // A label that is exactly two ASCII letters, e.g. "JP", becomes "jp". NormalizeForMap is
        // applied first, so "UK" has already resolved through the table.
        if (trimmed.Length == 2 && char.IsAsciiLetter(trimmed[0]) && char.IsAsciiLetter(trimmed[1]))
            return NormalizeCountryCode(trimmed);

        return null;
    }

    /// <summary>
    /// Tries the whole text first, then each comma-separated part from right to left, so the
    /// rightmost part that parses wins. Empty parts from ",," are skipped. Returns null if no part
    /// parses.
    /// </summary>
    public static string? TryParseCountryIso2FromClientLocation(string? locationText)
    {
        if (string.IsNullOrWhiteSpace(locationText))
            return null;

        var trimmed = locationText.Trim();
        var direct = TryParseCountryCode(trimmed);
        if (direct != null)
            return direct;

        var parts = trimmed.Split(',', StringSplitOptions.None);
        for (var i = parts.Length - 1; i >= 0; i--)
        {
            var part = parts[i].Trim();
            if (part.Length == 0)
                continue;
            var code = TryParseCountryCode(part);
            if (code != null)
                return code;
        }

        return null;
    }

    /// <summary>
    /// Returns the part of a label that is not the country. "Germany, Frankfurt" and "Frankfurt,
    /// Germany" both give "Frankfurt", "Tokyo (JP)" gives "Tokyo", and "NL Amsterdam" gives
    /// "Amsterdam". A plain "Frankfurt" with no country marker gives null.
    /// </summary>
    public static string? TryParseCityFromRegionLabel(string? label)
    {
        if (string.IsNullOrWhiteSpace(label))
            return null;

        var trimmed = label.Trim();
        if (trimmed.Equals("Fastest", StringComparison.OrdinalIgnoreCase))
            return null;

        var comma = trimmed.IndexOf(',');
        if (comma > 0)
        {
            var head = trimmed[..comma].Trim();
            var tail = trimmed[(comma + 1)..].Trim();

            // When the country comes first, the rest is the city, with any trailing ", XX" or
            // "(XX)" removed. For example, "Germany, Frankfurt (DE)" gives "Frankfurt".
            if (FullNameToCode.ContainsKey(NormalizeForMap(head)))
                return tail.Length > 0 ? StripTrailingCountryTokens(tail) : null;

            // This check runs after the head check, so when both sides are names, the head wins
            // and the tail is returned.
            if (FullNameToCode.ContainsKey(NormalizeForMap(tail)))
                return head.Length > 0 ? head : null;

            // For "Frankfurt, DE" the match starts at the comma (index 9), so the slice is
            // "Frankfurt".
            var trailingComma = TrailingCommaCountry.Match(trimmed);
            if (trailingComma.Success)
                return trimmed[..trailingComma.Index].TrimEnd(' ', ',').Trim();

            if (head.Length == 2 && TwoLetterWordStart.IsMatch(head))
                return tail.Length > 0 ? StripTrailingCountryTokens(tail) : null;

            // With no recognizable country on either side, the first comma-separated part is taken
            // as the city.
            return head;
        }

        var trailingParen = TrailingParenCountry.Match(trimmed);
        if (trailingParen.Success)
            return trimmed[..trailingParen.Index].TrimEnd(' ', ',').Trim();

        // Slicing by the match length drops the two letters and the whitespace after them.
        var leadingSpace = LeadingTwoLettersSpace.Match(trimmed);
        if (leadingSpace.Success)
            return trimmed[leadingSpace.Length..].Trim();

        return null;
    }

    /// <summary>
    /// Returns the first comma-separated part that does not parse as a country, e.g. "Berlin,
    /// Germany" gives "Berlin". Any part that TryParseCountryCode accepts is skipped, including one
    /// with a leading two-letter word such as "NL Amsterdam".
    /// </summary>
    public static string? TryParseCityFromClientLocation(string? locationText)
    {
        if (string.IsNullOrWhiteSpace(locationText))
            return null;

        foreach (var raw in locationText.Trim().Split(',', StringSplitOptions.None))
        {
            var part = raw.Trim();
            if (part.Length != 0 && TryParseCountryCode(part) == null)
                return part;
        }

        return null;
    }

    /// <summary>
    /// Removes at most one trailing ", XX" and then one trailing "(XX)", in that order, e.g.
    /// "Frankfurt (DE)" becomes "Frankfurt".
    /// </summary>
    private static string StripTrailingCountryTokens(string s)
    {
        var result = s.Trim();
        var trailingComma = TrailingCommaCountry.Match(result);
        if (trailingComma.Success)
            result = result[..trailingComma.Index].TrimEnd(' ', ',').Trim();

        var trailingParen = TrailingParenCountry.Match(result);
        if (trailingParen.Success)
            result = result[..trailingParen.Index].TrimEnd(' ', ',').Trim();

        return result;
    }

    /// <summary>
    /// Bundled SM flags live under <c>flags/</c> next to the executable (SDK copies them there).
    /// During <c>dotnet build</c> the process copy is not always refreshed; check several roots.
    /// </summary>
    public static string? TryResolveExistingSmPath(string? label)
    {
        // Both failure paths log through LogUnresolvedOnce, once for a label with no code and once
        // for a code whose file is missing.
        var code = TryParseCountryCode(label);
        if (code == null)
        {
            LogUnresolvedOnce(label, null);
            return null;
        }

        // Roots are tried in EnumerateRoots order, and the first existing file wins. Code "de"
        // looks for "<root>/flags/de-sm.png".
        foreach (var root in EnumerateRoots())
        {
            var candidate = Path.Combine(Path.Combine(root, "flags"), code + "-sm.png");
            if (File.Exists(candidate))
                return candidate;
        }

        LogUnresolvedOnce(label, code);
        return null;
    }

    /// <summary>
    /// Deduplicates by label only. After a label has been logged once, later failures for it stay
    /// silent whatever the code is.
    /// </summary>
    private static void LogUnresolvedOnce(string? label, string? code)
    {
        lock (LoggedUnresolved)
        {
            // Only the set update is inside the lock, and the logging itself happens outside it.
            if (!LoggedUnresolved.Add(label!))
                return;
        }

        if (code == null)
        {
            Log.Information("[flags] No country code matched for region label '{Label}'", label);
            return;
        }

        Log.Information(
            "[flags] Country code '{Code}' matched for '{Label}' but '{File}' not found in {Roots}",
            code, label, code + "-sm.png", string.Join(" | ", EnumerateRoots()));
    }

    /// <summary>
    /// Lazily yields the candidate roots as absolute paths. It skips blank entries and any path
    /// GetFullPath rejects, and drops duplicates case-insensitively, so a base directory that
    /// equals the current directory is yielded once.
    /// </summary>
    private static IEnumerable<string> EnumerateRoots()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in GetRawRoots())
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;

            string full;
            try
            {
                full = Path.GetFullPath(raw.Trim());
            }
            catch
            {
                continue;
            }

            if (seen.Add(full))
                yield return full;
        }
    }

    /// <summary>
    /// Order is the app base directory, then the executable's directory, then the working
    /// directory. Failures while reading the last two are ignored, and that root is left out.
    /// </summary>
    private static IEnumerable<string> GetRawRoots()
    {
        yield return AppContext.BaseDirectory;

        string? processDir = null;
        try
        {
            var processPath = Environment.ProcessPath;
            if (!string.IsNullOrEmpty(processPath))
                processDir = Path.GetDirectoryName(processPath);
        }
        catch
        {
            /* ignore */
        }

        if (!string.IsNullOrEmpty(processDir))
            yield return processDir;

        string? currentDir = null;
        try
        {
            currentDir = Directory.GetCurrentDirectory();
        }
        catch
        {
            /* ignore */
        }

        if (!string.IsNullOrEmpty(currentDir))
            yield return currentDir;
    }
}
