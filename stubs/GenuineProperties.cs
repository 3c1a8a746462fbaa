// Stand-in for the Genuine Channels transport (Belikov.GenuineChannels), which no registry here
// serves: it hands the transport on to the framework's System.Runtime.Remoting channels.
using System.Collections;

namespace Belikov.GenuineChannels;

internal static class GenuineProperties
{
    // The framework's channels want their own string keys: name stays, listenPort becomes port,
    // nothing else is passed on.
    public static IDictionary Translate(IDictionary properties)
    {
        var translated = new Hashtable();
        if (properties["name"] != null)
        {
            translated["name"] = properties["name"];
        }
        if (properties["listenPort"] != null)
        {
            translated["port"] = properties["listenPort"];
        }
        return translated;
    }
}
