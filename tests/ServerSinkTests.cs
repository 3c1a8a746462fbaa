/*
 * Unit tests of the encrypted server sink on its own. The constructor builds the sink from
 * EncryptedServerChannelSinkProvider with a RecordingSink as the next provider. Process calls the
 * sink directly with hand-made headers and streams. One test runs the key handshake and then an
 * encrypted round trip. The other checks the messages for requests the sink refuses and that none
 * of them reach the next sink.
 */
using System;
using System.IO;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace PELDEBEX.ServerCluster.Channel.Encrypted.Tests;

public class ServerSinkTests
{
    private readonly RecordingSink next = new RecordingSink();
    private readonly IServerChannelSink sink;
    private readonly RSACryptoServiceProvider clientRsa = new RSACryptoServiceProvider();

    public ServerSinkTests()
    {
        sink = new EncryptedServerChannelSinkProvider { Next = next }.CreateSink(null);
    }

    [Fact]
    public void KeyRequestOpensSessionWhoseRequestsAndRepliesAreEncrypted()
    {
        // A key request puts Key01 in the session header and carries the client's public key as
        // RSA XML; the reply puts the new session id in that same header.
        var reply = Process(new TransportHeaders
        {
            ["X-Genuine-EncryptedKey"] = Constants.Key01,
            ["X-Genuine-ClientPublicKey"] = clientRsa.ToXmlString(false)
        }, new MemoryStream());
        var sessionId = (string)reply["X-Genuine-EncryptedKey"];
        // The session key comes back RSA-encrypted for the client key; decrypting with OAEP
        // padding (true) gives the 44-character Base64 key.
        var key = Encoding.UTF8.GetString(clientRsa.Decrypt(Convert.FromBase64String((string)reply["X-Genuine-ServerPublicKey"]), true));
        Assert.Equal(44, key.Length);

        var encryption = new EncryptionProvider();
        var request = encryption.Encrypt(new MemoryStream(Encoding.UTF8.GetBytes("request")), key);
        // Requests after the handshake name only the session id and carry a body encrypted with
        // the session key.
        Process(new TransportHeaders { ["X-Genuine-EncryptedKey"] = sessionId }, request, out var responseStream);

        // The next sink saw the plaintext, and its plain "reply" comes back encrypted with the
        // same session key.
        Assert.Equal("request", next.Received);
        Assert.Equal("reply", new StreamReader(encryption.Decrypt(responseStream, key)).ReadToEnd());
    }

    [Fact]
    public void RefusesRequestsItCannotServe()
    {
        // Without the session header the sink cannot tell a key request from a session request.
        var noProtocol = Assert.Throws<ApplicationException>(() => Process(new TransportHeaders(), new MemoryStream()));
        Assert.Equal("Encrypted channel protocol received invalid request", noProtocol.Message);

        var noPublicKey = Assert.Throws<ApplicationException>(() => Process(new TransportHeaders { ["X-Genuine-EncryptedKey"] = Constants.Key01 }, new MemoryStream()));
        Assert.Equal("Unable to receive encryption details: the received message is invalid", noPublicKey.Message);

        // A fresh GUID names no open session, so the request fails with Msg02.
        var unknownSession = Assert.Throws<ApplicationException>(() => Process(new TransportHeaders { ["X-Genuine-EncryptedKey"] = Guid.NewGuid().ToString() }, new MemoryStream()));
        Assert.Equal(Constants.Msg02, unknownSession.Message);
        Assert.Null(next.Received);
    }

    private ITransportHeaders Process(ITransportHeaders requestHeaders, Stream requestStream)
    {
        return Process(requestHeaders, requestStream, out _);
    }

    private ITransportHeaders Process(ITransportHeaders requestHeaders, Stream requestStream, out Stream responseStream)
    {
        sink.ProcessMessage(new ServerChannelSinkStack(), null, requestHeaders, requestStream, out _, out var responseHeaders, out responseStream);
        return responseHeaders;
    }

    // The next provider and sink of the chain: records the decrypted request and answers "reply".
    private class RecordingSink : BaseChannelSinkWithProperties, IServerChannelSinkProvider, IServerChannelSink
    {
        /// <summary>
        /// Holds the last request body as text; it stays null until ProcessMessage runs.
        /// </summary>
        public string Received { get; private set; }

        public IServerChannelSinkProvider Next { get; set; }

        public IServerChannelSink NextChannelSink => null;

        /// <summary>
        /// Returns itself, so one instance is both provider and sink and the test can read Received
        /// from it.
        /// </summary>
        public IServerChannelSink CreateSink(IChannelReceiver channel) => this;

        public void GetChannelData(IChannelDataStore channelData)
        {
        }

        public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
        {
            // In the round trip this text is the request after decryption.
            Received = new StreamReader(requestStream).ReadToEnd();
            responseMsg = null;
            responseHeaders = new TransportHeaders();
            responseStream = new MemoryStream(Encoding.UTF8.GetBytes("reply"));
            return ServerProcessing.Complete;
        }

        public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
        {
        }

        public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers) => null;
    }
}
