/*
 * Shared UI factories: white rounded cards, headings and text labels, three button styles built on
 * one helper, entry fields, a two-column row and money formatting. Error is the common alert path
 * for failed calls, and it signs the user out when a session has expired.
 */
using BriraRo.Mobile.Services;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;

namespace BriraRo.Mobile.Pages;

/// <summary>Small helpers: themed cards, buttons and a shared error presenter.</summary>
public static class Ui
{
    /// <summary>
    /// The bottom margin of 10 spaces stacked cards. Callers that place cards in a grid set Margin
    /// to 0.
    /// </summary>
    public static Border Card(View content, double padding = 14)
    {
        return new Border
        {
            Content = content, Padding = padding,
            BackgroundColor = Colors.White,
            Stroke = Color.FromArgb("#E5E7EB"),
            StrokeShape = new RoundRectangle { CornerRadius = 12 },
            Margin = new Thickness(0, 0, 0, 10)
        };
    }

    public static Label H1(string text) => new() { Text = text, FontSize = 22, FontAttributes = FontAttributes.Bold, TextColor = Theme.Primary };
    public static Label H2(string text) => new() { Text = text, FontSize = 16, FontAttributes = FontAttributes.Bold, TextColor = Theme.Primary, Margin = new Thickness(0, 6, 0, 4) };
    /// <summary>
    /// A null colour falls back to black.
    /// </summary>
    public static Label Text(string text, double size = 14, Color color = null) => new() { Text = text, FontSize = size, TextColor = color ?? Colors.Black };
    public static Label Muted(string text, double size = 12) => new() { Text = text, FontSize = size, TextColor = Theme.Muted };

    public static Button Primary(string text, Func<Task> onClick) => MakeButton(text, Theme.Primary, Colors.White, onClick);
    /// <summary>
    /// Uses the accent as the background and the primary colour as the text.
    /// </summary>
    public static Button Accent(string text, Func<Task> onClick) => MakeButton(text, Theme.Accent, Theme.Primary, onClick);
    public static Button Outline(string text, Func<Task> onClick)
    {
        var b = MakeButton(text, Colors.White, Theme.Primary, onClick);
        b.BorderColor = Theme.Primary;
        b.BorderWidth = 1;
        return b;
    }

    private static Button MakeButton(string text, Color bg, Color fg, Func<Task> onClick)
    {
        var b = new Button { Text = text, BackgroundColor = bg, TextColor = fg, CornerRadius = 10, HeightRequest = 48, FontAttributes = FontAttributes.Bold };
        // The button is disabled while onClick runs, which blocks repeat taps. The finally block
        // re-enables it even if the action throws. The exception is not caught here.
        b.Clicked += async (_, _) => { b.IsEnabled = false; try { await onClick(); } finally { b.IsEnabled = true; } };
        return b;
    }

    /// <summary>
    /// A null keyboard becomes Keyboard.Default.
    /// </summary>
    public static Entry Field(string placeholder, Keyboard keyboard = null, bool password = false) => new()
    {
        Placeholder = placeholder, Keyboard = keyboard ?? Keyboard.Default, IsPassword = password, FontSize = 16,
        HeightRequest = 50, BackgroundColor = Colors.White,
        TextColor = Colors.Black, PlaceholderColor = Theme.Muted
    };

    public static async Task Error(Page page, Exception ex)
    {
        // An Unauthorized ApiException, when the Kind condition also holds, is treated as an ended
        // session rather than an ordinary error.
        if (ex is ApiException api && api.Status == System.Net.HttpStatusCode.Unauthorized && App.Api.Kind != "")
        {
            await page.DisplayAlertAsync("Signed out", "Your session has ended. Please sign in again.", "OK");
            await App.SignOutAsync();
            return;
        }
        // ApiException messages are shown as they are. Any other exception gets an "Unexpected
        // error" prefix.
        await page.DisplayAlertAsync("Something went wrong", ex is ApiException ? ex.Message : "Unexpected error: " + ex.Message, "OK");
    }

    /// <summary>
    /// The left view takes the remaining width (Star), and the right view is sized to its content.
    /// </summary>
    public static Grid Row(View left, View right)
    {
        var g = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        g.Add(left, 0, 0);
        g.Add(right, 1, 0);
        return g;
    }

    /// <summary>
    /// "N2" gives two decimals and group separators in the current culture. For example, 1234.5
    /// becomes "1,234.50" in en-US.
    /// </summary>
    public static string Money(decimal v) => v.ToString("N2");
}
