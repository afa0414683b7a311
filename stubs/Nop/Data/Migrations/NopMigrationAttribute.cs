// Stand-in of nopCommerce's migration attribute: the version is taken from the migration's date.
using System.Globalization;
using FluentMigrator;

namespace Nop.Data.Migrations;

public enum MigrationProcessType
{
    NoMatter,
    Installation,
    Update
}

[AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
public class NopMigrationAttribute : MigrationAttribute
{
    public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
        : base(GetVersion(dateTime), description)
    {
        TargetMigrationProcess = targetMigrationProcess;
    }

    public MigrationProcessType TargetMigrationProcess { get; }

    /// <summary>
    /// Only slash-separated dates parse here; nopCommerce also accepts dates written with dashes or
    /// dots.
    /// </summary>
    private static long GetVersion(string dateTime) =>
        DateTime.ParseExact(dateTime, ["yyyy/MM/dd HH:mm:ss:fffffff", "yyyy/MM/dd HH:mm:ss"], CultureInfo.InvariantCulture).Ticks;
}
