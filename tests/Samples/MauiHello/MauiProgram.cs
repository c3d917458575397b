// A MAUI app: a static class with a parameterless static method returning MauiApp.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

public static class MauiProgram
{
    /// <summary>
    /// The device looks for this shape of method.
    /// </summary>
    public static MauiApp CreateMauiApp() => MauiApp.CreateBuilder().UseMauiApp<App>().Build();
}

public class App : Application
{
    /// <summary>
    /// The title and the label text appear on the screen as two lines.
    /// </summary>
    public App() => MainPage = new ContentPage { Title = "Sample MAUI app", Content = new Label { Text = "Hello from MAUI" } };
}
