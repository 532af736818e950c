/*
 * Checks whether a game server is reachable and reads its status over a raw TCP connection.
 * QueryAsync connects, sends a handshake packet and then an empty request packet, reads one
 * length-prefixed reply holding JSON, and maps it into a ServerStatusResult. WritePacketAsync
 * frames each packet as a VarInt length, a VarInt id and the payload. Network, timeout and parse
 * failures come back as an offline result carrying the exception message instead of being thrown.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Mirai.Launcher.Core.Services;

/// <summary>
/// On failure, Online is false, LatencyMs is -1 and Error holds the message; on success, Error is
/// null.
/// </summary>
public sealed record ServerStatusResult(bool Online, long LatencyMs, int PlayersOnline, int MaxPlayers, string Version, string Description, string? Error);

public sealed class ServerStatusService
{
    public async Task<ServerStatusResult> QueryAsync(
        string host,
        int port,
        TimeSpan? timeout = null,
        CancellationToken ct = default)
    {
        // One linked token covers the connect, the writes and every read, so the default three
        // seconds bounds the whole exchange while the caller's token can still cancel it.
        var effectiveTimeout = timeout ?? TimeSpan.FromSeconds(3);
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(effectiveTimeout);

        try
        {
            using var client = new TcpClient();
            // The timer starts before the connect and stops once the JSON bytes arrive, so
            // LatencyMs includes connect time and the full reply, not just one round trip.
            var stopwatch = Stopwatch.StartNew();
            await client.ConnectAsync(host, port, timeoutCts.Token);

            await using var stream = client.GetStream();
            var hostBytes = Encoding.UTF8.GetBytes(host);

            using var handshakeBody = new MemoryStream();
            // The handshake body is VarInt 767, then the host as length-prefixed UTF-8, then the
            // port big-endian, then VarInt 1.
            WriteVarInt(handshakeBody, 767);
            WriteString(handshakeBody, hostBytes);
            WriteUShort(handshakeBody, (ushort)port);
            WriteVarInt(handshakeBody, 1);
            await WritePacketAsync(stream, 0x00, handshakeBody.ToArray(), timeoutCts.Token);
            await WritePacketAsync(stream, 0x00, Array.Empty<byte>(), timeoutCts.Token);

            var packetLength = await ReadVarIntAsync(stream, timeoutCts.Token);
            if (packetLength <= 0)
                throw new InvalidDataException("Empty status response.");

            var packetId = await ReadVarIntAsync(stream, timeoutCts.Token);
            if (packetId != 0x00)
                throw new InvalidDataException($"Unexpected status packet id {packetId}.");

            var jsonLength = await ReadVarIntAsync(stream, timeoutCts.Token);
            // This caps the buffer at 2,000,000 bytes, so a bogus length cannot make the code
            // allocate an unbounded array.
            if (jsonLength <= 0 || jsonLength > 2_000_000)
                throw new InvalidDataException($"Invalid status JSON length {jsonLength}.");

            var jsonBytes = new byte[jsonLength];
            // If the connection closes early, ReadExactlyAsync throws EndOfStreamException, which
            // is an IOException, so the catch below turns it into an offline result.
            await stream.ReadExactlyAsync(jsonBytes, timeoutCts.Token);
            stopwatch.Stop();

            using var doc = JsonDocument.Parse(jsonBytes);
            var root = doc.RootElement;
            var version = root.TryGetProperty("version", out var versionElement) &&
                          versionElement.TryGetProperty("name", out var nameElement)
                ? nameElement.GetString() ?? ""
                : "";

            var onlinePlayers = 0;
            var maxPlayers = 0;
            if (root.TryGetProperty("players", out var playersElement))
            {
                if (playersElement.TryGetProperty("online", out var onlineElement))
                    onlinePlayers = onlineElement.GetInt32();
                if (playersElement.TryGetProperty("max", out var maxElement))
                    maxPlayers = maxElement.GetInt32();
            }

            var description = ReadDescription(root);
            return new ServerStatusResult(true, stopwatch.ElapsedMilliseconds, onlinePlayers, maxPlayers, version, description, null);
        }
        catch (Exception ex) when (ex is
                                        SocketException or
                                        IOException or
                                        OperationCanceledException or
                                        InvalidDataException or
                                        JsonException)
        {
            return new ServerStatusResult(false, -1, 0, 0, "", "", ex.Message);
        }
    }

    /// <summary>
    /// Accepts a description given either as a plain string or as an object with a text field; a
    /// missing field or any other shape gives an empty string.
    /// </summary>
    private static string ReadDescription(JsonElement root)
    {
        if (!root.TryGetProperty("description", out var description))
            return "";

        if (description.ValueKind == JsonValueKind.String)
            return description.GetString() ?? "";

        if (description.ValueKind == JsonValueKind.Object && description.TryGetProperty("text", out var text))
            return text.GetString() ?? "";

        return "";
    }

    /// <summary>
    /// The id and payload are built first so their byte count is known, and that count is then
    /// written as the VarInt prefix. For example, id 0 with an empty payload gives the body 0x00,
    /// which is sent as 0x01 0x00.
    /// </summary>
    private static async Task WritePacketAsync(Stream stream, int packetId, byte[] payload, CancellationToken ct)
    {
        using var body = new MemoryStream();
        WriteVarInt(body, packetId);
        await body.WriteAsync(payload, ct);

        using var packet = new MemoryStream();
        WriteVarInt(packet, checked((int)body.Length));
        body.Position = 0;
        await body.CopyToAsync(packet, ct);

        await stream.WriteAsync(packet.ToArray(), ct);
        await stream.FlushAsync(ct);
    }

    private static void WriteString(Stream stream, byte[] value)
    {
        WriteVarInt(stream, value.Length);
        stream.Write(value, 0, value.Length);
    }

    private static void WriteUShort(Stream stream, ushort value)
    {
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)(value & 0xff));
    }

    /// <summary>
    /// Each byte carries seven bits, lowest group first, and its high bit marks that more bytes
    /// follow. For example, 767 (0x2FF) is written as 0xFF 0x05; a negative value is cast to uint
    /// and takes five bytes.
    /// </summary>
    private static void WriteVarInt(Stream stream, int value)
    {
        var unsigned = (uint)value;
        do
        {
            var temp = (byte)(unsigned & 0x7f);
            unsigned >>= 7;
            if (unsigned != 0)
                temp |= 0x80;
            stream.WriteByte(temp);
        } while (unsigned != 0);
    }

    /// <summary>
    /// Reads one byte at a time and places each 7-bit group at a shift that grows by 7. A fifth
    /// byte that still has its continuation bit set raises InvalidDataException, and a closed
    /// stream raises EndOfStreamException.
    /// </summary>
    private static async Task<int> ReadVarIntAsync(Stream stream, CancellationToken ct)
    {
        var value = 0;
        var position = 0;

        while (true)
        {
            var buffer = new byte[1];
            var read = await stream.ReadAsync(buffer.AsMemory(0, 1), ct);
            if (read == 0)
                throw new EndOfStreamException();

            var current = buffer[0];
            value |= (current & 0x7f) << position;
            if ((current & 0x80) == 0)
                return value;

            position += 7;
            if (position >= 35)
                throw new InvalidDataException("VarInt is too big.");
        }
    }
}
