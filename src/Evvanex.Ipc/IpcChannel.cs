/*
 * Frames JSON envelopes as newline-terminated lines over one bidirectional stream. WriteAsync
 * serializes an envelope, then writes it, the newline and a flush while holding a one-slot
 * semaphore, so lines from concurrent writers never interleave. ReadAsync takes lines from
 * ReadLineAsync, skips blank ones and deserializes the rest. ReadLineAsync refills a 16 KiB buffer
 * and builds partial lines in a MemoryStream, keeping its buffer position between calls so bytes
 * after one newline start the next line. That read state is shared and has no lock, so only one
 * reader may run at a time.
 */
using System.Text.Json;

namespace Evvanex.Ipc;

/// <summary>
/// NDJSON message multiplexing over any bidirectional stream. Writes are
/// serialized; reads are independent (one reader task per channel).
/// </summary>
public sealed class IpcLineChannel : IAsyncDisposable
{
    private readonly Stream _stream;
    /// <summary>
    /// Initial and maximum count of 1 lets exactly one WriteAsync touch the stream at a time.
    /// </summary>
    private readonly SemaphoreSlim _writeGate = new(1, 1);
    private readonly byte[] _readBuffer = new byte[16 * 1024];
    private readonly MemoryStream _pending = new();
    /// <summary>
    /// Unread bytes in _readBuffer are the range from _readOffset up to _readCount; both survive
    /// across ReadLineAsync calls.
    /// </summary>
    private int _readOffset;
    private int _readCount;

    public IpcLineChannel(Stream stream)
    {
        _stream = stream;
    }

    public async Task WriteAsync(IpcEnvelope envelope, CancellationToken cancellationToken = default)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(envelope, IpcProtocol.Json);
        // The size check runs before the gate is taken, so an oversized message is rejected
        // without writing anything to the stream.
        if (bytes.Length >= IpcProtocol.MaxLineBytes)
        {
            throw new InvalidOperationException($"IPC message too large ({bytes.Length} bytes).");
        }

        await _writeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await _stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
            // The terminator is written inside the same gate hold, so no other writer's bytes can
            // land between payload and newline.
            await _stream.WriteAsync("\n"u8.ToArray(), cancellationToken).ConfigureAwait(false);
            await _stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _writeGate.Release();
        }
    }

    /// <summary>Next message, or null at end of stream.</summary>
    public async Task<IpcEnvelope?> ReadAsync(CancellationToken cancellationToken = default)
    {
        while (true)
        {
            var line = await ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null)
            {
                return null;
            }
            // Empty lines, including a bare CRLF once the CR is stripped, are skipped rather than
            // parsed.
            if (line.Length == 0)
            {
                continue;
            }
            try
            {
                // A line holding the JSON literal null deserializes to null and is reported as an
                // empty message.
                return JsonSerializer.Deserialize<IpcEnvelope>(line, IpcProtocol.Json)
                       ?? throw new InvalidDataException("Empty IPC message.");
            }
            catch (JsonException ex)
            {
                throw new InvalidDataException("Malformed IPC message.", ex);
            }
        }
    }

    private async Task<byte[]?> ReadLineAsync(CancellationToken cancellationToken)
    {
        // The accumulator is reset so each call starts a fresh line.
        _pending.SetLength(0);
        while (true)
        {
            if (_readOffset >= _readCount)
            {
                _readCount = await _stream.ReadAsync(_readBuffer, cancellationToken).ConfigureAwait(false);
                _readOffset = 0;
                if (_readCount == 0)
                {
                    // End of stream with nothing accumulated is a clean close (null); with a
                    // partial line it is a truncation error.
                    return _pending.Length == 0 ? null : throw new InvalidDataException("Truncated IPC message.");
                }
            }

            // The search covers only the unread range of the buffer.
            var newline = Array.IndexOf(_readBuffer, (byte)'\n', _readOffset, _readCount - _readOffset);
            // With offset 10, count 100 and a newline at index 40, chunk is 30 and the offset then
            // moves to 41, past the newline.
            var chunk = (newline >= 0 ? newline : _readCount) - _readOffset;
            // The limit is checked against the total across refills, before copying, and the
            // newline itself is not counted.
            if (_pending.Length + chunk > IpcProtocol.MaxLineBytes)
            {
                throw new InvalidDataException("IPC message exceeds the size limit.");
            }
            _pending.Write(_readBuffer, _readOffset, chunk);
            _readOffset = newline >= 0 ? newline + 1 : _readCount;

            if (newline >= 0)
            {
                var line = _pending.ToArray();
                // A trailing CR is dropped so CRLF-terminated lines parse the same as LF ones.
                return line.Length > 0 && line[^1] == (byte)'\r' ? line[..^1] : line;
            }
        }
    }

    /// <summary>Serializes a typed payload into an envelope element.</summary>
    public static JsonElement ToElement<T>(T value) =>
        JsonSerializer.SerializeToElement(value, IpcProtocol.Json);

    /// <summary>Reads a typed value out of an envelope element.</summary>
    public static T? FromElement<T>(JsonElement? element) =>
        element is { ValueKind: not JsonValueKind.Null and not JsonValueKind.Undefined } value
            ? JsonSerializer.Deserialize<T>(value, IpcProtocol.Json)
            : default;

    public async ValueTask DisposeAsync()
    {
        await _stream.DisposeAsync().ConfigureAwait(false);
        _writeGate.Dispose();
        _pending.Dispose();
    }
}
