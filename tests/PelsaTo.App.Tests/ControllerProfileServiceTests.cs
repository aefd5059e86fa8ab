/*
 * Round-trips ControllerMappingProfile objects through ControllerProfileService's JSON folder and
 * checks how profiles are listed, loaded and matched to a device. Each test instance gets a fresh
 * data directory and a random id, and every profile name carries that id, so names never clash
 * across tests. Dispose deletes the directory afterwards. The Match tests save two profiles and
 * then build a device from the same pipe-separated identity format used for the stored profiles.
 */
using PelsaTo.App.Models;
using PelsaTo.App.Services;

namespace PelsaTo.App.Tests;

[Collection("AppState")]
public sealed class ControllerProfileServiceTests : IDisposable
{
    /// <summary>
    /// Field initializers run in textual order, so the data directory is reset before the service
    /// is constructed.
    /// </summary>
    private readonly string _dataDir = TestSetup.FreshDataDir();
    private readonly ControllerProfileService _svc = new(new LoggingService());
    private readonly string _id = Guid.NewGuid().ToString("N");

    public void Dispose()
    {
        // Cleanup failures are swallowed, so a locked file can't fail a test that has already
        // passed.
        try { Directory.Delete(_dataDir, true); } catch { }
    }

    [Fact]
    public void SaveThenLoadByName_KeepsTheSelfTestValues()
    {
        var p = new ControllerMappingProfile { ProfileName = "T-" + _id };
        p.Mapping["A"] = "Button1";
        p.Mapping["LeftStickX"] = "Axis0";
        p.StickSettings.LeftStick.Deadzone = 0.12;
        p.StickSettings.LeftStick.InvertY = true;
        _svc.Save(p);

        // The file name is the profile name plus .json, placed directly in ProfilesDir.
        Assert.True(File.Exists(Path.Combine(_svc.ProfilesDir, "T-" + _id + ".json")));
        var back = _svc.LoadByName("T-" + _id);
        Assert.NotNull(back);
        Assert.Equal("Button1", back.Mapping["A"]);
        Assert.Equal("Axis0", back.Mapping["LeftStickX"]);
        // The double is expected back with exact equality after the JSON round trip.
        Assert.Equal(0.12, back.StickSettings.LeftStick.Deadzone);
        Assert.True(back.StickSettings.LeftStick.InvertY);
    }

    [Fact]
    public void List_IsSortedIgnoringCase_AndSavingAgainOverwrites()
    {
        _svc.Save(new ControllerMappingProfile { ProfileName = "b-" + _id });
        _svc.Save(new ControllerMappingProfile { ProfileName = "A-" + _id });
        var second = new ControllerMappingProfile { ProfileName = "b-" + _id };
        second.Mapping["B"] = "Button2";
        _svc.Save(second);

        // Saving "b" a second time leaves a single entry for it, so the list holds exactly two
        // names.
        Assert.Equal(new[] { "A-" + _id, "b-" + _id }, _svc.ListProfileNames());
        // The later save with the same name replaced the earlier file's contents.
        Assert.Equal("Button2", _svc.LoadByName("b-" + _id)!.Mapping["B"]);
    }

    [Fact]
    public void LoadByName_MissingOrBrokenFile_GivesNull()
    {
        // A missing profile gives null even before the folder exists.
        Assert.Null(_svc.LoadByName("missing-" + _id));
        Directory.CreateDirectory(_svc.ProfilesDir);
        // Malformed JSON must give null rather than throw.
        File.WriteAllText(Path.Combine(_svc.ProfilesDir, "bad-" + _id + ".json"), "{not json");
        Assert.Null(_svc.LoadByName("bad-" + _id));
    }

    [Fact]
    public void NameWithPathCharacters_StaysInTheFolder_AndItsListedStemLoads()
    {
        // Slashes, dots and a colon in the name could point outside the folder or be invalid in a
        // file name; the test only requires that the result is one file directly inside
        // ProfilesDir.
        _svc.Save(new ControllerMappingProfile { ProfileName = "../x/y:" + _id });

        var file = Assert.Single(Directory.GetFiles(_svc.ProfilesDir));
        Assert.Equal(Path.GetFullPath(_svc.ProfilesDir), Path.GetDirectoryName(Path.GetFullPath(file)));
        // The listed stem may differ from the profile name, yet loading by it returns the profile
        // with its original name stored inside.
        var stem = Assert.Single(_svc.ListProfileNames());
        Assert.Equal("../x/y:" + _id, _svc.LoadByName(stem)?.ProfileName);
    }

    // Identities are "DeviceInstanceId|VendorId|ProductId|name"; "a" is listed before "b", so the
    // expected winner shows that the tier, not the order, decides.
    [Theory]
    [InlineData("SDL:g2|045E|028E|Pad", "SDL:g1|045E|028E|Pad", "SDL:g1|045E|028E|Pad", "b")]
    [InlineData("SDL:g2|045E|0000|Pad", "SDL:g3|045E|028E|Other", "SDL:g1|045E|028E|Pad", "b")]
    [InlineData("SDL:g2|0001|0002|Pad One", "SDL:g3|0003|0004|My Pad", "SDL:g1|045E|028E|MY PAD", "b")]
    [InlineData("N/A|N/A|N/A|Pad One", "|Unknown|Unknown|Unknown", "N/A|N/A|N/A|Pad Two", null)]
    [InlineData("SDL:g2|0001|0002|Pad One", "SDL:g3|0003|0004|Pad Two", "SDL:g1|045E|028E|Pad", null)]
    public void Match_TakesTheMostSpecificTier(string a, string b, string device, string? expected)
    {
        // Row traces: in the first, b shares the device's instance id. In the second, a matches
        // only the vendor while b matches vendor and product. In the third, b's name equals the
        // device's when case is ignored. In the fourth, a's N/A fields equal the device's, but
        // placeholders must not count, and the names differ. In the fifth, no field agrees, so
        // Match gives null.
        _svc.Save(new ControllerMappingProfile { ProfileName = "a-" + _id, DeviceIdentity = Identity(a) });
        _svc.Save(new ControllerMappingProfile { ProfileName = "b-" + _id, DeviceIdentity = Identity(b) });
        var id = Identity(device);
        var d = new ControllerDeviceInfo
        {
            DeviceInstanceId = id.DeviceInstanceId, VendorId = id.VendorId, ProductId = id.ProductId, Name = id.ProductName,
        };

        // The expected letter gets the id suffix; null means no profile may match.
        Assert.Equal(expected == null ? null : expected + "-" + _id, _svc.Match(d)?.ProfileName);
    }

    private static ProfileDeviceIdentity Identity(string s)
    {
        // The fields split on '|' in order, and each test string has exactly four of them.
        var f = s.Split('|');
        return new ProfileDeviceIdentity { DeviceInstanceId = f[0], VendorId = f[1], ProductId = f[2], ProductName = f[3] };
    }
}
