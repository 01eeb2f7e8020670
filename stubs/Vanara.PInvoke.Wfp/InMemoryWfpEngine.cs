// Stand-in for the host's base filtering engine: providers, sublayers and filters kept in memory for the life of
// the process. Objects are persistent (nothing is tied to the handle that added them), additions copy what the
// caller's pointers refer to, and deletions refuse objects still referenced, as the real engine does.
using System.Runtime.InteropServices;
using static Vanara.PInvoke.FwpUClnt;

namespace Vanara.PInvoke.StandIn;

public sealed record WfpRange(object Low, object High);

/// <summary>One stored condition. Value is a byte, ushort, uint, ulong, byte[] or <see cref="WfpRange"/>.</summary>
public sealed record WfpConditionEntry(Guid FieldKey, FWP_MATCH_TYPE MatchType, FWP_DATA_TYPE Type, object Value);

public sealed record WfpFilterEntry(
    ulong Id, Guid Key, string Name, Guid LayerKey, Guid SubLayerKey, FWP_ACTION_TYPE Action, ulong Weight,
    IReadOnlyList<WfpConditionEntry> Conditions);

public static class InMemoryWfpEngine
{
    internal const uint FwpEConditionNotFound = 0x80320002;
    internal const uint FwpEFilterNotFound = 0x80320003;
    internal const uint FwpELayerNotFound = 0x80320004;
    internal const uint FwpEProviderNotFound = 0x80320005;
    internal const uint FwpESubLayerNotFound = 0x80320007;
    internal const uint FwpEAlreadyExists = 0x80320009;
    internal const uint FwpEInUse = 0x8032000A;
    internal const uint FwpENullPointer = 0x8032001C;
    internal const uint FwpENullDisplayName = 0x80320023;
    internal const uint FwpEInvalidActionType = 0x80320024;
    internal const uint FwpEInvalidWeight = 0x80320025;
    internal const uint FwpEMatchTypeMismatch = 0x80320026;
    internal const uint FwpETypeMismatch = 0x80320027;

    private static readonly object Gate = new();
    private static readonly Dictionary<Guid, string> Providers = new();
    // Sublayer key to the provider it names, if any.
    private static readonly Dictionary<Guid, Guid?> SubLayers = new();
    private static readonly List<WfpFilterEntry> Filters = new();
    private static ulong _nextFilterId = 0x10000;

    public static IReadOnlyList<WfpFilterEntry> ListFilters()
    {
        lock (Gate) return Filters.ToArray();
    }

    [DllImport("fwpuclnt.dll", EntryPoint = "StandInEngineIsOpen")]
    private static extern int NativeIsOpen(nint engineHandle);

    private static bool IsOpen(HFWPENG engine) => !engine.IsNull && NativeIsOpen(engine.DangerousGetHandle()) != 0;

    internal static Win32Error AddProvider(HFWPENG engine, in FWPM_PROVIDER0 provider)
    {
        // Provider flags and the session's dynamic setting are ignored. Windows deletes a dynamic
        // session's objects when its handle closes, while here everything lasts until the process
        // ends.
        if (!IsOpen(engine)) return Win32Error.ERROR_INVALID_HANDLE;
        if (provider.displayData.name is null) return FwpENullDisplayName;
        lock (Gate)
            return Providers.TryAdd(provider.providerKey, provider.displayData.name) ? Win32Error.ERROR_SUCCESS : FwpEAlreadyExists;
    }

    internal static Win32Error DeleteProvider(HFWPENG engine, Guid key)
    {
        if (!IsOpen(engine)) return Win32Error.ERROR_INVALID_HANDLE;
        lock (Gate)
        {
            if (!Providers.ContainsKey(key)) return FwpEProviderNotFound;
            // Only sublayers count as users here; Windows also refuses while filters name the
            // provider in their providerKey, which is not stored.
            if (SubLayers.Values.Any(p => p == key)) return FwpEInUse;
            Providers.Remove(key);
            return Win32Error.ERROR_SUCCESS;
        }
    }

    internal static Win32Error AddSubLayer(HFWPENG engine, in FWPM_SUBLAYER0 subLayer)
    {
        if (!IsOpen(engine)) return Win32Error.ERROR_INVALID_HANDLE;
        if (subLayer.displayData.name is null) return FwpENullDisplayName;
        Guid? provider = subLayer.providerKey.IsNull ? null : subLayer.providerKey.Value;
        lock (Gate)
        {
            if (provider is Guid p && !Providers.ContainsKey(p)) return FwpEProviderNotFound;
            if (SubLayers.ContainsKey(subLayer.subLayerKey)) return FwpEAlreadyExists;
            SubLayers[subLayer.subLayerKey] = provider;
            return Win32Error.ERROR_SUCCESS;
        }
    }

    internal static Win32Error DeleteSubLayer(HFWPENG engine, Guid key)
    {
        if (!IsOpen(engine)) return Win32Error.ERROR_INVALID_HANDLE;
        lock (Gate)
        {
            if (!SubLayers.ContainsKey(key)) return FwpESubLayerNotFound;
            if (Filters.Any(f => f.SubLayerKey == key)) return FwpEInUse;
            SubLayers.Remove(key);
            return Win32Error.ERROR_SUCCESS;
        }
    }

    internal static Win32Error AddFilter(HFWPENG engine, in FWPM_FILTER0 filter, out ulong id)
    {
        id = 0;
        if (!IsOpen(engine)) return Win32Error.ERROR_INVALID_HANDLE;
        if (filter.displayData.name is null) return FwpENullDisplayName;
        bool? v6Layer = LayerIsV6(filter.layerKey);
        // Only the four ALE auth connect and recv-accept layers are known, and callout actions are
        // refused. Windows accepts both other layers and callout actions, but here any other layer
        // gives layer not found.
        if (v6Layer is null) return FwpELayerNotFound;
        if (filter.action.type is not (FWP_ACTION_TYPE.FWP_ACTION_BLOCK or FWP_ACTION_TYPE.FWP_ACTION_PERMIT)) return FwpEInvalidActionType;

        // Windows also accepts an empty weight, for which the engine picks one, or a UINT8 weight
        // range; only UINT64 passes here.
        if (filter.weight.type != FWP_DATA_TYPE.FWP_UINT64) return FwpEInvalidWeight;
        ulong weight = filter.weight.uint64;

        var conditions = new List<WfpConditionEntry>();
        if (filter.numFilterConditions > 0 && filter.filterCondition == 0) return FwpENullPointer;
        for (int i = 0; i < filter.numFilterConditions; i++)
        {
            var c = Marshal.PtrToStructure<FWPM_FILTER_CONDITION0>(filter.filterCondition + i * Marshal.SizeOf<FWPM_FILTER_CONDITION0>());
            uint err = ReadCondition(c, v6Layer.Value, out WfpConditionEntry? entry);
            if (err != 0) return err;
            conditions.Add(entry!);
        }

        lock (Gate)
        {
            if (!SubLayers.ContainsKey(filter.subLayerKey)) return FwpESubLayerNotFound;
            Guid key = filter.filterKey == Guid.Empty ? Guid.NewGuid() : filter.filterKey;
            if (Filters.Any(f => f.Key == key)) return FwpEAlreadyExists;
            id = _nextFilterId++;
            Filters.Add(new WfpFilterEntry(id, key, filter.displayData.name, filter.layerKey, filter.subLayerKey, filter.action.type, weight, conditions));
            return Win32Error.ERROR_SUCCESS;
        }
    }

    internal static Win32Error DeleteFilter(HFWPENG engine, Func<WfpFilterEntry, bool> match)
    {
        if (!IsOpen(engine)) return Win32Error.ERROR_INVALID_HANDLE;
        lock (Gate)
            return Filters.RemoveAll(f => match(f)) > 0 ? Win32Error.ERROR_SUCCESS : FwpEFilterNotFound;
    }

    /// <summary>Hands out the key, display name and sublayer of every filter: what the startup sweep reads.</summary>
    internal static Win32Error EnumFilters(HFWPENG engine, out SafeFwpmArray<FWPM_FILTER0> result)
    {
        // Every filter is returned with only its key, name and sublayer set, where Windows fills
        // in the complete filter.
        result = new SafeFwpmArray<FWPM_FILTER0>(Array.Empty<FWPM_FILTER0>());
        if (!IsOpen(engine)) return Win32Error.ERROR_INVALID_HANDLE;
        lock (Gate)
            result = new SafeFwpmArray<FWPM_FILTER0>(Filters.Select(f => new FWPM_FILTER0
            {
                filterKey = f.Key,
                displayData = new FWPM_DISPLAY_DATA0 { name = f.Name },
                subLayerKey = f.SubLayerKey,
            }).ToArray());
        return Win32Error.ERROR_SUCCESS;
    }

    private static bool? LayerIsV6(Guid layer)
    {
        if (layer == FWPM_LAYER_ALE_AUTH_CONNECT_V4 || layer == FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4) return false;
        if (layer == FWPM_LAYER_ALE_AUTH_CONNECT_V6 || layer == FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6) return true;
        return null;
    }

    /// <summary>Checks a condition against its field's data type and the layer's address family, and copies its value.</summary>
    private static uint ReadCondition(in FWPM_FILTER_CONDITION0 c, bool v6Layer, out WfpConditionEntry? entry)
    {
        entry = null;
        FWP_CONDITION_VALUE0 v = c.conditionValue;
        FWP_DATA_TYPE addressType = v6Layer ? FWP_DATA_TYPE.FWP_BYTE_ARRAY16_TYPE : FWP_DATA_TYPE.FWP_UINT32;
        FWP_DATA_TYPE[] allowed;
        // Only six condition fields are known, and Windows accepts many more. Windows also takes
        // FWP_V4_ADDR_MASK or FWP_V6_ADDR_MASK values for address fields, which fail here with a
        // type mismatch.
        if (c.fieldKey == FWPM_CONDITION_IP_PROTOCOL) allowed = new[] { FWP_DATA_TYPE.FWP_UINT8 };
        else if (c.fieldKey == FWPM_CONDITION_IP_LOCAL_PORT || c.fieldKey == FWPM_CONDITION_IP_REMOTE_PORT) allowed = new[] { FWP_DATA_TYPE.FWP_UINT16, FWP_DATA_TYPE.FWP_RANGE_TYPE };
        else if (c.fieldKey == FWPM_CONDITION_IP_LOCAL_ADDRESS || c.fieldKey == FWPM_CONDITION_IP_REMOTE_ADDRESS) allowed = new[] { addressType, FWP_DATA_TYPE.FWP_RANGE_TYPE };
        else if (c.fieldKey == FWPM_CONDITION_IP_LOCAL_INTERFACE) allowed = new[] { FWP_DATA_TYPE.FWP_UINT64 };
        else if (c.fieldKey == FWPM_CONDITION_FLAGS) allowed = new[] { FWP_DATA_TYPE.FWP_UINT32 };
        else if (c.fieldKey == FWPM_CONDITION_ALE_APP_ID) allowed = new[] { FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE };
        else return FwpEConditionNotFound;

        if (!allowed.Contains(v.type)) return FwpETypeMismatch;
        bool flagsField = c.fieldKey == FWPM_CONDITION_FLAGS;
        // Windows also has greater, less, not-equal, flags-any-set and other match types; only
        // these three pass here.
        bool matchOk = c.matchType switch
        {
            FWP_MATCH_TYPE.FWP_MATCH_RANGE => v.type == FWP_DATA_TYPE.FWP_RANGE_TYPE,
            FWP_MATCH_TYPE.FWP_MATCH_FLAGS_ALL_SET => flagsField,
            FWP_MATCH_TYPE.FWP_MATCH_EQUAL => v.type != FWP_DATA_TYPE.FWP_RANGE_TYPE && !flagsField,
            _ => false,
        };
        if (!matchOk) return FwpEMatchTypeMismatch;

        object value;
        switch (v.type)
        {
            case FWP_DATA_TYPE.FWP_UINT8: value = v.uint8; break;
            case FWP_DATA_TYPE.FWP_UINT16: value = v.uint16; break;
            case FWP_DATA_TYPE.FWP_UINT32: value = v.uint32; break;
            case FWP_DATA_TYPE.FWP_UINT64:
                if (v.uint64 == 0) return FwpENullPointer;
                value = (ulong)Marshal.ReadInt64(v.uint64);
                break;
            case FWP_DATA_TYPE.FWP_BYTE_ARRAY16_TYPE: value = v.byteArray16.byteArray16; break;
            case FWP_DATA_TYPE.FWP_BYTE_BLOB_TYPE:
                if (v.byteBlob.size == 0 || v.byteBlob.data == 0) return FwpENullPointer;
                var blob = new byte[v.byteBlob.size];
                Marshal.Copy(v.byteBlob.data, blob, 0, blob.Length);
                value = blob;
                break;
            case FWP_DATA_TYPE.FWP_RANGE_TYPE:
                if (v.rangeValue == 0) return FwpENullPointer;
                var range = Marshal.PtrToStructure<FWP_RANGE0>(v.rangeValue);
                FWP_DATA_TYPE boundType = c.fieldKey == FWPM_CONDITION_IP_LOCAL_PORT || c.fieldKey == FWPM_CONDITION_IP_REMOTE_PORT
                    ? FWP_DATA_TYPE.FWP_UINT16
                    : addressType;
                if (range.valueLow.type != boundType || range.valueHigh.type != boundType) return FwpETypeMismatch;
                value = new WfpRange(ReadValue(range.valueLow), ReadValue(range.valueHigh));
                break;
            default: return FwpETypeMismatch;
        }

        entry = new WfpConditionEntry(c.fieldKey, c.matchType, v.type, value);
        return 0;
    }

    private static object ReadValue(in FWP_VALUE0 v) => v.type switch
    {
        FWP_DATA_TYPE.FWP_UINT16 => v.uint16,
        FWP_DATA_TYPE.FWP_UINT32 => v.uint32,
        _ => v.byteArray16.byteArray16,
    };
}
