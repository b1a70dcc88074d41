using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using PelteTo.Core.Config;
using PelteTo.Core.Protocol;

namespace PelteTo.Tests.Support;

/// <summary>The device's side of the relay protocol, against the relay named by AppConfig.RelayHost.</summary>
internal static class TestRelay
{
    /// <summary>A new connection to the relay with one command sent on it.</summary>
    public static Socket Command(string cmd, params (string Key, string Value)[] fields)
    {
        string[] hostPort = AppConfig.RelayHost.Split(':');
        var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        socket.Connect(hostPort[0], int.Parse(hostPort[1]));
        var command = new JsonObject { ["cmd"] = cmd };
        foreach ((string key, string value) in fields) command[key] = value;
        socket.Send(Encoding.UTF8.GetBytes(command.ToJsonString() + "\n"));
        return socket;
    }

    public static JsonObject Read(Socket socket, int timeoutMs = 10_000) =>
        (JsonObject)JsonNode.Parse(LineIo.ReadSingleLine(socket, new NetworkStream(socket, false), timeoutMs))!;

    /// <summary>A relay channel whose other end has arrived.</summary>
    public static Socket Channel(string token)
    {
        Socket socket = Command("channel", ("token", token));
        Assert.Equal("ok", Read(socket, 30_000)["cmd"]?.GetValue<string>());
        return socket;
    }

    /// <summary>The pairing proof a paired device presents: SHA-256 over both certificates, the lower device id's first.</summary>
    public static string PairAuth(TestPeer peer, X509Certificate2 pcCertificate)
    {
        byte[] own = peer.Certificates.OwnCertificate.RawData;
        bool pcFirst = string.CompareOrdinal(AppConfig.DeviceId, peer.Id) < 0;
        byte[] blob = pcFirst ? [.. pcCertificate.RawData, .. own] : [.. own, .. pcCertificate.RawData];
        return Convert.ToHexString(SHA256.HashData(blob)).ToLowerInvariant();
    }
}
