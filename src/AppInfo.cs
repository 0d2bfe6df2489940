/*
 * Constants naming the helper, its version and build, and the default website address.
 */
namespace FoxTrotHelper;

internal static class AppInfo
{
    public const string Name = "FoxTrot Helper";

    public const string Version = "1.1.7";

    public const int Build = 7;

    public const string Site = "https://scoreboard.example";
}
