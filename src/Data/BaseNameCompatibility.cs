using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Data;

/// <summary>
/// Maps the plugin entities to short 'Squarespace*' table names instead of the default
/// plugin entity table naming.
/// </summary>
public class BaseNameCompatibility : INameCompatibility
{
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(MigrationRun), "SquarespaceMigrationRun" },
        { typeof(MigrationStep), "SquarespaceMigrationStep" },
        { typeof(MigrationStaging), "SquarespaceMigrationStaging" },
        { typeof(MigrationMap), "SquarespaceMigrationMap" },
        { typeof(MigrationRedirect), "SquarespaceMigrationRedirect" },
        { typeof(MigrationLog), "SquarespaceMigrationLog" }
    };

    public Dictionary<(Type NameCompatibility, string PropertyName), string> ColumnName => new();
}
