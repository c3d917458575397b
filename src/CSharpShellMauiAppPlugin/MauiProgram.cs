/*
 * Builds the MAUI host with App as root, the Community Toolkit, and bundled fonts.
 */
using CommunityToolkit.Maui;

namespace CSharpShellMauiAppPlugin;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        var builder = MauiApp.CreateBuilder().UseMauiApp<App>().UseMauiCommunityToolkit().ConfigureFonts(fonts =>
        {
            // The second argument is the alias that styles use to pick each font.
            fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
            fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
        });

        return builder.Build();
    }
}
