/*
 * Shows a paged, optionally searchable list of lab orders from the mobile API, with the mode
 * choosing the endpoint and filter. Pull-to-refresh, the search button and the first appearance
 * all reload from page one. Scrolling near the end appends the next page. LoadAsync and Url share
 * the page counter, the search text and the loading and end flags, so only one request runs at a
 * time. Tapping an order opens its detail page.
 */
using System.Collections.ObjectModel;
using BriraRo.Mobile.Services;
using Microsoft.Maui.Graphics;

namespace BriraRo.Mobile.Pages;

/// <summary>Lists of orders: all/search, today, dues, pending, a patient's, awaiting review.</summary>
public class OrdersPage : ContentPage
{
    private readonly OrdersMode mode;
    private readonly int? patientId;
    private readonly ObservableCollection<Services.OrderListItem> items = new();
    private readonly SearchBar? search;
    private readonly CollectionView list;
    private readonly RefreshView refresh;
    /// <summary>
    /// Page number the next request asks for; it is reset to 1 on reload, put back if the reload
    /// fails, and advanced only after a batch arrives.
    /// </summary>
    private int page = 1;
    /// <summary>Search text of the list on screen, taken on reload, so its next pages match it.</summary>
    private string query = "";
    /// <summary>
    /// loading blocks overlapping requests; end stops appending once the server has sent its last
    /// page.
    /// </summary>
    private bool loading, end;

    public OrdersPage(string title, OrdersMode mode, bool canSearch, bool isRoot = false, int? patientId = null)
    {
        Title = title;
        this.mode = mode;
        this.patientId = patientId;
        BackgroundColor = Theme.Page;

        if (isRoot)
            ToolbarItems.Add(new ToolbarItem("Sign out", null, async () => await App.SignOutAsync(), ToolbarItemOrder.Default, 0));

        list = new CollectionView
        {
            ItemsSource = items,
            SelectionMode = SelectionMode.Single,
            RemainingItemsThreshold = 5,
            Margin = new Thickness(12, 8),
            EmptyView = new Label
            {
                Text = mode == OrdersMode.Mine ? "No reports yet." : "Nothing found.",
                TextColor = Theme.Muted, HorizontalOptions = LayoutOptions.Center, Margin = 40
            },
            ItemTemplate = new DataTemplate(() =>
            {
                var titleLabel = new Label { FontAttributes = FontAttributes.Bold, FontSize = 15, TextColor = Theme.Primary, LineBreakMode = LineBreakMode.TailTruncation };
                titleLabel.SetBinding(Label.TextProperty, nameof(Services.OrderListItem.Title));
                var subtitleLabel = Ui.Muted("", 12);
                subtitleLabel.SetBinding(Label.TextProperty, nameof(Services.OrderListItem.Subtitle));
                var statusLabel = new Label { FontSize = 12, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.End };
                statusLabel.SetBinding(Label.TextProperty, nameof(Services.OrderListItem.Status));
                statusLabel.SetBinding(Label.TextColorProperty, nameof(Services.OrderListItem.StatusColor));
                var dueLabel = new Label { FontSize = 12, TextColor = Theme.Danger, HorizontalOptions = LayoutOptions.End };
                dueLabel.SetBinding(Label.TextProperty, nameof(Services.OrderListItem.DueText));

                return Ui.Card(Ui.Row(new VerticalStackLayout
                {
                    Spacing = 2,
                    Children = { titleLabel, subtitleLabel }
                }, new VerticalStackLayout
                {
                    Spacing = 2,
                    Children = { statusLabel, dueLabel }
                }));
            })
        };
        // Clearing the selection lets the same order be tapped again; the clearing raises this
        // event with no selection, which the type check ignores.
        list.SelectionChanged += async (_, e) =>
        {
            if (e.CurrentSelection.FirstOrDefault() is not Services.OrderListItem o) return;
            list.SelectedItem = null;
            await Navigation.PushAsync(new OrderDetailPage(o.Id));
        };
        list.RemainingItemsThresholdReached += async (_, _) => await LoadAsync(false);

        refresh = new RefreshView { Content = list, RefreshColor = Theme.Primary };
        // LoadAsync catches its own request errors, so the spinner is turned off even when the
        // reload fails.
        refresh.Command = new Command(async () => { await LoadAsync(true); refresh.IsRefreshing = false; });

        if (canSearch)
        {
            search = new SearchBar { Placeholder = "Search name, phone, order or patient no.", BackgroundColor = Microsoft.Maui.Graphics.Colors.White };
            search.SearchButtonPressed += async (_, _) => await LoadAsync(true);
            Content = new Grid
            {
                RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
                Children = { search, refresh }
            };
            // Both children would otherwise sit in row 0; the refresh view goes into the star row
            // and fills the rest of the page.
            Grid.SetRow(search, 0); Grid.SetRow(refresh, 1);
        }
        else Content = refresh;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Loading only when empty keeps the list and its paging when the user comes back from an
        // order's detail page.
        if (items.Count == 0)
            await LoadAsync(true);
    }

    /// <summary>
    /// Dues has no page parameter and is fetched as a single list. The search text of the last
    /// reload is sent only in Pending and the default modes, escaped so that "a b" becomes "a%20b".
    /// </summary>
    private string Url()
    {
        var q = Uri.EscapeDataString(query);
        return mode switch
        {
            OrdersMode.Dues => "api/mobile/dues",
            OrdersMode.Today => $"api/mobile/orders?date={DateTime.Today:yyyy-MM-dd}&page={page}",
            OrdersMode.Pending => $"api/mobile/orders?status=pending&q={q}&page={page}",
            OrdersMode.Awaiting => $"api/mobile/orders?status=Completed&page={page}",
            OrdersMode.Patient => $"api/mobile/orders?patientId={patientId}&page={page}",
            _ => $"api/mobile/orders?q={q}&page={page}"
        };
    }

    /// <summary>
    /// With reset true it restarts from page 1 and replaces the list; with false it appends the
    /// next page. A call made while another runs is dropped, even a refresh. Items are cleared only
    /// after the new batch arrives, so a failed request keeps the current list on screen with its
    /// paging and search text, and a failed append leaves page unchanged so the next scroll
    /// retries it.
    /// </summary>
    private async Task LoadAsync(bool reset)
    {
        if (loading || (!reset && end)) return;
        loading = true;
        var (lastPage, lastEnd, lastQuery) = (page, end, query);
        try
        {
            if (reset) { page = 1; end = false; query = search?.Text ?? ""; }
            var batch = await App.Api.GetAsync<List<Services.OrderListItem>>(Url());
            if (reset) items.Clear();
            foreach (var o in batch) items.Add(o);
            // A batch of fewer than 30 counts as the last page: 30 items allows another request,
            // while 12 items ends paging.
            end = mode == OrdersMode.Dues || batch.Count < 30;
            page++;
        }
        catch (Exception ex) { (page, end, query) = (lastPage, lastEnd, lastQuery); await Ui.Error(this, ex); }
        finally { loading = false; }
    }
}
