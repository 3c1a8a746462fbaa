using System;
using System.ComponentModel;
using System.Reflection;

namespace PELDEBEX.Utils.Common;

public static class CommonExtensions
{
    public static string GetDescription(this Enum value)
    {
        return value.GetType().GetField(value.ToString()).GetCustomAttribute<DescriptionAttribute>().Description;
    }

    // scheme://host:port of a URL; a head is its own head.
    public static string GetUrlHead(this string url)
    {
        return new Uri(url).GetLeftPart(UriPartial.Authority);
    }
}
