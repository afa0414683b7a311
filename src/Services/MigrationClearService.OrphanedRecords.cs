/*
 * For one entity type, deletes rows in nop's shared side tables (slugs, localized properties,
 * store mappings, ACL and, on request, generic attributes) whose entity id no longer exists in
 * that type's table. Each table is handled only when TEntity implements the matching interface.
 * Rows are matched by the class name, so DeleteOrphanedRecordsAsync<Product> touches only rows
 * whose name column is "Product".
 */
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs;
using LinqToDB;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Security;
using Nop.Core.Domain.Stores;
using Nop.Data;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services;

public partial class MigrationClearService
{
    /// <summary>
    /// Deletes slug, locale, store mapping, ACL and (optionally) generic attribute records
    /// that belong to entities of the given type which no longer exist.
    /// </summary>
    protected async Task DeleteOrphanedRecordsAsync<TEntity>(
        MigrationContext context,
        bool genericAttributes = false
    ) where TEntity : BaseEntity
    {
        // This is the short class name without its namespace, for example "Product". It is
        // compared with EntityName, LocaleKeyGroup or KeyGroup below.
        var entityName = typeof(TEntity).Name;

        // This query is never run on its own. Each predicate below embeds it as a NOT EXISTS style
        // subquery per side row.
        var entities = _dataProvider.GetTable<TEntity>();

        #region Slug Records (ISlugSupported)

        // The check is made on the type at run time. A type that does not implement ISlugSupported
        // skips the UrlRecord table entirely.
        if (typeof(ISlugSupported).IsAssignableFrom(typeof(TEntity)))
            await DeleteWhereAsync<UrlRecord>(
                context,
                $"{entityName}ClearService/FetchSlugRecords",
                r => r.EntityName == entityName && !entities.Any(e => e.Id == r.EntityId),
                null,
                null
            );

        #endregion

        #region Locales Records (ILocalizedEntity)

        if (typeof(ILocalizedEntity).IsAssignableFrom(typeof(TEntity)))
            await DeleteWhereAsync<LocalizedProperty>(
                context,
                $"{entityName}ClearService/FetchLocalesRecords",
                l => l.LocaleKeyGroup == entityName &&
                    !entities.Any(e => e.Id == l.EntityId),
                null,
                null
            );

        #endregion

        #region Stores Records (IStoreMappingSupported)

        if (typeof(IStoreMappingSupported).IsAssignableFrom(typeof(TEntity)))
            await DeleteWhereAsync<StoreMapping>(
                context,
                $"{entityName}ClearService/FetchStoresRecords",
                s => s.EntityName == entityName && !entities.Any(e => e.Id == s.EntityId),
                null,
                null
            );

        #endregion

        #region ACL Records (IAclSupported)

        if (typeof(IAclSupported).IsAssignableFrom(typeof(TEntity)))
            await DeleteWhereAsync<AclRecord>(
                context,
                $"{entityName}ClearService/FetchAclsRecords",
                a => a.EntityName == entityName && !entities.Any(e => e.Id == a.EntityId),
                null,
                null
            );

        #endregion

        #region Generic Attributes

        // No interface marks entities with generic attributes, so the caller opts in through the
        // flag, which defaults to false.
        if (genericAttributes)
            await DeleteWhereAsync<GenericAttribute>(
                context,
                $"{entityName}ClearService/FetchGenericAttributesRecords",
                g => g.KeyGroup == entityName && !entities.Any(e => e.Id == g.EntityId),
                null,
                null
            );

        #endregion
    }
}
