// Stand-in for the Genuine Channels TCP channel: the framework's TcpChannel does the transport.
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;

namespace Belikov.GenuineChannels.GenuineTcp;

public class GenuineTcpChannel : TcpChannel
{
    public GenuineTcpChannel(IDictionary properties, IClientChannelSinkProvider clientSinkProvider, IServerChannelSinkProvider serverSinkProvider)
        : base(GenuineProperties.Translate(properties), clientSinkProvider, serverSinkProvider)
    {
    }
}
