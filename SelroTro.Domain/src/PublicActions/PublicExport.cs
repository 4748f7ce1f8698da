/*
 * Exports a draft's item-set import request to a file the user picks, then turns the result into
 * user-facing copy. TryCreateRequest builds the request from a context. RunExportAsync drives the
 * ExportEffects callbacks in a fixed order: legality, then context, then destination, then
 * legality and context again, then the write. ExportCopy maps each ExportResult to a title,
 * message and success flag.
 */
using System.IO;

namespace SelroTro.Domain.PublicActions;

public static class PublicExport
{
    /// <summary>
    /// A null context yields no request rather than an error; otherwise the work is delegated to
    /// PublicDraftActions.ExportRequest.
    /// </summary>
    public static ItemSetImportRequest? TryCreateRequest(DraftActionContext? context, int championId)
        => context is null ? null : PublicDraftActions.ExportRequest(context, championId);

    // Legality, current context, destination and exact write bytes are separate observations.
    public static async Task<ExportResult> RunExportAsync(ItemSetImportRequest request, DraftActionContext context, ExportEffects effects)
    {
        if (!await effects.Legality(request).ConfigureAwait(false)) return new ExportResult.NotLegal();
        if (!StillExact(request, context, effects)) return new ExportResult.ContextChanged();
        var destination = await effects.ChooseDestination(request).ConfigureAwait(false);
        if (destination is null) return new ExportResult.Cancelled();
        // Both checks repeat after the awaited destination prompt, because legality or the draft
        // can change while the prompt is open.
        if (!await effects.Legality(request).ConfigureAwait(false)) return new ExportResult.NotLegal();
        if (!StillExact(request, context, effects)) return new ExportResult.ContextChanged();
        // The file bytes are produced only at write time. Any exception from producing or writing
        // them becomes WriteFailed instead of propagating.
        try { effects.Write(request.ExportFileData(), destination); }
        catch (Exception) { return new ExportResult.WriteFailed(); }
        return new ExportResult.Saved(destination);
    }

    /// <summary>
    /// Fails when there is no current context. It also fails when the context differs from the
    /// captured one, or when rebuilding a request from it gives a different request.
    /// </summary>
    private static bool StillExact(ItemSetImportRequest request, DraftActionContext context, ExportEffects e)
        => e.CurrentContext() is { } current && current.Equals(context) && request.Equals(e.RequestFor(current));

    public sealed record Copy(string Title, string Message, bool Success);

    /// <summary>
    /// Cancelled maps to null, so nothing is shown. A given fileName overrides the file name taken
    /// from the saved path. WriteFailed and any other result fall to the default message.
    /// </summary>
    public static Copy? ExportCopy(ExportResult result, string? fileName = null) => result switch
    {
        ExportResult.Saved s => new Copy("File saved", "Saved “" + (fileName ?? Path.GetFileName(s.Path)) + "”. In League, open your item sets, choose Import item set, and select this file. LorleNia did not change your League client.", true),
        ExportResult.Cancelled => null,
        ExportResult.NotLegal => new Copy("Not exported", "An item in this build could not be verified for the current patch. No file was saved.", false),
        ExportResult.ContextChanged => new Copy("Not exported", "The draft or selected build changed while exporting. No file was saved; export the current build again.", false),
        _ => new Copy("Not exported", "The file could not be saved there. Choose another folder and try again.", false),
    };
}
