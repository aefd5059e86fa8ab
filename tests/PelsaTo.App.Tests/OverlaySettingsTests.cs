/*
 * Tests per-executable overlay offsets in OverlaySettings. Entries in AppPositions match the exe
 * name ignoring case, a blank or null exe uses the global OffsetX/OffsetY, and the global offset
 * starts at (20, 20).
 */
using PelsaTo.App.Models;

namespace PelsaTo.App.Tests;

public class OverlaySettingsTests
{
    [Fact]
    public void SetOffsetForExe_IsPerExeCaseInsensitive_OthersGetGlobal()
    {
        var s = new OverlaySettings();
        s.SetOffsetForExe("Game.exe", 30, 40);
        Assert.Equal((30d, 40d), s.OffsetForExe("GAME.EXE"));
        // An exe with no entry and a null exe both read the global default (20, 20).
        Assert.Equal((20d, 20d), s.OffsetForExe("other.exe"));
        Assert.Equal((20d, 20d), s.OffsetForExe(null));
    }

    [Fact]
    public void SetOffsetForExe_SameExeOtherCase_UpdatesOneEntry()
    {
        var s = new OverlaySettings();
        s.SetOffsetForExe("game.exe", 1, 2);
        s.SetOffsetForExe("GAME.exe", 3, 4);
        var p = Assert.Single(s.AppPositions);
        Assert.Equal((3d, 4d), (p.OffsetX, p.OffsetY));
    }

    [Fact]
    public void SetOffsetForExe_BlankExe_SetsGlobal()
    {
        var s = new OverlaySettings();
        s.SetOffsetForExe("  ", 5, 6);
        Assert.Equal((5d, 6d), (s.OffsetX, s.OffsetY));
        Assert.Empty(s.AppPositions);
    }

    [Fact]
    public void ClearOffsetForExe_RemovesEveryCaseMatch_KeepsGlobal()
    {
        var s = new OverlaySettings();
        s.AppPositions.Add(new OverlayAppPosition { Exe = "Game.exe", OffsetX = 1 });
        s.AppPositions.Add(new OverlayAppPosition { Exe = "GAME.EXE", OffsetX = 2 });
        // An empty name matches nothing, so both entries survive; the case-insensitive call that
        // follows removes both of them.
        s.ClearOffsetForExe("");
        Assert.Equal(2, s.AppPositions.Count);
        s.ClearOffsetForExe("game.exe");
        Assert.Empty(s.AppPositions);
        Assert.Equal((20d, 20d), (s.OffsetX, s.OffsetY));
    }
}
