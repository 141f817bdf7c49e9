using System.Security.Cryptography;
using System.Text.Json;

namespace Elrano.Update.Client;

/// <summary>
/// Keeps the highest accepted sequence and the SHA-256 of its payload in a small JSON file, so an
/// older or altered record is refused.
/// </summary>
public static class ReplayGuard
{
    private sealed record State(long Sequence, string Sha256);

    /// <summary>
    /// A replayed or altered record throws InvalidDataException; a state file that is missing (when
    /// required) or unreadable throws IOException.
    /// </summary>
    public static void Accept(string statePath, long sequence, byte[] payload, bool requireExistingState)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(statePath);
        var hash = Convert.ToHexString(SHA256.HashData(payload));
        if (File.Exists(statePath))
        {
            State? state;
            try { state = JsonSerializer.Deserialize<State>(File.ReadAllText(statePath)); }
            catch (JsonException exception) { throw new IOException("Replay state is unreadable", exception); }
            if (state is null)
            {
                throw new IOException("Replay state is unreadable");
            }

            if (sequence < state.Sequence)
            {
                throw new InvalidDataException("Update record is older than one already accepted");
            }

            if (sequence == state.Sequence)
            {
                if (!string.Equals(hash, state.Sha256, StringComparison.Ordinal))
                {
                    throw new InvalidDataException("Update record differs from the one accepted with the same sequence");
                }

                return;
            }
        }
        else if (requireExistingState)
        {
            throw new FileNotFoundException("Replay state is missing", statePath);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(statePath))!);
        var temporary = statePath + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(new State(sequence, hash)));
        File.Move(temporary, statePath, true);
    }
}
