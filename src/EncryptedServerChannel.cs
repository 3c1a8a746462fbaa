using System;
using System.Reflection;
using System.Collections;
using System.Security.Cryptography;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using Belikov.GenuineChannels.GenuineTcp;
using Belikov.GenuineChannels.Parameters;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Server;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Channel.Encrypted;

/// <summary>
/// Static helpers that register server channels. Incoming data is decrypted by the encrypted sink
/// before the binary formatter deserializes it.
/// </summary>
public class EncryptedServerChannel
{
    private static readonly ILogger logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

    private const GenuineParameter TimeoutParameter = (GenuineParameter)1;

    private EncryptedServerChannel() { }

    public static void RegisterEncryptedTcpChannel(ServerType serverType, int port)
    {
        var prefix = GetChannelPrefix(serverType);

        // 이전 버전 호환
        if (serverType == ServerType.Publisher)
        {
            // Publisher stays unencrypted so it matches the legacy client channel for the same
            // type.
            RegisterTcpChannelLegacy(prefix, port);
        }
        else
        {
            RegisterEncryptedTcpChannel(prefix, port);
        }
    }

    /// <summary>
    /// There is no existing-name check, so registering a name twice makes ChannelServices throw.
    /// </summary>
    public static void RegisterEncryptedTcpChannel(string name, int port)
    {
        // Create a hash table to hold the properties for the
        // GenuineTcpChannel
        var properties = new Hashtable();

        // Set the name of the channel
        // This channel can be thereafter retrieved in a way:
        // Channel gtcp = ChannelServices.GetChannel("tcp");
        properties["name"] = name;
        // Another important property which should be set is [cchannel] URI. Without setting it, the HTTP
        // channel cannot work as a client channel, but an attempt to instantiate it cause
        // exception with the unhelpful message.
        properties["cchannel"] = name;
        properties["listenPort"] = port;
        // Just to increase performance over small portions of data
        properties["connectionsBacklog"] = 100.ToString();
        // This entry is keyed by a GenuineParameter value rather than a property name, and 10000
        // is passed as text.
        properties[TimeoutParameter] = 10000.ToString();

        // create client provider chain
        var serverProvider = new EncryptedServerChannelSinkProvider();
        var bformatter = new BinaryServerFormatterSinkProvider
        {
            TypeFilterLevel = TypeFilterLevel.Low
        };
        // Decryption must precede deserialization. The formatter's TypeFilterLevel.Low limits
        // which types are deserialized.
        serverProvider.Next = bformatter;

        // create client formatter chain
        var clientProvider = new BinaryClientFormatterSinkProvider();

        var serverChannel = new GenuineTcpChannel(properties, clientProvider, serverProvider);
        ChannelServices.RegisterChannel(serverChannel, false);

        logger.LogInformation("Encrypted Server Channel 등록 {Name}, {Port}", name, port);
    }

    private static void RegisterTcpChannelLegacy(string name, int port)
    {
        // Create a hash table to hold the properties for the
        // GenuineTcpChannel
        var properties = new Hashtable();

        // Set the name of the channel
        // This channel can be thereafter retrieved in a way:
        // Channel gtcp = ChannelServices.GetChannel("tcp");
        properties["name"] = name;
        // Another important property which should be set is [cchannel] URI. Without setting it, the HTTP
        // channel cannot work as a client channel, but an attempt to instantiate it cause
        // exception with the unhelpful message.
        properties["cchannel"] = name;
        properties["listenPort"] = port;
        // Just to increase performance over small portions of data
        properties["connectionsBacklog"] = 100.ToString();
        properties[TimeoutParameter] = 10000.ToString();

        // create client formatter chain
        var clientProvider = new BinaryClientFormatterSinkProvider();

        // A null server provider leaves incoming processing to the library default chain.
        var serverChannel = new GenuineTcpChannel(properties, clientProvider, null);
        ChannelServices.RegisterChannel(serverChannel, false);

        logger.LogInformation("Encrypted Server Channel 등록 {Name}, {Port}", name, port);
    }

    public static void RegisterEncryptedHttpChannel()
    {
        // Create a hash table to hold the properties for the
        // GenuineTcpChannel
        var properties = new Hashtable();
        var serverProvider = new EncryptedServerChannelSinkProvider();
        var bformatter = new BinaryServerFormatterSinkProvider
        {
            TypeFilterLevel = TypeFilterLevel.Low
        };
        serverProvider.Next = bformatter;
        // create client formatter chain
        var clientProvider = new BinaryClientFormatterSinkProvider();

        // The properties are empty, so the channel name and listen settings come from library
        // defaults.
        var serverChannel = new Belikov.GenuineChannels.GenuineHttp.GenuineHttpServerChannel(
            properties,
            clientProvider,
            serverProvider);
        ChannelServices.RegisterChannel(serverChannel, false);

        logger.LogInformation("Encrypted Server Channel 등록 encryptedHttpServerChannel");
    }

    public static void RegisterEncryptedXHttpChannel(int port)
    {
        // Create a hash table to hold the properties for the
        // GenuineTcpChannel
        var properties = new Hashtable();
        // Unlike the TCP channels, the port is passed here as a string.
        properties["listenPort"] = port.ToString();

        var serverProvider = new EncryptedServerChannelSinkProvider();
        var bformatter = new BinaryServerFormatterSinkProvider
        {
            TypeFilterLevel = TypeFilterLevel.Low
        };
        serverProvider.Next = bformatter;
        // create client formatter chain
        var clientProvider = new BinaryClientFormatterSinkProvider();

        var serverChannel = new Belikov.GenuineChannels.GenuineXHttp.GenuineXHttpChannel(
            properties,
            clientProvider,
            serverProvider);
        ChannelServices.RegisterChannel(serverChannel, false);

        logger.LogInformation("Encrypted X Server Channel 등록 {Port}", port);
    }

    public static string GetChannelPrefix(ServerType serverType)
    {
        // This takes the third comma-separated field, while the client takes the fourth. For
        // "a,b,c,d" the server uses "c" and the client "d".
        return serverType.GetDescription().Split(',')[2];
    }
}
