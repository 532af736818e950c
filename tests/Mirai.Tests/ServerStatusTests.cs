/*
 * Tests ServerStatusService.QueryAsync three ways: against the status server program started as a
 * child process, against a port with nothing listening, and against a raw TCP listener that sends
 * one handmade reply. The raw replies set the packet id and JSON text directly. They cover a
 * plain-string description, a wrong packet id and truncated JSON.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Mirai.Launcher.Core.Services;

namespace Mirai.Tests;

public class ServerStatusTests
{
    [Fact]
    public async Task QueryAsync_reads_the_status_of_the_stand_in_server()
    {
        using var server = TestSupport.StartProgram("MinecraftStatusServer",
            "--port", "0", "--version", "NeoForge 1.21.1", "--online", "7", "--max", "40", "--motd", "Mirai Pixelmon");
        try
        {
            // The program prints its listening line first. The text after the last colon is the
            // port it got for --port 0.
            var port = int.Parse((await server.StandardOutput.ReadLineAsync())!.Split(':').Last());

            var status = await new ServerStatusService().QueryAsync("127.0.0.1", port);

            // LatencyMs is copied from the result because it cannot be predicted; only its range
            // is checked next.
            Assert.Equal(new ServerStatusResult(true, status.LatencyMs, 7, 40, "NeoForge 1.21.1", "Mirai Pixelmon", null), status);
            Assert.InRange(status.LatencyMs, 0, 3000);
        }
        finally
        {
            server.Kill();
        }
    }

    [Fact]
    public async Task QueryAsync_reports_a_closed_port_as_offline()
    {
        var status = await new ServerStatusService().QueryAsync("127.0.0.1", TestSupport.FreePort());

        Assert.False(status.Online);
        // An unreachable port gives a result with latency -1 and an error text rather than an
        // exception.
        Assert.Equal(-1, status.LatencyMs);
        Assert.False(string.IsNullOrEmpty(status.Error));
    }

    [Theory]
    [InlineData(0, "{\"description\":\"plain text\",\"players\":{\"online\":1,\"max\":2}}", true, "plain text")]
    [InlineData(1, "{}", false, "Unexpected status packet id 1.")]
    [InlineData(0, "{\"players\":", false, "")]
    public async Task QueryAsync_parses_a_raw_answer(byte packetId, string json, bool online, string expected)
    {
        var jsonBytes = Encoding.UTF8.GetBytes(json);
        // Lengths are written as single bytes, which is a valid VarInt only below 128; that holds
        // for these short JSON texts.
        byte[] body = [packetId, (byte)jsonBytes.Length, .. jsonBytes];
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var serve = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            // One read may return both client packets or only part of them; the content is not
            // checked.
            _ = await stream.ReadAsync(new byte[256]); // the handshake and the status request, whatever has arrived
            await stream.WriteAsync((byte[])[(byte)body.Length, .. body]);
            // Holds the connection open briefly after writing, before the using disposes the
            // client.
            await Task.Delay(200);
        });

        var status = await new ServerStatusService().QueryAsync("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        await serve;
        listener.Stop();

        Assert.Equal(online, status.Online);
        if (online) Assert.Equal((expected, 1, 2), (status.Description, status.PlayersOnline, status.MaxPlayers));
        else Assert.Contains(expected, status.Error);
    }
}
