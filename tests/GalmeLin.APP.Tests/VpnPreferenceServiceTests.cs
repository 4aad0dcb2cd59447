/*
 * Checks that VpnPreferenceService stores the last chosen VPN type in a JSON file and falls back
 * to OpenVpn when that file is missing or unreadable.
 */
using GalmeLin.Services.Vpn;
using Xunit;

namespace GalmeLin.APP.Tests;

public class VpnPreferenceServiceTests
{
    private readonly string _file = Path.Combine(FakeBackend.DataHome, "GalmeLin", "Data", "vpn-preference.json");

    [Fact]
    public async Task A_missing_empty_or_corrupt_file_gives_the_default()
    {
        var prefs = new VpnPreferenceService();
        // File.Delete and File.WriteAllText throw if the folder is missing, so the folder is
        // created first.
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.Delete(_file);
        Assert.Equal(VpnType.OpenVpn, (await prefs.LoadAsync()).LastSelected);

        foreach (var text in new[] { "", "{ broken", "null" })
        {
            File.WriteAllText(_file, text);
            Assert.Equal(VpnType.OpenVpn, (await prefs.LoadAsync()).LastSelected);
        }
    }

    [Fact]
    public async Task A_saved_choice_is_loaded_back()
    {
        var prefs = new VpnPreferenceService();
        Assert.True(await prefs.SaveAsync(VpnType.Pptp));
        // The enum is written as its number rather than its name, so Pptp is stored as 1.
        Assert.Contains("\"LastSelected\": 1", File.ReadAllText(_file));
        Assert.Equal(VpnType.Pptp, (await prefs.LoadAsync()).LastSelected);
    }
}
