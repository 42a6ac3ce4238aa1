/*
 * Shows one workspace file in a chat pane: a selectable path line above a body that reflects
 * loading, the file content or a status note. Render starts the supplied Load delegate from an
 * effect keyed on the request, a retry counter and the delegate, and cancels it when those change
 * or the effect is torn down. The outcome is stored tagged with the request and attempt that
 * produced it, and is displayed only while those tags match the current ones, so an older load
 * never shows for a newer request. Retry bumps the counter, which reruns the load.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using EvdeVio.Helpers;
using EvdeVio.Services;
using Microsoft.UI.Reactor;
using Microsoft.UI.Reactor.Core;
using static Microsoft.UI.Reactor.Factories;

namespace EvdeVio.Chat;

internal sealed record ReactorChatWorkspaceFileProps(
    ChatWorkspaceFileRequest Request,
    Func<ChatWorkspaceFileRequest, CancellationToken, Task<ChatWorkspaceFileResult>> Load);

internal sealed class ReactorChatWorkspaceFile : Component<ReactorChatWorkspaceFileProps>
{
    public override Element Render()
    {
        var request = Props.Request;
        var load = Props.Load;
        // attempt counts retries. Bumping it changes an effect dependency and so starts a fresh
        // load.
        var (attempt, setAttempt) = UseState(0);
        var (loaded, setLoaded) = UseState<Loaded?>(null, true);
        // The dependencies are request, attempt and the loader, with the component instance
        // standing in when the loader is null.
        UseEffect(() =>
        {
            // With no loader nothing starts, and the cleanup does nothing. The body then shows the
            // unsupported note.
            if (load == null)
            {
                return () => { };
            }
            var cancellation = new CancellationTokenSource();
            _ = LoadAsync();
            // Cleanup cancels this run's token, which aborts the load and also stops its result
            // from being stored.
            return () => cancellation.Cancel();

            async Task LoadAsync()
            {
                ChatWorkspaceFileResult result;
                try
                {
                    result = await load(request, cancellation.Token);
                }
                catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
                {
                    // A cancellation after this run's token was cancelled ends quietly, with
                    // nothing logged or stored.
                    return;
                }
                catch (Exception ex)
                {
                    // Only the exception type name is logged. Any failure becomes an Unavailable
                    // result, which offers Retry.
                    Logger.Warn($"[Chat] Workspace file load failed: {ex.GetType().Name}");
                    result = new ChatWorkspaceFileResult(ChatWorkspaceFileStatus.Unavailable, null);
                }
                // Checked again because cancellation can arrive after the load has returned
                // normally.
                if (!cancellation.IsCancellationRequested)
                {
                    // request and attempt are the values captured by this render, so the stored
                    // result records exactly which load it answers.
                    setLoaded(new Loaded(request, attempt, result));
                }
            }
        }, request, attempt, (object?)load ?? this);

        // Example: after Retry moves attempt from 0 to 1, the stored result still has Attempt 0,
        // so result is null and Loading shows until the new load finishes.
        var result = loaded != null && loaded.Request == request && loaded.Attempt == attempt ? loaded.Result : null;
        // The sanitized path is used for display and as the pane's automation name.
        var path = NativeToolProjector.SanitizeToolDisplayValue(request.Path);
        // A missing loader takes precedence, and a null result means the current load has not
        // finished. Stale, Unavailable and any status not listed fall to the last arm, which pairs
        // a note with a Retry button.
        var body = load == null
            ? Note(L("Chat_File_Unsupported"))
            : result == null
                ? Note(L("Chat_File_Loading"))
                : result.Status switch
                {
                    ChatWorkspaceFileStatus.Loaded when string.IsNullOrEmpty(result.Content) => Note(L("Chat_File_Empty")),
                    ChatWorkspaceFileStatus.Loaded => Content(result.Content!),
                    ChatWorkspaceFileStatus.Missing => Note(L("Chat_File_Missing")),
                    ChatWorkspaceFileStatus.NotPreviewable => Note(L("Chat_File_NotPreviewable")),
                    ChatWorkspaceFileStatus.Unsupported => Note(L("Chat_File_Unsupported")),
                    _ => VStack(8,
                        Note(L(result.Status == ChatWorkspaceFileStatus.Stale ? "Chat_File_Stale" : "Chat_File_Unavailable")),
                        Button(L("Chat_File_Retry"), () => setAttempt(attempt + 1))
                            .AutomationName(L("Chat_File_Retry"))
                            .AutomationId("ChatWorkspaceFileRetry")
                            .HAlign(global::Microsoft.UI.Xaml.HorizontalAlignment.Left)
                            .Margin(16, 0)),
                };

        // There is one star column. Row 0 sizes to the path, and row 1 takes the remaining height
        // for the body.
        return Grid([GridSize.Star(1)], [GridSize.Auto, GridSize.Star(1)],
            TextBlock(path)
                .FontSize(12)
                .TextWrapping(TextWrapping.Wrap)
                .IsTextSelectionEnabled()
                .Margin(16, 12, 16, 8)
                .Set(ChatVisuals.StyleSecondaryText)
                .Grid(0, 0, 1, 1).AutomationId("ChatWorkspaceFilePath"),
            body.Grid(1, 0, 1, 1))
            .AutomationId("ChatWorkspaceFilePane")
            .AutomationName(path);
    }

    private static Element Note(string text) => TextBlock(text)
        .TextWrapping(TextWrapping.Wrap)
        .Margin(16, 0, 16, 8)
        .AutomationId("ChatWorkspaceFileStatus");

    /// <summary>
    /// NoWrap keeps file lines intact, so horizontal scrolling is enabled alongside vertical
    /// scrolling.
    /// </summary>
    private static Element Content(string text) => ScrollViewer(
        TextBlock(text)
            .FontFamily(ChatVisuals.CodeFontFamily)
            .FontSize(12)
            .TextWrapping(TextWrapping.NoWrap)
            .IsTextSelectionEnabled()
            .Margin(16, 0, 16, 16)
            .FollowCodeFont())
        .Set(scroll =>
        {
            scroll.HorizontalScrollBarVisibility = global::Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto;
            scroll.VerticalScrollBarVisibility = global::Microsoft.UI.Xaml.Controls.ScrollBarVisibility.Auto;
            scroll.HorizontalScrollMode = Microsoft.UI.Xaml.Controls.ScrollMode.Auto;
        })
        .AutomationId("ChatWorkspaceFileContent");

    private static string L(string key) => LocalizationHelper.GetString(key);

    /// <summary>
    /// Tags a result with the request and attempt of the load that produced it, for the match check
    /// in Render.
    /// </summary>
    private sealed record Loaded(ChatWorkspaceFileRequest Request, int Attempt, ChatWorkspaceFileResult Result);
}
