/*
 * Shows one lab order. It fetches the order once by id, then builds the whole screen from that
 * single response: a header with the patient and a status pill, an optional message, report
 * buttons, results grouped by section and panel, pending tests, and billing for staff. Render
 * rebuilds everything from scratch each time, so pulling to refresh replaces the content. The
 * loaded order is kept in a field so the report buttons can download its PDF later.
 */
using BriraRo.Mobile.Services;

namespace BriraRo.Mobile.Pages;

/// <summary>Order / report detail: info, status, results grouped by panel, billing, and the report download.</summary>
public class OrderDetailPage : ContentPage
{
    /// <summary>
    /// Order id placed in the request URL; the page never changes it.
    /// </summary>
    private readonly int id;
    private readonly VerticalStackLayout body = new() { Padding = 14, Spacing = 0 };
    /// <summary>
    /// Stays null until the first successful load; OnAppearing uses this to decide whether to
    /// fetch, and OpenReportAsync uses it to find the report.
    /// </summary>
    private OrderDetail? order;

    public OrderDetailPage(int id)
    {
        this.id = id;
        Title = "Report";
        BackgroundColor = Theme.Page;

        var refresh = new RefreshView { Content = new ScrollView { Content = body }, RefreshColor = Theme.Primary };
        // LoadAsync catches its own exceptions, so the spinner is cleared even when a refresh
        // fails.
        refresh.Command = new Command(async () => { await LoadAsync(); refresh.IsRefreshing = false; });
        Content = refresh;

        // Placeholder spinner that stays until Render clears the body.
        body.Add(new ActivityIndicator { IsRunning = true, Color = Theme.Primary, Margin = 40 });
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Loads only on the first appearance, so coming back from another page does not fetch
        // again; pull-to-refresh does.
        if (order == null) await LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            // If the call throws, both the field and the screen keep what they had before, either
            // the earlier order or the spinner.
            order = await App.Api.GetAsync<OrderDetail>($"api/mobile/orders/{id}");
            Render(order);
        }
        catch (Exception ex) { await Ui.Error(this, ex); }
    }

    private void Render(OrderDetail o)
    {
        Title = $"#{o.OrderNo}";
        bool staff = App.Api.Kind == "staff";
        // Clearing first makes a refresh replace the content instead of adding to it.
        body.Children.Clear();

        // Header: patient + status pill
        var statusPill = new Label
        {
            Text = o.Status,
            FontSize = 12, FontAttributes = FontAttributes.Bold,
            BackgroundColor = o.ReportReady ? Theme.Accent : Theme.Warning,
            TextColor = o.ReportReady ? Theme.Primary : Colors.White,
            Padding = new Thickness(10, 4),
            HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Start,
        };
        var head = new VerticalStackLayout { Spacing = 3 };
        head.Add(new Label { Text = o.Patient, FontSize = 19, FontAttributes = FontAttributes.Bold, TextColor = Theme.Primary });
        // The phone segment, including its separator, is left out when there is no phone number.
        head.Add(Ui.Muted($"Patient ID {o.PatientNo}  ·  {o.AgeSex}" + (string.IsNullOrEmpty(o.Phone) ? "" : "  ·  " + o.Phone), 12));
        head.Add(Ui.Muted($"Order #{o.OrderNo}  ·  {o.OrderedAt:dd MMM yyyy, hh:mm tt}", 12));
        if (!string.IsNullOrWhiteSpace(o.Doctor)) head.Add(Ui.Muted("Referred by Dr " + o.Doctor, 12));
        if (o.ApprovedAt is { } ap) head.Add(Ui.Muted($"Approved {ap:dd MMM yyyy, hh:mm tt}", 12));
        if (o.FromEasyLab && staff) head.Add(Ui.Muted("Synced from legacy software", 12));
        body.Add(Ui.Card(Ui.Row(head, statusPill)));

        if (!string.IsNullOrEmpty(o.Message))
            body.Add(Ui.Card(Ui.Text(o.Message, 14, Theme.Primary)));

        // Report actions
        if (o.ReportReady || staff)
        {
            // Patients get these buttons only once the report is ready; staff always get them,
            // labelled "View draft" before then.
            var actions = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 10, Margin = new Thickness(0, 0, 0, 10) };
            actions.Add(Ui.Primary(o.ReportReady ? "View report" : "View draft", async () => await OpenReportAsync(false)), 0);
            actions.Add(Ui.Accent("Share", async () => await OpenReportAsync(true)), 1);
            body.Add(actions);
        }

        // Results grouped by panel
        if (o.Results.Count > 0)
        {
            var stack = new VerticalStackLayout { Spacing = 0 };
            // Grouping compares each row with the previous one, so rows must arrive ordered by
            // section and panel. For example, rows in sections A, A, B with panels P, P, P give
            // header A, label P, two rows, then header B and P again, because a new section resets
            // panel. A blank section does not end the current one.
            string? section = null, panel = null;
            foreach (var r in o.Results)
            {
                if (!string.IsNullOrWhiteSpace(r.Section) && r.Section != section)
                {
                    section = r.Section; panel = null;
                    stack.Add(new Label { Text = r.Section.ToUpperInvariant(), FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = Theme.Blue, Margin = new Thickness(0, 10, 0, 4) });
                }
                if (r.Panel != panel)
                {
                    panel = r.Panel;
                    // A null panel still updates the tracker but adds no label, so those rows sit
                    // directly under the section.
                    if (panel != null) stack.Add(new Label { Text = panel, FontAttributes = FontAttributes.Bold, TextColor = Theme.Primary, Margin = new Thickness(0, 6, 0, 2) });
                }
                stack.Add(ResultRow(r));
            }
            body.Add(Ui.Card(new VerticalStackLayout { Children = { Ui.H2("Results"), stack } }));
        }

        // Tests not finished yet
        if (o.Tests.Count > 0)
        {
            var t = new VerticalStackLayout { Spacing = 4 };
            t.Add(Ui.H2("Tests"));
            foreach (var x in o.Tests) t.Add(Ui.Text("• " + x, 14));
            body.Add(Ui.Card(t));
        }

        // Billing — staff only; patients don't see cost
        if (staff)
        {
            var bill = new VerticalStackLayout { Spacing = 4 };
            bill.Add(Ui.H2("Billing"));
            bill.Add(Ui.Row(Ui.Text("Gross", 14), Ui.Text(Ui.Money(o.Gross), 14)));
            // The discount line appears only when the discount is positive.
            if (o.Discount > 0) bill.Add(Ui.Row(Ui.Text("Discount", 14), Ui.Text("-" + Ui.Money(o.Discount), 14)));
            bill.Add(Ui.Row(new Label { Text = "Net", FontAttributes = FontAttributes.Bold }, new Label { Text = Ui.Money(o.Net), FontAttributes = FontAttributes.Bold }));
            bill.Add(Ui.Row(Ui.Text("Paid", 14), Ui.Text(Ui.Money(o.Paid), 14, Theme.Accent)));
            bill.Add(Ui.Row(Ui.Text("Balance due", 14), Ui.Text(Ui.Money(o.Due), 14, o.Due > 0 ? Theme.Danger : Theme.Muted)));
            foreach (var p in o.Payments)
                bill.Add(Ui.Muted($"{p.At:dd MMM, hh:mm tt}  ·  {p.Method}  ·  {(p.Refund ? "-" : "")}{Ui.Money(p.Amount)}", 12));
            body.Add(Ui.Card(bill));
        }
    }

    private static View ResultRow(ResultLine r)
    {
        // An empty flag means the value shows in black with normal weight.
        bool flagged = r.Flag.Length > 0;
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(new GridLength(1.4, GridUnitType.Star)), new ColumnDefinition(GridLength.Star) },
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Auto) },
            ColumnSpacing = 8, Padding = new Thickness(0, 5),
        };
        grid.Add(Ui.Text(r.Test, 14), 0, 0);
        // Trim removes the spaces left by an empty unit or flag. For example, value "5.2" with no
        // unit and no flag builds "5.2  " and shows "5.2".
        grid.Add(new Label { Text = $"{r.Value} {r.Unit} {(flagged ? r.Flag : "")}".Trim(), FontSize = 14, FontAttributes = flagged ? FontAttributes.Bold : FontAttributes.None, TextColor = flagged ? Theme.Danger : Colors.Black, HorizontalTextAlignment = TextAlignment.End }, 1, 0);
        // Multi-line references are flattened, so "M: 13-17\nF: 12-15" with comment "Repeat"
        // becomes "Ref: M: 13-17; F: 12-15   Repeat". Blank parts are dropped.
        var sub = string.Join("   ", new[] { string.IsNullOrWhiteSpace(r.Reference) ? null : "Ref: " + r.Reference.Replace("\n", "; "), r.Comment }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // The second row appears only when there is text for it, and it spans both columns under
        // the test and the value.
        if (sub.Length > 0) { var m = Ui.Muted(sub, 11); grid.Add(m, 0, 1); Grid.SetColumnSpan(m, 2); }

        var wrap = new VerticalStackLayout();
        wrap.Children.Add(grid);
        wrap.Children.Add(new BoxView { HeightRequest = 1, Color = Color.FromArgb("#EEF0F4"), Margin = new Thickness(0, 4, 0, 0) });
        return wrap;
    }

    private async Task OpenReportAsync(bool share)
    {
        // Returns quietly when no order is loaded yet.
        if (order == null) return;
        try
        {
            // Both buttons download the same PDF; share only chooses between the system share
            // sheet and opening the file in a viewer.
            var file = await App.Api.DownloadReportAsync(order.Id, order.OrderNo);
            if (share)
                await Share.Default.RequestAsync(new ShareFileRequest { Title = $"Lab report #{order.OrderNo}", File = new ShareFile(file, "application/pdf") });
            else
                await Launcher.Default.OpenAsync(new OpenFileRequest($"Report #{order.OrderNo}", new ReadOnlyFile(file, "application/pdf")));
        }
        catch (Exception ex) { await Ui.Error(this, ex); }
    }
}
