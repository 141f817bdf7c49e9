/*
 * Holds a verified update offer's artifact details and release notes chosen by language. An
 * internal authority keeps the verified snapshot, an expiry and a replay sequence, so
 * RequireCurrent rejects a changed or expired copy before passing the sequence to ReplayGuard.
 */
using System.Collections.ObjectModel;

namespace Elrano.Update.Client;

public sealed record VerifiedUpdateOffer(
    string Product,
    string Version,
    string Notes,
    string FileName,
    long SizeBytes,
    string Sha256,
    Uri ArtifactUri)
{
    internal OfferAuthority? Authority { get; init; }
    public IReadOnlyDictionary<string, string> ReleaseNotes { get; init; } = new ReadOnlyDictionary<string, string>(new Dictionary<string, string>());
    public string NotesFor(string? language) => SelectNotes(ReleaseNotes, language) ?? Notes;

    internal static string? SelectNotes(IReadOnlyDictionary<string, string> notes, string? language)
    {
        // Keeps only the primary subtag, so "pt-BR" or "pt_BR" looks up "pt", and null looks up
        // "en".
        var lang = (language ?? "en").Split('-', '_')[0].ToLowerInvariant();
        // Falls back to the "en" entry, then null, so NotesFor returns Notes.
        return notes.TryGetValue(lang, out var found) ? found : notes.GetValueOrDefault("en");
    }
}

internal sealed record OfferAuthority(VerifiedUpdateOffer Snapshot, string ReplayPath, long Sequence, byte[] Payload, DateTimeOffset ExpiresAt)
{
    public void RequireCurrent(VerifiedUpdateOffer offer)
    {
        // Clears Authority on the copy so the record comparison covers only the offer's own
        // fields.
        if (Snapshot != offer with { Authority = null } || DateTimeOffset.UtcNow >= ExpiresAt)
            throw new InvalidDataException("Offer was changed or has expired");
        ReplayGuard.Accept(ReplayPath, Sequence, Payload, true);
    }
}

public sealed record UpdateCheckResult(UpdateAvailability Status, string Version, string Notes, VerifiedUpdateOffer? Offer = null)
{
    public string? InstalledVersion { get; init; }
}
