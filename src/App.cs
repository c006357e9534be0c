namespace MauiApp1;

/// <summary>
/// Shows the MainPage from DI inside a NavigationPage, which MainPage's PushAsync needs.
/// </summary>
public class App : Application
{
    private readonly MainPage _mainPage;

    public App(MainPage mainPage)
    {
        _mainPage = mainPage;
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new NavigationPage(_mainPage));
    }
}
