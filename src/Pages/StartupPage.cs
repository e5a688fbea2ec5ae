/*
 * Splash page that picks the first real screen. If no server is configured, it goes straight to
 * server setup. Otherwise it tries to restore the saved session and then opens the home page for
 * the user's kind, or the login page if the restore fails.
 */
using BriraRo.Mobile.Services;

namespace BriraRo.Mobile.Pages;

/// <summary>Splash: decides between server setup, login, and dashboard.</summary>
public class StartupPage : ContentPage
{
    public StartupPage()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        BackgroundColor = Theme.Primary;
        Content = new VerticalStackLayout
        {
            VerticalOptions = LayoutOptions.Center, Spacing = 16,
            Children =
            {
                new Label { Text = "Lakeside Diagnostics", FontSize = 28, FontAttributes = FontAttributes.Bold, TextColor = Colors.White, HorizontalOptions = LayoutOptions.Center },
                new Label { Text = "Laboratory reports", TextColor = Theme.Accent, HorizontalOptions = LayoutOptions.Center },
                new ActivityIndicator { IsRunning = true, Color = Theme.Accent }
            }
        };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Without a server there is nothing to restore against, so setup comes first and the
        // restore is skipped.
        if (!App.Api.HasServer)
        {
            App.SetRoot(new ServerPage(firstRun: true));
            return;
        }
        var restored = await App.Api.RestoreAsync();
        // App.Api.Kind is read only after a successful restore.
        App.SetRoot(restored ? App.HomeFor(App.Api.Kind) : new LoginPage());
    }
}
