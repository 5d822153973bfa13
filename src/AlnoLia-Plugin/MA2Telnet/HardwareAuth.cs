namespace MiriLor;

// Hardware licence check: only the vendor's own Stream Dock units may use keys, dials
// and the console connection. The vendor's unit ids are not part of this source, so the
// list is empty and every device is reported as not authorized.
internal static class HardwareAuth
{
    private static readonly HashSet<string> AuthorizedDeviceIds = new(StringComparer.OrdinalIgnoreCase);

    public static bool IsAuthorizedDeviceId(string deviceId)
    {
        return AuthorizedDeviceIds.Contains((deviceId ?? "").Trim());
    }
}
