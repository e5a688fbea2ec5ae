/*
 * Stand-in for the two servers the app talks to and that can't be had here: the lab's own server
 * (the api/mobile routes) and the platform's lab-code lookup (api/labs/{code}). Every answer is
 * worked out from the seed data in lab-seed.json (dates counted back from today) and from what the
 * app sends; sessions live in memory, so a restart ends them all.
 * Start: dotnet run --project stubs/LabServer -- --urls http://127.0.0.1:5080 [--seed FILE]
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LabServer;

public record Lab(string Code, string Name);
public record StaffUser(string UserName, string Password, string Name);
public record Doctor(int Id, string Name, string Mobile, string Pin, bool AppAccess);
public record Patient(int Id, int PatientNo, string Name, int Age, string Sex, string Phone, string Pin);
public record TestDef(string Name, decimal Price, string Section, string Panel, string Unit, string Reference);
public record Payment(string Method, int DaysAgo, decimal Amount, bool Refund);
public record Order(int OrderNo, int PatientId, int? DoctorId, int DaysAgo, string Time, Dictionary<string, string?> Tests,
    Dictionary<string, string>? Comments, decimal Discount, List<Payment>? Payments, string? ApprovedAt, bool Cancelled, bool Legacy);
public record Seed(List<Lab> Labs, List<StaffUser> Staff, List<Doctor> Doctors, List<Patient> Patients, List<TestDef> Tests, List<Order> Orders);
public record Session(string Kind, string Name, int? PatientId, int? DoctorId);
public record ResultRow(string Section, string Panel, string Test, string Value, string Unit, string Reference, string Flag, string Comment);

public static class LabServerApp
{
    public static void Main(string[] args) => Create(args).Run();

    /// <summary>Builds the server; --seed names the data file (default: lab-seed.json beside the program).</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);
        var app = builder.Build();
        var seedFile = app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "lab-seed.json");
        var data = new LabData(JsonSerializer.Deserialize<Seed>(File.ReadAllText(seedFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))!);
        var sessions = new ConcurrentDictionary<string, Session>();

        string TokenOf(HttpContext ctx)
        {
            var auth = ctx.Request.Headers.Authorization.ToString();
            return auth.StartsWith("Bearer ") ? auth[7..] : "";
        }
        Session? SessionOf(HttpContext ctx) => sessions.TryGetValue(TokenOf(ctx), out var s) ? s : null;
        IResult Message(int status, string message) => Results.Json(new { message }, statusCode: status);

        app.MapGet("/api/labs/{code}", (string code, HttpRequest req) =>
            data.Seed.Labs.FirstOrDefault(l => l.Code.Equals(code, StringComparison.OrdinalIgnoreCase)) is { } lab
                ? Results.Json(new { code = lab.Code, name = lab.Name, url = $"{req.Scheme}://{req.Host}{req.PathBase}/" })
                : Message(404, "No lab with that code."));

        app.MapPost("/api/mobile/login/{kind}", (string kind, JsonElement cred) =>
        {
            string Field(string name) => cred.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            Session session;
            switch (kind)
            {
                case "patient":
                    var id = Field("identifier");
                    var patient = data.Seed.Patients.FirstOrDefault(p => p.PatientNo.ToString() == id || p.Phone == id);
                    if (patient == null) return Message(401, "No patient with that ID or mobile number.");
                    if (patient.Pin != Field("pin")) return Message(401, "Wrong report PIN.");
                    session = new Session("patient", patient.Name, patient.Id, null);
                    break;
                case "doctor":
                    var doctor = data.Seed.Doctors.FirstOrDefault(d => d.Mobile == Field("identifier"));
                    if (doctor == null) return Message(401, "No doctor with that mobile number.");
                    if (!doctor.AppAccess) return Message(401, "App access is not enabled for you. Ask the lab.");
                    if (doctor.Pin != Field("pin")) return Message(401, "Wrong app PIN.");
                    session = new Session("doctor", doctor.Name, null, doctor.Id);
                    break;
                case "staff":
                    var user = data.Seed.Staff.FirstOrDefault(u => u.UserName == Field("userName") && u.Password == Field("password"));
                    if (user == null) return Message(401, "Wrong user name or password.");
                    session = new Session("staff", user.Name, null, null);
                    break;
                default:
                    return Message(404, "Unknown kind of user.");
            }
            var token = Convert.ToHexString(Guid.NewGuid().ToByteArray()).ToLowerInvariant();
            sessions[token] = session;
            return Results.Json(new { token, kind = session.Kind, name = session.Name });
        });

        // Every other mobile route needs a known session; the staff routes need a staff one.
        var mobile = app.MapGroup("/api/mobile").AddEndpointFilter(async (ctx, next) =>
            SessionOf(ctx.HttpContext) == null ? Message(401, "Please sign in.") : await next(ctx));
        var staffOnly = mobile.MapGroup("").AddEndpointFilter(async (ctx, next) =>
            SessionOf(ctx.HttpContext)!.Kind != "staff" ? Message(403, "Only lab staff can see this.") : await next(ctx));

        mobile.MapGet("/me", (HttpContext ctx) => { var s = SessionOf(ctx)!; return Results.Json(new { kind = s.Kind, name = s.Name }); });

        mobile.MapPost("/logout", (HttpContext ctx) =>
        {
            sessions.TryRemove(TokenOf(ctx), out _);
            return Results.Json(new { message = "Signed out." });
        });

        mobile.MapGet("/orders", (HttpContext ctx, string? q, string? date, string? status, int? patientId, int? page) =>
        {
            var list = data.Visible(SessionOf(ctx)!).Where(o => data.Matches(o, q));
            if (DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day))
                list = list.Where(o => data.OrderedAt(o).Date == day);
            if (status == "pending") list = list.Where(data.IsPending);
            else if (!string.IsNullOrEmpty(status)) list = list.Where(o => data.Status(o) == status);
            if (patientId != null) list = list.Where(o => o.PatientId == patientId);
            return Results.Json(list.OrderByDescending(data.OrderedAt).Skip(((page ?? 1) - 1) * 30).Take(30).Select(data.ListItem));
        });

        mobile.MapGet("/orders/{id:int}", (HttpContext ctx, int id) =>
        {
            var s = SessionOf(ctx)!;
            return data.Find(s, id) is { } o ? Results.Json(data.Detail(o, s.Kind == "staff")) : Message(404, "No such order.");
        });

        mobile.MapGet("/orders/{id:int}/report", (HttpContext ctx, int id) =>
        {
            var s = SessionOf(ctx)!;
            if (data.Find(s, id) is not { } o) return Message(404, "No such order.");
            if (s.Kind != "staff" && !data.ReportReady(o)) return Message(403, "The report is not ready yet.");
            return Results.File(data.ReportPdf(o), "application/pdf", $"report-{o.OrderNo}.pdf");
        });

        staffOnly.MapGet("/dashboard", () => Results.Json(data.Dashboard()));

        staffOnly.MapGet("/dues", () =>
            Results.Json(data.Seed.Orders.Where(o => data.Due(o) > 0).OrderByDescending(data.OrderedAt).Select(data.ListItem)));

        staffOnly.MapGet("/patients", (string? q) =>
            Results.Json(data.Seed.Patients
                .Where(p => LabData.Matches(p, q))
                .OrderBy(p => p.Name)
                .Select(p =>
                {
                    var visits = data.Seed.Orders.Where(o => o.PatientId == p.Id).ToList();
                    return new { p.Id, p.PatientNo, p.Name, AgeSex = data.AgeSex(p), p.Phone, Visits = visits.Count,
                        LastVisit = visits.Count == 0 ? (DateTime?)null : visits.Max(data.OrderedAt) };
                })));

        return app;
    }
}

/// <summary>The seed data and the rules that turn it into the API's figures.</summary>
public class LabData(Seed seed)
{
    public Seed Seed { get; } = seed;

    public int IdOf(Order o) => Seed.Orders.IndexOf(o) + 1;
    public Patient PatientOf(Order o) => Seed.Patients.First(p => p.Id == o.PatientId);
    public string DoctorOf(Order o) => Seed.Doctors.FirstOrDefault(d => d.Id == o.DoctorId)?.Name ?? "";
    public string AgeSex(Patient p) => $"{p.Age}Y / {p.Sex}";
    public TestDef Test(string name) => Seed.Tests.First(t => t.Name == name);

    private static DateTime Day(int daysAgo, string time) =>
        DateTime.SpecifyKind(DateTime.Today.AddDays(-daysAgo), DateTimeKind.Unspecified).Add(TimeSpan.Parse(time, CultureInfo.InvariantCulture));
    public DateTime OrderedAt(Order o) => Day(o.DaysAgo, o.Time);
    public DateTime? ApprovedAt(Order o) => o.ApprovedAt == null || o.Cancelled ? null : Day(o.DaysAgo, o.ApprovedAt);

    public decimal Gross(Order o) => o.Tests.Keys.Sum(t => Test(t).Price);
    public decimal Net(Order o) => Gross(o) - o.Discount;
    public static decimal Signed(Payment p) => p.Refund ? -p.Amount : p.Amount;
    public decimal Paid(Order o) => (o.Payments ?? []).Sum(Signed);
    public decimal Due(Order o) => Net(o) - Paid(o);

    public bool ReportReady(Order o) => ApprovedAt(o) != null;
    public bool IsPending(Order o) => !o.Cancelled && o.Tests.Values.Any(v => v == null);
    public string Status(Order o) =>
        o.Cancelled ? "Cancelled"
        : ReportReady(o) ? "Approved"
        : o.Tests.Values.All(v => v != null) ? "Completed"
        : o.Tests.Values.Any(v => v != null) ? "In progress"
        : "Registered";

    public IEnumerable<Order> Visible(Session s) => s.Kind switch
    {
        "patient" => Seed.Orders.Where(o => o.PatientId == s.PatientId),
        "doctor" => Seed.Orders.Where(o => o.DoctorId == s.DoctorId),
        _ => Seed.Orders,
    };

    public Order? Find(Session s, int id) => Visible(s).FirstOrDefault(o => IdOf(o) == id);

    /// <summary>An empty search matches all; else the name, phone or patient no contains it.</summary>
    public static bool Matches(Patient p, string? q)
    {
        q = q?.Trim() ?? "";
        return p.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || p.Phone.Contains(q) || p.PatientNo.ToString().Contains(q);
    }

    public bool Matches(Order o, string? q) => Matches(PatientOf(o), q) || o.OrderNo.ToString().Contains(q?.Trim() ?? "");

    public object ListItem(Order o)
    {
        var p = PatientOf(o);
        return new { Id = IdOf(o), o.OrderNo, OrderedAt = OrderedAt(o), Patient = p.Name, p.PatientNo, AgeSex = AgeSex(p),
            Doctor = DoctorOf(o), Net = Net(o), Due = Due(o), Status = Status(o), ReportReady = ReportReady(o), FromEasyLab = o.Legacy };
    }

    /// <summary>"H" above and "L" below a numeric range such as "4-11"; "" for anything else.</summary>
    public static string Flag(string value, string reference)
    {
        var range = Regex.Match(reference, @"^\s*(\d+(?:\.\d+)?)\s*-\s*(\d+(?:\.\d+)?)\s*$");
        if (!range.Success || !decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out var v)) return "";
        return v > decimal.Parse(range.Groups[2].Value, CultureInfo.InvariantCulture) ? "H"
            : v < decimal.Parse(range.Groups[1].Value, CultureInfo.InvariantCulture) ? "L" : "";
    }

    public List<ResultRow> ResultLines(Order o) => o.Tests.Where(t => t.Value != null)
        .Select(t => (Def: Test(t.Key), Value: t.Value!))
        .OrderBy(r => r.Def.Section).ThenBy(r => r.Def.Panel)
        .Select(r => new ResultRow(r.Def.Section, r.Def.Panel, r.Def.Name, r.Value, r.Def.Unit, r.Def.Reference,
            Flag(r.Value, r.Def.Reference), o.Comments?.GetValueOrDefault(r.Def.Name) ?? ""))
        .ToList();

    public object Detail(Order o, bool staff)
    {
        var p = PatientOf(o);
        bool shown = staff || ReportReady(o);
        var message = shown ? "" : o.Cancelled ? "This order was cancelled." : "Your results will show here once the lab approves the report.";
        return new
        {
            Id = IdOf(o), o.OrderNo, OrderedAt = OrderedAt(o), ApprovedAt = ApprovedAt(o), Status = Status(o), ReportReady = ReportReady(o),
            FromEasyLab = o.Legacy, Patient = p.Name, p.PatientNo, AgeSex = AgeSex(p), p.Phone, Doctor = DoctorOf(o),
            Tests = o.Tests.Where(t => t.Value == null).Select(t => t.Key).ToList(),
            Gross = Gross(o), o.Discount, Net = Net(o), Paid = Paid(o), Due = Due(o),
            Results = shown ? ResultLines(o) : [],
            Payments = (o.Payments ?? []).Select(x => new { At = Day(x.DaysAgo, o.Time), x.Method, x.Amount, x.Refund }).ToList(),
            Message = message,
        };
    }

    public object Dashboard()
    {
        var today = Seed.Orders.Where(o => o.DaysAgo == 0 && !o.Cancelled).ToList();
        var payments = Seed.Orders.SelectMany(o => o.Payments ?? []).Where(p => p.DaysAgo == 0);
        return new
        {
            OrdersToday = today.Count,
            BilledToday = today.Sum(Net),
            CollectedToday = payments.Sum(Signed),
            PendingResults = Seed.Orders.Count(IsPending),
            AwaitingApproval = Seed.Orders.Count(o => Status(o) == "Completed"),
            OutstandingDues = Seed.Orders.Select(Due).Where(d => d > 0).Sum(),
        };
    }

    /// <summary>A one-page PDF (Helvetica, WinAnsi text) with the lab, order, patient and result lines.</summary>
    public byte[] ReportPdf(Order o)
    {
        var p = PatientOf(o);
        var lines = new List<string>
        {
            Seed.Labs.FirstOrDefault()?.Name ?? "Laboratory", ReportReady(o) ? "Laboratory report" : "DRAFT - not approved",
            $"Order #{o.OrderNo}   {OrderedAt(o):dd MMM yyyy, HH:mm}   Status: {Status(o)}",
            $"Patient: {p.Name}   ID {p.PatientNo}   {AgeSex(p)}", DoctorOf(o) is { Length: > 0 } d ? "Referred by Dr " + d : "", "",
        };
        foreach (var r in ResultLines(o))
            lines.Add($"{r.Section} / {r.Panel}: {r.Test}  {r.Value} {r.Unit} {r.Flag}  (ref {r.Reference}) {r.Comment}");
        foreach (var t in o.Tests.Where(t => t.Value == null)) lines.Add($"{t.Key}: pending");

        var text = new StringBuilder("BT /F1 11 Tf 50 790 Td 15 TL\n");
        foreach (var l in lines)
            text.Append('(').Append(l.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)")).Append(") Tj T*\n");
        text.Append("ET");
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(text.ToString())} >>\nstream\n{text}\nendstream",
        };
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var off in offsets) pdf.Append($"{off:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
