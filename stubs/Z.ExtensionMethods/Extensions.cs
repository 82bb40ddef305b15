// Stands in for the Z.ExtensionMethods library: the extension methods ImagePal calls, in the global namespace
// as the library declares them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

public static class ZExtensionMethods
{
    public static bool IsNull<T>(this T @this) where T : class
    {
        return @this == null;
    }

    public static bool IsNotNull<T>(this T @this) where T : class
    {
        return @this != null;
    }

    public static bool IsNullOrEmpty(this string @this)
    {
        return string.IsNullOrEmpty(@this);
    }

    public static bool IsNotNullOrEmpty(this string @this)
    {
        return !string.IsNullOrEmpty(@this);
    }

    public static bool IsEmpty(this string @this)
    {
        return @this == "";
    }

    public static bool IsNotEmpty(this string @this)
    {
        return @this != "";
    }

    public static bool EqualsIgnoreCase(this string @this, string comparedString)
    {
        return @this.Equals(comparedString, StringComparison.OrdinalIgnoreCase);
    }

    public static byte[] ToByteArray(this string @this)
    {
        return Encoding.ASCII.GetBytes(@this);
    }

    public static bool Contains(this string @this, string value, StringComparison comparisonType)
    {
        return @this.IndexOf(value, comparisonType) != -1;
    }

    public static bool IsNullOrEmpty<T>(this IEnumerable<T> @this)
    {
        return @this == null || !@this.Any();
    }

    public static bool IsNotNullOrEmpty<T>(this IEnumerable<T> @this)
    {
        return @this != null && @this.Any();
    }

    public static bool IsDBNull<T>(this T @this) where T : class
    {
        return Convert.IsDBNull(@this);
    }
}

namespace Z.ExtensionMethods
{
    // The namespace that four ImagePal files import; the methods themselves are global.
    public static class NamespaceHolder
    {
    }
}
