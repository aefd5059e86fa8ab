using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

[Collection("AppState")]
public class OcrPackServiceTests
{
    [Fact]
    public async Task BlankLanguageIsRefused()
    {
        var packs = new OcrPackService(new LoggingService());
        Assert.Equal((false, "no language selected"), await packs.InstallAsync("  ", CancellationToken.None));
        Assert.Equal((false, "no language selected"), await packs.RemoveAsync("", CancellationToken.None));
        // Without a Windows registry the check is caught and reports no pending reboot.
        Assert.False(OcrPackService.IsRebootPending());
    }
}
