/*
 * Integration tests that start a fresh client host per test (disposed by `using`) and call its
 * local HTTP API. Responses are read as a JSON envelope with `code`, `data` and `message` fields.
 * The tests cover the ping version report, the activate callback, 404 for unknown paths, CORS
 * preflight origin rules and 400 for a body that is not JSON.
 */
using Microsoft.Extensions.DependencyInjection;
using PrintScan.Client.UI;

namespace PrintScan.Client.Tests;

public class HttpApiTests
{
    [Fact]
    public async Task PingAnswersRunningWithVersion()
    {
        using var client = await ClientHost.StartAsync();

        var ping = await client.GetAsync("/ping");

        Assert.Equal(200, (int)ping["code"]!);
        Assert.Equal("running", (string?)ping["data"]!["status"]);
        Assert.Equal(AppVersion.Current, (string?)ping["data"]!["version"]);
    }

    [Fact]
    public async Task ActivateRunsTheTrayCallback()
    {
        using var client = await ClientHost.StartAsync();
        var activated = false;
        // The callback is registered before the request, and the flag is checked right after the
        // awaited answer. The test therefore expects the callback to finish before the response is
        // sent.
        client.Host.Services.GetRequiredService<IActivateNotifier>().SetActivateCallback(() => activated = true);

        var answer = await client.GetAsync("/v1/activate");

        Assert.Equal(200, (int)answer["code"]!);
        Assert.True(activated);
    }

    [Fact]
    public async Task HttpRulesForUnknownPathsCorsAndBadBodies()
    {
        using var client = await ClientHost.StartAsync();

        // Uses the raw `HttpClient` rather than the JSON helper, so the real status code and the
        // raw body text can both be checked.
        var unknown = await client.Http.GetAsync(client.BaseUrl + "/v1/nothing");
        Assert.Equal(404, (int)unknown.StatusCode);
        Assert.Contains("\"code\":404", await unknown.Content.ReadAsStringAsync());

        var allowed = await PreflightAsync(client, "http://localhost:3000");
        Assert.Equal("http://localhost:3000", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("true", allowed.Headers.GetValues("Access-Control-Allow-Private-Network").Single());
        // A different subdomain of the same parent domain must also be echoed back, while an
        // unrelated host gets no allow-origin header at all.
        var subdomain = await PreflightAsync(client, "https://school.portal.example");
        Assert.Equal("https://school.portal.example", subdomain.Headers.GetValues("Access-Control-Allow-Origin").Single());
        var foreign = await PreflightAsync(client, "http://elsewhere.example");
        Assert.False(foreign.Headers.Contains("Access-Control-Allow-Origin"));

        var badPrint = await client.PostAsync("/v1/print", "这不是 JSON");
        Assert.Equal(400, (int)badPrint["code"]!);
        Assert.Equal("请求参数无效", (string?)badPrint["message"]);
    }

    private static Task<HttpResponseMessage> PreflightAsync(ClientHost client, string origin)
    {
        // Mimics a browser preflight for a cross-origin POST to a private-network address. The
        // request-private-network header is what the allow-private-network assertion above depends
        // on.
        var request = new HttpRequestMessage(HttpMethod.Options, client.BaseUrl + "/v1/print");
        request.Headers.Add("Origin", origin);
        request.Headers.Add("Access-Control-Request-Method", "POST");
        request.Headers.Add("Access-Control-Request-Private-Network", "true");
        return client.Http.SendAsync(request);
    }
}
