using System.Net.Mail;
using System.Runtime.CompilerServices;

namespace SQLParity.Core;

// Members newer .NET has and .NET Framework 4.8 lacks, as far as this library's lines use them.

/// <summary>Compares objects by reference, never by their own Equals.</summary>
public sealed class ReferenceEqualityComparer : IEqualityComparer<object?>
{
    public static ReferenceEqualityComparer Instance { get; } = new();
    public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
    public int GetHashCode(object? obj) => RuntimeHelpers.GetHashCode(obj!);
}

public static class MailAddressCompat
{
    extension(MailAddress)
    {
        /// <summary>Parses an address; false where the text is not one.</summary>
        public static bool TryCreate(string address, out MailAddress? result)
        {
            try { result = new MailAddress(address); return true; }
            catch (Exception ex) when (ex is FormatException or ArgumentException) { result = null; return false; }
        }
    }
}
