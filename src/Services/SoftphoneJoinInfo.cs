/*
 * Turns a meeting link into join data: the part after '#' is read as key=value pairs for the owner
 * and call tokens, and the part before it gives the room address and slug. HubUrlFromShare then
 * derives the room hub address from that room address.
 */
namespace Valnetix.Desktop.Services;

public sealed class SoftphoneJoinInfo
{
    public required string ShareUrl { get; init; }
    public required string Slug { get; init; }
    public string? OwnerToken { get; init; }
    public string? CallJoinToken { get; init; }
    public string DisplayName { get; init; } = "valnetix";

    public static SoftphoneJoinInfo FromMeetingUrl(string meetingUrl, string displayName)
    {
        var raw = meetingUrl.Trim();
        var fragment = raw.IndexOf('#');
        var origin = fragment >= 0 ? raw[..fragment] : raw;
        var fragmentText = fragment >= 0 ? raw[(fragment + 1)..] : "";
        string? owner = null, call = null;
        foreach (var pair in fragmentText.Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // A limit of 2 keeps any later '=' inside the value. Pairs without '=' are skipped,
            // and for a repeated key the last value wins.
            var parts = pair.Split('=', 2);
            if (parts.Length == 2)
            {
                if (parts[0].Equals("owner", StringComparison.OrdinalIgnoreCase))
                {
                    owner = Uri.UnescapeDataString(parts[1]);
                }

                if (parts[0].Equals("call", StringComparison.OrdinalIgnoreCase))
                {
                    call = Uri.UnescapeDataString(parts[1]);
                }
            }
        }

        var uri = new Uri(origin);
        // The slug is the last path segment, "abc" in the example above.
        var slug = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).LastOrDefault()
                   ?? throw new InvalidOperationException("Нет slug комнаты.");

        return new SoftphoneJoinInfo
        {
            ShareUrl = uri.GetLeftPart(UriPartial.Authority) + uri.AbsolutePath.TrimEnd('/'),
            Slug = slug,
            OwnerToken = owner,
            CallJoinToken = call,
            DisplayName = displayName,
        };
    }

    public static string HubUrlFromShare(string shareUrl)
    {
        var uri = new Uri(shareUrl);
        var path = uri.AbsolutePath.TrimEnd('/');
        var slash = path.LastIndexOf('/');
        var basePath = slash > 0 ? path[..slash] : "/r";
        return uri.GetLeftPart(UriPartial.Authority) + basePath + "/hubs/room";
    }
}
