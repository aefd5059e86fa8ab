/*
 * Checks that DownloadAndLaunchAsync reports a failed download as false with a readable message
 * instead of throwing: a thrown request puts its text in the message, and a 404 puts in the status
 * code.
 */
using System.Net;
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

[Collection("AppState")]
public sealed class ViGEmInstallServiceTests
{
    /// <summary>
    /// Answers every request through the given delegate, which may throw.
    /// </summary>
    private sealed class Answer(Func<HttpResponseMessage> respond) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct) =>
            Task.FromResult(respond());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task DownloadFailure_ReturnsFalseWithAMessage(bool throws)
    {
        var svc = new ViGEmInstallService(new LoggingService(), new Answer(() =>
            throws ? throw new HttpRequestException("offline") : new HttpResponseMessage(HttpStatusCode.NotFound)));

        var (ok, message) = await svc.DownloadAndLaunchAsync(null);
        Assert.False(ok);
        Assert.Contains(throws ? "offline" : "404", message);
    }
}
