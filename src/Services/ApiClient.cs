/*
 * Client of the lab server's mobile API. The server address and the session token are kept in
 * Preferences, so both survive a restart; Kind and Name describe the signed-in user and are ""
 * while nobody is signed in. Every answer that is not a success becomes an ApiException carrying
 * the status and the server's message.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace BriraRo.Mobile.Services;

public class ApiException : Exception
{
    public HttpStatusCode Status { get; }

    public ApiException(HttpStatusCode status, string message) : base(message) => Status = status;
}

public record LoginResult(string Token, string Kind, string Name);

public class ApiClient
{
    private const string ServerKey = "server_url", TokenKey = "session_token";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public string ServerUrl
    {
        get => Preferences.Default.Get(ServerKey, "");
        set => Preferences.Default.Set(ServerKey, value ?? "");
    }

    public bool HasServer => ServerUrl != "";

    public string Kind { get; private set; } = "";

    public string Name { get; private set; } = "";

    /// <summary>
    /// "lab.example" becomes "https://lab.example/"; an empty text stays empty.
    /// </summary>
    public static string Normalize(string url)
    {
        url = (url ?? "").Trim();
        if (url.Length == 0) return "";
        if (!url.Contains("://")) url = "https://" + url;
        return url.EndsWith('/') ? url : url + "/";
    }

    public async Task<LoginResult> LoginAsync(string kind, object cred)
    {
        var resp = await SendAsync(HttpMethod.Post, $"api/mobile/login/{kind}", JsonContent.Create(cred, options: Json));
        var result = (await resp.Content.ReadFromJsonAsync<LoginResult>(Json))!;
        Preferences.Default.Set(TokenKey, result.Token);
        Kind = result.Kind;
        Name = result.Name;
        return result;
    }

    /// <summary>
    /// Only a 401 forgets the saved session; a server that can't be reached keeps it for later.
    /// </summary>
    public async Task<bool> RestoreAsync()
    {
        if (Preferences.Default.Get(TokenKey, "") == "") return false;
        try
        {
            var me = await GetAsync<LoginResult>("api/mobile/me");
            Kind = me.Kind;
            Name = me.Name;
            return true;
        }
        catch (Exception ex)
        {
            if (ex is ApiException { Status: HttpStatusCode.Unauthorized }) Forget();
            return false;
        }
    }

    public async Task SignOutAsync()
    {
        // A 401 means the server had already ended the session.
        try { await SendAsync(HttpMethod.Post, "api/mobile/logout"); }
        catch (ApiException ex) when (ex.Status == HttpStatusCode.Unauthorized) { }
        Forget();
    }

    public async Task<T> GetAsync<T>(string path)
    {
        var resp = await SendAsync(HttpMethod.Get, path);
        return (await resp.Content.ReadFromJsonAsync<T>(Json))!;
    }

    public async Task<string> DownloadReportAsync(int id, int orderNo)
    {
        var resp = await SendAsync(HttpMethod.Get, $"api/mobile/orders/{id}/report");
        var file = Path.Combine(FileSystem.CacheDirectory, $"report-{orderNo}.pdf");
        await File.WriteAllBytesAsync(file, await resp.Content.ReadAsByteArrayAsync());
        return file;
    }

    private void Forget()
    {
        Preferences.Default.Remove(TokenKey);
        Kind = "";
        Name = "";
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content = null)
    {
        var request = new HttpRequestMessage(method, ServerUrl + path) { Content = content };
        var token = Preferences.Default.Get(TokenKey, "");
        if (token != "") request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        var resp = await http.SendAsync(request);
        if (resp.IsSuccessStatusCode) return resp;
        string? message = null;
        try { message = (await resp.Content.ReadFromJsonAsync<ErrorAnswer>(Json))?.Message; }
        catch (Exception) { /* not a JSON answer: the status alone is told */ }
        throw new ApiException(resp.StatusCode, string.IsNullOrEmpty(message) ? $"Server answered {(int)resp.StatusCode}" : message);
    }

    private record ErrorAnswer(string? Message);
}
