/*
 * Checks the shared service's startup: the health endpoint reports active, the banner and ready
 * line appear in the captured output, and CORS preflight echoes a listed origin while giving no
 * allow-origin header to any other.
 */
using System.Text.Json;

[Collection("servis")]
public class StartTests(ServiceFixture service)
{
    [Fact]
    public async Task Start_PrintsBannerAndHealthAnswersActive()
    {
        using var health = JsonDocument.Parse(await service.Http.GetStringAsync("/api/health"));
        Assert.Equal("active", health.RootElement.GetProperty("status").GetString());
        Assert.Contains("IMZA SERVISI", service.Output);
        Assert.Contains("[DURUM] Servis Hazır", service.Output);
    }

    [Fact]
    public async Task Cors_PreflightAllowsOnlyListedOrigins()
    {
        async Task<HttpResponseMessage> Preflight(string origin)
        {
            // The Origin and Access-Control-Request-Method headers together make this a CORS
            // preflight for a POST.
            var request = new HttpRequestMessage(HttpMethod.Options, "/api/sign");
            request.Headers.Add("Origin", origin);
            request.Headers.Add("Access-Control-Request-Method", "POST");
            return await service.Http.SendAsync(request);
        }

        using var listed = await Preflight("https://sms.portal.example");
        Assert.Equal("https://sms.portal.example", listed.Headers.GetValues("Access-Control-Allow-Origin").Single());
        using var other = await Preflight("https://other.example");
        // A refused origin still gets a response, just without the allow-origin header.
        Assert.False(other.Headers.Contains("Access-Control-Allow-Origin"));
    }
}
