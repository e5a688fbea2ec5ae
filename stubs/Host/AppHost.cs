/*
 * Stand-in for the MAUI platform (screen, input and device services), so that the app can run on
 * this machine without a MAUI workload. It starts the app as a platform does
 * (MauiProgram.CreateMauiApp, the app's IApplication, CreateWindow), prints the page on top of the
 * window as text after each command, and turns typed commands into taps, typing, list selection,
 * scrolling, pull to refresh and Back. Alerts are printed and answered with their button.
 */
using System.Text;
using BriraRo.Mobile;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Dispatching;

namespace BriraRo.Host;

public class AppHost
{
    public const string Commands = "type N TEXT | tap TEXT | search TEXT | select N | more | refresh | back | quit";

    private static readonly HostLoop loop = new();
    private readonly StringBuilder output = new();
    private Window window = null!;

    /// <summary>Starts the app with its device data in dataFolder; returns the first screen.</summary>
    public string Start(string dataFolder)
    {
        loop.OnError = ex => Print("ERROR: " + ex.GetBaseException().Message);
        DispatcherProvider.SetCurrent(loop);
        PrintingLauncher.Install(dataFolder, Print);
        return Do(() =>
        {
            var mauiApp = MauiProgram.CreateMauiApp();
            var context = new HostMauiContext(mauiApp.Services, Alert);
            var app = mauiApp.Services.GetRequiredService<IApplication>();
            window = (Window)app.CreateWindow(new ActivationState(context));
            window.FlowDirection = FlowDirection.LeftToRight;
            var handler = new HostWindowHandler();
            handler.SetMauiContext(context);
            window.Handler = handler;
            // App.SetRoot puts a new NavigationPage in the window: it gets its handler too.
            window.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(Window.Page) && window.Page != null) HostViewHandler.Attach(window.Page, context);
            };
            HostViewHandler.Attach(window.Page!, context);
            ((IWindow)window).Created();
            ((IWindow)window).Activated();
        });
    }

    public Page CurrentPage => window.Page is NavigationPage nav ? nav.CurrentPage : window.Page!;

    /// <summary>Carries out one command line and returns what it printed, ending with the screen.</summary>
    public string Run(string line)
    {
        var parts = line.Trim().Split(' ', 2);
        var arg = parts.Length > 1 ? parts[1] : "";
        var views = Views(CurrentPage).ToList();
        switch (parts[0])
        {
            case "type":
                var typed = arg.Split(' ', 2);
                var entries = views.OfType<Entry>().ToList();
                if (!int.TryParse(typed[0], out var n) || n < 1 || n > entries.Count) return Fail("no entry " + typed[0]);
                return Do(() => entries[n - 1].Text = typed.Length > 1 ? typed[1] : "");
            case "tap":
                var tappables = Tappables(views).Concat(CurrentPage.ToolbarItems.Select(t =>
                    (Text: t.Text, Action: (Action?)((IMenuItemController)t).Activate))).ToList();
                var target = tappables.FirstOrDefault(t => t.Text.Equals(arg, StringComparison.OrdinalIgnoreCase));
                if (target.Action == null) target = tappables.FirstOrDefault(t => t.Text.Contains(arg, StringComparison.OrdinalIgnoreCase));
                return target.Action == null ? Fail("nothing to tap like " + arg) : Do(target.Action);
            case "search":
                if (views.OfType<SearchBar>().FirstOrDefault() is not { } bar) return Fail("no search bar");
                return Do(() => { bar.Text = arg; bar.OnSearchButtonPressed(); });
            case "select":
                var list = views.OfType<CollectionView>().FirstOrDefault();
                var items = list?.ItemsSource?.Cast<object>().ToList() ?? [];
                if (!int.TryParse(arg, out var i) || i < 1 || i > items.Count) return Fail("no item " + arg);
                return Do(() => list!.SelectedItem = items[i - 1]);
            case "more":
                if (views.OfType<CollectionView>().FirstOrDefault() is not { } scrolled) return Fail("no list");
                // The load-more event is raised on command, whatever the list's
                // RemainingItemsThreshold and however far it has scrolled. A device raises it only
                // when scrolling comes within that threshold of the end.
                return Do(scrolled.SendRemainingItemsThresholdReached);
            case "refresh":
                if (views.OfType<RefreshView>().FirstOrDefault() is not { } pull) return Fail("nothing to refresh");
                return Do(() => pull.IsRefreshing = true);
            case "back":
                if (window.Page is not NavigationPage stack || stack.Navigation.NavigationStack.Count < 2) return Fail("no page to go back to");
                return Do(async () => await stack.PopAsync());
            default:
                return Fail("commands: " + Commands);
        }
    }

    private string Fail(string message) => Do(() => Print("?? " + message));

    private string Do(Action action)
    {
        loop.Run(action);
        Screen();
        var text = output.ToString();
        output.Clear();
        return text;
    }

    private void Print(string line) => output.AppendLine(line);

    private Task<bool> Alert(Page page, AlertArguments alert)
    {
        // Every alert is answered at once, with no wait for input. The printed button is Accept
        // when the alert has one, otherwise Cancel, and the task gives true exactly when an Accept
        // button exists. On a device the task would wait for the user's choice.
        Print($"ALERT: {alert.Title} — {alert.Message} [{alert.Accept ?? alert.Cancel}]");
        return Task.FromResult(alert.Accept != null);
    }

    // ---- The screen -------------------------------------------------------------------------

    private static IEnumerable<Element> Children(Element e) => (e switch
    {
        CollectionView => [],
        Layout layout => layout.Children.OfType<Element>(),
        ContentPage page => [page.Content],
        ScrollView scroll => [scroll.Content],
        ContentView content => [content.Content],
        Border border => [border.Content],
        _ => Enumerable.Empty<Element?>(),
    }).OfType<Element>();

    /// <summary>A view and all it holds, in reading order; hidden views are left out.</summary>
    private static IEnumerable<Element> Views(Element e) =>
        e is VisualElement { IsVisible: false } ? [] : Children(e).SelectMany(Views).Prepend(e);

    private static IEnumerable<View> Items(CollectionView list)
    {
        foreach (var item in list.ItemsSource?.Cast<object>() ?? [])
        {
            var view = (View)((DataTemplate)list.ItemTemplate).CreateContent();
            view.BindingContext = item;
            yield return view;
        }
    }

    private static bool Tappable(Element e) =>
        e is View v && v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

    private static string Texts(Element e) =>
        string.Join(" | ", Views(e).Select(v => v switch { Label l => l.Text, Button b => b.Text, _ => null }).Where(t => !string.IsNullOrEmpty(t)));

    private static IEnumerable<(string Text, Action? Action)> Tappables(List<Element> views)
    {
        foreach (var v in views)
        {
            if (v is Button b) yield return (b.Text, b.SendClicked);
            else if (Tappable(v)) yield return (Texts(v), () => ((View)v).GestureRecognizers.OfType<TapGestureRecognizer>().First().Command?.Execute(null));
        }
    }

    private void Screen()
    {
        var page = CurrentPage;
        Print($"=== {page.Title} ===");
        foreach (var item in page.ToolbarItems) Print($"[toolbar] <{item.Text}>");
        int entry = 0;
        Draw(page, ref entry);
        Print("");
    }

    private void Draw(Element e, ref int entry)
    {
        if (e is VisualElement { IsVisible: false }) return;
        switch (e)
        {
            case Label l when !string.IsNullOrEmpty(l.Text):
                Print((Tappable(l) ? "(tap) " : "") + l.Text);
                return;
            case Button b:
                Print($"<{b.Text}>");
                return;
            case Entry en:
                Print($"[{++entry}] {en.Placeholder}: {(en.IsPassword && !string.IsNullOrEmpty(en.Text) ? "****" : en.Text)}");
                return;
            case SearchBar s:
                Print($"[search] {s.Placeholder}: {s.Text}");
                return;
            case ActivityIndicator { IsRunning: true }:
                Print("(loading…)");
                return;
            case RefreshView { IsRefreshing: true }:
                Print("(refreshing…)");
                break;
            case Border card when Tappable(card):
                Print("(tap) " + Texts(card));
                return;
            case Grid g when g.ColumnDefinitions.Count > 1 && !g.Children.Any(c => c is Border or Button):
                if (Texts(g) is { Length: > 0 } row) Print(row);
                return;
            case CollectionView list:
                var items = Items(list).ToList();
                if (items.Count == 0 && list.EmptyView is Element empty) Print(Texts(empty));
                for (int i = 0; i < items.Count; i++) Print($"{i + 1}. {Texts(items[i])}");
                return;
        }
        foreach (var child in Children(e)) Draw(child, ref entry);
    }
}
