/*
 * Controls where manifest requests may go. Host lists are normalized once, and every address, each
 * redirect target included, must be absolute HTTPS, carry no user info and name a host from that
 * list. A violation either throws a LauncherException or returns false with an error text,
 * depending on the entry point.
 */
using Cyvaria.Launcher.Core.Errors;

namespace Cyvaria.Launcher.Update.Transport;

/// <summary>Only absolute HTTPS addresses on configured host names may be fetched, redirects included.</summary>
public static class ManifestUriPolicy
{
    /// <summary>Trimmed, lower-case, distinct host names; anything but a plain host name is refused.</summary>
    public static IReadOnlyList<string> NormalizeHosts(IEnumerable<string>? hosts)
    {
        List<string> normalized = [];
        foreach (string? host in hosts ?? [])
        {
            // A null list yields an empty one. Null and whitespace-only entries become empty and
            // are refused below, so one bad entry fails the whole list.
            string value = host?.Trim().ToLowerInvariant() ?? string.Empty;
            // Characters used for wildcards, ports, paths, user info, queries and fragments are
            // refused. CheckHostName must report a DNS name or an IPv4 address, so IPv6 literals
            // are refused too.
            if (value.Length == 0 || value.IndexOfAny(['*', ':', '/', '\\', '@', '?', '#']) >= 0
                || Uri.CheckHostName(value) is not (UriHostNameType.Dns or UriHostNameType.IPv4))
            {
                throw new LauncherException(
                    LauncherErrorCode.ConfigurationInvalid,
                    "A trusted manifest host must be a plain host name.");
            }

            // Duplicates after lower-casing are dropped, and the first occurrence keeps its
            // position.
            if (!normalized.Contains(value))
            {
                normalized.Add(value);
            }
        }

        return normalized;
    }

    public static void EnsureAllowed(Uri uri, IReadOnlyList<string> allowedHosts, string parameterName)
    {
        if (!IsAllowed(uri, allowedHosts, out string error))
        {
            throw new LauncherException(LauncherErrorCode.ManifestHostNotAllowed, $"{parameterName}: {error}");
        }
    }

    /// <summary>Resolves a redirect location against the current address under the same rules.</summary>
    public static bool TryResolveRedirect(
        Uri current,
        Uri? location,
        IReadOnlyList<string> allowedHosts,
        out Uri redirect,
        out string error)
    {
        // On failure, redirect is left as the current address rather than null.
        redirect = current;
        if (location is null)
        {
            error = "The redirect has no location.";
            return false;
        }

        // A relative Location is resolved against the current address before the same checks run.
        Uri resolved = location.IsAbsoluteUri ? location : new Uri(current, location);
        if (!IsAllowed(resolved, allowedHosts, out error))
        {
            error = "The redirect target is not allowed: " + error;
            return false;
        }

        redirect = resolved;
        return true;
    }

    private static bool IsAllowed(Uri? uri, IReadOnlyList<string> allowedHosts, out string error)
    {
        error = string.Empty;
        if (uri is null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps)
        {
            error = "Only absolute HTTPS addresses are allowed.";
        }
        else if (uri.UserInfo.Length > 0)
        {
            error = "Addresses with user information are not allowed.";
        }
        else if (!allowedHosts.Contains(uri.IdnHost.ToLowerInvariant(), StringComparer.Ordinal))
        {
            error = $"The host '{uri.IdnHost}' is not a trusted update host.";
        }

        return error.Length == 0;
    }
}
