// Stands in for the shared part of the AWS SDK service packages that are not served here (AWSSDK.Glue, AWSSDK.RDS,
// AWSSDK.Redshift, AWSSDK.RedshiftServerless): a service's config and a client that sends its requests to the
// service URL, signed with SigV4 (AWSSDK.Core's signer) from the caller's credentials.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;
using Amazon.Runtime;
using Amazon.Runtime.Endpoints;
using Amazon.Runtime.Internal;
using Amazon.Runtime.Internal.Auth;

namespace AwsServices;

/// <summary>A service's settings: its signing name and API version, with the region and URL the caller set.</summary>
public abstract class AwsServiceConfig(string service, string version)
    : ClientConfig(new DefaultConfigurationProvider([new DefaultConfiguration { Name = DefaultConfigurationMode.Standard }]))
{
    public override string RegionEndpointServiceName => service;
    public override string ServiceVersion => version;
    public override string UserAgent => $"aws-services-stub/{service}";
    public string Region => AuthenticationRegion ?? RegionEndpoint?.SystemName ?? "us-east-1";
    public string Url => ServiceURL ?? $"https://{service}.{Region}.amazonaws.com/";
    public override Endpoint DetermineServiceOperationEndpoint(ServiceOperationEndpointParameters parameters) => new(Url);
}

/// <summary>Where a database or warehouse answers.</summary>
public class AwsEndpoint
{
    public string? Address { get; set; }
    public int? Port { get; set; }

    /// <summary>The endpoint in a Query protocol answer.</summary>
    public static AwsEndpoint? From(XElement? e) =>
        e == null ? null : new() { Address = (string?)e.Element("Address"), Port = (int?)e.Element("Port") };
}

/// <summary>Sends one service's requests, each signed with the caller's credentials.</summary>
public abstract class AwsServiceClient(AWSCredentials creds, AwsServiceConfig config) : IDisposable
{
    static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
    readonly HttpClient http = new();

    /// <summary>A JSON 1.1 call: the operation in X-Amz-Target, the request and answer as JSON.</summary>
    protected async Task<T> JsonAsync<T>(string target, object request, CancellationToken ct) =>
        JsonSerializer.Deserialize<T>(await SendAsync(JsonSerializer.Serialize(request, request.GetType()),
            "application/x-amz-json-1.1", target, ct), Json)!;

    /// <summary>An AWS Query call: the action in a form body, the answer as XML without its namespace.</summary>
    protected async Task<XElement> QueryAsync(string action, CancellationToken ct)
    {
        var xml = XElement.Parse(await SendAsync($"Action={action}&Version={config.ServiceVersion}",
            "application/x-www-form-urlencoded; charset=utf-8", null, ct));
        foreach (var e in xml.DescendantsAndSelf()) e.Name = e.Name.LocalName;
        return xml;
    }

    async Task<string> SendAsync(string body, string contentType, string? target, CancellationToken ct)
    {
        var uri = new Uri(config.Url);
        var bytes = Encoding.UTF8.GetBytes(body);
        var keys = await creds.GetCredentialsAsync();
        var now = DateTime.UtcNow;
        var headers = new SortedDictionary<string, string>(StringComparer.Ordinal)
        {
            ["content-type"] = contentType,
            ["host"] = uri.Authority,
            ["x-amz-date"] = now.ToString("yyyyMMdd'T'HHmmss'Z'"),
        };
        if (keys.UseToken) headers["x-amz-security-token"] = keys.Token;
        if (target != null) headers["x-amz-target"] = target;
        var signed = string.Join(';', headers.Keys);
        var canonical = $"POST\n{uri.AbsolutePath}\n\n{string.Concat(headers.Select(h => $"{h.Key}:{h.Value}\n"))}\n"
            + $"{signed}\n{Convert.ToHexStringLower(SHA256.HashData(bytes))}";
        var signature = AWS4Signer.ComputeSignature(keys, config.Region, now, config.RegionEndpointServiceName, signed, canonical);

        using var message = new HttpRequestMessage(HttpMethod.Post, uri) { Content = new ByteArrayContent(bytes) };
        message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
        foreach (var (name, value) in headers.Where(h => h.Key.StartsWith("x-amz-")))
            message.Headers.TryAddWithoutValidation(name, value);
        message.Headers.TryAddWithoutValidation("Authorization", signature.ForAuthorizationHeader);
        using var response = await http.SendAsync(message, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode)
            throw new AmazonServiceException(ErrorMessage(text) ?? $"{(int)response.StatusCode} {response.ReasonPhrase}",
                null, ErrorType.Unknown, null, null, response.StatusCode);
        return text;
    }

    /// <summary>The message of an AWS error answer, XML or JSON.</summary>
    static string? ErrorMessage(string text)
    {
        try
        {
            if (text.TrimStart().StartsWith('<'))
                return XElement.Parse(text).Descendants().FirstOrDefault(e => e.Name.LocalName == "Message")?.Value;
            var json = JsonDocument.Parse(text).RootElement;
            return json.TryGetProperty("message", out var m) || json.TryGetProperty("Message", out m) ? m.GetString() : null;
        }
        catch (Exception e) when (e is JsonException or System.Xml.XmlException)
        {
            return null;
        }
    }

    public void Dispose() => http.Dispose();
}
