// Stand-in for the Genuine Channels XHTTP channel: the framework's HttpChannel listens on its own
// port and does the transport.
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;

namespace Belikov.GenuineChannels.GenuineXHttp;

public class GenuineXHttpChannel : HttpChannel
{
    public GenuineXHttpChannel(IDictionary properties, IClientChannelSinkProvider clientSinkProvider, IServerChannelSinkProvider serverSinkProvider)
        : base(GenuineProperties.Translate(properties), clientSinkProvider, serverSinkProvider)
    {
    }
}
