/*
 * Builds a sign-in screen whose three tabs switch one shared pair of entry fields between patient,
 * doctor and staff modes, then sends the credentials for the selected mode through App.Api. The
 * kind field links the tabs to sign-in: Select sets it and relabels the fields, and SignInAsync
 * reads it to choose the credential shape. On success the app root is replaced by the home page
 * for the kind in the login result, and any exception goes to Ui.Error.
 */
using BriraRo.Mobile.Services;
using Label = Microsoft.Maui.Controls.Label;

namespace BriraRo.Mobile.Pages;

public class LoginPage : ContentPage
{
    /// <summary>
    /// Starts as "patient" to match the Select("patient") call at the end of the constructor; only
    /// "patient", "doctor" and "staff" are ever assigned.
    /// </summary>
    private string kind = "patient";
    /// <summary>
    /// The same two entries serve all three modes, and Select never clears their text, so anything
    /// typed stays when the user switches tabs.
    /// </summary>
    private readonly Entry id = Ui.Field("", null, false), secret = Ui.Field("", null, true);
    private readonly Label hint = Ui.Muted("", 12);
    private readonly Button[] tabs;
    private readonly Label server = Ui.Muted("", 12);

    public LoginPage()
    {
        NavigationPage.SetHasNavigationBar(this, false);
        BackgroundColor = Theme.Page;

        // Tab order must match the key array in Select, because Zip pairs buttons with keys by
        // position; a new tab needs an entry in both places.
        tabs = new[] { Tab("Patient", "patient"), Tab("Doctor", "doctor"), Tab("Lab staff", "staff") };
        var tabGrid = new Grid { ColumnDefinitions =
        {
            new ColumnDefinition { Width = GridLength.Star },
            new ColumnDefinition { Width = GridLength.Star },
            new ColumnDefinition { Width = GridLength.Star },
        }, ColumnSpacing = 6 };
        // Each tab sits in its own star column of row 0, so the three share the width equally.
        for (int i = 0; i < tabs.Length; i++) tabGrid.Add(tabs[i], i, 0);

        var change = new Label { Text = "Change server", TextColor = Theme.Blue, FontSize = 12,
            TextDecorations = TextDecorations.Underline };
        change.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () =>
            await Navigation.PushAsync(new ServerPage(false))) });

        Content = new ScrollView { Content = new VerticalStackLayout
        {
            Spacing = 14,
            Children =
            {
                new VerticalStackLayout
                {
                    BackgroundColor = Theme.Primary, Padding = new Thickness(24, 56, 24, 28), Spacing = 6,
                    Children =
                    {
                        new Label { Text = "Harbor Diagnostics", FontSize = 28, FontAttributes = FontAttributes.Bold,
                            TextColor = Colors.White },
                        new Label { Text = "The results you can trust", TextColor = Theme.Accent, FontSize = 14 },
                    }
                },
                new VerticalStackLayout
                {
                    Padding = new Thickness(20, 0), Spacing = 12,
                    Children =
                    {
                        tabGrid,
                        id,
                        secret,
                        hint,
                        Ui.Primary("Sign in", SignInAsync),
                        new HorizontalStackLayout { Spacing = 8,
                            Children = { server, change } },
                    }
                }
            }
        }};
        // Runs after Content is built, so the tabs and fields exist and show their patient styling
        // and placeholders before first display.
        Select("patient");
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Refreshed on every appearance, including the return from ServerPage, so the label shows
        // the current server address.
        server.Text = App.Api.ServerUrl;
    }

    private Button Tab(string text, string k)
    {
        var b = new Button
        {
            Text = text, CornerRadius = 20, HeightRequest = 40, FontSize = 13,
        };
        // The lambda captures k, so each button selects its own kind.
        b.Clicked += (_, _) => Select(k);
        return b;
    }

    private void Select(string k)
    {
        kind = k;
        // With three tabs and three keys every button is restyled: the chosen one is filled and
        // the others are outlined.
        foreach (var (b, key) in tabs.Zip(new[] { "patient", "doctor", "staff" }))
        {
            bool on = key == k;
            b.BackgroundColor = on ? Theme.Primary : Colors.White;
            b.TextColor = on ? Colors.White : Theme.Primary;
            b.BorderColor = Theme.Primary;
            b.BorderWidth = 1;
        }
        switch (k)
        {
            case "patient":
                id.Placeholder = "Patient ID or mobile number";
                id.Keyboard = Keyboard.Telephone;
                secret.Placeholder = "Report PIN (printed on your bill)";
                hint.Text = "Your report PIN is on the bill / receipt from the lab.";
                break;
            case "doctor":
                id.Placeholder = "Your mobile number";
                id.Keyboard = Keyboard.Telephone;
                secret.Placeholder = "App PIN";
                hint.Text = "Ask the lab to enable app access and give you a PIN.";
                break;
            // Covers "staff" and any other value of k.
            default:
                id.Placeholder = "User name";
                id.Keyboard = Keyboard.Default;
                secret.Placeholder = "Password";
                hint.Text = "Use your briraRo staff account.";
                break;
        }
    }

    private async Task SignInAsync()
    {
        // Only the identifier is trimmed before the empty check, so a secret of just spaces passes
        // it.
        string userid = id.Text?.Trim() ?? "";
        string sec = secret.Text ?? "";
        if (userid.Length == 0 || sec.Length == 0)
        {
            await DisplayAlertAsync("Sign in", "Please fill in both fields.", "OK");
            return;
        }
        try
        {
            // Staff send the password exactly as typed, while patients and doctors send a trimmed
            // PIN, so " 1234 " goes out as "1234".
            object cred = kind == "staff"
                ? new { userName = userid, password = sec }
                : new { identifier = userid, pin = sec.Trim() };

            var result = await App.Api.LoginAsync(kind, cred);
            // Cleared only after a successful login; after a failure the entry keeps the secret
            // for another try.
            secret.Text = "";
            // Routing uses the kind in the login result, not the locally selected tab.
            App.SetRoot(App.HomeFor(result.Kind));
        }
        catch (Exception ex) { await Ui.Error(this, ex); }
    }
}
