/*
 * The rules and error paths that the jobs rest on and that the job tests don't pass through.
 */
using System.Net;
using BriraRo.Mobile.Services;
using Xunit;
using static BriraRo.Mobile.Tests.TestApp;

namespace BriraRo.Mobile.Tests;

/// <summary>
/// Checks the rules under the jobs: ApiClient.Normalize, how API failures become ApiException or an
/// "Unexpected error" alert, dues arriving as one unpaged list, and the text and colour that the
/// list-row records derive from their fields. Some tests call App.Api or the records directly,
/// while others drive screens as the job tests do.
/// </summary>
public class RuleTests
{
    [Fact]
    public void NormalizeAddsSchemeAndTrailingSlash()
    {
        // Blank input normalizes to an empty string.
        Assert.Equal("", ApiClient.Normalize("  "));
        // The input is trimmed, https is assumed when no scheme is given, and a trailing slash is
        // added.
        Assert.Equal("https://lab.example/", ApiClient.Normalize(" lab.example "));
        // An explicit scheme, port and path are kept as they are, and only the slash is appended.
        Assert.Equal("http://lab.local:8080/base/", ApiClient.Normalize("http://lab.local:8080/base"));
    }

    [Fact]
    public async Task ErrorAnswersBecomeApiExceptionWithTheServersMessage()
    {
        using var app = SignedIn("Patient", "1001", "1111");
        // A patient's session calling a staff-only endpoint gets 403, and the exception carries
        // the server's own message.
        var forbidden = await Assert.ThrowsAsync<ApiException>(() => App.Api.GetAsync<Dashboard>("api/mobile/dashboard"));
        Assert.Equal(HttpStatusCode.Forbidden, forbidden.Status);
        Assert.Equal("Only lab staff can see this.", forbidden.Message);
        var missing = await Assert.ThrowsAsync<ApiException>(() => App.Api.GetAsync<Dashboard>("api/mobile/nothing"));
        // Here the message falls back to the status code.
        Assert.Equal("Server answered 404", missing.Message);
    }

    [Fact]
    public async Task AnErrorThatIsNoApiAnswerIsToldAsUnexpected()
    {
        var (server, url) = StartLab("http://127.0.0.1:0");
        using (var app = SignedIn("Lab staff", "reception", "desk2024", url))
        {
            await server.StopAsync();
            // With the server stopped, the failure is not an API answer. The alert reads
            // "Unexpected error", and the dashboard stays on screen.
            var screen = app.Do("refresh");
            Assert.Contains("ALERT: Something went wrong — Unexpected error: ", screen);
            Assert.StartsWith("=== Dashboard ===", Screen(screen));
            server = StartLab(url).Server; // so that the sign-out at the end goes through
        }
        await server.StopAsync();
    }

    [Fact]
    public void DuesComeAsOneListSoScrollingFetchesNoMore()
    {
        using var app = SignedIn("Lab staff", "reception", "desk2024");
        Assert.Equal(25, Rows(app.Do("tap Outstanding dues")).Count);
        // "more" leaves the count at 25, so no second page is fetched.
        Assert.Equal(25, Rows(app.Do("more")).Count);
    }

    [Fact]
    public void OrderRowsShowDoctorDueAndStatusColour()
    {
        // A blank doctor, zero due and a cancelled status give no "Dr" part, an empty due text and
        // gray.
        var row = new OrderListItem(1, 7, new DateTime(2026, 1, 2, 15, 4, 0), "Ann", 9, "30Y / F", " ", 100, 0, "Cancelled", false, false);
        Assert.DoesNotContain("Dr", row.Subtitle);
        Assert.Equal("", row.DueText);
        Assert.Equal(Microsoft.Maui.Graphics.Colors.Gray, row.StatusColor);
        var due = row with { Doctor = "Rao", Due = 12.5m, Status = "Registered" };
        Assert.EndsWith("  ·  30Y / F  ·  Dr Rao", due.Subtitle);
        // DueText formats with N2 in the current culture, for example 12.50.
        Assert.Equal($"Due {12.5m:N2}", due.DueText);
        Assert.Equal(Theme.Warning, due.StatusColor);
        // ReportReady outranks the Cancelled status and gives the accent colour.
        Assert.Equal(Theme.Accent, (row with { ReportReady = true }).StatusColor);
    }

    [Fact]
    public void PatientRowsKeepSeparatorsAndCountVisits()
    {
        var patient = new PatientListItem(1, 1001, null, null, "98", 1, null);
        Assert.Equal("", patient.Title);
        // Null fields keep their separators, leaving an empty slot between them.
        Assert.Equal("ID 1001  ·    ·  98", patient.Subtitle);
        Assert.Equal("1 visit", patient.Right);
        // One visit is singular, and zero is plural.
        Assert.Equal("0 visits", (patient with { Visits = 0 }).Right);
    }
}
