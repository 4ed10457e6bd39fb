/*
 * Checks the defaults of the settings, alias, workspace and clipboard-transformer models, and that
 * their values survive a System.Text.Json write and read with one shared options instance.
 * Round-trip tests pick values that differ from the defaults, so a field silently dropped would
 * come back as its default and fail the assertion. The last group calls the settings service's
 * private static normalizer through reflection and then reads the same settings object, so the
 * normalizer must change its argument in place.
 */
using System.Text.Json;
using TortaRio.Models;
using FluentAssertions;
using Xunit;

namespace TortaRio.Tests.Services;

/// <summary>설정 직렬화/역직렬화 및 기본값 검증.</summary>
public class SettingsServiceTests
{
    /// <summary>
    /// One static instance is reused by every serialize and deserialize call, so writing and
    /// reading follow identical rules; case-insensitive name matching affects only the reading
    /// side.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNameCaseInsensitive = true,
    };

    [Fact]
    public void AppSettings_DefaultHotkey_IsAltSpace()
    {
        var settings = new AppSettings();
        settings.Hotkey.Should().Be("Alt+Space");
    }

    [Fact]
    public void LauncherSettings_DefaultMaxResults_IsSeven()
    {
        var settings = new LauncherSettings();
        settings.MaxResults.Should().Be(7);
    }

    [Fact]
    public void LauncherSettings_DefaultTheme_IsSystem()
    {
        var settings = new LauncherSettings();
        settings.Theme.Should().Be("system");
    }

    [Fact]
    public void LauncherSettings_DefaultOpacity_IsValid()
    {
        var settings = new LauncherSettings();
        // BeInRange is inclusive, so a default of exactly 0.0 or 1.0 also passes.
        settings.Opacity.Should().BeInRange(0.0, 1.0);
    }

    [Fact]
    public void AppSettings_DefaultMonitorMismatch_IsWarn()
    {
        var settings = new AppSettings();
        settings.MonitorMismatch.Should().Be("warn");
    }

    [Fact]
    public void AppSettings_DefaultCleanupPeriodDays_IsThirty()
    {
        var settings = new AppSettings();
        settings.CleanupPeriodDays.Should().Be(30);
    }

    [Fact]
    public void AppSettings_DefaultIndexPaths_NotEmpty()
    {
        var settings = new AppSettings();
        // Only requires at least one entry out of the box; the actual paths are not checked.
        settings.IndexPaths.Should().NotBeEmpty();
    }

    [Theory]
    [InlineData("system")]
    [InlineData("dark")]
    [InlineData("light")]
    public void LauncherSettings_Theme_AcceptsValidValues(string theme)
    {
        // Only checks that the property keeps what was assigned; rejection of other theme strings
        // is not tested here.
        var settings = new LauncherSettings { Theme = theme };
        settings.Theme.Should().Be(theme);
    }

    [Fact]
    public void AppSettings_Serialization_PreservesHotkey()
    {
        // Ctrl+Space differs from the Alt+Space default, so a hotkey lost in the JSON would come
        // back as the default and fail.
        var original = new AppSettings { Hotkey = "Ctrl+Space" };
        var deserialized = RoundTrip(original);
        deserialized.Hotkey.Should().Be("Ctrl+Space");
    }

    [Fact]
    public void AppSettings_Serialization_PreservesTheme()
    {
        var original = new AppSettings
        {
            Launcher = new LauncherSettings { Theme = "dark" },
        };
        var deserialized = RoundTrip(original);
        deserialized.Launcher.Theme.Should().Be("dark");
    }

    [Fact]
    public void AppSettings_Serialization_PreservesMaxResults()
    {
        var original = new AppSettings
        {
            Launcher = new LauncherSettings { MaxResults = 15 },
        };
        var deserialized = RoundTrip(original);
        deserialized.Launcher.MaxResults.Should().Be(15);
    }

    [Fact]
    public void AppSettings_Serialization_PreservesAliases()
    {
        // The nested list checks that collection items and their string fields are written and
        // read back, not just top-level scalar values.
        var original = new AppSettings
        {
            Aliases = new List<AliasEntry>
            {
                new() { Key = "@test", Type = "url", Target = "https://example.com" }
            }
        };
        var deserialized = RoundTrip(original);
        deserialized.Aliases.Should().HaveCount(1);
        deserialized.Aliases[0].Key.Should().Be("@test");
        deserialized.Aliases[0].Target.Should().Be("https://example.com");
    }

    [Fact]
    public void AppSettings_Serialization_PreservesCleanupPeriodDays()
    {
        var original = new AppSettings { CleanupPeriodDays = 14 };
        var deserialized = RoundTrip(original);
        deserialized.CleanupPeriodDays.Should().Be(14);
    }

    [Fact]
    public void AliasEntry_DefaultShowWindow_IsFalse()
    {
        var entry = new AliasEntry();
        entry.ShowWindow.Should().BeFalse();
    }

    [Theory]
    [InlineData("url")]
    [InlineData("folder")]
    [InlineData("app")]
    [InlineData("batch")]
    [InlineData("api")]
    [InlineData("clipboard")]
    public void AliasEntry_Type_AcceptsAllTypes(string type)
    {
        var entry = new AliasEntry { Type = type };
        entry.Type.Should().Be(type);
    }

    [Fact]
    public void WorkspaceProfile_DefaultWindows_IsEmpty()
    {
        var profile = new WorkspaceProfile();
        profile.Windows.Should().BeEmpty();
    }

    [Fact]
    public void WindowSnapshot_DefaultShowCmd_IsNormal()
    {
        var snap = new WindowSnapshot();
        snap.ShowCmd.Should().Be("Normal");
    }

    [Fact]
    public void WindowSnapshot_DefaultMonitor_IsZero()
    {
        var snap = new WindowSnapshot();
        snap.Monitor.Should().Be(0);
    }

    [Fact]
    public void WindowRect_DefaultValues_AreZero()
    {
        var rect = new WindowRect();
        rect.X.Should().Be(0);
        rect.Y.Should().Be(0);
        rect.Width.Should().Be(0);
        rect.Height.Should().Be(0);
    }

    [Fact]
    public void WorkspaceProfile_Serialization_RoundTrip()
    {
        // RoundTrip is typed to AppSettings, so this profile is serialized directly with the same
        // options; Maximized and Monitor 1 differ from the Normal and 0 defaults, and the
        // non-ASCII name checks that text the default encoder escapes on write is restored on
        // read.
        var original = new WorkspaceProfile
        {
            Name = "작업 프로필",
            Windows = new List<WindowSnapshot>
            {
                new() { Exe = "notepad.exe", ShowCmd = "Maximized", Monitor = 1 }
            }
        };

        var json = JsonSerializer.Serialize(original, JsonOptions);
        var deserialized = JsonSerializer.Deserialize<WorkspaceProfile>(json, JsonOptions);

        deserialized!.Name.Should().Be("작업 프로필");
        deserialized.Windows.Should().HaveCount(1);
        deserialized.Windows[0].Exe.Should().Be("notepad.exe");
        deserialized.Windows[0].ShowCmd.Should().Be("Maximized");
        deserialized.Windows[0].Monitor.Should().Be(1);
    }

    [Fact]
    public void ClipboardTransformer_DefaultTimeout_IsFiveSeconds()
    {
        var transformer = new ClipboardTransformer();
        transformer.Timeout.Should().Be(5000);
    }

    [Fact]
    public void ClipboardTransformer_DefaultType_IsRegex()
    {
        var transformer = new ClipboardTransformer();
        transformer.Type.Should().Be("regex");
    }

    #region LLM 스레시홀드 0 보존

    [Fact]
    public void NormalizeLlmThresholds_ClampsConfiguredValues()
    {
        // Each value lies outside its allowed range: going by the asserts below, 1, 2 and 1000 are
        // raised to 2, 4 and 5000, while 99, 200 and 9 are lowered to 20, 50 and 5.
        var llm = new LlmSettings
        {
            ReadOnlySignatureLoopThreshold = 1,
            ReadOnlyStagnationThreshold = 99,
            NoProgressRecoveryThreshold = 2,
            NoProgressAbortThreshold = 200,
            NoProgressRecoveryMaxRetries = 9,
            ToolExecutionTimeoutMs = 1000,
        };

        InvokeNormalizeLlmThresholds(llm);

        llm.ReadOnlySignatureLoopThreshold.Should().Be(2);
        llm.ReadOnlyStagnationThreshold.Should().Be(20);
        llm.NoProgressRecoveryThreshold.Should().Be(4);
        llm.NoProgressAbortThreshold.Should().Be(50);
        llm.NoProgressRecoveryMaxRetries.Should().Be(5);
        llm.ToolExecutionTimeoutMs.Should().Be(5000);
    }

    [Fact]
    public void NormalizeLlmThresholds_PreservesZeroAsUnset()
    {
        // Every field is zero at once, so any single field clamped like those in the previous test
        // fails here; set beside that test, ReadOnlySignatureLoopThreshold going from 1 to 2 while
        // 0 stays 0 shows that zero is handled before the lower bound applies.
        var llm = new LlmSettings
        {
            ReadOnlySignatureLoopThreshold = 0,
            ReadOnlyStagnationThreshold = 0,
            NoProgressRecoveryThreshold = 0,
            NoProgressAbortThreshold = 0,
            NoProgressRecoveryMaxRetries = 0,
            ToolExecutionTimeoutMs = 0,
        };

        InvokeNormalizeLlmThresholds(llm);

        // 관용값 보정 없이 0을 그대로 유지해 폴백(정책 스레시홀드/기본값) 허용
        llm.ReadOnlySignatureLoopThreshold.Should().Be(0);
        llm.ReadOnlyStagnationThreshold.Should().Be(0);
        llm.NoProgressRecoveryThreshold.Should().Be(0);
        llm.NoProgressAbortThreshold.Should().Be(0);
        llm.NoProgressRecoveryMaxRetries.Should().Be(0);
        llm.ToolExecutionTimeoutMs.Should().Be(0);
    }

    #endregion

    #region 헬퍼

    /// <summary>
    /// The null-forgiving operator is used because serializing a non-null object never yields the
    /// JSON literal null, the only input for which Deserialize returns null.
    /// </summary>
    private static AppSettings RoundTrip(AppSettings original)
    {
        var json = JsonSerializer.Serialize(original, JsonOptions);
        return JsonSerializer.Deserialize<AppSettings>(json, JsonOptions)!;
    }

    private static void InvokeNormalizeLlmThresholds(LlmSettings llm)
    {
        // With NonPublic and Static, the lookup finds the method only while it stays non-public
        // and static under this exact name; a rename or a change to instance or public returns
        // null, and two overloads of the name make GetMethod throw an ambiguity exception.
        var method = typeof(TortaRio.Services.SettingsService).GetMethod(
            "NormalizeLlmThresholds",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

        // Asserting non-null first turns a missing method into a clear test failure instead of a
        // null reference exception at Invoke; exceptions thrown inside the method arrive wrapped
        // in TargetInvocationException.
        method.Should().NotBeNull();
        method!.Invoke(null, new object[] { llm });
    }

    #endregion
}
