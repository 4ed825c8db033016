namespace PdfApp.Views;

internal static class LinkAddress
{
    private static readonly string[] OpenableSchemes = { "http", "https", "mailto" };

    /// <summary>Accepts a pasted address (scheme missing) and returns the full form, or null.</summary>
    public static string? Normalize(string? input)
    {
        var trimmed = input?.Trim();
        if (string.IsNullOrEmpty(trimmed) || trimmed.Any(char.IsWhiteSpace))
            return null;
        if (!trimmed.Contains("://") && !trimmed.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase))
        {
            if (trimmed.Contains('@') && !trimmed.Contains('/'))
                trimmed = "mailto:" + trimmed;
            else if (trimmed.Contains('.'))
                trimmed = "https://" + trimmed;
            else
                return null;
        }
        return Openable(trimmed) is null ? null : trimmed;
    }

    /// <summary>The address as a URI, or null when it is not one we may
    /// open; only the standard http, https and mailto schemes pass.</summary>
    public static Uri? Openable(string address)
    {
        if (!Uri.TryCreate(address.Trim(), UriKind.Absolute, out var uri))
            return null;
        if (!OpenableSchemes.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase))
            return null;
        if (uri.Scheme == "mailto")
            return uri.OriginalString.Contains('@') ? uri : null;
        return uri.Host.Contains('.') || uri.IsLoopback ? uri : null;
    }

    /// <summary>Non-ASCII characters are percent-encoded as UTF-8; addresses that are
    /// already ASCII are left exactly as written.</summary>
    public static string ToAscii(string address)
    {
        if (address.All(c => c < 128))
            return address;
        var output = new System.Text.StringBuilder();
        Span<byte> buffer = stackalloc byte[4];
        foreach (var rune in address.EnumerateRunes())
        {
            if (rune.Value < 128)
            {
                output.Append((char)rune.Value);
                continue;
            }
            var length = rune.EncodeToUtf8(buffer);
            for (var i = 0; i < length; i++)
                output.Append('%').Append(buffer[i].ToString("X2"));
        }
        return output.ToString();
    }
}
