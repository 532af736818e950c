// Stand-in for a Minecraft server's status answer (server list ping), and nothing more: no game, no login, no play.
// It listens on 127.0.0.1, reads the handshake and the status request that ServerStatusService.QueryAsync sends,
// and answers with one status response built from --version, --online, --max and --motd. --port 0 takes a free port.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

var status = JsonSerializer.SerializeToUtf8Bytes(new
{
    version = new { name = Arg("--version", "1.21.1"), protocol = 767 },
    players = new { max = int.Parse(Arg("--max", "20")), online = int.Parse(Arg("--online", "0")) },
    description = new { text = Arg("--motd", "A Minecraft Server") },
});
var listener = new TcpListener(IPAddress.Loopback, int.Parse(Arg("--port", "25565")));
listener.Start();
Console.WriteLine($"Listening on 127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}");
while (true)
{
    var client = await listener.AcceptTcpClientAsync();
    _ = Task.Run(() => AnswerAsync(client));
}

async Task AnswerAsync(TcpClient client)
{
    using var _ = client;
    try
    {
        var stream = client.GetStream();
        // Handshake (next state 1 = status), then the empty status request; both are packet id 0.
        for (var i = 0; i < 2; i++)
        {
            var packet = new byte[await ReadVarIntAsync(stream)];
            await stream.ReadExactlyAsync(packet);
            if (packet.Length == 0 || packet[0] != 0x00) throw new InvalidDataException($"Unexpected packet id {packet.FirstOrDefault()}.");
        }
        using var body = new MemoryStream();
        WriteVarInt(body, 0x00);
        WriteVarInt(body, status.Length);
        body.Write(status);
        using var response = new MemoryStream();
        WriteVarInt(response, (int)body.Length);
        body.WriteTo(response);
        await stream.WriteAsync(response.ToArray());
    }
    catch (Exception ex) when (ex is IOException or InvalidDataException)
    {
        Console.Error.WriteLine(ex.Message);
    }
}

static async Task<int> ReadVarIntAsync(Stream stream)
{
    var value = 0;
    for (var position = 0; position < 35; position += 7)
    {
        var buffer = new byte[1];
        await stream.ReadExactlyAsync(buffer);
        value |= (buffer[0] & 0x7f) << position;
        if ((buffer[0] & 0x80) == 0) return value;
    }
    throw new InvalidDataException("VarInt is too big.");
}

static void WriteVarInt(Stream stream, int value)
{
    var unsigned = (uint)value;
    do
    {
        var temp = (byte)(unsigned & 0x7f);
        unsigned >>= 7;
        stream.WriteByte(unsigned != 0 ? (byte)(temp | 0x80) : temp);
    } while (unsigned != 0);
}

string Arg(string name, string fallback)
{
    var i = Array.IndexOf(args, name);
    return i >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
}
