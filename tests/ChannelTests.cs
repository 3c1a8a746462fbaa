/*
 * Integration tests of encrypted channel registration. Most tests register real remoting channels,
 * some on a port from FreePort, and remove them again before ending. The three key-request tests
 * send a key request with the instance's client RSA public key through TCP, XHTTP and a web-hosted
 * HTTP channel. AssertKeyReply then checks that each reply carries a session GUID and an
 * RSA-encrypted session key. The static constructor publishes Echo once for the whole class.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Text;
using PELDEBEX.ServerCluster.Server;
using Xunit;

namespace PELDEBEX.ServerCluster.Channel.Encrypted.Tests;

public class Echo : MarshalByRefObject
{
    public string Say(string text) => "echo " + text;
}

// ChannelServices is one registry for the whole process: each test removes what it registers,
// and the tests of this class run one after another.
public class ChannelTests
{
    /// <summary>
    /// One client key pair per test instance: its public half goes in key requests and its private
    /// half decrypts the returned session key.
    /// </summary>
    private readonly RSACryptoServiceProvider clientRsa = new RSACryptoServiceProvider();

    static ChannelTests()
    {
        // The static constructor runs once per process, so Echo is registered only once; the
        // tests' URLs end in /Echo to reach it.
        RemotingConfiguration.RegisterWellKnownServiceType(typeof(Echo), "Echo", WellKnownObjectMode.Singleton);
    }

    [Fact]
    public void ChannelNamesComeFromTheServerTypeDescription()
    {
        // The server and client names are the third and fourth comma-separated fields of McuLite's
        // Description.
        Assert.Equal("encryptedMcuLiteServerChannel", EncryptedServerChannel.GetChannelPrefix(ServerType.McuLite));
        Assert.Equal("encryptedMcuLiteClientChannel", EncryptedClientChannel.GetChannelPrefix(ServerType.McuLite));
    }

    [Fact]
    public void PublisherChannelsCarryAPlainCall()
    {
        var port = FreePort();
        EncryptedServerChannel.RegisterEncryptedTcpChannel(ServerType.Publisher, port);
        EncryptedClientChannel.RegisterEncryptedTcpChannel(ServerType.Publisher);
        try
        {
            var echo = (Echo)Activator.GetObject(typeof(Echo), $"tcp://127.0.0.1:{port}/Echo");
            Assert.Equal("echo hello", echo.Say("hello"));
        }
        finally
        {
            EncryptedClientChannel.UnregiserEncryptedTcpChannel(ServerType.Publisher);
            // The server channel is registered under its prefix, so the same name finds it for
            // removal.
            ChannelServices.UnregisterChannel(ChannelServices.GetChannel(EncryptedServerChannel.GetChannelPrefix(ServerType.Publisher)));
        }
    }

    [Fact]
    public void ClientChannelsRegisterOnceAndUnregister()
    {
        var name = EncryptedClientChannel.GetChannelPrefix(ServerType.McuLite);
        EncryptedClientChannel.RegisterEncryptedTcpChannel(ServerType.McuLite);
        var channel = (IChannelSender)ChannelServices.GetChannel(name);
        // Registering the TCP client channel again for the same server type keeps the first
        // channel, while a second HTTP registration below puts a new channel in place.
        EncryptedClientChannel.RegisterEncryptedTcpChannel(ServerType.McuLite);
        Assert.Same(channel, ChannelServices.GetChannel(name));
        // Creating a message sink does not connect, so port 1 is enough; the formatter comes first
        // in the chain and the encrypted client sink comes right after it.
        var formatter = (IClientChannelSink)channel.CreateMessageSink("tcp://127.0.0.1:1/Echo", null, out _);
        Assert.IsType<EncryptedClientChannelSink>(formatter.NextChannelSink);
        EncryptedClientChannel.UnregiserEncryptedTcpChannel(ServerType.McuLite);
        Assert.Null(ChannelServices.GetChannel(name));

        EncryptedClientChannel.RegiserEncryptedHttpChannel();
        var httpChannel = ChannelServices.GetChannel("encryptedHttpClientChannel");
        EncryptedClientChannel.RegiserEncryptedHttpChannel();
        Assert.NotSame(httpChannel, ChannelServices.GetChannel("encryptedHttpClientChannel"));
        EncryptedClientChannel.UnregiserEncryptedHttpChannel();
        Assert.Null(ChannelServices.GetChannel("encryptedHttpClientChannel"));
    }

    [Fact]
    public void EncryptedTcpServerAnswersKeyRequest()
    {
        var port = FreePort();
        EncryptedServerChannel.RegisterEncryptedTcpChannel(ServerType.McuLite, port);
        try
        {
            AssertKeyReply(RequestKey(new TcpClientChannel(), $"tcp://127.0.0.1:{port}/Echo"));
        }
        finally
        {
            ChannelServices.UnregisterChannel(ChannelServices.GetChannel(EncryptedServerChannel.GetChannelPrefix(ServerType.McuLite)));
        }
    }

    [Fact]
    public void EncryptedXHttpServerAnswersKeyRequest()
    {
        var port = FreePort();
        EncryptedServerChannel.RegisterEncryptedXHttpChannel(port);
        var channel = ChannelServices.RegisteredChannels.Single(c => c is Belikov.GenuineChannels.GenuineXHttp.GenuineXHttpChannel);
        try
        {
            AssertKeyReply(RequestKey(new HttpClientChannel(), $"http://127.0.0.1:{port}/Echo"));
        }
        finally
        {
            ChannelServices.UnregisterChannel(channel);
        }
    }

    [Fact]
    public void HostedHttpServerChannelAnswersKeyRequestHandedOnByWebServer()
    {
        EncryptedServerChannel.RegisterEncryptedHttpChannel();
        var channel = ChannelServices.RegisteredChannels.OfType<IChannelReceiverHook>().Single();
        try
        {
            // The chain gets a null message and an empty body, as WebServer passes a request, so
            // no listener is involved.
            channel.ChannelSinkChain.ProcessMessage(new ServerChannelSinkStack(), null, KeyRequestHeaders(), new MemoryStream(), out _, out var reply, out _);
            AssertKeyReply(reply);
        }
        finally
        {
            ChannelServices.UnregisterChannel((IChannel)channel);
        }
    }

    private TransportHeaders KeyRequestHeaders()
    {
        return new TransportHeaders
        {
            ["X-Genuine-EncryptedKey"] = Constants.Key01,
            ["X-Genuine-ClientPublicKey"] = clientRsa.ToXmlString(false)
        };
    }

    // Sends the client sink's key request straight to the transport sink of a framework channel.
    private ITransportHeaders RequestKey(IChannelSender clientChannel, string url)
    {
        var formatter = (IClientChannelSink)clientChannel.CreateMessageSink(url, null, out var objectUri);
        var message = new MethodCall(new[] { new Header("__Uri", objectUri), new Header("__MethodName", "Say"), new Header("__TypeName", typeof(Echo).AssemblyQualifiedName) });
        // The key headers and empty body skip the formatter and go straight to the sink after it,
        // which is the transport sink; the MethodCall supplies the message that this sink's
        // ProcessMessage takes.
        formatter.NextChannelSink.ProcessMessage(message, KeyRequestHeaders(), new MemoryStream(), out var reply, out _);
        return reply;
    }

    private void AssertKeyReply(ITransportHeaders reply)
    {
        Assert.True(Guid.TryParse((string)reply["X-Genuine-EncryptedKey"], out _));
        var key = clientRsa.Decrypt(Convert.FromBase64String((string)reply["X-Genuine-ServerPublicKey"]), true);
        // The session key is the Base64 text of 32 bytes: 4 characters for each 3 bytes, rounded
        // up, gives 11 × 4 = 44 characters, which is an AES-256 key.
        Assert.Equal(44, Encoding.UTF8.GetString(key).Length);
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is released again so the channel under test
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
