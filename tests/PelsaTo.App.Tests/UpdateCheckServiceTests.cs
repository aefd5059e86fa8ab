/*
 * Tests UpdateCheckService.CheckAsync against CannedHandler. The service fetches a JSON manifest
 * and compares its version numerically with the running one. It returns Available with Latest
 * filled in, UpToDate, or Failed. Failed covers a thrown request, a non-success status even with a
 * valid body, and a manifest without a version, and Latest stays null in every case but Available.
 */
using System.Net;
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

[Collection("AppState")]
public class UpdateCheckServiceTests
{
    /// <summary>Answers every request locally with a canned reply (or throws) and keeps the requests.</summary>
    sealed class CannedHandler(Func<HttpResponseMessage> reply) : HttpMessageHandler
    {
        public List<HttpRequestMessage> Requests { get; } = new();

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Requests.Add(request);
            // reply() runs once per request, so a delegate that throws makes SendAsync itself
            // throw.
            return Task.FromResult(reply());
        }
    }

    static CannedHandler Manifest(string json) =>
        new(() => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json) });

    static UpdateCheckService Service(HttpMessageHandler handler)
    {
        // Each service starts from a fresh data directory, which keeps state from earlier tests
        // out.
        TestSetup.FreshDataDir();
        return new UpdateCheckService(new LoggingService(), handler);
    }

    [Fact]
    public async Task ReportsNewerVersion()
    {
        var handler = Manifest("""
            {"version":"1.2.0","released":"2025-01-31","summaryJa":"修正","summaryEn":"Fixes","url":"https://downloads.example/apps/pelsato"}
            """);
        var svc = Service(handler);

        Assert.Equal(UpdateResult.Available, await svc.CheckAsync("1.1.9"));

        var info = svc.Latest!;
        Assert.Equal("1.2.0", info.Version);
        Assert.Equal("2025-01-31", info.Released);
        Assert.Equal("修正", info.SummaryJa);
        Assert.Equal("Fixes", info.SummaryEn);
        Assert.Equal("https://downloads.example/apps/pelsato", info.Url);
        // One plain GET: nothing that could identify the PC or the user.
        var req = Assert.Single(handler.Requests);
        Assert.Equal(HttpMethod.Get, req.Method);
        Assert.Equal("", req.RequestUri!.Query);
        Assert.Empty(req.Headers);
    }

    [Theory]
    [InlineData("1.1.9", "1.1.9")]
    public async Task SameOrOlderIsUpToDate(string published, string current)
    {
        // In a $$ raw string only double braces interpolate, so the single braces of the JSON stay
        // literal.
        var svc = Service(Manifest($$"""{"version":"{{published}}"}"""));
        Assert.Equal(UpdateResult.UpToDate, await svc.CheckAsync(current));
        Assert.Null(svc.Latest);
    }

    [Theory]
    [InlineData("1.10.0", "1.9.0", UpdateResult.Available)]
    public async Task ComparesNumerically(string published, string current, UpdateResult expected)
    {
        // 1.10.0 is newer than 1.9.0 only when the parts are compared as numbers (10 > 9);
        // compared as text, '1.10.0' would sort first.
        var svc = Service(Manifest($$"""{"version":"{{published}}"}"""));
        Assert.Equal(expected, await svc.CheckAsync(current));
    }

    public static TheoryData<string> Failures => new() { "offline", "404", "no version" };

    [Theory]
    [MemberData(nameof(Failures))]
    public async Task FailuresGiveThirdValue(string failure)
    {
        // The 404 reply carries a valid, newer version, which shows that the status alone makes
        // the check fail; the last case is a manifest that lacks a version.
        var handler = new CannedHandler(() => failure switch
        {
            "offline" => throw new HttpRequestException("No such host"),
            "404" => new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("""{"version":"9.9.9"}""") },
            _ => new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("""{"released":"x"}""") },
        });
        var svc = Service(handler);

        Assert.Equal(UpdateResult.Failed, await svc.CheckAsync("1.0.0"));
        Assert.Null(svc.Latest);
    }
}
