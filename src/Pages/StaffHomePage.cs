/*
 * Builds the staff dashboard: a greeting, a two-column grid of figure tiles and fixed buttons that
 * open order and patient lists. Each time the page appears, and on pull-to-refresh, LoadAsync
 * fetches the dashboard figures and rebuilds the tiles. Some tiles open a filtered OrdersPage when
 * tapped. A failed load goes to Ui.Error, and the previous tiles stay on screen.
 */
using BriraRo.Mobile.Services;

namespace BriraRo.Mobile.Pages;

/// <summary>Reception/admin dashboard tiles with quick navigation.</summary>
public class StaffHomePage : ContentPage
{
    /// <summary>
    /// Holds six tiles, two per row, and is rebuilt on every load.
    /// </summary>
    private readonly Grid tiles;
    private readonly RefreshView refresh;
    private readonly Label hello;

    public StaffHomePage()
    {
        tiles = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 10, RowSpacing = 10 };
        hello = Ui.Muted(string.Empty);

        Title = "Dashboard";
        BackgroundColor = Theme.Page;

        ToolbarItems.Add(new ToolbarItem("Sign out", null, async () => await App.SignOutAsync()));

        refresh = new RefreshView
        {
            Content = new ScrollView
            {
                Content = new VerticalStackLayout
                {
                    Padding = 16, Spacing = 10,
                    Children =
                    {
                        hello,
                        tiles,
                        Ui.Primary("Orders & results", () => Navigation.PushAsync(new OrdersPage("Orders", OrdersMode.All, true))),
                        Ui.Outline("Pending / awaiting approval", () => Navigation.PushAsync(new OrdersPage("Pending", OrdersMode.Pending, true))),
                        Ui.Outline("Patients", () => Navigation.PushAsync(new PatientsPage())),
                        Ui.Outline("Outstanding dues", () => Navigation.PushAsync(new OrdersPage("Dues", OrdersMode.Dues, false))),
                    }
                }
            },
            RefreshColor = Theme.Primary
        };
        // Clears the spinner after LoadAsync finishes. LoadAsync catches its own errors, so the
        // spinner also stops after a failed fetch.
        refresh.Command = new Command(async () => { await LoadAsync(); refresh.IsRefreshing = false; });
        Content = refresh;
    }

    /// <summary>
    /// Runs each time the page is shown, including on return from a pushed page, so the figures
    /// reload then too.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // The date part formats as the full weekday, the day and the short month name in the
        // current culture.
        hello.Text = $"Hello {App.Api.Name} · {DateTime.Now:dddd, dd MMM}";
        await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var d = await App.Api.GetAsync<Dashboard>("api/mobile/dashboard");
            // Children and rows are cleared only after the fetch succeeds. Without this, every
            // reload would stack more rows, and a failed fetch leaves the old tiles in place.
            tiles.Children.Clear();
            tiles.RowDefinitions.Clear();

            // Each entry holds a caption, the value text, the value colour and an optional tap
            // action. A null action makes the tile not tappable.
            var cards = new (string, string, Color, Func<Task>)[]
            {
                ("Orders today", d.OrdersToday.ToString(), Theme.Primary, () => Navigation.PushAsync(new OrdersPage("Today", OrdersMode.Today, false))),
                ("Billed today", Ui.Money(d.BilledToday), Theme.Primary, null),
                ("Collected today", Ui.Money(d.CollectedToday), Theme.Accent, null),
                ("Pending results", d.PendingResults.ToString(), Theme.Warning, () => Navigation.PushAsync(new OrdersPage("Pending", OrdersMode.Pending, true))),
                ("Awaiting approval", d.AwaitingApproval.ToString(), Theme.Blue, () => Navigation.PushAsync(new OrdersPage("Awaiting approval", OrdersMode.Awaiting, false))),
                ("Outstanding dues", Ui.Money(d.OutstandingDues), Theme.Danger, () => Navigation.PushAsync(new OrdersPage("Dues", OrdersMode.Dues, false))),
            };

            for (var i = 0; i < cards.Length; i++)
            {
                // Adds a row only for even indexes, so six cards make three rows.
                if (i % 2 == 0) tiles.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
                var (caption, value, color, tap) = cards[i];
                var box = new VerticalStackLayout { Spacing = 4, Children =
                {
                    Ui.Muted(caption, 12),
                    new Label { Text = value, FontSize = 24, FontAttributes = FontAttributes.Bold, TextColor = color }
                }};
                var card = Ui.Card(box);
                // Card adds a bottom margin of 10. It is reset here because the grid's RowSpacing
                // already spaces the rows.
                card.Margin = 0;
                if (tap != null)
                {
                    card.GestureRecognizers.Add(new TapGestureRecognizer { Command = new Command(async () => await tap()) });
                }
                // The column is i % 2 and the row is i / 2. For example, i = 3 goes to column 1,
                // row 1.
                tiles.Add(card, i % 2, i / 2);
            }
        }
        catch (Exception ex) { await Ui.Error(this, ex); }
    }
}
