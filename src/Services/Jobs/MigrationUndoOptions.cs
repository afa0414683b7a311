using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;

/// <summary>
/// Reads the undoRunId (and optional hardDelete) out of an undo step's
/// OptionsJson.
/// </summary>
public static class MigrationUndoOptions
{
    public const string UndoRunIdKey = "undoRunId";
    public const string HardDeleteKey = "hardDelete";

    public static (int UndoRunId, bool HardDelete) Read(string optionsJson)
    {
        JObject options = null;

        try
        {
            options = string.IsNullOrWhiteSpace(optionsJson)
                ? null
                : JObject.Parse(optionsJson);
        }
        catch (JsonException)
        {
            // A malformed OptionsJson is treated the same as a missing one:
            // a clear "UndoRunId was not configured" error is thrown below
            // instead of a raw JsonReaderException.
        }

        int? undoRunId = options?.Value<int?>(UndoRunIdKey);
        if (!undoRunId.HasValue)
        {
            throw new System.InvalidOperationException(
                $"Undo step requires {UndoRunIdKey} in OptionsJson.");
        }

        bool hardDelete = options?.Value<bool?>(HardDeleteKey) ?? false;

        return (undoRunId.Value, hardDelete);
    }
}
