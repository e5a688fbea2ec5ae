/*
 * Lets the user choose which lab server the app talks to and checks it before saving. SaveAsync
 * first turns a bare lab code into a server address through the platform's lab lookup. It then
 * normalises the address and probes its api/mobile/me endpoint, and only a 200 or 401 answer
 * stores it as App.Api.ServerUrl. On first run the app root becomes the login page; otherwise the
 * page pops back.
 */
using System.Net.Http.Json;
using BriraRo.Mobile.Services;

namespace BriraRo.Mobile.Pages;

/// <summary>Pick the lab, by its lab code or the full address of its server.</summary>
public class ServerPage : ContentPage
{
    public static readonly string PlatformUrl = Environment.GetEnvironmentVariable("LAB_PLATFORM_URL") ?? "https://briraro.example/";

    private readonly Entry url = Ui.Field("Lab code, e.g. citylab", Keyboard.Url);
    private readonly Label status = Ui.Muted("", 12);
    /// <summary>
    /// Decides whether a successful save replaces the app root with the login page or pops this
    /// page.
    /// </summary>
    private readonly bool firstRun;

    public ServerPage(bool firstRun)
    {
        this.firstRun = firstRun;
        Title = "Lab server";
        BackgroundColor = Theme.Page;
        // Prefills the current server address so it can be edited rather than retyped.
        url.Text = App.Api.ServerUrl;

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = 20, Spacing = 14,
                Children =
                {
                    Ui.H1("Connect to your lab"),
                    Ui.Muted("Enter your lab code (ask your lab), or the full address of its briraRo server.", 12),
                    url,
                    status,
                    Ui.Primary("Save & continue", SaveAsync)
                }
            }
        };
    }

    /// <summary>
    /// Every failure path writes a message to status and returns without saving anything.
    /// </summary>
    private async Task SaveAsync()
    {
        var entered = (url.Text ?? "").Trim();
        status.Text = "Checking…";

        // Just a lab code (no dot, colon or slash) → ask the platform where that lab lives.
        if (entered.Length > 0 && !entered.Contains('.') && !entered.Contains(':') && !entered.Contains('/'))
        {
            try
            {
                using var look = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                var resp = await look.GetAsync(PlatformUrl + "api/labs/" + Uri.EscapeDataString(entered.ToLowerInvariant()));
                // A 404 means the code is unknown. Any other error status throws in
                // EnsureSuccessStatusCode and lands in the catch below.
                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound) { status.Text = "No lab with that code. Check the spelling with your lab."; return; }
                resp.EnsureSuccessStatusCode();
                var lab = await resp.Content.ReadFromJsonAsync<LabLookup>();
                if (lab?.Url == null) { status.Text = "Could not find that lab."; return; }
                // From here on, the looked-up address is handled exactly as if the user had typed
                // it.
                entered = lab.Url;
                status.Text = "Found " + lab.Name + ". Connecting…";
            }
            catch { status.Text = "Cannot reach briraRo. Check your internet connection."; return; }
        }

        // The normalised value is used as the base for appending api/mobile/me and is later saved,
        // so it must parse as an absolute URI before any request is made.
        var normalised = ApiClient.Normalize(entered);
        if (!Uri.TryCreate(normalised, UriKind.Absolute, out _))
        {
            status.Text = "Enter a lab code or a web address.";
            return;
        }

        // A server's /api/mobile/me answers 200 or 401. Anything else
        // — a 404 page, a host that doesn't run briraRo, a TLS error — is not one.
        try
        {
            using var probe = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            var resp = await probe.GetAsync(normalised + "api/mobile/me");
            if (resp.StatusCode is not (System.Net.HttpStatusCode.OK or System.Net.HttpStatusCode.Unauthorized))
            {
                status.Text = $"Server answered {(int)resp.StatusCode} – is this the briraRo address?";
                return;
            }
        }
        catch
        {
            status.Text = "Cannot reach that address. Check Wi-Fi / internet and the address.";
            return;
        }

        App.Api.ServerUrl = normalised;
        if (firstRun)
            App.SetRoot(new LoginPage());
        else
            await Navigation.PopAsync();
    }
}

/// <summary>
/// Shape of the lab lookup's JSON reply; only Name and Url are read.
/// </summary>
internal record LabLookup(string Code, string Name, string Url);
