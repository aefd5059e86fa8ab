/*
 * Make fixes the configured engine through a delegate. Each test calls TranslateAsync and checks
 * the returned lines along with the requests that FakeServices recorded. The cases cover Edge's
 * batch with one JSON item per line, the newline-joined text sent to Bing and Google with blank
 * lines kept in place, language codes per service, the line-by-line retry when lines come back
 * merged, and fallback between services.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

/// <summary>
/// TranslationService against a local handler that answers each service in its wire format and
/// records the requests. Replies mark the service: "E:" Edge, "B:" Bing, "G:" Google.
/// </summary>
[Collection("AppState")]
public class TranslationServiceTests
{
    private const string EdgeApi = "api-edge.cognitive.microsofttranslator.com";
    private const string Bing = "www.bing.com";
    private const string Google = "translate.googleapis.com";

    private sealed class FakeServices : HttpMessageHandler
    {
        /// <summary>
        /// Each entry keeps the host, the unescaped URL and the unescaped body with '+' turned to a
        /// space, so tests can search plain text. The lock guards the list because List is not safe
        /// for concurrent writes.
        /// </summary>
        public readonly List<(string Host, string Url, string Body)> Seen = new();
        /// <summary>
        /// Hosts in this set get HTTP 500 before any reply is built.
        /// </summary>
        public readonly HashSet<string> Failing = new();
        /// <summary>Bing and Google answer a joined text as one line, as if they merged it.</summary>
        public bool MergeLines;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage req, CancellationToken ct)
        {
            var uri = req.RequestUri!;
            string body = req.Content is null ? "" : await req.Content.ReadAsStringAsync(ct);
            lock (Seen) Seen.Add((uri.Host, Uri.UnescapeDataString(uri.ToString()), Uri.UnescapeDataString(body.Replace('+', ' '))));
            if (Failing.Contains(uri.Host)) return new HttpResponseMessage(HttpStatusCode.InternalServerError);
            // The host picks the reply. edge.microsoft.com hands out a token, and the Edge API
            // echoes each JSON item with 'E:'. A Bing GET returns a small page holding IG and
            // token values, and a Bing POST echoes the form field text. Every other host is
            // treated as Google and reads the q query parameter.
            string reply = uri.Host switch
            {
                "edge.microsoft.com" => "token",
                EdgeApi => JsonSerializer.Serialize(JsonDocument.Parse(body).RootElement.EnumerateArray()
                    .Select(e => new { translations = new[] { new { text = "E:" + e.GetProperty("Text").GetString() } } })),
                Bing when req.Method == HttpMethod.Get =>
                    "<div data-iid=\"translator.5028\"></div><script>_G={IG:\"IG1\"};var params_AbusePreventionHelper = [1700000000000,\"tok\",3600000];</script>",
                Bing => JsonSerializer.Serialize(new[] { new { translations = new[] { new { text = Mark("B:", Form(body, "text")) } } } }),
                _ => GoogleReply(Mark("G:", Regex.Match(uri.Query, "[?&]q=([^&]*)").Groups[1].Value)),
            };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(reply) };
        }

        /// <summary>
        /// Pulls one field out of a form-encoded body; for example, 'text=Hello%0AWorld&amp;to=ja'
        /// with key 'text' gives 'Hello\nWorld'.
        /// </summary>
        private static string Form(string body, string key)
            => Uri.UnescapeDataString(Regex.Match(body, "(?:^|&)" + key + "=([^&]*)").Groups[1].Value.Replace('+', ' '));

        /// <summary>
        /// Prefixes every line with the mark. With MergeLines set, 'Hello\nWorld' becomes the
        /// single line 'B:Hello B:World', which has fewer lines than were sent.
        /// </summary>
        private string Mark(string mark, string text)
        {
            text = Uri.UnescapeDataString(text);
            var lines = text.Split('\n').Select(l => mark + l);
            return string.Join(MergeLines ? " " : "\n", lines);
        }

        /// <summary>Google's [[["translated","original",…],…],…], one segment per line.</summary>
        private static string GoogleReply(string text)
        {
            // Splits after each newline so every segment keeps its trailing '\n'; for example,
            // 'G:Hello\nG:World' gives two segments, while a merged line gives one.
            var segs = Regex.Split(text, "(?<=\n)").Where(s => s.Length > 0).Select(s => new object?[] { s, "orig", null, null, 10 });
            return JsonSerializer.Serialize(new object?[] { segs.ToArray(), null, "en" });
        }
    }

    /// <summary>
    /// The service reads the engine through the delegate, so each test pins the configured engine
    /// without touching settings.
    /// </summary>
    private static (TranslationService Svc, FakeServices Fake) Make(string engine = "edge")
    {
        var fake = new FakeServices();
        return (new TranslationService(new LoggingService(), () => engine, fake), fake);
    }

    /// <summary>
    /// Counts translation calls to a host, leaving out requests whose URL contains '/translator'.
    /// </summary>
    private static int Calls(FakeServices f, string host) => f.Seen.Count(s => s.Host == host && !s.Url.Contains("/translator"));

    [Fact]
    public async Task EdgeSendsEachLineAsItsOwnText()
    {
        var (svc, fake) = Make("edge");
        var got = await svc.TranslateAsync(new[] { "Hello", "World" }, "", "zh-CN", CancellationToken.None);
        Assert.Equal(new[] { "E:Hello", "E:World" }, got);
        var call = Assert.Single(fake.Seen, s => s.Host == EdgeApi);
        // zh-CN maps to Edge's zh-Hans, and an empty source language adds no from parameter at
        // all.
        Assert.Contains("to=zh-Hans", call.Url);
        Assert.DoesNotContain("from=", call.Url);
        Assert.Equal(2, JsonDocument.Parse(call.Body).RootElement.GetArrayLength());
    }

    [Theory]
    [InlineData("bing", Bing)]
    [InlineData("google", Google)]
    public async Task JoinedLinesComeBackOnePerLine(string engine, string host)
    {
        var (svc, fake) = Make(engine);
        var got = await svc.TranslateAsync(new[] { "Hello", "", "World" }, "", "ja", CancellationToken.None);
        string m = engine == "bing" ? "B:" : "G:";
        // The blank line is not sent and keeps its place.
        Assert.Equal(new[] { m + "Hello", "", m + "World" }, got);
        Assert.Equal(1, Calls(fake, host));
        Assert.Contains("Hello\nWorld", fake.Seen.Last().Url + fake.Seen.Last().Body);

        // A reply with one line for two inputs is translated again line by line.
        fake.MergeLines = true;
        got = await svc.TranslateAsync(new[] { "Hello", "World" }, "", "ja", CancellationToken.None);
        Assert.Equal(new[] { m + "Hello", m + "World" }, got);
        // Four calls: the one joined call from the first request, then the merged joined call,
        // then one call per line.
        Assert.Equal(4, Calls(fake, host));
    }

    /// <summary>
    /// Codes are mapped per service: Edge and Bing use the script tags zh-Hans and zh-Hant, while
    /// Google uses the region codes zh-TW and zh-CN. Edge drops the region from en-US, and an empty
    /// source becomes auto-detect for Bing and auto for Google.
    /// </summary>
    [Theory]
    [InlineData("edge", "en-US", "zh-TW", "from=en", "to=zh-Hant")]
    [InlineData("bing", "", "zh-Hans-CN", "fromLang=auto-detect", "to=zh-Hans")]
    [InlineData("google", "zh-Hant-TW", "ja", "sl=zh-TW", "tl=ja")]
    [InlineData("google", "", "zh-CN", "sl=auto", "tl=zh-CN")]
    public async Task LanguageCodesPerService(string engine, string from, string to, string src, string dst)
    {
        var (svc, fake) = Make(engine);
        await svc.TranslateAsync(new[] { "Hello" }, from, to, CancellationToken.None);
        var last = fake.Seen.Last();
        // Joining the URL and the body lets one check cover codes sent in either place.
        Assert.Contains(src, last.Url + "&" + last.Body);
        Assert.Contains(dst, last.Url + "&" + last.Body);
    }

    /// <summary>
    /// Edge and Bing fall back to Google, and Google falls back to Edge; the mark on the result
    /// shows which service answered.
    /// </summary>
    [Theory]
    [InlineData("edge", EdgeApi, Google, "G:")]
    [InlineData("bing", Bing, Google, "G:")]
    [InlineData("google", Google, EdgeApi, "E:")]
    public async Task FallsBackToTheOtherService(string engine, string failing, string other, string mark)
    {
        var (svc, fake) = Make(engine);
        fake.Failing.Add(failing);
        var got = await svc.TranslateAsync(new[] { "Hello" }, "", "ja", CancellationToken.None);
        Assert.Equal(mark + "Hello", got[0]);
        Assert.Contains(fake.Seen, s => s.Host == failing);
        Assert.Contains(fake.Seen, s => s.Host == other);

        // With both down the error reaches the caller.
        fake.Failing.Add(other);
        await Assert.ThrowsAsync<HttpRequestException>(() => svc.TranslateAsync(new[] { "Hi" }, "", "ja", CancellationToken.None));
    }

    [Fact]
    public async Task ChatEngineOverridesTheSetting()
    {
        var (svc, fake) = Make("edge");
        // The engine argument overrides the configured edge, so every recorded request goes to
        // Google.
        var got = await svc.TranslateAsync(new[] { "Hello" }, "", "en", CancellationToken.None, engine: "google");
        Assert.Equal("G:Hello", got[0]);
        Assert.All(fake.Seen, s => Assert.Equal(Google, s.Host));
    }
}
