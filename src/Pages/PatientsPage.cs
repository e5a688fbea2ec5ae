/*
 * Searches patients through the mobile API and lists the matches. Choosing one opens an OrdersPage
 * in Patient mode for that patient, with no search bar and no sign-out item. The list loads once
 * with an empty query on first appearance, and again each time the search button is pressed.
 */
using System.Collections.ObjectModel;
using BriraRo.Mobile.Services;

namespace BriraRo.Mobile.Pages;

/// <summary>Search a patient, then list their reports.</summary>
public class PatientsPage : ContentPage
{
    private readonly ObservableCollection<Services.PatientListItem> items = new();
    private readonly SearchBar search;

    public PatientsPage()
    {
        search = new SearchBar { Placeholder = "Name, phone or patient ID", BackgroundColor = Microsoft.Maui.Graphics.Colors.White };
        Title = "Patients";
        BackgroundColor = Theme.Page;

        var list = new CollectionView
        {
            ItemsSource = items,
            SelectionMode = SelectionMode.Single,
            Margin = new Thickness(12, 8),
            EmptyView = new Label { Text = "Search for a patient.", TextColor = Theme.Muted, HorizontalOptions = LayoutOptions.Center, Margin = 40 },
            ItemTemplate = new DataTemplate(() =>
            {
                var titleLabel = new Label { FontAttributes = FontAttributes.Bold, TextColor = Theme.Primary };
                titleLabel.SetBinding(Label.TextProperty, nameof(Services.PatientListItem.Title));
                var subtitleLabel = Ui.Muted("", 12);
                subtitleLabel.SetBinding(Label.TextProperty, nameof(Services.PatientListItem.Subtitle));
                var rightLabel = Ui.Muted("", 12);
                rightLabel.SetBinding(Label.TextProperty, nameof(Services.PatientListItem.Right));

                return Ui.Card(Ui.Row(new VerticalStackLayout
                {
                    Children = { titleLabel, subtitleLabel }
                }, rightLabel));
            })
        };
        list.SelectionChanged += async (_, e) =>
        {
            if (e.CurrentSelection.FirstOrDefault() is not Services.PatientListItem p) return;
            // Clearing the selection lets the same patient be chosen again; the event this raises
            // carries no item and returns early.
            list.SelectedItem = null;
            await Navigation.PushAsync(new OrdersPage(p.Name, OrdersMode.Patient, false, false, p.Id));
        };

        search.SearchButtonPressed += async (_, _) => await LoadAsync();
        Content = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            Children = { search, list }
        };
        // Only the list needs a row set, since the search bar stays in the default row 0.
        Grid.SetRow(list, 1);
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Runs a search with an empty query, so the list shows whatever the server returns for
        // that before the user types anything.
        if (items.Count == 0) await LoadAsync();
    }

    /// <summary>
    /// Each call replaces the whole list with the server's answer, with no paging. On error the old
    /// list stays and the exception goes to Ui.Error.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            var r = await App.Api.GetAsync<List<Services.PatientListItem>>($"api/mobile/patients?q={Uri.EscapeDataString(search.Text ?? "")}");
            items.Clear();
            foreach (var p in r) items.Add(p);
        }
        catch (Exception ex) { await Ui.Error(this, ex); }
    }
}
