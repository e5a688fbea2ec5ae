/*
 * Immutable records for patient list rows and full lab order details. PatientListItem also works
 * out its own display text from its fields.
 */
using System;
using System.Collections.Generic;

namespace BriraRo.Mobile.Services;

public record PatientListItem(
    int Id, int PatientNo, string? Name, string? AgeSex, string? Phone, int Visits, DateTime? LastVisit)
{
    /// <summary>
    /// A null name shows as an empty title.
    /// </summary>
    public string Title => Name ?? "";
    /// <summary>
    /// A null AgeSex or Phone prints as nothing, but its separator stays.
    /// </summary>
    public string Subtitle => $"ID {PatientNo}  ·  {AgeSex}  ·  {Phone}";
    /// <summary>
    /// Only exactly 1 is singular: 0 gives "0 visits" and 3 gives "3 visits".
    /// </summary>
    public string Right => Visits == 1 ? "1 visit" : $"{Visits} visits";
}

public record OrderDetail(
    int Id, int OrderNo, DateTime OrderedAt, DateTime? ApprovedAt, string? Status, bool ReportReady, bool FromEasyLab,
    string? Patient, int PatientNo, string AgeSex, string Phone, string Doctor, List<string> Tests,
    decimal Gross, decimal Discount, decimal Net, decimal Paid, decimal Due,
    List<ResultLine> Results, List<PaymentLine> Payments, string Message);
