/*
 * One test a job of ../shared/jobs.md (1 to 11): the app's own pages driven through the platform
 * stand-in against the lab server stand-in, asserting what the user sees.
 */
using Microsoft.AspNetCore.Builder;
using Xunit;
using static BriraRo.Mobile.Tests.TestApp;

namespace BriraRo.Mobile.Tests;

/// <summary>
/// Runs each user job end to end by driving a fresh TestApp with text commands such as "tap",
/// "type", "search", "select", "more", "back" and "refresh", then asserting on the printed screens
/// and alerts. Most tests sign in against the shared lab server at LabUrl and rely on its seed data
/// for the counts and amounts. Tests that need the server to fail start their own instance with
/// StartLab and stop it later. Rows and Screen pick the numbered rows and the newest screen out of
/// the combined output.
/// </summary>
public class JobTests
{
    /// <summary>
    /// Text the tests take as proof that the sign-in screen is showing.
    /// </summary>
    private const string LoginMark = "Harbor Diagnostics";

    [Fact]
    public void Job01_FirstStartOpensServerSetup()
    {
        using var app = new TestApp();
        var screen = app.Start();
        Assert.StartsWith("=== Lab server ===", screen);
        // The newline right after the prompt shows that the field is empty, since a fresh data
        // folder holds no saved server.
        Assert.Contains("[1] Lab code, e.g. citylab: \n", screen);
    }

    [Fact]
    public async Task Job02_LaterStartRestoresSessionOrFallsBackToLogin()
    {
        // Port 0 lets the OS choose a free port, and the returned url carries the real port, so a
        // later StartLab(url) binds the same address again.
        var (server, url) = StartLab("http://127.0.0.1:0");
        using var app = SignedIn("Patient", "9811111111", "1111", url);
        // Restart builds a new AppHost on the same data folder, so the saved session takes the
        // patient straight to the report list.
        Assert.Contains("=== My reports ===", app.Restart());

        await server.StopAsync();
        // The new server instance on the same address does not take the earlier session, so the
        // app falls back to sign-in and keeps the saved address.
        var (restarted, _) = StartLab(url);
        var screen = app.Restart();
        Assert.Contains(LoginMark, screen);
        Assert.Contains(url, screen);
        await restarted.StopAsync();
    }

    [Fact]
    public void Job03_ServerByCodeOrAddressAndItsErrors()
    {
        using var app = new TestApp();
        app.Start();
        Assert.Contains("Enter a lab code or a web address.", app.Do("tap Save"));
        // Three distinct errors: an unknown lab code, a port with nothing listening, and a live
        // server whose path answers 404.
        Assert.Contains("No lab with that code.", app.Connect("nolab"));
        Assert.Contains("Cannot reach that address.", app.Connect("http://127.0.0.1:1/"));
        Assert.Contains("Server answered 404 – is this the briraRo address?", app.Connect(LabUrl + "nothing/"));
        // The code is typed in mixed case and still resolves to LabUrl.
        var screen = app.Connect("CityLab");
        Assert.Contains(LoginMark, screen);
        Assert.Contains(LabUrl, screen);
    }

    [Fact]
    public void Job04_ChangeServerFromLoginAndComeBack()
    {
        using var app = new TestApp();
        app.Start();
        app.Connect(LabUrl);
        var setup = app.Do("tap Change server");
        Assert.StartsWith("=== Lab server ===", setup);
        // The setup screen opens prefilled with the address in use.
        Assert.Contains("[1] Lab code, e.g. citylab: " + LabUrl, setup);
        // Same server under another host name, so the address differs and the login screen must
        // show the new one.
        var other = LabUrl.Replace("127.0.0.1", "localhost");
        var login = app.Connect(other);
        Assert.Contains(LoginMark, login);
        Assert.Contains(other, login);
    }

    [Fact]
    public void Job05_SignInForEachKindAndItsErrors()
    {
        using var app = new TestApp();
        app.Start();
        app.Connect(LabUrl);
        // With both fields empty, the alert comes before any request is sent.
        Assert.Contains("ALERT: Sign in — Please fill in both fields. [OK]", app.Do("tap Sign in"));
        Assert.Contains("ALERT: Something went wrong — Wrong report PIN. [OK]", app.SignIn("Patient", "1001", "9999"));
        // The PIN is accepted with spaces around it.
        Assert.Contains("=== My reports ===", app.SignIn("Patient", "1001", " 1111 "));
        app.Do("tap Sign out");
        // Seed data has app access turned off for this doctor.
        Assert.Contains("App access is not enabled", app.SignIn("Doctor", "9800000003", "3333"));
        var doctor = app.SignIn("Doctor", "9800000001", "4321");
        Assert.Contains("=== My patients' reports ===", doctor);
        Assert.Contains("[search]", doctor);
        app.Do("tap Sign out");
        Assert.Contains("Wrong user name or password.", app.SignIn("Lab staff", "reception", "nope"));
        Assert.Contains("Hello Rita Fernandes", app.SignIn("Lab staff", "reception", "desk2024"));
    }

    [Fact]
    public void Job06_StaffDashboardFiguresAndTiles()
    {
        using var app = SignedIn("Lab staff", "reception", "desk2024");
        // "Billed today" and "Collected today" lack the "(tap)" mark and print their value on the
        // next line, so they open nothing.
        var screen = app.Do("refresh");
        Assert.Contains("(tap) Orders today | 3\n", screen);
        Assert.Contains("Billed today\n1,300.00\n", screen);
        Assert.Contains("Collected today\n790.00\n", screen);
        Assert.Contains("(tap) Pending results | 14\n", screen);
        Assert.Contains("(tap) Awaiting approval | 7\n", screen);
        Assert.Contains("(tap) Outstanding dues | 11,750.00\n", screen);
        // Each tappable tile opens a list whose row count matches its figure: 3 orders and 7
        // awaiting approval.
        Assert.Equal(3, Rows(app.Do("tap Orders today")).Count);
        app.Do("back");
        Assert.Equal(7, Rows(app.Do("tap Awaiting approval")).Count);
        app.Do("back");
        // Screen drops the earlier output, so StartsWith checks the title of the screen just
        // opened.
        Assert.StartsWith("=== Pending ===", Screen(app.Do("tap Pending / awaiting approval")));
    }

    [Fact]
    public async Task Job07_OrderListsSearchPagingAndRefresh()
    {
        using var app = SignedIn("Lab staff", "reception", "desk2024");
        var all = app.Do("tap Orders & results");
        // The first page holds 30 rows, with the newest order, #5040, on top.
        Assert.Equal(30, Rows(all).Count);
        Assert.StartsWith("1. #5040  ·  Arjun Nair", Rows(all)[0]);
        // "more" appends the next page, which brings 10 rows for a total of 40. A refresh then
        // goes back to the first 30.
        Assert.Equal(40, Rows(app.Do("more")).Count);
        Assert.Equal(30, Rows(app.Do("refresh")).Count);
        var found = Rows(app.Do("search Sara"));
        Assert.Equal(7, found.Count);
        Assert.All(found, r => Assert.Contains("Sara Khan", r));
        // A search by order number finds exactly one row.
        Assert.Single(Rows(app.Do("search 5033")));
        app.Do("back");
        // Both commands run in order. Rows reads only the last screen, so the rows come from the
        // search.
        var pending = Rows(app.Do("tap Pending results", "search Arjun"));
        Assert.All(pending, r => Assert.Contains("Arjun Nair", r));
        Assert.Equal(6, pending.Count);
        app.Do("back");
        var dues = Rows(app.Do("tap Outstanding dues"));
        Assert.Equal(25, dues.Count);
        Assert.All(dues, r => Assert.Contains("| Due ", r));

        // The doctor sees only their own patients' orders: 30 on the first page and 32 in all.
        using var doctor = SignedIn("Doctor", "9800000001", "4321");
        Assert.Equal(30, Rows(doctor.Do("refresh")).Count);
        Assert.Equal(32, Rows(doctor.Do("more")).Count);
        Assert.All(Rows(doctor.Do("search Ravi")), r => Assert.Contains("Ravi Kumar", r));

        // A refresh that can't reach the server keeps the list and its paging: no page comes twice.
        await using var server = LabServer.LabServerApp.Create(["--urls", "http://127.0.0.1:0"]);
        var down = false;
        // While down is set, every request has its connection aborted, so the server looks
        // unreachable without being stopped.
        server.Use((ctx, next) => { if (!down) return next(ctx); ctx.Abort(); return Task.CompletedTask; });
        await server.StartAsync();
        using var again = SignedIn("Lab staff", "reception", "desk2024", server.Urls.First() + "/");
        again.Do("tap Orders & results", "more");
        down = true;
        Assert.Contains("ALERT: Something went wrong", again.Do("refresh"));
        down = false;
        // After the failed refresh the list still ends at 40 rows. "more" therefore fetches
        // nothing already shown, and the count stays 40 instead of growing to 70.
        Assert.Equal(40, Rows(again.Do("more")).Count);
    }

    [Fact]
    public void Job08_PatientsSearchThenTheirOrders()
    {
        using var app = SignedIn("Lab staff", "reception", "desk2024");
        Assert.Equal(6, Rows(app.Do("tap Patients")).Count);
        // The lowercase search "khan" matches "Sara Khan".
        var found = Rows(app.Do("search khan"));
        Assert.Equal("1. Sara Khan | ID 1001  ·  34Y / F  ·  9811111111 | 7 visits", Assert.Single(found));
        var orders = app.Do("select 1");
        Assert.StartsWith("=== Sara Khan ===", orders);
        // Seven orders, matching the "7 visits" on the row.
        Assert.Equal(7, Rows(orders).Count);
    }

    [Fact]
    public void Job09_OrderDetailResultsTestsAndBilling()
    {
        using var app = SignedIn("Lab staff", "reception", "desk2024");
        // The search narrows the list to one row, so "select 1" opens order #5035.
        app.Do("tap Orders & results", "search 5035");
        var detail = app.Do("select 1");
        Assert.StartsWith("=== #5035 ===", detail);
        Assert.Contains("Fatima Ali | Patient ID 1005  ·  67Y / F  ·  9855555555 | Order #5035", detail);
        Assert.Contains("<View report>", detail);
        // Results are grouped by department and then by panel. An H or L flag follows the unit
        // when the value is outside the reference range.
        Assert.Contains("Results\nBIOCHEMISTRY\nDiabetes\nFasting glucose | 131 mg/dL H | Ref: 70-100\n"
            + "ENDOCRINOLOGY\nThyroid\nTSH | 2.1 uIU/mL | Ref: 0.4-4.0\n"
            + "HAEMATOLOGY\nComplete blood count\nHaemoglobin | 10.8 g/dL L | Ref: 12-16\n", detail);
        // Balance is net minus paid: 600.00 − 100.00 = 500.00.
        Assert.Contains("Billing\nGross | 600.00\nNet | 600.00\nPaid | 100.00\nBalance due | 500.00\n", detail);
        Assert.Contains("·  UPI  ·  100.00", app.Do("refresh"));
        app.Do("back", "search 5033");
        var open = app.Do("select 1");
        // An order without an approved report offers a draft, lists its tests, and shows its
        // discount as a negative amount.
        Assert.Contains("<View draft>", open);
        Assert.Contains("Tests\n• Triglycerides\n", open);
        Assert.Contains("Discount | -50.00", open);
        app.Do("back", "search 5040");
        // A remark is printed after the reference range.
        Assert.Contains("TSH | 5.6 uIU/mL H | Ref: 0.4-4.0   Repeat advised\n", app.Do("select 1"));

        using var patient = SignedIn("Patient", "1003", "3333");
        var mine = patient.Do("select 1");
        // Patient 1003's report is not approved, so the detail hides results, billing and any view
        // button.
        Assert.Contains("Your results will show here once the lab approves the report.", mine);
        Assert.DoesNotContain("Results", mine);
        Assert.DoesNotContain("Billing", mine);
        Assert.DoesNotContain("<View", mine);
    }

    [Fact]
    public void Job10_ReportIsDownloadedThenOpenedOrShared()
    {
        using var app = SignedIn("Patient", "1001", "1111");
        app.Do("select 1");
        var file = Path.Combine(app.CacheFolder, "report-5037.pdf");
        Assert.Contains($"OPEN: Report #5037 · {file} · application/pdf · ", app.Do("tap View report"));
        // Sharing hands over the same cached file.
        Assert.Contains($"SHARE: Lab report #5037 · {file} · application/pdf · ", app.Do("tap Share"));
        var pdf = File.ReadAllText(file);
        Assert.StartsWith("%PDF-", pdf);
        // Text in a PDF is written inside parentheses as literal strings, which is why the
        // expected text starts with "(".
        Assert.Contains("(Order #5037", pdf);
        Assert.Contains("(Patient: Sara Khan", pdf);
    }

    [Fact]
    public async Task Job11_SignOutAndSessionEndedOnTheServer()
    {
        using (var app = SignedIn("Lab staff", "reception", "desk2024"))
        {
            Assert.Contains(LoginMark, app.Do("tap Sign out"));
            // After sign-out nothing is left to restore, so a restart stays on sign-in.
            Assert.Contains(LoginMark, app.Restart());
        }

        var (server, url) = StartLab("http://127.0.0.1:0");
        using var ended = SignedIn("Lab staff", "reception", "desk2024", url);
        await server.StopAsync();
        var (restarted, _) = StartLab(url);
        var screen = ended.Do("refresh");
        // A server restarted on the same address no longer knows the session. The next call
        // therefore ends it in the app and returns to sign-in.
        Assert.Contains("ALERT: Signed out — Your session has ended. Please sign in again. [OK]", screen);
        Assert.Contains(LoginMark, Screen(screen));
        await restarted.StopAsync();
    }
}
