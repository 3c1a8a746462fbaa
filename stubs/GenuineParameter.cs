// Stand-in for the Genuine Channels parameter keys; the library only casts a number to it.
namespace Belikov.GenuineChannels.Parameters;

public enum GenuineParameter
{
}
