using System.Text.Json;

namespace Selrovel.App.Diagnostics;

/// <summary>
/// Posts problem reports to <paramref name="address"/> as a multipart form: the <c>subject</c>, the
/// <c>replyTo</c> address when there is one, and the report itself as the file <c>report</c>.
/// </summary>
public sealed class ReportSender(Uri address, HttpClient? connection = null) : IProblemReportSender
{
    private static readonly Lazy<HttpClient> SharedConnection =
        new(() => new HttpClient { Timeout = TimeSpan.FromMinutes(1) });

    /// <inheritdoc />
    /// <exception cref="HttpRequestException">
    /// The server refused the report (with its status, and what it said in its <c>detail</c> field
    /// as the message) or could not be reached (with no status).
    /// </exception>
    public async Task SendAsync(string subject, string attachment, string fileName, string? replyTo, CancellationToken cancel)
    {
        using var form = new MultipartFormDataContent
        {
            { new StringContent(subject), "subject" },
            { new StringContent(attachment), "report", fileName },
        };
        if (replyTo is not null)
            form.Add(new StringContent(replyTo), "replyTo");

        using var response = await (connection ?? SharedConnection.Value).PostAsync(address, form, cancel).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
            return;
        string? detail = null;
        try
        {
            using var answer = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancel).ConfigureAwait(false));
            detail = answer.RootElement.GetProperty("detail").GetString();
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
        {
            // An answer without a detail leaves only the status to go by.
        }
        throw new HttpRequestException(detail ?? response.ReasonPhrase, null, response.StatusCode);
    }
}
