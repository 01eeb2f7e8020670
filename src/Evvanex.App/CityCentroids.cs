/*
 * Resolves approximate latitude and longitude for a city name from a built-in table of
 * country-city-coordinate rows, either within a given two-letter country code or by name alone.
 * Both lookup dictionaries are built once from Data during static initialization, and every key
 * goes through Normalize, so stored names and incoming names are folded the same way before an
 * ordinal comparison. TryGetGeo keys on "country:city", while TryGetGeoByCityOnly uses a second
 * map that leaves out any name found with differing coordinates in more than one country. Once
 * built, the maps are only read.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace Evvanex.App;

/// <summary>
/// Hardcoded city-center coordinates used to fall back when ipgeolocation.io's
/// /servers endpoint doesn't return a city-level lat/lng. These are approximate
/// city centers only — not servers' real physical locations.
///
/// Keys are lowercase + accent-stripped so a lookup of "Zürich" matches the data
/// stored as "zurich", and "São Paulo" matches "sao paulo".
/// </summary>
internal static class CityCentroids
{
    /// <summary>
    /// Look up a city's lat/lng, scoped to the given ISO-3166-1 alpha-2 country
    /// code. The city name itself may be Unicode — comparison is case-
    /// insensitive and ASCII-folded so "Zürich" matches both "zürich" and
    /// "zurich" lookups.
    /// </summary>
    public static bool TryGetGeo(string? countryIso2, string? city, out (double Lat, double Lng) geo)
    {
        // Assigning the out value first means every early return hands back (0, 0), so callers
        // must rely on the bool and never on the coordinates alone.
        geo = default;
        // A missing or blank country or city fails at once rather than building a key such as
        // "us:" that could never match a row.
        if (string.IsNullOrWhiteSpace(countryIso2) || string.IsNullOrWhiteSpace(city))
            return false;
        // The country is only trimmed and lowercased, not run through Normalize, so " US " becomes
        // "us". That works because every row in Data stores its country in lowercase, and Build
        // uses that code verbatim. For example, ("DE", "Köln") gives the key "de:koln", which
        // matches the row stored as "koln".
        var key = countryIso2.Trim().ToLowerInvariant() + ":" + Normalize(city);
        // A miss leaves geo at its default, which TryGetValue supplies, so the result still reads
        // (0, 0) when false is returned.
        return ByCountryAndCity.TryGetValue(key, out geo);
    }

    /// <summary>
    /// Country-agnostic lookup by city name only. Useful for web-site
    /// fallback where we don't know the server's country_code but want
    /// to find a known approximate location by name. Returns false if
    /// the city name is missing or not in the dataset; if the same
    /// normalized name appears in multiple countries with different
    /// coordinates, no instance is returned (ambiguous).
    /// </summary>
    public static bool TryGetGeoByCityOnly(string? city, out (double Lat, double Lng) geo)
    {
        // As in TryGetGeo, geo starts out as (0, 0) so any failure path returns a defined value.
        geo = default;
        if (string.IsNullOrWhiteSpace(city))
            return false;
        // Only the name is normalized here, so a query matches only names that are unique in the
        // table or whose every occurrence has the same coordinates. For example, "San José"
        // normalizes to "san jose", which BuildByCityOnly dropped as ambiguous, so the method
        // returns false.
        return ByCityOnly.TryGetValue(Normalize(city), out geo);
    }

    /// <summary>
    /// Produces the folded form used for keys, both when the maps are built and when they are
    /// queried. Any change here alters both sides together, but it can merge two table rows onto
    /// one key, and the later row then wins in Build or is dropped as ambiguous in BuildByCityOnly.
    /// Null, empty or all-punctuation input yields "".
    /// </summary>
    public static string Normalize(string? raw)
    {
        // Whitespace-only input short-circuits to an empty string instead of running through
        // decomposition.
        if (string.IsNullOrWhiteSpace(raw)) return "";
        // The input is case-folded first, then NFD splits base + combining
        // marks; combining marks are dropped and separators become spaces.
        var decomposed = raw.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        // The folded result can never be longer than the decomposed input, so its length is a safe
        // starting capacity for the builder.
        var sb = new StringBuilder(decomposed.Length);
        foreach (var ch in decomposed)
        {
            // After FormD decomposition, accents become separate non-spacing marks, and skipping
            // them strips the accent while keeping the base letter. For example, "ü" decomposes to
            // "u" plus U+0308, and only "u" survives.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark)
                continue;
            // Letters and digits are kept, the listed separators (space, hyphen, underscore, dot,
            // slash, straight or curly apostrophe, parentheses) become a space, and anything else
            // maps to the '\0' sentinel. For example, "St. Louis" becomes "st  louis" with two
            // spaces, and a comma simply vanishes.
            var c = char.IsLetterOrDigit(ch) ? ch :
                    ch is ' ' or '-' or '_' or '.' or '/' or '\'' or '’' or '(' or ')' ? ' ' :
                    '\0';
            // Characters mapped to the sentinel are dropped rather than turned into spaces, so
            // punctuation such as a comma leaves no gap of its own.
            if (c != '\0') sb.Append(c);
        }
        // back to canonical NFC, then collapse repeated spaces
        var collapsed = sb.ToString().Normalize(NormalizationForm.FormC);
        // Each Replace pass can still leave doubled spaces when a run is longer than two, so the
        // loop repeats until none remain. For example, "a    b" becomes "a  b" and then "a b", and
        // "st  louis" ends as "st louis", which matches the table row.
        while (collapsed.Contains("  "))
            collapsed = collapsed.Replace("  ", " ");
        // The final Trim removes spaces produced by leading or trailing separators. For example,
        // "(Paris)" becomes " paris " and is returned as "paris".
        return collapsed.Trim();
    }

    /// <summary>
    /// Builds the country-scoped map that TryGetGeo reads. It runs from the ByCountryAndCity field
    /// initializer, so it depends on Data already being assigned.
    /// </summary>
    private static Dictionary<string, (double Lat, double Lng)> Build()
    {
        // Data.Length is an upper bound on the number of distinct keys, so the map never has to
        // resize while it is filled. The comparer is ordinal because Normalize has already folded
        // case and accents.
        var d = new Dictionary<string, (double, double)>(Data.Length, System.StringComparer.Ordinal);
        // The indexer is used instead of Add, so two rows that normalize to the same country:city
        // key do not throw, and the later row's coordinates silently win.
        foreach (var (country, city, lat, lng) in Data)
            d[country + ":" + Normalize(city)] = (lat, lng);
        return d;
    }

    /// <summary>
    /// Flat city-only lookup built from <see cref="Data"/>. If the same
    /// normalized city name appears in multiple countries with DIFFERENT
    /// coordinates, that city is intentionally excluded — we'd rather
    /// show no marker than a wrong one. Identical coords for the same
    /// name in multiple countries still produce a single entry.
    /// </summary>
    private static Dictionary<string, (double Lat, double Lng)> BuildByCityOnly()
    {
        // Unlike Build, this map has no preset capacity, since names that recur across countries
        // collapse into one entry or are removed.
        var d = new Dictionary<string, (double Lat, double Lng)>(System.StringComparer.Ordinal);
        // Remembers every name already judged ambiguous, so a later row with that name cannot put
        // it back into the map after it has been removed.
        var ambiguous = new HashSet<string>(System.StringComparer.Ordinal);
        foreach (var (_, city, lat, lng) in Data)
        {
            var key = Normalize(city);
            // Empty keys are skipped because a name made only of punctuation normalizes to "" and
            // would otherwise claim a meaningless entry. Ambiguous names are skipped for good,
            // even when a later row repeats one of the earlier coordinates.
            if (string.IsNullOrEmpty(key) || ambiguous.Contains(key))
                continue;
            // TryAdd succeeds for the first occurrence of a name. A false result means the same
            // name was already seen, possibly under another country.
            if (!d.TryAdd(key, (lat, lng)))
            {
                var existing = d[key];
                // Coordinates are compared for exact equality, so a repeat of the same name counts
                // as agreeing only when both values match to the last digit as written in Data.
                if (existing.Lat != lat || existing.Lng != lng)
                {
                    ambiguous.Add(key);
                    // The first entry is removed along with the conflict, so neither country's
                    // coordinates are returned. In this table "san jose" is the case: the US row
                    // (37.3382, -121.8863) and the CR row (9.9281, -84.0907) differ, so city-only
                    // lookups of that name fail.
                    d.Remove(key);
                }
            }
        }
        // The result keeps names seen once, plus names repeated with identical coordinates, which
        // stay as a single entry.
        return d;
    }

    // ————————————————————————————————————————————————————————————————
    // Handcrafted approximate city-center coordinates, grouped by region.
    // ————————————————————————————————————————————————————————————————
    private static readonly (string country, string city, double lat, double lng)[] Data = new[]
    {
        // ============================================================
        // United States
        // ============================================================
        ("us", "new york",       40.7128,  -74.0060),
        ("us", "los angeles",    34.0522, -118.2437),
        ("us", "chicago",        41.8781,  -87.6298),
        ("us", "dallas",         32.7767,  -96.7970),
        ("us", "houston",        29.7604,  -95.3698),
        ("us", "miami",          25.7617,  -80.1918),
        ("us", "atlanta",        33.7490,  -84.3880),
        ("us", "seattle",        47.6062, -122.3321),
        ("us", "san francisco",  37.7749, -122.4194),
        ("us", "san jose",       37.3382, -121.8863),
        ("us", "silicon valley", 37.3875, -122.0575),
        ("us", "san diego",      32.7157, -117.1611),
        ("us", "las vegas",      36.1699, -115.1398),
        ("us", "phoenix",        33.4484, -112.0740),
        ("us", "denver",         39.7392, -104.9903),
        ("us", "salt lake city", 40.7608, -111.8910),
        ("us", "boston",         42.3601,  -71.0589),
        ("us", "washington",     38.9072,  -77.0369),
        ("us", "washington dc",  38.9072,  -77.0369),
        ("us", "ashburn",        39.0438,  -77.4874),
        ("us", "virginia",       37.4316,  -78.6569),
        ("us", "new jersey",     40.0583,  -74.4057),
        ("us", "philadelphia",   39.9526,  -75.1652),
        ("us", "baltimore",      39.2904,  -76.6122),
        ("us", "charlotte",      35.2271,  -80.8431),
        ("us", "jacksonville",   30.3322,  -81.6557),
        ("us", "orlando",        28.5383,  -81.3792),
        ("us", "tampa",          27.9506,  -82.4572),
        ("us", "nashville",       36.1627,  -86.7816),
        ("us", "memphis",        35.1495,  -90.0490),
        ("us", "louisville",     38.2527,  -85.7585),
        ("us", "kansas city",    39.0997,  -94.5786),
        ("us", "minneapolis",    44.9778,  -93.2650),
        ("us", "st louis",       38.6270,  -90.1994),
        ("us", "saint louis",    38.6270,  -90.1994),
        ("us", "indianapolis",   39.7684,  -86.1581),
        ("us", "columbus",       39.9612,  -82.9988),
        ("us", "detroit",        42.3314,  -83.0458),
        ("us", "cincinnati",     39.1031,  -84.5120),
        ("us", "milwaukee",      43.0389,  -87.9065),
        ("us", "portland",       45.5152, -122.6784),
        ("us", "anchorage",      61.2181, -149.9003),
        ("us", "honolulu",       21.3069, -157.8583),
        ("us", "albuquerque",    35.0844, -106.6504),

        // ============================================================
        // Canada
        // ============================================================
        ("ca", "toronto",    43.6532,  -79.3832),
        ("ca", "montreal",   45.5017,  -73.5673),
        ("ca", "vancouver",  49.2827, -123.1207),
        ("ca", "calgary",    51.0447, -114.0719),
        ("ca", "edmonton",   53.5461, -113.4938),
        ("ca", "ottawa",     45.4215,  -75.6972),
        ("ca", "winnipeg",   49.8951,  -97.1384),
        ("ca", "quebec",     46.8139,  -71.2080),
        ("ca", "quebec city",46.8139,  -71.2080),
        ("ca", "halifax",    44.6488,  -63.5752),

        // ============================================================
        // North America (other)
        // ============================================================
        ("mx", "mexico city",  19.4326,  -99.1332),
        ("mx", "guadalajara",  20.6597, -103.3496),
        ("mx", "monterrey",    25.6866, -100.3161),

        // ============================================================
        // South America
        // ============================================================
        ("br", "sao paulo",      -23.5505, -46.6333),
        ("br", "rio de janeiro", -22.9068, -43.1729),
        ("br", "brasilia",       -15.8267, -47.9218),
        ("br", "fortaleza",       -3.7319, -38.5267),
        ("br", "salvador",        -12.9714, -38.5014),
        ("ar", "buenos aires",   -34.6037, -58.3816),
        ("cl", "santiago",       -33.4489, -70.6693),
        ("co", "bogota",           4.7110, -74.0721),
        ("pe", "lima",           -12.0464, -77.0428),
        ("ec", "quito",           -0.1807, -78.4678),
        ("uy", "montevideo",     -34.9011, -56.1645),
        ("ve", "caracas",         10.4806, -66.9036),
        ("pa", "panama city",      8.9824, -79.5199),
        ("cr", "san jose",         9.9281, -84.0907),

        // ============================================================
        // Western + Central Europe
        // ============================================================
        ("gb", "london",      51.5074,   -0.1278),
        ("gb", "manchester",  53.4808,   -2.2426),
        ("gb", "birmingham",  52.4862,   -1.8904),
        ("gb", "edinburgh",   55.9533,   -3.1883),
        ("gb", "glasgow",     55.8642,   -4.2518),
        ("gb", "liverpool",   53.4084,   -2.9916),
        ("gb", "leeds",       53.8008,   -1.5491),
        ("gb", "bristol",     51.4545,   -2.5879),
        ("gb", "cardiff",     51.4816,   -3.1791),
        ("gb", "belfast",     54.5973,   -5.9301),
        ("ie", "dublin",      53.3498,   -6.2603),
        ("ie", "cork",        51.8969,   -8.4863),
        ("de", "berlin",      52.5200,   13.4050),
        ("de", "frankfurt",   50.1109,    8.6821),
        ("de", "munich",      48.1351,   11.5820),
        ("de", "muenchen",    48.1351,   11.5820),
        ("de", "hamburg",     53.5511,    9.9937),
        ("de", "cologne",     50.9375,    6.9603),
        ("de", "koln",        50.9375,    6.9603),
        ("de", "koeln",       50.9375,    6.9603),
        ("de", "dusseldorf",  51.2277,    6.7735),
        ("de", "duesseldorf", 51.2277,    6.7735),
        ("de", "stuttgart",   48.7758,    9.1829),
        ("de", "leipzig",     51.3397,   12.3731),
        ("de", "nuremberg",   49.4521,   11.0767),
        ("de", "nurnberg",    49.4521,   11.0767),
        ("de", "nuernberg",   49.4521,   11.0767),
        ("fr", "paris",       48.8566,    2.3522),
        ("fr", "marseille",   43.2965,    5.3698),
        ("fr", "lyon",        45.7640,    4.8357),
        ("fr", "toulouse",    43.6047,    1.4442),
        ("fr", "nice",        43.7102,    7.2620),
        ("fr", "bordeaux",    44.8378,   -0.5792),
        ("fr", "strasbourg",  48.5734,    7.7521),
        ("fr", "lille",       50.6292,    3.0573),
        ("fr", "nantes",      47.2184,   -1.5536),
        ("fr", "roubaix",     50.6942,    3.1747),
        ("nl", "amsterdam",   52.3676,    4.9041),
        ("nl", "rotterdam",   51.9244,    4.4777),
        ("nl", "the hague",   52.0705,    4.3007),
        ("nl", "den haag",    52.0705,    4.3007),
        ("nl", "utrecht",     52.0907,    5.1214),
        ("nl", "eindhoven",   51.4416,    5.4697),
        ("be", "brussels",    50.8503,    4.3517),
        ("be", "antwerp",     51.2194,    4.4025),
        ("be", "bruges",      51.2093,    3.2247),
        ("be", "ghent",       51.0543,    3.7174),
        ("lu", "luxembourg",  49.6116,    6.1319),
        ("lu", "luxembourg city", 49.6116, 6.1319),
        ("ch", "zurich",      47.3769,    8.5417),
        ("ch", "zuerich",     47.3769,    8.5417),
        ("ch", "geneva",      46.2044,    6.1432),
        ("ch", "bern",        46.9480,    7.4474),
        ("ch", "basel",       47.5596,    7.5886),
        ("ch", "lausanne",    46.5197,    6.6323),
        ("at", "vienna",          48.2082,   16.3738),
        ("at", "wien",            48.2082,   16.3738),
        ("at", "salzburg",        47.8095,   13.0550),
        ("at", "graz",            47.0707,   15.4395),
        ("at", "innsbruck",       47.2692,   11.4041),
        // ============================================================
        // Italy / Iberia
        // ============================================================
        ("it", "rome",         41.9028,  12.4964),
        ("it", "milan",        45.4642,   9.1900),
        ("it", "milano",       45.4642,   9.1900),
        ("it", "naples",       40.8518,  14.2681),
        ("it", "turin",        45.0703,   7.6869),
        ("it", "torino",       45.0703,   7.6869),
        ("it", "venice",       45.4408,  12.3155),
        ("it", "florence",     43.7696,  11.2558),
        ("it", "bologna",      44.4949,  11.3426),
        ("it", "palermo",      38.1157,  13.3615),
        ("es", "madrid",       40.4168,  -3.7038),
        ("es", "barcelona",    41.3851,   2.1734),
        ("es", "valencia",     39.4699,  -0.3763),
        ("es", "seville",      37.3891,  -5.9845),
        ("es", "sevilla",      37.3891,  -5.9845),
        ("es", "bilbao",       43.2630,  -2.9350),
        ("es", "malaga",       36.7213,  -4.4214),
        ("pt", "lisbon",       38.7223,  -9.1393),
        ("pt", "lisboa",       38.7223,  -9.1393),
        ("pt", "porto",        41.1579,  -8.6291),

        // ============================================================
        // Eastern + Central Europe
        // ============================================================
        ("cz", "prague",   50.0755,  14.4378),
        ("cz", "praha",    50.0755,  14.4378),
        ("cz", "brno",     49.1951,  16.6068),
        ("sk", "bratislava", 48.1486, 17.1077),
        ("pl", "warsaw",    52.2297,  21.0122),
        ("pl", "warszawa",  52.2297,  21.0122),
        ("pl", "krakow",    50.0647,  19.9450),
        ("pl", "cracow",    50.0647,  19.9450),
        ("pl", "gdansk",    54.3520,  18.6466),
        ("pl", "wroclaw",   51.1079,  17.0385),
        ("pl", "poznan",    52.4064,  16.9252),
        ("hu", "budapest",  47.4979,  19.0402),
        ("ro", "bucharest", 44.4268,  26.1025),
        ("ro", "bucuresti", 44.4268,  26.1025),
        ("ro", "cluj",      46.7712,  23.6236),
        ("bg", "sofia",     42.6977,  23.3219),
        ("rs", "belgrade",  44.7866,  20.4489),
        ("hr", "zagreb",    45.8150,  15.9819),
        ("si", "ljubljana", 46.0569,  14.5058),
        ("ba", "sarajevo",  43.8563,  18.4131),
        ("al", "tirana",    41.3275,  19.8187),
        ("mk", "skopje",    41.9973,  21.4280),
        ("gr", "athens",    37.9838,  23.7275),
        ("gr", "thessaloniki", 40.6401, 22.9444),

        // ============================================================
        // Northern Europe
        // ============================================================
        ("se", "stockholm",  59.3293,  18.0686),
        ("se", "gothenburg", 57.7089,  11.9746),
        ("se", "goteborg",   57.7089,  11.9746),
        ("se", "malmo",      55.6049,  13.0038),
        ("no", "oslo",       59.9139,  10.7522),
        ("no", "bergen",     60.3913,   5.3221),
        ("no", "trondheim",  63.4305,  10.3951),
        ("no", "stavanger",  58.9700,   5.7331),
        ("fi", "helsinki",   60.1699,  24.9384),
        ("fi", "tampere",    61.4978,  23.7610),
        ("dk", "copenhagen",  55.6761,  12.5683),
        ("dk", "aarhus",      56.1629,  10.2039),
        ("dk", "odense",      55.4038,  10.4024),
        ("is", "reykjavik",  64.1466, -21.9426),
        ("ee", "tallinn",    59.4370,  24.7536),
        ("lv", "riga",       56.9496,  24.1052),
        ("lt", "vilnius",    54.6872,  25.2797),

        // ============================================================
        // Eastern Europe / CIS
        // ============================================================
        ("ua", "kyiv",         50.4501,  30.5234),
        ("ua", "kiev",         50.4501,  30.5234),
        ("ua", "lviv",         49.8397,  24.0297),
        ("ua", "odesa",        46.4825,  30.7233),
        ("ua", "odessa",       46.4825,  30.7233),
        ("by", "minsk",        53.9006,  27.5590),
        ("md", "chisinau",     47.0105,  28.8638),
        ("ru", "moscow",       55.7558,  37.6173),
        ("ru", "saint petersburg", 59.9311, 30.3609),
        ("ru", "st petersburg",    59.9311, 30.3609),
        ("ru", "novosibirsk",  55.0084,  82.9357),
        ("ru", "yekaterinburg",56.8389,  60.6057),
        ("ru", "kazan",        55.8304,  49.0661),
        ("tr", "istanbul",     41.0082,  28.9784),
        ("tr", "ankara",       39.9334,  32.8597),
        ("tr", "izmir",        38.4192,  27.1287),
        ("tr", "antalya",      36.8969,  30.7133),

        // ============================================================
        // Middle East
        // ============================================================
        ("il", "tel aviv", 32.0853,  34.7818),
        ("il", "jerusalem", 31.7683,  35.2137),
        ("il", "haifa",     32.7940,  34.9896),
        ("ae", "dubai",      25.2048,  55.2708),
        ("ae", "abu dhabi",  24.4539,  54.3773),
        ("sa", "riyadh",     24.7136,  46.6753),
        ("sa", "jeddah",     21.4858,  39.1925),
        ("qa", "doha",       25.2854,  51.5310),
        ("kw", "kuwait city", 29.3759,  47.9774),
        ("bh", "manama",     26.2285,  50.5860),
        ("om", "muscat",     23.5880,  58.3829),

        // ============================================================
        // South Asia
        // ============================================================
        ("in", "mumbai",     19.0760,  72.8777),
        ("in", "new delhi",  28.6139,  77.2090),
        ("in", "delhi",      28.6139,  77.2090),
        ("in", "bangalore",  12.9716,  77.5946),
        ("in", "bengaluru",  12.9716,  77.5946),
        ("in", "chennai",    13.0827,  80.2707),
        ("in", "hyderabad",  17.3850,  78.4867),
        ("in", "kolkata",    22.5726,  88.3639),
        ("in", "pune",       18.5204,  73.8567),
        ("in", "ahmedabad",  23.0225,  72.5714),
        ("pk", "karachi",    24.8607,  67.0011),
        ("pk", "lahore",     31.5497,  74.3436),
        ("pk", "islamabad",  33.6844,  73.0479),
        ("bd", "dhaka",      23.8103,  90.4125),
        ("lk", "colombo",     6.9271,  79.8612),

        // ============================================================
        // East Asia
        // ============================================================
        ("cn", "beijing",    39.9042, 116.4074),
        ("cn", "shanghai",   31.2304, 121.4737),
        ("cn", "shenzhen",   22.5431, 114.0579),
        ("cn", "guangzhou",  23.1291, 113.2644),
        ("cn", "chengdu",    30.5728, 104.0668),
        ("cn", "hangzhou",   30.2741, 120.1551),
        ("cn", "wuhan",      30.5928, 114.3055),
        ("hk", "hong kong",  22.3193, 114.1694),
        ("tw", "taipei",     25.0330, 121.5654),
        ("tw", "taichung",   24.1477, 120.6736),
        ("mo", "macau",      22.1987, 113.5439),
        ("mo", "macao",      22.1987, 113.5439),
        ("jp", "tokyo",      35.6762, 139.6503),
        ("jp", "osaka",      34.6937, 135.5023),
        ("jp", "kyoto",      35.0116, 135.7681),
        ("jp", "yokohama",   35.4437, 139.6380),
        ("jp", "nagoya",     35.1815, 136.9066),
        ("jp", "sapporo",    43.0618, 141.3545),
        ("jp", "fukuoka",    33.5904, 130.4017),
        ("jp", "kobe",       34.6901, 135.1955),
        ("kr", "seoul",      37.5665, 126.9780),
        ("kr", "busan",      35.1796, 129.0756),
        ("kr", "incheon",    37.4563, 126.7052),

        // ============================================================
        // Southeast Asia
        // ============================================================
        ("sg", "singapore",   1.3521, 103.8198),
        ("my", "kuala lumpur", 3.1390, 101.6869),
        ("my", "penang",       5.4164, 100.3327),
        ("th", "bangkok",     13.7563, 100.5018),
        ("id", "jakarta",     -6.2088, 106.8456),
        ("ph", "manila",      14.5995, 120.9842),
        ("ph", "cebu",        10.3157, 123.8854),
        ("vn", "hanoi",       21.0285, 105.8542),
        ("vn", "ho chi minh city", 10.8231, 106.6297),
        ("vn", "saigon",      10.8231, 106.6297),
        ("kh", "phnom penh",  11.5564, 104.9282),

        // ============================================================
        // Oceania
        // ============================================================
        ("au", "sydney",     -33.8688, 151.2093),
        ("au", "melbourne",  -37.8136, 144.9631),
        ("au", "brisbane",   -27.4698, 153.0251),
        ("au", "perth",      -31.9505, 115.8605),
        ("au", "adelaide",   -34.9285, 138.6007),
        ("au", "canberra",   -35.2809, 149.1300),
        ("au", "hobart",     -42.8821, 147.3272),
        ("nz", "auckland",   -36.8485, 174.7633),
        ("nz", "wellington", -41.2866, 174.7756),
        ("nz", "christchurch", -43.5321, 172.6362),

        // ============================================================
        // Africa
        // ============================================================
        ("za", "johannesburg",  -26.2041,  28.0473),
        ("za", "cape town",     -33.9249,  18.4241),
        ("za", "pretoria",      -25.7479,  28.2293),
        ("za", "durban",        -29.8587,  31.0218),
        ("eg", "cairo",          30.0444,  31.2357),
        ("eg", "alexandria",     31.2001,  29.9187),
        ("ma", "casablanca",     33.5731,  -7.5898),
        ("ma", "rabat",          34.0209,  -6.8416),
        ("tn", "tunis",          36.8065,  10.1815),
        ("ng", "lagos",           6.5244,   3.3792),
        ("ng", "abuja",           9.0579,   7.4951),
        ("ke", "nairobi",        -1.2921,  36.8219),
        ("gh", "accra",           5.6037,  -0.1870),
        ("et", "addis ababa",     9.0251,  38.7469),
    };

    /// <summary>
    /// Static field initializers run in the order they appear in the source, and Data is declared
    /// above this field, so the array is already assigned when Build runs. Moving this field or the
    /// next one above Data would make Build or BuildByCityOnly read a null array during type
    /// initialization.
    /// </summary>
    private static readonly Dictionary<string, (double Lat, double Lng)> ByCountryAndCity = Build();

    /// <summary>
    /// Built from the same Data rows as the country-scoped map, but keyed by normalized name only.
    /// It is the sole source for TryGetGeoByCityOnly.
    /// </summary>
    private static readonly Dictionary<string, (double Lat, double Lng)> ByCityOnly = BuildByCityOnly();
}
