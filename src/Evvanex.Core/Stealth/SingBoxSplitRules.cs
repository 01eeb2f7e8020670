using System.Text.Json.Nodes;

namespace Evvanex.Core.Stealth;

/// <summary>
/// Turns a <see cref="SplitTunnelSpec"/> into sing-box route rules keyed on the program's
/// executable path. Applied after the builder's own rules (sniff, DNS hijack, probe, private
/// destinations), so those keep precedence over a program match.
/// </summary>
public static class SingBoxSplitRules
{
    /// <summary>
    /// Appends after whatever rules the route already holds, so those match first, and creates the
    /// rules array when it is missing.
    /// </summary>
    public static void Apply(JsonObject route, SplitTunnelSpec? split, string outboundTag)
    {
        // An enabled spec with no programs changes nothing: in include mode an empty list would
        // otherwise send every program direct while the user believes the VPN is on.
        if (split is not { Enabled: true } || split.AppPaths is not { Count: > 0 })
            return;

        var paths = new JsonArray(split.AppPaths.Select(p => (JsonNode?)p).ToArray());
        if (route["rules"] is not JsonArray rules)
        {
            rules = new JsonArray();
            route["rules"] = rules;
        }

        // Bypass mode: listed programs go direct, and everything else still reaches the route's
        // existing final outbound.
        if (split.BypassMode)
        {
            rules.Add(new JsonObject
            {
                ["process_path"] = paths,
                ["outbound"]     = "direct",
            });
            return;
        }

        rules.Add(new JsonObject
        {
            ["process_path"] = paths,
            ["outbound"]     = outboundTag,
        });
        // Include mode: only the listed programs match the tunnel rule, and anything unmatched now
        // falls through to direct.
        route["final"] = "direct";
    }
}
