using System.ComponentModel;

namespace PELDEBEX.ServerCluster.Server;

// Description fields: name, title, server channel name, client channel name.
public enum ServerType
{
    [Description("Publisher,Publisher server,publisherServerChannel,publisherClientChannel")]
    Publisher,

    [Description("McuLite,McuLite server,encryptedMcuLiteServerChannel,encryptedMcuLiteClientChannel")]
    McuLite
}
