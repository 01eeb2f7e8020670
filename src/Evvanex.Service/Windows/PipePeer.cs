using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Evvanex.Windows;

/// <summary>
/// Who is on the other end of a named pipe: the client's process id and the binary it runs.
/// The pipe name alone says nothing about the caller, so the service asks Windows.
/// </summary>
public static class PipePeer
{
    private const uint ProcessQueryLimitedInformation = 0x1000;

    /// <summary>The connected client's process id, or null when Windows cannot say.</summary>
    public static int? ClientProcessId(NamedPipeServerStream pipe)
    {
        // A zero process id is treated the same as a failed call.
        return GetNamedPipeClientProcessId(pipe.SafePipeHandle, out var pid) && pid != 0
            ? (int)pid
            : null;
    }

    /// <summary>
    /// Full Win32 path of the process image, or null when the process is gone or not readable.
    /// Limited-information access is enough and is granted for processes of other users too.
    /// </summary>
    public static string? ImagePath(int pid)
    {
        // On failure OpenProcess yields an invalid handle, for example when the process has
        // already exited.
        using var process = OpenProcess(ProcessQueryLimitedInformation, false, (uint)pid);
        if (process.IsInvalid)
            return null;

        // The buffer holds up to 32K characters so long paths fit. On input size is the capacity;
        // on success it is the number of characters written.
        var buffer = new StringBuilder(32 * 1024);
        var size = (uint)buffer.Capacity;
        return QueryFullProcessImageNameW(process, 0, buffer, ref size)
            ? buffer.ToString(0, (int)size)
            : null;
    }

    /// <summary>Whether two paths name the same file; Windows paths compare without case.</summary>
    public static bool SamePath(string? a, string? b)
    {
        if (string.IsNullOrWhiteSpace(a) || string.IsNullOrWhiteSpace(b))
            return false;
        try
        {
            // GetFullPath only normalises the spelling and does not resolve links or short 8.3
            // names, so two spellings of one file can still compare unequal.
            return string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetNamedPipeClientProcessId(SafePipeHandle pipe, out uint clientProcessId);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint desiredAccess,
        [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool QueryFullProcessImageNameW(SafeProcessHandle process, uint flags,
        StringBuilder exeName, ref uint size);
}
