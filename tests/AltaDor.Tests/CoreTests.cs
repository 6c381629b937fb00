/*
 * Checks the core layer in two groups: the stores are saved and loaded back through their static
 * methods, while sanitising, profile building, version comparison and installer choice are checked
 * as plain calls with each expected output spelled out.
 */
using System.Text.Json;
using AltaDor.Core.Api;
using AltaDor.Core.Models;
using AltaDor.Core.Security;

namespace AltaDor.Tests;

public class CoreStoreTests
{
    [Fact]
    public void SettingsAreSavedAndLoadedBackNormalised()
    {
        // Every field but SmartLocation is expected to change on load: the language comes back as
        // en, the socks port 70000, above the 65535 limit, becomes 10808, and the http port, which
        // then equals that socks port, moves to 10809.
        AppSettingsStore.Save(new AppSettings { Language = "de", SocksPort = 70000, HttpPort = 10808, SmartLocation = true });

        var loaded = AppSettingsStore.Load();

        Assert.Equal("en", loaded.Language);
        Assert.Equal(10808, loaded.SocksPort);
        Assert.Equal(10809, loaded.HttpPort);
        Assert.True(loaded.SmartLocation);
    }

    [Fact]
    public void HistoryKeepsTheWeekAndDropsOlderSessions()
    {
        // History persists between calls, so it is cleared first to make the totals depend only on
        // the three entries below.
        ConnectionHistoryStore.Clear();
        ConnectionHistoryStore.Record(new ConnectionHistoryEntry { EndedAtUtc = DateTime.UtcNow, DownloadBytes = 300, UploadBytes = 100 });
        // Eight days old and so outside the week, its 5000 bytes must not reach the total.
        ConnectionHistoryStore.Record(new ConnectionHistoryEntry { EndedAtUtc = DateTime.UtcNow.AddDays(-8), DownloadBytes = 5000 });
        // A session with no traffic; the expected count of 1 shows it is not counted either,
        // leaving only the first entry: 300 + 100 = 400 bytes.
        ConnectionHistoryStore.Record(new ConnectionHistoryEntry { EndedAtUtc = DateTime.UtcNow });

        var totals = ConnectionHistoryStore.WeeklyTotals();

        Assert.Equal(1, totals.SessionCount);
        Assert.Equal(400, totals.TotalBytes);
    }

    [Fact]
    public void SessionIsSavedLoadedAndCleared()
    {
        SessionStore.SaveActivated("token-1", "CODE-1");
        var saved = SessionStore.Load();
        Assert.True(saved.Activated);
        Assert.Equal(("token-1", "CODE-1"), (saved.Token, saved.ActivationCode));

        SessionStore.Clear();
        Assert.False(SessionStore.Load().Activated);
    }

    [Fact]
    public void DeviceIdentityIsTheSameOnASecondLoad()
    {
        var first = DeviceManager.LoadOrCreate();

        Assert.False(string.IsNullOrWhiteSpace(first.DeviceKey));
        // A second call must return an identity equal to the first rather than a new key.
        Assert.Equal(first, DeviceManager.LoadOrCreate());
    }
}

public class CoreRuleTests
{
    [Theory]
    [InlineData("  ", "fallback", "fallback")]
    [InlineData("Connection to 203.0.113.7:443 failed", "fallback", "Connection to *** failed")]
    [InlineData("Request to https://api1.example/v2/ac/status/ failed", "fallback", "Request to *** failed")]
    public void SanitizeHidesAddressesAndFallsBackOnBlank(string message, string fallback, string expected)
    {
        // Blank input yields the fallback, and both an IP with port and a whole URL collapse to
        // ***.
        Assert.Equal(expected, UserMessageSanitizer.Sanitize(message, fallback));
    }

    [Fact]
    public void SanitizeLogHidesEachProtectedHost()
    {
        var log = "dial edge.example.net:443\nGET https://api1.example/v2/ac/configs/";

        // The list mixes a bare host, a null entry and a URL prefix; the call must accept the null
        // and hide both hosts across the multi-line log.
        var result = UserMessageSanitizer.SanitizeLog(log, ["edge.example.net", null, "https://api1.example/v2/ac/"]);

        Assert.DoesNotContain("edge.example.net", result);
        Assert.DoesNotContain("api1.example", result);
    }

    [Fact]
    public void ProfilesAreMadeFromAConfigsResponse()
    {
        const string json = """
        {"success":true,"data":{"configs":[
          {"id":7,"name":"Frankfurt","country_code":"de","group_name":" General Fast ",
           "outbound":{"protocol":"vless","settings":{"vnext":[{"address":"de.example.net","port":8443}]}}},
          {"id":8,"name":"Auto","group_name":"Smart Pick",
           "outbound":{"protocol":"trojan","settings":{"servers":[{"address":"s.example.net","port":443}]}}}]}}
        """;
        var response = JsonSerializer.Deserialize<HybridConfigResponse>(json)!;

        var profiles = ServerProfileFactory.CreateProfiles(response.Data!.Configs);

        // The numeric id 7 comes back as the string "7", with host and port taken from the first
        // vnext entry.
        Assert.Equal(("7", "de.example.net", 8443, "vless"), (profiles[0].Id, profiles[0].Host, profiles[0].Port, profiles[0].Protocol));
        // The padded group name " General Fast " is trimmed, lower-cased and hyphenated.
        Assert.Equal("general-fast", profiles[0].CacheKey);
        Assert.False(profiles[0].IsSmart);
        // The trojan config keeps its address under servers rather than vnext, and both layouts
        // must be read.
        Assert.Equal(("s.example.net", 443), (profiles[1].Host, profiles[1].Port));
        // Only the second profile, named Auto in the Smart Pick group, is expected to be smart.
        Assert.True(profiles[1].IsSmart);
        Assert.Contains("\"vnext\"", profiles[0].OutboundJson);
    }

    [Theory]
    [InlineData("1.2.0", "1.10.0", true)]
    [InlineData("1.0.0", "1.0.0-beta", false)]
    [InlineData("1.0.0", "garbage", false)]
    public void IsNewerComparesNumericVersions(string current, string candidate, bool expected)
    {
        // Parts compare as numbers, so 1.10.0 beats 1.2.0; a pre-release suffix or an unparsable
        // candidate counts as not newer.
        Assert.Equal(expected, UpdateService.IsNewer(current, candidate));
    }

    [Theory]
    [InlineData("2.0.0", "", true, true)]
    [InlineData("2.0.0", "", false, false)]
    [InlineData("2.0.0", "1.5.0", false, true)]
    [InlineData("1.0.0", "", true, false)]
    public void UpdateIsRequiredByMinimumOrMandatoryNewer(string version, string minimum, bool mandatory, bool expected)
    {
        var info = new UpdateInfo { Version = version, Minimum = minimum, Mandatory = mandatory };

        // Against 1.0.0: a mandatory 2.0.0 is required, an optional one only when its minimum
        // 1.5.0 is above current, and a mandatory 1.0.0 is not newer so nothing is required.
        Assert.Equal(expected, UpdateService.IsUpdateRequired("1.0.0", info));
    }

    [Fact]
    public void InstallerResolvesPreferredThenOtherArchitectureThenTopLevel()
    {
        var x64 = new UpdateArchInfo { Url = "https://u.example/x64.exe" };
        var x86 = new UpdateArchInfo { Url = "https://u.example/x86.exe" };
        var blank = new UpdateArchInfo { Sha256 = "ab" };

        // The x64 entry wins when both carry a URL, which assumes the tests run as a 64-bit
        // process.
        Assert.Same(x64, new UpdateInfo { X64 = x64, X86 = x86 }.ResolveForCurrentArchitecture());
        // An x64 entry with a hash but no URL is passed over for the x86 one.
        Assert.Same(x86, new UpdateInfo { X64 = blank, X86 = x86 }.ResolveForCurrentArchitecture());
        var topLevel = new UpdateInfo { Url = "https://u.example/setup.exe", Sha256 = "cd", Size = 9 }.ResolveForCurrentArchitecture();
        // With no architecture entries, the top-level URL, hash and size come back together, the
        // size as a long.
        Assert.Equal(("https://u.example/setup.exe", "cd", 9L), (topLevel.Url, topLevel.Sha256, topLevel.Size));
    }
}
