/*
 * Expects no window origin to be found when no process for the named executable is running.
 */
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

public class ScreenTranslateServiceTests
{
    [Fact]
    public void TargetAppNotRunning()
        => Assert.False(ScreenTranslateService.TryGetTargetWindowOrigin("no-such-app.exe", out _, out _));
}
