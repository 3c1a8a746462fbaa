/*
 * Wraps a .NET Remoting server channel so that each request body is decrypted and each response
 * body encrypted with a per-client symmetric key. A client first sends X-Genuine-EncryptedKey set
 * to "getkey" together with its public key. The sink then makes a random key, stores it under a
 * new GUID, and returns the GUID and the RSA-encrypted key in headers. Later requests carry that
 * GUID in the same header, and the sink looks up the key, decrypts the stream, runs the next sink
 * and encrypts its response. Keys sit in a Hashtable behind a ReaderWriterLock shared by every
 * call on one sink instance, and the provider builds the sink over the next provider's sink.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Messaging;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using PELDEBEX.Utils.Common;
namespace PELDEBEX.ServerCluster.Channel.Encrypted;

/// <summary>
/// keyStorage belongs to the instance, so every request reaching this sink shares the same keys,
/// and they are gone once the instance is.
/// </summary>
public class EncryptedServerChannelSink : BaseChannelSinkWithProperties, IServerChannelSink, IChannelSinkBase
{
    static readonly ILogger logger = AppLogger.CreateLogger(System.Reflection.MethodBase.GetCurrentMethod()?.DeclaringType);
    private readonly EncryptionProvider encryptionProvider;
    private readonly IServerChannelSink nextSink;
    /// <summary>
    /// A cryptographic generator, used only by GenerateKey.
    /// </summary>
    private readonly RandomNumberGenerator random;
    /// <summary>
    /// Wait limit for the writer lock in AddKey and GetKey; if it is not granted within 20 seconds,
    /// ReaderWriterLock throws ApplicationException and the request fails.
    /// </summary>
    private readonly TimeSpan timeout;
    private readonly TimeSpan keyLifetime;
    private readonly ReaderWriterLock keyStorageLock;

    /// <summary>
    /// Values are boxed Entry structs; keys are GUID strings issued by GetKeyRequestProcessing.
    /// </summary>
    private readonly Hashtable keyStorage; //SessionID --> ключ

    public EncryptedServerChannelSink(IServerChannelSink nextSink)
    {
        this.encryptionProvider = new EncryptionProvider();
        this.nextSink = nextSink;
        random = RandomNumberGenerator.Create();
        timeout = new System.TimeSpan(0, 0, 20);
        // A key unused for a day is dropped; its client negotiates a new one, as after a restart.
        keyLifetime = TimeSpan.FromDays(1);
        this.keyStorageLock = new ReaderWriterLock();
        this.keyStorage = new Hashtable();
    }
    /// <summary>
    /// Pairs a key with the UTC time of its last use; the fields are readonly, so a use is recorded
    /// by storing a new Entry.
    /// </summary>
    struct Entry
    {
        public Entry(string key) { Key = key; LastUsed = DateTime.UtcNow; }
        public readonly string Key;
        public readonly DateTime LastUsed;
    }
    void AddKey(string keySessionId, string key)
    {
        keyStorageLock.AcquireWriterLock(timeout);
        try
        {
            // Enumerates a copy of the keys because removing from a Hashtable while enumerating
            // its own key collection throws; an entry last used 25 hours ago is removed here, one
            // used 23 hours ago stays.
            foreach (var id in new ArrayList(this.keyStorage.Keys))
                if (DateTime.UtcNow - ((Entry)this.keyStorage[id]).LastUsed > keyLifetime)
                    this.keyStorage.Remove(id);
            // The indexer overwrites instead of throwing on an existing id; ids come from
            // Guid.NewGuid.
            this.keyStorage[keySessionId] = new Entry(key);
        }
        finally
        {
            keyStorageLock.ReleaseWriterLock();
        }
    }
    /// <summary>
    /// Returns the stored key and resets its idle clock, or string.Empty when the id is unknown; a
    /// real key is Base64 of 32 bytes and so never empty.
    /// </summary>
    string GetKey(string keySessionId)
    {
        string encKey = string.Empty;
        // A writer lock is needed even for a lookup because the entry is replaced to update
        // LastUsed; age is not checked here, so an idle key leaves only at the next AddKey sweep.
        keyStorageLock.AcquireWriterLock(timeout);
        try
        {
            if (this.keyStorage.Contains(keySessionId))
            {
                encKey = ((Entry)this.keyStorage[keySessionId]).Key;
                this.keyStorage[keySessionId] = new Entry(encKey);
            }
        }
        finally
        {
            keyStorageLock.ReleaseWriterLock();
        }
        return encKey;
    }
    public Stream GetResponseStream(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers)
    {
        return null;
    }
    public ServerProcessing ProcessMessage(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
    {
        //SessionID
        var webSessionId = (string)requestHeaders["GC_SessionID"];
        // Null when the transport supplies no address; it is then logged as "<local>".
        var ipAddr = (IPAddress)requestHeaders[CommonTransportKeys.IPAddress];
        var clientIP = ipAddr?.ToString() ?? "<local>";
        logger.LogDebug("ProcessMessage: sessionId={SessionId}, clientIP={ClientIP}", webSessionId, clientIP);

        //проставляем IP потока, для получения его другими модулями
        CallContext.SetData("GloSbSecurity.RemoteIPAddress", ipAddr);
        // The header serves both as the method selector ("getkey") and, for any other value, as
        // the key session id.
        var remoteRequestMethod = (string)requestHeaders["X-Genuine-EncryptedKey"];
        if (remoteRequestMethod == null)
        {
            logger.LogError("Channel encryption: X-Genuine-EncryptedKey header is absent in the request");
            throw new System.ApplicationException("Encrypted channel protocol received invalid request"); // note - do not change the string: it should be event-cached
        }
        // The sink stays on the stack while either branch runs and is popped once it returns.
        sinkStack.Push(this, null);
        ServerProcessing spRes;
        //if it is key exchange protocol request
        if (string.Compare(remoteRequestMethod, "getkey", StringComparison.OrdinalIgnoreCase) == 0)
            spRes = GetKeyRequestProcessing(requestHeaders, out responseMsg, out responseHeaders, out responseStream);
        else //else if it is BeginInvoke/EndInvoke
            spRes = RequestProcessing(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
        sinkStack.Pop(this);
        return spRes;
    }
    ServerProcessing GetKeyRequestProcessing(ITransportHeaders requestHeaders, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
    {
        var clientIP = ((IPAddress)requestHeaders[CommonTransportKeys.IPAddress])?.ToString() ?? "<local>";
        var clientPublicKey = (string)requestHeaders["X-Genuine-ClientPublicKey"];
        if (string.IsNullOrEmpty(clientPublicKey))
        {
            throw new System.ApplicationException("Unable to receive encryption details: the received message is invalid"); // note - do not change the string: it should be event-cached
        }
        // This GUID is the handle the client sends back in X-Genuine-EncryptedKey on later calls.
        string keySessionId = Guid.NewGuid().ToString();

        //генерим ключ
        string sEncKey = GenerateKey();
        //шифруем его открытым ключем
        string sEncSecretKey = RSAEncryptionService.Encrypt(sEncKey, clientPublicKey);

        // Stored only after RSA encryption succeeds, so a bad client public key leaves no
        // orphan key behind.
        AddKey(keySessionId, sEncKey);

        logger.LogInformation("GetKey was called. sessionId: {SessionId}, clientIp: {ClientIp}", keySessionId, clientIP);

        //возвращаем ИД сессии и ключ
        responseHeaders = new TransportHeaders
        {
            ["X-Genuine-EncryptedKey"] = keySessionId,
            ["X-Genuine-ServerPublicKey"] = sEncSecretKey
        };
        responseMsg = null;
        // An empty stream with Complete answers the key exchange from headers alone; such a
        // request never reaches nextSink.
        responseStream = new MemoryStream();
        return ServerProcessing.Complete;
    }
    ServerProcessing RequestProcessing(IServerChannelSinkStack sinkStack, IMessage requestMsg, ITransportHeaders requestHeaders, Stream requestStream, out IMessage responseMsg, out ITransportHeaders responseHeaders, out Stream responseStream)
    {
        var webSessionId = (string)requestHeaders["GC_SessionID"];
        var clientIP = ((IPAddress)requestHeaders[CommonTransportKeys.IPAddress])?.ToString() ?? "<local>";
        var keySessionId = (string)requestHeaders["X-Genuine-EncryptedKey"];

        // The lookup also refreshes the key's last-use time, so a key used at least once a day
        // never expires.
        var sKey = GetKey(keySessionId);
        if (sKey == string.Empty)
        {
            logger.LogError("Key was not found. keySessionId: {KeySessionId}, sessionId: {SessionId}, clientIp: {ClientIp}", keySessionId, webSessionId, clientIP);
            throw new System.ApplicationException("The encrypted channel operation error"); // note - do not change the string: it should be event-cached
        }

        //расшифровываем запрос
        requestStream = encryptionProvider.Decrypt(requestStream, sKey);

        ServerProcessing spRes;
        try
        {
            //проходим по остальным синкам с уже расшифрованным запросом
            spRes = nextSink.ProcessMessage(sinkStack, requestMsg, requestHeaders, requestStream, out responseMsg, out responseHeaders, out responseStream);
        }
        catch (Exception ex)
        {
            // Logs the session and client IP, then rethrows unchanged, so a failing call returns
            // no encrypted response.
            logger.LogError(ex, "Error in detrypted part sessionId: {SessionId}, clientIp: {ClientIp}", webSessionId, clientIP);
            throw;
        }

        //зашифровываем ответ
        responseStream = encryptionProvider.Encrypt(responseStream, sKey);

        return spRes;
    }
    /// <summary>
    /// 32 random bytes in Base64 make a 44-character string (11 groups of 4, the last padded with
    /// one '='); this string is what RSA encrypts for the client and what EncryptionProvider
    /// receives.
    /// </summary>
    string GenerateKey() //генератор ключей
    {
        //ключ состоит из 32 байт
        var buffer = new byte[32];
        //заполняем массив случайными байтами
        random.GetBytes(buffer);
        //переводим его в байт64
        return Convert.ToBase64String(buffer);
    }

    public void AsyncProcessResponse(IServerResponseChannelSinkStack sinkStack, object state, IMessage msg, ITransportHeaders headers, Stream stream)
    {

    }

    public IServerChannelSink NextChannelSink
    {
        get { return null; }
    }
}

public class EncryptedServerChannelSinkProvider : IServerChannelSinkProvider
{
    private IServerChannelSinkProvider nextSinkProvider;
    /// <summary>
    /// A null sink from the next provider makes this return null too, so no encrypting sink is
    /// built over it.
    /// </summary>
    public IServerChannelSink CreateSink(IChannelReceiver channel)
    {
        IServerChannelSink nextSink = null;
        if (nextSinkProvider != null)
        {
            nextSink = nextSinkProvider.CreateSink(channel);
            if (nextSink == null)
                return null;
        }
        // When no next provider is set, nextSink stays null.
        return new EncryptedServerChannelSink(nextSink);
    }

    public IServerChannelSinkProvider Next
    {
        get
        {
            return this.nextSinkProvider;
        }
        set
        {
            this.nextSinkProvider = value;
        }
    }
    public void GetChannelData(IChannelDataStore channelData)
    {
    }
}
