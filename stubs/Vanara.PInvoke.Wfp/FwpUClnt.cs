// Stand-in for Vanara.PInvoke.FwpUClnt (not served): the Windows Filtering Platform management types and calls the
// tunnel library uses, acting on the in-memory engine (InMemoryWfpEngine). Engine handles come from the native
// stand-in fwpuclnt (native/fwpuclnt.c), the same one the tunnel's own FwpmEngineOpen0 import reaches.
using System.Collections;
using System.Runtime.InteropServices;
using System.Text;
using Vanara.InteropServices;
using Vanara.PInvoke.StandIn;

namespace Vanara.PInvoke;

public static class FwpUClnt
{
    public static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new("c38d57d1-05a7-4c33-904f-7fbceee60e82");
    public static readonly Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
    public static readonly Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V4 = new("e1cd9fe7-f4b5-4273-96c0-592e487b8650");
    public static readonly Guid FWPM_LAYER_ALE_AUTH_RECV_ACCEPT_V6 = new("a3b42c97-9f04-4672-b87e-cee9c483257f");

    public static readonly Guid FWPM_CONDITION_IP_PROTOCOL = new("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
    public static readonly Guid FWPM_CONDITION_IP_LOCAL_ADDRESS = new("d9ee00de-c1ef-4617-bfe3-ffd8f5a08957");
    public static readonly Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
    public static readonly Guid FWPM_CONDITION_IP_LOCAL_PORT = new("0c1ba1af-5765-453f-af22-a8f791ac775b");
    public static readonly Guid FWPM_CONDITION_IP_REMOTE_PORT = new("c35a604d-d22b-4e1a-91b4-68f674ee674b");
    public static readonly Guid FWPM_CONDITION_IP_LOCAL_INTERFACE = new("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
    public static readonly Guid FWPM_CONDITION_FLAGS = new("632ce23b-5167-435c-86d7-e903684aa80c");
    public static readonly Guid FWPM_CONDITION_ALE_APP_ID = new("d78e1e87-8644-4ea5-9437-d809ecefc971");

    public enum FWP_ACTION_TYPE : uint
    {
        FWP_ACTION_BLOCK = 0x1001,
        FWP_ACTION_PERMIT = 0x1002,
    }

    public enum FWP_DATA_TYPE : uint
    {
        FWP_UINT8 = 1,
        FWP_UINT16 = 2,
        FWP_UINT32 = 3,
        FWP_UINT64 = 4,
        FWP_BYTE_ARRAY16_TYPE = 11,
        FWP_BYTE_BLOB_TYPE = 12,
        FWP_RANGE_TYPE = 0x102,
    }

    public enum FWP_MATCH_TYPE : uint
    {
        FWP_MATCH_EQUAL = 0,
        FWP_MATCH_RANGE = 5,
        FWP_MATCH_FLAGS_ALL_SET = 6,
    }

    [Flags]
    public enum FWP_CONDITION_FLAG : uint
    {
        FWP_CONDITION_FLAG_IS_LOOPBACK = 0x1,
    }

    public readonly struct HFWPENG
    {
        private readonly nint _handle;

        public HFWPENG(nint preexistingHandle) => _handle = preexistingHandle;

        public bool IsNull => _handle == 0;

        public nint DangerousGetHandle() => _handle;
    }

    /// <summary>Owns an engine handle; closing it ends the session, while non-dynamic objects stay in the engine.</summary>
    public sealed class SafeHFWPENG : SafeHANDLE
    {
        public SafeHFWPENG(nint preexistingHandle, bool ownsHandle = true) : base(preexistingHandle, ownsHandle)
        {
        }

        public static implicit operator HFWPENG(SafeHFWPENG h) => new(h.handle);

        protected override bool InternalReleaseHandle() => FwpmEngineClose0(new HFWPENG(handle)).Succeeded;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct FWPM_DISPLAY_DATA0
    {
        public string name;
        public string description;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_BYTE_BLOB
    {
        public uint size;
        public nint data;
    }

    [StructLayout(LayoutKind.Sequential)]
    public unsafe struct FWP_BYTE_ARRAY16
    {
        private fixed byte _bytes[16];

        public byte[] byteArray16
        {
            readonly get
            {
                var copy = new byte[16];
                for (int i = 0; i < 16; i++)
                    copy[i] = _bytes[i];
                return copy;
            }
            set
            {
                if (value is not { Length: 16 })
                    throw new ArgumentException("FWP_BYTE_ARRAY16 holds exactly 16 bytes.", nameof(value));
                for (int i = 0; i < 16; i++)
                    _bytes[i] = value[i];
            }
        }
    }

    /// <summary>A value held inline (weights and range bounds).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_VALUE0
    {
        public FWP_DATA_TYPE type;
        public ushort uint16;
        public uint uint32;
        public ulong uint64;
        public FWP_BYTE_ARRAY16 byteArray16;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_RANGE0
    {
        public FWP_VALUE0 valueLow;
        public FWP_VALUE0 valueHigh;
    }

    /// <summary>
    /// A filter condition's value: small integers, byte arrays and blobs inline, the 64-bit value and the range
    /// behind pointers the caller keeps alive until the filter is added (the engine copies them then).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct FWP_CONDITION_VALUE0
    {
        /// <summary>
        /// Each kind of value has its own field, as in FWP_VALUE0 above, where the native
        /// structures overlap them in one union after type, so neither layout matches the OS's.
        /// </summary>
        public FWP_DATA_TYPE type;
        public byte uint8;
        public ushort uint16;
        public uint uint32;
        public nint uint64;
        public FWP_BYTE_ARRAY16 byteArray16;
        public FWP_BYTE_BLOB byteBlob;
        public nint rangeValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_FILTER_CONDITION0
    {
        public Guid fieldKey;
        public FWP_MATCH_TYPE matchType;
        public FWP_CONDITION_VALUE0 conditionValue;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct FWPM_ACTION0
    {
        public FWP_ACTION_TYPE type;
    }

    /// <summary>
    /// Has no flags, serviceName or providerData, which the native provider structure carries.
    /// </summary>
    public struct FWPM_PROVIDER0
    {
        public Guid providerKey;
        public FWPM_DISPLAY_DATA0 displayData;
    }

    public struct FWPM_SUBLAYER0
    {
        public Guid subLayerKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public uint flags;
        public GuidPtr providerKey;
        public ushort weight;
    }

    /// <summary>
    /// Only some native FWPM_FILTER0 members are present; flags, providerKey, providerData,
    /// rawContext and effectiveWeight are missing.
    /// </summary>
    public struct FWPM_FILTER0
    {
        public Guid filterKey;
        public FWPM_DISPLAY_DATA0 displayData;
        public Guid layerKey;
        public Guid subLayerKey;
        public FWP_VALUE0 weight;
        public uint numFilterConditions;
        public nint filterCondition;
        public FWPM_ACTION0 action;
        public ulong filterId;
    }

    /// <summary>Result of an enumeration. Its items point into no native memory, so disposing frees nothing.</summary>
    public sealed class SafeFwpmArray<T> : IEnumerable<T>, IDisposable where T : struct
    {
        private readonly T[] _items;

        internal SafeFwpmArray(T[] items) => _items = items;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public void Dispose()
        {
        }
    }

    [DllImport("fwpuclnt.dll", EntryPoint = "FwpmEngineClose0")]
    private static extern uint NativeFwpmEngineClose0(nint engineHandle);

    public static Win32Error FwpmEngineClose0(HFWPENG engineHandle) => NativeFwpmEngineClose0(engineHandle.DangerousGetHandle());

    /// <summary>
    /// Each of the three add calls drops its security descriptor argument, where Windows would
    /// apply it to the new object.
    /// </summary>
    public static Win32Error FwpmProviderAdd0(HFWPENG engineHandle, ref FWPM_PROVIDER0 provider, PSECURITY_DESCRIPTOR sd) =>
        InMemoryWfpEngine.AddProvider(engineHandle, provider);

    public static Win32Error FwpmProviderDeleteByKey0(HFWPENG engineHandle, ref Guid key) =>
        InMemoryWfpEngine.DeleteProvider(engineHandle, key);

    public static Win32Error FwpmSubLayerAdd0(HFWPENG engineHandle, ref FWPM_SUBLAYER0 subLayer, PSECURITY_DESCRIPTOR sd) =>
        InMemoryWfpEngine.AddSubLayer(engineHandle, subLayer);

    public static Win32Error FwpmSubLayerDeleteByKey0(HFWPENG engineHandle, ref Guid key) =>
        InMemoryWfpEngine.DeleteSubLayer(engineHandle, key);

    public static Win32Error FwpmFilterAdd0(HFWPENG engineHandle, ref FWPM_FILTER0 filter, PSECURITY_DESCRIPTOR sd, ref ulong id) =>
        InMemoryWfpEngine.AddFilter(engineHandle, filter, out id);

    public static Win32Error FwpmFilterDeleteById0(HFWPENG engineHandle, ulong id) =>
        InMemoryWfpEngine.DeleteFilter(engineHandle, f => f.Id == id);

    public static Win32Error FwpmFilterDeleteByKey0(HFWPENG engineHandle, in Guid key)
    {
        Guid k = key;
        return InMemoryWfpEngine.DeleteFilter(engineHandle, f => f.Key == k);
    }

    public static Win32Error FwpmFilterEnum0(HFWPENG engineHandle, out SafeFwpmArray<FWPM_FILTER0> filters) =>
        InMemoryWfpEngine.EnumFilters(engineHandle, out filters);

    /// <summary>
    /// The ALE application id of an executable: its full path, lower-cased, as a NUL-terminated UTF-16 string
    /// (the OS spells the volume as a device path; the stand-in keeps the file system path).
    /// </summary>
    public static Win32Error FwpmGetAppIdFromFileName0(string fileName, out byte[] appId)
    {
        appId = Array.Empty<byte>();
        if (string.IsNullOrEmpty(fileName))
            return Win32Error.ERROR_INVALID_PARAMETER;
        string full;
        try { full = Path.GetFullPath(fileName); }
        catch (Exception) { return Win32Error.ERROR_INVALID_NAME; }
        if (!File.Exists(full))
            return Win32Error.ERROR_FILE_NOT_FOUND;
        appId = Encoding.Unicode.GetBytes(full.ToLowerInvariant() + "\0");
        return Win32Error.ERROR_SUCCESS;
    }
}
