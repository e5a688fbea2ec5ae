/*
 * Windows entry point: loads App.xaml, then hands building the MAUI app to
 * MauiProgram.CreateMauiApp.
 */
namespace BriraRo.Mobile.WinUI;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : MauiWinUIApplication
{
	/// <summary>
	/// Initializes the singleton application object.  This is the first line of authored code
	/// executed, and as such is the logical equivalent of main() or WinMain().
	/// </summary>
	public App()
	{
		// Loads the markup, which holds only the MauiWinUIApplication root.
		this.InitializeComponent();
	}

	/// <summary>
	/// The base class calls this to get the app it hosts.
	/// </summary>
	protected override MauiApp CreateMauiApp() => MauiProgram.CreateMauiApp();
}
