using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using StackExchange.Redis;

namespace Elladex.Persistence.Scheduler.Valkey.Tests;

/// <summary>
/// The server the tests use: the one named by VALKEY_TEST_SERVER, else a redis-server of its own on
/// a free loopback port with no persistence, stopped at the end.
/// </summary>
public sealed class ValkeyServer : IDisposable
{
    private readonly Process? process;

    public ValkeyServer()
    {
        Address = Environment.GetEnvironmentVariable("VALKEY_TEST_SERVER") ?? "";
        if (Address.Length == 0)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = Process.Start(new ProcessStartInfo("redis-server",
                $"--port {port} --bind {IPAddress.Loopback} --save \"\" --appendonly no")
            { RedirectStandardOutput = true });
            Address = $"{IPAddress.Loopback}:{port}";
        }
        Multiplexer = ConnectionMultiplexer.Connect($"{Address},abortConnect=false,connectRetry=20");
        for (var i = 0; i < 100 && !Multiplexer.IsConnected; i++) Thread.Sleep(100);
    }

    public string Address { get; }

    public IConnectionMultiplexer Multiplexer { get; }

    public void Dispose()
    {
        Multiplexer.Dispose();
        process?.Kill();
        process?.WaitForExit();
    }
}

[CollectionDefinition(Name)]
public sealed class ValkeyCollection : ICollectionFixture<ValkeyServer>
{
    public const string Name = "valkey";
}
