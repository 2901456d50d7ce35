/*
 * Holds the name of the HTTP header that carries the desktop token.
 */
namespace Valnetix.Desktop.Services;

public static class DesktopHeaders
{
    public const string Token = "X-Valnetix-Desktop-Token";
}
