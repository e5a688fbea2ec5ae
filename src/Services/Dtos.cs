/*
 * Immutable records carry dashboard totals, order-list rows, result lines and payment lines, and
 * the order row derives its own display text and status colour.
 */
namespace BriraRo.Mobile.Services;

public record Dashboard(int OrdersToday, decimal BilledToday, decimal CollectedToday, int PendingResults, int AwaitingApproval, decimal OutstandingDues);

public record OrderListItem(int Id, int OrderNo, DateTime OrderedAt, string Patient, int PatientNo, string AgeSex, string Doctor, decimal Net, decimal Due, string Status, bool ReportReady, bool FromEasyLab)
{
    public string Title => $"#{OrderNo}  ·  {Patient}";
    /// <summary>
    /// The doctor segment is appended only when Doctor has non-whitespace text.
    /// </summary>
    public string Subtitle => $"{OrderedAt:dd MMM yyyy, hh:mm tt}  ·  {AgeSex}" + (string.IsNullOrWhiteSpace(Doctor) ? "" : "  ·  Dr " + Doctor);
    /// <summary>
    /// Zero or negative Due yields an empty string.
    /// </summary>
    public string DueText => Due > 0 ? $"Due {Due:N2}" : "";
    /// <summary>
    /// ReportReady wins over Status, and only an exact "Cancelled" turns gray.
    /// </summary>
    public Microsoft.Maui.Graphics.Color StatusColor => ReportReady ? Theme.Accent : Status == "Cancelled" ? Microsoft.Maui.Graphics.Colors.Gray : Theme.Warning;
}

public record ResultLine(string Section, string Panel, string Test, string Value, string Unit, string Reference, string Flag, string Comment);

public record PaymentLine(DateTime At, string Method, decimal Amount, bool Refund);
