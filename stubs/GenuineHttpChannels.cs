// Stand-in for the Genuine Channels HTTP channels: the framework's HTTP channels do the transport.
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;

namespace Belikov.GenuineChannels.GenuineHttp;

public class GenuineHttpClientChannel : HttpClientChannel
{
    public GenuineHttpClientChannel(IDictionary properties, IClientChannelSinkProvider clientSinkProvider, IServerChannelSinkProvider serverSinkProvider)
        : base(GenuineProperties.Translate(properties), clientSinkProvider)
    {
    }

    // A client channel listens on nothing, so there is nothing to stop.
    public void StopListening(object data)
    {
    }
}

// With no listenPort it listens on nothing: a web server hands it the requests through its
// IChannelReceiverHook.ChannelSinkChain.
public class GenuineHttpServerChannel : HttpServerChannel
{
    public GenuineHttpServerChannel(IDictionary properties, IClientChannelSinkProvider clientSinkProvider, IServerChannelSinkProvider serverSinkProvider)
        : base(GenuineProperties.Translate(properties), serverSinkProvider)
    {
    }
}
