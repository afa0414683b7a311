// Stand-in of nopCommerce's installation schema: a table for every entity of the stand-in libraries.
using FluentMigrator;
using Nop.Core;
using Nop.Data.Extensions;

namespace Nop.Web.Host;

[Migration(HostVersion, "nopCommerce host tables")]
public class HostSchemaMigration : Migration
{
    public const long HostVersion = 1;

    public override void Up()
    {
        foreach (var type in typeof(BaseEntity).Assembly.GetTypes()
                     .Where(t => t.IsClass && !t.IsAbstract && typeof(BaseEntity).IsAssignableFrom(t)))
            this.TableFor(type);
    }

    public override void Down()
    {
    }
}
