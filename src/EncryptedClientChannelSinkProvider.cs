/*
 * Creates an EncryptedClientChannelSink for each connection, wrapping the sink made by Next. If
 * Next returns null, no encrypting sink is created. If there is no Next, the sink is given a null
 * next sink.
 */
using System.Runtime.Remoting.Channels;

namespace PELDEBEX.ServerCluster.Channel.Encrypted;

public class EncryptedClientChannelSinkProvider : IClientChannelSinkProvider
{
    #region Methods and Events

    public IClientChannelSink CreateSink(IChannelSender channel, string url, object remoteChannelData)
    {
        IClientChannelSink next = null;

        if (this.Next != null)
        {
            next = this.Next.CreateSink(channel, url, remoteChannelData);
            if (next == null)
            {
                return null;
            }
        }

        return new EncryptedClientChannelSink(next);
    }

    #endregion

    #region Properties

    public IClientChannelSinkProvider Next { get; set; }

    #endregion
}
