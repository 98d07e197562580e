namespace Mortar;

public partial class App : Application
{
    public App()
    {
        InitializeComponent();
    }

    /// <summary>One window, titled Mortar, holding the game page.</summary>
    protected override Window CreateWindow(IActivationState? activationState) => new(new MainPage()) { Title = "Mortar" };
}
