/*
 * Tests of how chat model metadata is chosen and shown. ChatThinkingProfile.Resolve picks a
 * thread's thinking profile from its stored context, its defaults or the model catalog, in that
 * order. ChatModelLabels turns context sizes, provider names, availability flags and model choices
 * into picker text. The file also checks that permission actions are normalised and that a tool
 * call counts as a confirmed handoff only under strict conditions.
 */
using SelvaVia.Chat;
using SelvaVia.Shared;
using Xunit;

namespace SelvaVia.Tests;

public sealed class ChatTests
{
    /// <summary>
    /// A profile with one level whose id and label are both the given string, and which is also its
    /// default, so any resolved profile can be identified by its Default.
    /// </summary>
    private static ThinkingProfile Profile(string level) => new([new ThinkingLevelOption(level, level)], level);

    private static ThinkingContext Context(string? provider, string? model, string? runtime, ThinkingProfile? profile)
        => new(new ThinkingIdentity(provider, model, runtime), profile);

    [Fact]
    public void StoredThinkingProfileWinsOverDefaultsAndCatalog()
    {
        var thread = new ChatThread
        {
            ThinkingContext = Context("openai", "gpt", null, Profile("own")),
            ThinkingDefaults = Context("openai", "gpt", null, Profile("default"))
        };

        // The thread's own context wins, even though its defaults match the same identity.
        Assert.Equal("own", ChatThinkingProfile.Resolve(thread, null)?.Default);
    }

    [Theory]
    [InlineData("openai", "gpt", "default")]
    [InlineData(null, null, "default")]
    [InlineData("anthropic", "gpt", "catalog-anthropic")]
    [InlineData("openai", "other", null)]
    public void DefaultsApplyOnlyToTheirOwnIdentityElseTheCatalogMatchesExactly(string? provider, string? model, string? expected)
    {
        var thread = new ChatThread
        {
            ModelProvider = provider,
            Model = model,
            ThinkingDefaults = Context("openai", "gpt", null, Profile("default"))
        };
        IReadOnlyList<ChatModelChoice> catalog =
        [
            new("gpt", "GPT", "anthropic", ThinkingContext: Context("anthropic", "gpt", "r1", Profile("catalog-anthropic"))),
            new("gpt", "GPT", "openai", ThinkingContext: Context("openai", "gpt", null, Profile("catalog-openai"))),
        ];

        Assert.Equal(expected, ChatThinkingProfile.Resolve(thread, catalog)?.Default);
    }

    [Fact]
    public void CatalogMatchChecksTheRuntimeId()
    {
        // The two catalog entries differ only in their runtime id; the thread's r2 selects the
        // second entry.
        var thread = new ChatThread { ThinkingContext = Context("openai", "gpt", "r2", null) };
        IReadOnlyList<ChatModelChoice> catalog =
        [
            new("gpt", "GPT", "openai", ThinkingContext: Context("openai", "gpt", "r1", Profile("r1"))),
            new("gpt", "GPT", "openai", ThinkingContext: Context("openai", "gpt", "r2", Profile("r2"))),
        ];

        Assert.Equal("r2", ChatThinkingProfile.Resolve(thread, catalog)?.Default);
    }

    [Theory]
    [InlineData(0, "")]
    [InlineData(999, "999")]
    [InlineData(1000, "1K")]
    [InlineData(1999, "2K")]
    [InlineData(128_500, "128.5K")]
    [InlineData(2_000_000, "2M")]
    public void ContextWindowsAreCompact(int tokens, string expected)
        => Assert.Equal(expected, ChatModelLabels.FormatContextWindow(tokens));

    [Theory]
    [InlineData(128_000, 128_000, "openai · 128K")]
    [InlineData(128_000, 128_040, "openai · 128K runtime · 128.04K native")]
    [InlineData(1_000_000, 1_000_040, "openai · 1,000,000 runtime · 1,000,040 native")]
    [InlineData(32_000, null, "openai · 32K runtime")]
    [InlineData(null, 200_000, "openai · 200K")]
    [InlineData(null, null, "openai")]
    public void MetaSegmentLabelsRuntimeAndNativeContextOnlyWhenTheyDiffer(int? runtime, int? native, string expected)
        => Assert.Equal(expected, ChatModelLabels.BuildMetaSegment(new ChatModelChoice("m", "M", "openai", runtime, native)));

    /// <summary>
    /// The rows set the precedence: unavailable outranks not configured and auth needed (row 2 has
    /// all three), auth needed outranks default, and an available, non-default model gets no
    /// marker.
    /// </summary>
    [Theory]
    [InlineData(true, false, false, true, false, "not configured")]
    [InlineData(true, false, true, false, false, "unavailable")]
    [InlineData(false, true, true, true, true, "auth needed")]
    [InlineData(false, true, false, true, true, "default")]
    [InlineData(false, true, false, true, false, "")]
    public void StateMarkerPrecedence(bool hasFlag, bool configured, bool auth, bool available, bool isDefault, string expected)
        => Assert.Equal(expected, ChatModelLabels.BuildStateMarker(
            new ChatModelChoice("m", "M", HasConfiguredFlag: hasFlag, IsConfigured: configured, RequiresAuth: auth, IsAvailable: available, IsDefault: isDefault)));

    [Fact]
    public void MenuLabelJoinsNameMetaAndState()
    {
        var choice = new ChatModelChoice("opus", "Claude Opus", "anthropic", ContextWindow: 200_000, IsDefault: true);

        // The menu label joins display name, provider, compact window and state marker with middle
        // dots.
        Assert.Equal("Claude Opus · anthropic · 200K · default", ChatModelLabels.BuildMenuLabel(choice));
        Assert.Equal("Default (Claude Opus)", ChatModelLabels.BuildDefaultEntryLabel(choice));
        // A blank display name drops the name in parentheses and leaves plain "Default".
        Assert.Equal("Default", ChatModelLabels.BuildDefaultEntryLabel(choice with { DisplayName = " " }));
    }

    [Theory]
    [InlineData("github-copilot", "GitHub")]
    [InlineData(" LMStudio ", "LM Studio")]
    [InlineData("my-custom_provider", "My Custom Provider")]
    [InlineData("acmeAI", "AcmeAI")]
    public void ProviderNamesKeepKnownBrands(string provider, string expected)
        => Assert.Equal(expected, ChatModelLabels.FormatProviderName(provider));

    [Fact]
    public void PermissionActionsFallBackToDefaultsAndDropDuplicates()
    {
        // An input holding only blanks returns the shared ExecApprovalDefaults instance itself,
        // which Assert.Same checks.
        Assert.Same(ChatPermissionActionKeys.ExecApprovalDefaults, ChatPermissionActionKeys.NormalizeActions([" ", ""]));
        // Duplicates are matched ignoring case, and blanks are dropped; the first spelling and the
        // original order are kept.
        Assert.Equal(["deny", "allow-once"], ChatPermissionActionKeys.NormalizeActions(["deny", "DENY", "allow-once", " "]));
    }

    /// <summary>
    /// A handoff is confirmed only when the call succeeded, its call id is not blank, and both the
    /// handoff input and the receipt name the item's tool.
    /// </summary>
    [Theory]
    [InlineData(ChatToolCallStatus.Success, "call-1", "sessions_yield", "sessions_yield", "sessions_yield", true)]
    [InlineData(ChatToolCallStatus.InProgress, "call-1", "sessions_yield", "sessions_yield", "sessions_yield", false)]
    [InlineData(ChatToolCallStatus.Success, " ", "sessions_yield", "sessions_yield", "sessions_yield", false)]
    [InlineData(ChatToolCallStatus.Success, "call-1", "sessions_yield", "sessions_spawn", "sessions_yield", false)]
    [InlineData(ChatToolCallStatus.Success, "call-1", "sessions_yield", "sessions_yield", "other", false)]
    public void HandoffIsConfirmedOnlyForASucceededCallOfTheSameTool(ChatToolCallStatus status, string callId, string tool, string input, string receipt, bool confirmed)
    {
        var item = new ChatTimelineItem("t1", ChatTimelineItemKind.ToolCall, "", ToolName: tool, ToolResult: status, ToolCallId: callId,
            HandoffInput: new ChatToolHandoffInput(input, true), HandoffReceipt: new ChatToolHandoffReceipt(receipt, null));

        Assert.Equal(confirmed, item.ConfirmedHandoff is not null);
    }
}
