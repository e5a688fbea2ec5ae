/*
 * Sets up one light-themed app window and switches screens by replacing its root page, each
 * wrapped in a themed NavigationPage. HomeFor picks the role home from the user kind, and
 * SignOutAsync ends the session through the shared static Api client before showing login.
 */
using System.Net.Http.Json;
using Microsoft.Maui.Controls.Shapes;
using BriraRo.Mobile.Pages;
using BriraRo.Mobile.Services;

namespace BriraRo.Mobile;

public class App : Application
{
	public static ApiClient Api { get; } = new ApiClient();

	public App()
	{
		UserAppTheme = AppTheme.Light;
	}

	protected override Window CreateWindow(IActivationState? activationState) =>
		new Window(Wrap(new StartupPage()))
		{ Title = "Lakeview Diagnostics", Width = 560, Height = 920, MinimumWidth = 420, MinimumHeight = 600 };

	public static NavigationPage Wrap(Page p) =>
		new NavigationPage(p) { BarBackgroundColor = Services.Theme.Primary, BarTextColor = Colors.White };

	// login<->role-home transitions must REPLACE the root page, so Back can never land on
	// a protected screen after sign-out (and Logout is then the only way back).
	public static void SetRoot(Page p)
	{
		// Only the first window is changed; with no current application or window the call does
		// nothing.
		var win = Application.Current?.Windows.FirstOrDefault();
		if (win != null) win.Page = Wrap(p);
	}

	// Home page for a user kind.
	public static Page HomeFor(string? kind) => kind switch
	{
		"staff" => new StaffHomePage(),
		"doctor" => new OrdersPage("My patients' reports", OrdersMode.Mine, canSearch: true, isRoot: true),
		_ => new OrdersPage("My reports", OrdersMode.Mine, canSearch: false, isRoot: true),
	};

	// Logout: end the server session, then back to login.
	public static async Task SignOutAsync()
	{
		// Awaited first, so login appears only after sign-out finishes; if it throws, the current
		// page stays.
		await Api.SignOutAsync();
		SetRoot(new LoginPage());
	}
}
