/*
 * App root: loads its XAML, then shows MainPage inside a NavigationPage.
 */
namespace CSharpShellMauiAppPlugin;

public partial class App
{
    public App()
    {
        InitializeComponent();

        MainPage = new NavigationPage(new MainPage());
    }


}
