using System;
using System.Collections;
using System.Reflection;
using System.Security.Cryptography;
using System.Runtime.Remoting.Channels;
using System.Runtime.Serialization.Formatters;
using Belikov.GenuineChannels.GenuineTcp;
using Microsoft.Extensions.Logging;
using PELDEBEX.ServerCluster.Server;
using PELDEBEX.Utils.Common;

namespace PELDEBEX.ServerCluster.Channel.Encrypted;

/// <summary>
/// Static helpers that register and remove client channels. Outgoing calls pass through the binary
/// formatter and then the encrypted sink; replies are read by the binary server formatter.
/// </summary>
public class EncryptedClientChannel
{
    private static readonly ILogger logger = AppLogger.CreateLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

    public static void RegisterEncryptedTcpChannel(ServerType serverType)
    {
        // The prefix is the fourth comma-separated field of the server type's description, and it
        // is used as the channel name.
        var prefix = GetChannelPrefix(serverType);

        // 이전 버전 호환
        if (serverType == ServerType.Publisher)
        {
            // Publisher gets a channel with library-default sinks and no encrypted sink. Its
            // server side is also registered without one, so both ends must stay in step.
            RegisterTcpChannelLegacy(prefix);
        }
        else
        {
            RegisterEncryptedTcpChannel(prefix);
        }
    }

    public static void UnregiserEncryptedTcpChannel(ServerType serverType)
    {
        UnregiserEncryptedTcpChannel(GetChannelPrefix(serverType));
    }

    public static void RegisterEncryptedTcpChannel(string channelName, int connectionTimeOut = 60000, int invocationTimeout = 600000)
    {
        // Registration is skipped when the name already exists, so a second call with different
        // timeouts leaves the first channel's settings in place.
        if (ChannelServices.GetChannel(channelName) != null)
        {
            return;
        }

        // Create a hash table to hold the properties for the
        // GenuineTcpChannel
        var properties = new Hashtable();

        // Set the name of the channel
        // This channel can be thereafter retrieved in a way:
        // Channel gtcp = ChannelServices.GetChannel("tcp");
        properties["name"] = channelName;
        // Another important property which should be set is [cchannel] URI. Without setting it, the HTTP
        // channel cannot work as a client channel, but an attempt to instantiate it cause
        // exception with the unhelpful message.
        properties["cchannel"] = channelName;
        // Just to increase performance over small portions of data
        // We do not specify the port, because it is a client
        properties["exclusiveAddressUse"] = "false";
        // Timeouts are in milliseconds and passed as text. The defaults are 60000 (60 s) to
        // connect and 600000 (10 min) per call.
        properties["connectionTimeout"] = connectionTimeOut.ToString();
        properties["invocationTimeout"] = invocationTimeout.ToString();

        // create client provider chain
        var clientProvider = new EncryptedClientChannelSinkProvider();

        // ## 받기 표준은 BinaryServer로 받되, 보낼때는 Encrypted Client로 보낸다.


        // create server provider chain
        var serverProvider = new BinaryServerFormatterSinkProvider
        {
            TypeFilterLevel = TypeFilterLevel.Low
        };

        // create client formatter chain
        var clientFormatterProvider = new BinaryClientFormatterSinkProvider
        {
            Next = clientProvider
        };

        // Sink order matters: the formatter serializes the message first, and the encrypted sink
        // then encrypts the serialized stream.
        var clientChannel = new GenuineTcpChannel(
            properties,
            clientFormatterProvider,
            serverProvider);
        ChannelServices.RegisterChannel(clientChannel, false);

        logger.LogInformation("Encrypted Client Channel 등록 {ChannelName}", channelName);
    }

    private static void RegisterTcpChannelLegacy(string name)
    {
        if (ChannelServices.GetChannel(name) != null)
        {
            return;
        }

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
        // Just to increase performance over small portions of data
        // We do not specify the port, because it is a client
        properties["exclusiveAddressUse"] = "false";
        properties["connectionTimeout"] = "60000";
        properties["invocationTimeout"] = "600000";

        // Null providers leave both sink chains to the library defaults.
        var clientChannel = new GenuineTcpChannel(properties, null, null);
        ChannelServices.RegisterChannel(clientChannel, false);

        logger.LogInformation("Encrypted Client Channel 등록 {ChannelName}", name);
    }

    public static void UnregiserEncryptedTcpChannel(string channelName)
    {
        // The channel must already be registered under this name. A missing name gives null and
        // StopListening then fails, and a channel of another type fails the cast.
        var clientChannel = (GenuineTcpChannel)ChannelServices.GetChannel(channelName);
        clientChannel.StopListening(null);
        ChannelServices.UnregisterChannel(clientChannel);

        logger.LogInformation("Encrypted Client Channel 제외 {ChannelName}", channelName);
    }

    public static void RegiserEncryptedHttpChannel(string channelName)
    {
        if (ChannelServices.GetChannel(channelName) != null)
        {
            return;
        }

        // Create a hash table to hold the properties for the
        // GenuineHttpChannel
        var properties = new Hashtable();

        // Set the name of the channel
        // This channel can be thereafter retrieved in a way:
        // Channel gtcp = ChannelServices.GetChannel("tcp");
        properties["name"] = channelName;
        // Another important property which should be set is [cchannel] URI. Without setting it, the HTTP
        // channel cannot work as a client channel, but an attempt to instantiate it cause
        // exception with the unhelpful message.
        properties["cchannel"] = channelName;
        // Just to increase performance over small portions of data
        // We do not specify the port, because it is a client
        properties["exclusiveAddressUse"] = "false";
        properties["connectionTimeout"] = "60000";
        properties["invocationTimeout"] = "600000";

        // create client provider chain
        var clientProvider = new EncryptedClientChannelSinkProvider();
        var serverProvider = new BinaryServerFormatterSinkProvider
        {
            TypeFilterLevel = TypeFilterLevel.Low
        };

        // create client formatter chain
        var clientFormatterProvider = new BinaryClientFormatterSinkProvider
        {
            Next = clientProvider
        };

        var clientChannel = new Belikov.GenuineChannels.GenuineHttp.GenuineHttpClientChannel(
            properties,
            clientFormatterProvider,
            serverProvider);
        ChannelServices.RegisterChannel(clientChannel, false);

        logger.LogInformation("Encrypted Client Channel 등록 {ChannelName}", channelName);
    }

    public static void RegiserEncryptedHttpChannel()
    {
        // Removing first lets the call replace an existing channel instead of hitting the early
        // return in the named overload.
        UnregiserEncryptedHttpChannel();
        RegiserEncryptedHttpChannel("encryptedHttpClientChannel");
    }

    public static void UnregiserEncryptedHttpChannel()
    {
        // The pattern match does nothing when the channel is absent or has a different type.
        if (ChannelServices.GetChannel("encryptedHttpClientChannel") is Belikov.GenuineChannels.GenuineHttp.GenuineHttpClientChannel clientChannel)
        {
            clientChannel.StopListening(null);
            ChannelServices.UnregisterChannel(clientChannel);
            logger.LogInformation("Encrypted Client Channel 제외 {ChannelName}", "encryptedHttpClientChannel");
        }
    }

    public static string GetChannelPrefix(ServerType serverType)
    {
        // The description needs at least four comma-separated fields, or the index throws. For
        // "a,b,c,d" this returns "d"; the server side takes "c".
        return serverType.GetDescription().Split(',')[3];
    }
}
