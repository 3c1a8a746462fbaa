/*
 * Encrypts each outgoing remoting request with a symmetric session key held per remote server, and
 * decrypts the reply with the same key. ProcessMessage derives a server id from the message URI
 * and looks up a cached client key and session key. If nothing is cached, RequestServerHandshake
 * obtains both through the next sink and SaveKeyData stores them. The cache is shared by all calls
 * through this sink instance and guarded by a reader-writer lock. A plaintext copy of the request
 * is kept so the call can be re-encrypted and sent once more after a failure.
 */
using System;
using System.Collections;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Extensions.Logging;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Channel.Encrypted;

public class EncryptedClientChannelSink : BaseChannelSinkWithProperties, IClientChannelSink
{
    #region Fields

    private static readonly ILogger logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

    private readonly EncryptionProvider clientEncryption = new EncryptionProvider();

    private readonly IClientChannelSink nextInChannel;
    /// <summary>
    /// Twenty-second limit for taking the cache lock; ReaderWriterLock throws instead of waiting
    /// longer.
    /// </summary>
    private readonly TimeSpan timeout = new TimeSpan(0, 0, 20);

    private readonly ReaderWriterLock rwLock = new ReaderWriterLock();
    /// <summary>
    /// Maps a server id to its SessionEntry, so every object on one server shares one negotiated
    /// key.
    /// </summary>
    private readonly Hashtable keyHash = new Hashtable();

    #endregion

    #region Methods

    /// <summary>
    /// Every encrypted request and every handshake is forwarded to nextSink.
    /// </summary>
    public EncryptedClientChannelSink(IClientChannelSink nextSink)
    {

        this.nextInChannel = nextSink;
    }

    // KEY 저장하기
    private void SaveKeyData(string serverId, string clientKey, string serverSessionKey)
    {
        serverId = GetServerId(serverId);

        this.rwLock.AcquireWriterLock(this.timeout);
        try
        {
            // Assignment replaces any earlier entry, so a renegotiated key overwrites the stale
            // one for that server.
            this.keyHash[serverId] = new SessionEntry(clientKey, serverSessionKey);
        }
        finally
        {
            this.rwLock.ReleaseWriterLock();
        }
    }

    private void GetKeyData(string serverId, out string clientKey, out string serverSessionKey)
    {
        clientKey = string.Empty;
        serverSessionKey = string.Empty;

        this.rwLock.AcquireReaderLock(this.timeout);
        try
        {
            // A missing entry leaves both outputs empty, which ProcessMessage reads as "no
            // handshake done yet".
            if (this.keyHash.Contains(serverId))
            {
                var clientKeyInfo = (SessionEntry)this.keyHash[serverId];
                clientKey = clientKeyInfo.SessionId;
                serverSessionKey = clientKeyInfo.Key;
            }
        }
        finally
        {
            this.rwLock.ReleaseReaderLock();
        }
    }

    #endregion

    #region IClientChannelSink 멤버

    public void AsyncProcessRequest(IClientChannelSinkStack sinkStack, IMessage msg, ITransportHeaders headers, Stream stream)
    {

    }

    public void ProcessMessage(IMessage msg, ITransportHeaders requestHeaders, Stream requestStream, out ITransportHeaders responseHeaders, out Stream responseStream)
    {
        // 최초 원격지 선정 및 기존 원격지인지 확인
        var uri = msg.Properties["__Uri"].ToString();
        // GetUrlHead reduces the full object URI to the part that identifies the server, which is
        // the cache key.
        var serverId = GetServerId(uri);
        var messageUri = (string)msg.Properties["__Uri"];

        logger.LogDebug("EncryptedClientChannelSink.ProcessMessage = > SERVER IP :{Uri}, {MessageUri}", uri, messageUri);

        // Client 규약
        // Header에 clientKey를 실어 보낸다.
        // 서버는 clientKey를 받아서 세션 Key를 생성하고 응답 Header에 serverKey를 실어 보낸다.
        // Client는 serverKey를 받아서 성공/실패 여부를 결정한다. 실패 시 다시 Handsake 과정 반복

        // 저장된 키가 아무 것도 없는 상태

        var buffer = ReadToEnd(requestStream);
        // Looks up the keys before encrypting, since encryption needs the session key.
        GetKeyData(serverId, out var clientKey, out var serverSessionKey);
        if (clientKey == string.Empty)
        {
            this.RequestServerHandshake(msg, serverId, out clientKey, out serverSessionKey);
            this.SaveKeyData(serverId, clientKey, serverSessionKey);
        }
        else
        {
            logger.LogDebug("캐쉬된 Client 키가 존재 {ServerId},{Key}", serverId, clientKey);
        }

        // The request is encrypted before the client key is put in the header. Buffer still holds
        // the plaintext for a possible resend.
        requestStream = this.clientEncryption.Encrypt(requestStream, serverSessionKey);
        requestHeaders["X-Genuine-EncryptedKey"] = clientKey;


        try
        {
            this.nextInChannel.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
            buffer.Close();
        }
        catch (Exception ex)
        {
            // Every exception gets exactly one retry. The handshake is repeated only when the
            // message equals Constants.Msg02; otherwise the cached keys are reused. An exception
            // from the second send reaches the caller.
            logger.LogError(ex, string.Format(Constants.Msg01, serverId, messageUri));

            // McuLite에서는 서버가 재시작하면, 이곳에서 오류가 나오고, 한번 더 시도해 준다.          
            if (ex.Message == Constants.Msg02)
            {
                this.RequestServerHandshake(msg, serverId, out clientKey, out serverSessionKey);
                this.SaveKeyData(serverId, clientKey, serverSessionKey);
            }

            logger.LogInformation("Client Session키 재 협상.");
            // Encrypts the buffered copy, because the first encrypted stream has already been
            // consumed.
            requestStream = this.clientEncryption.Encrypt(buffer, serverSessionKey);
            requestHeaders["X-Genuine-EncryptedKey"] = clientKey;


            this.nextInChannel.ProcessMessage(msg, requestHeaders, requestStream, out responseHeaders, out responseStream);
        }

        try
        {
            // The reply is decrypted with the session key in use for this call, which is the
            // renegotiated key if a new handshake just ran.
            responseStream = this.clientEncryption.Decrypt(responseStream, serverSessionKey);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, string.Format(Constants.Msg05, serverId, messageUri));
            throw;
        }

    }

    public void AsyncProcessResponse(IClientResponseChannelSinkStack sinkStack, object state, ITransportHeaders headers, Stream stream)
    {

    }

    public Stream GetRequestStream(IMessage msg, ITransportHeaders headers)
    {
        return null;
    }

    public IClientChannelSink NextChannelSink => null;

    #endregion

    #region Helpers

    // 서버 아이디 추출
    private static string GetServerId(string uri)
    {
        return uri.GetUrlHead();
    }

    // 주어진 원격지와 Handsake 규약
    private void RequestServerHandshake(IMessage msg, string serverId, out string clientKey, out string serverSessionKey)
    {
        // Rsa Handshake 클라이언트 생성
        CngKey cspKey = default;
        string publicKey = default;
        // Each handshake makes a fresh RSA key pair. Only the public half is sent, and the private
        // key in cspKey is disposed in the finally block.
        RSAEncryptionService.GetKeyPairs(ref cspKey, ref publicKey);

        // 최초 Handsake 는 이걸로 Client는 자신이 만든 Rsa 키의 public 키를 서버로 보낸다.
        // 서버는 키를 받아 거기에 대칭키를 암호화 보내준다. 비밀키로 대칭키를 복호화 해서 쓴다.
        // 클라이언트에서 대칭키를 통해서 데이터를 암호화 해서 보낸 다음부터 서버는 대칭키로 복호화해서 사용한다.
        var requestHeaders = new TransportHeaders
        {
            ["X-Genuine-EncryptedKey"] = Constants.Key01,
            ["X-Genuine-ClientPublicKey"] = publicKey
        };

        try
        {
            var requestStream = new MemoryStream();
            // The empty body means the handshake consists of headers only, and the reply body is
            // discarded. The server's reply carries the client key and the RSA-encrypted session
            // key.
            this.nextInChannel.ProcessMessage(msg, requestHeaders, requestStream, out var replyHeaders, out _);
            clientKey = (string)replyHeaders["X-Genuine-EncryptedKey"];     // 서버에서 보낸 Handshake key
            var serverKey = (string)replyHeaders["X-Genuine-ServerPublicKey"];  // 클라이언트 공개키가 암호화된  서버 응답       
            serverSessionKey = RSAEncryptionService.Decrypt(serverKey, cspKey);         // 클라이이언트?서버 세션키
            logger.LogInformation("SERVER Hnadeshake 성공 {ServerId},{ClientKey}", serverId, clientKey);
        }
        catch (SocketException ex)
        {
            logger.LogError(ex, Constants.Msg06);
            // Rethrowing skips SaveKeyData in the caller, so a failed handshake never caches keys.
            throw;
        }
        catch (Exception ex)
        {
            logger.LogError(ex, Constants.Msg07);
            throw;
        }
        finally
        {
            cspKey.Dispose();
        }
    }

    private MemoryStream ReadToEnd(Stream sourceStream)
    {
        // Copies the whole stream and rewinds both streams. The source must be seekable, or
        // setting its Position throws.
        var memstr = new MemoryStream();
        sourceStream.CopyTo(memstr);

        sourceStream.Position = 0;
        memstr.Position = 0;
        return memstr;
    }

    #endregion

    /// <summary>
    /// SessionId holds the client key sent in every request header, and Key holds the symmetric
    /// session key.
    /// </summary>
    private struct SessionEntry
    {
        public readonly string SessionId;                       // clinet key
        public readonly string Key;                // server 에서 touch되서 온다.

        public SessionEntry(string clientKey, string serverSessionKey)
        {
            SessionId = clientKey;
            Key = serverSessionKey;
        }
    }
}
