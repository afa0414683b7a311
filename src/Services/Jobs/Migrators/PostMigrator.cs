/*
 * Moves blog posts and their comments from the site export into nopCommerce in two phases.
 * ExtractAsync stages one row for each live post and one child row for each of its comments that
 * has an id, with the post's key as the comment's parent. LoadAsync works out the blog slug from
 * sampled post paths, then loads posts in batches. Before each batch it refills _comments with
 * that batch's comment rows, which LoadCommentsAsync reads after each post is saved, so the batch
 * callback has to run before the per-row loader. Each post is inserted or updated depending on its
 * existing map entry and content hash.
 */
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Domain;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Helpers;
using MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Squarespace;
using Nop.Core;
using Nop.Core.Domain.Blogs;
using Nop.Services.Blogs;

namespace MelveVo.Plugin.Misc.SquarespaceMigrationToolkit.Services.Jobs.Migrators;

/// <summary>
/// Migrates Squarespace blog posts into nopCommerce blog posts, with their tags, body, publish date and comments.
/// </summary>
public class PostMigrator : EntityMigratorBase
{
    /// <summary>
    /// The end date given to a post that is not published, so that it does not show on the storefront.
    /// </summary>
    public static readonly DateTime HiddenPostEndDateUtc = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    protected readonly IBlogService _blogService;

    /// <summary>
    /// Source key of the blog as a whole, under which LoadAsync records the blog's old slug in the
    /// map.
    /// </summary>
    public static string BlogKey => SquarespaceKey.For(SquarespaceEntityType.Blog, "blog");

    /// <summary>
    /// Comment rows keyed by the source key of their parent post, loaded once for each batch of posts rather than by
    /// querying staging for each post in turn.
    /// </summary>
    protected Dictionary<string, List<MigrationStaging>> _comments = new(StringComparer.Ordinal);

    public PostMigrator(MigrationServices services, IBlogService blogService)
        : base(services)
    {
        _blogService = blogService;
    }

    public override MigrationStepType StepType => MigrationStepType.Posts;

    public override async Task ExtractAsync(MigrationContext context)
    {
        await BeginExtractAsync(context);

        // The callback runs once per export item with its position, and an empty list stages
        // nothing for that item.
        var staged = await ExtractFromSiteExportAsync(context, (item, position) =>
        {
            var entityId = item["id"]?.GetValue<string>();
            var workingState = item["status"]?.GetValue<string>();

            // Anything that is not a post, has no id, or has any of the trashed or deleted
            // statuses is left out entirely, together with its comments.
            if (item["type"]?.GetValue<string>() != "post" || string.IsNullOrEmpty(entityId)
                || workingState is "trashed" or "deleted" or "trash")
            {
                return [];
            }

            var postKey = SquarespaceKey.For(SquarespaceKey.Post, entityId);

            var rows = new List<MigrationStaging>
            {
                NewRow(context, SquarespaceEntityType.Post, postKey, parentKey: null, position, item.ToJsonString())
            };

            // Comment sort orders count only comments that have an id. For three comments where
            // the middle one has no id, the other two get 0 and 1.
            var comments = 0;
            foreach (var comment in (item["comments"] as JsonArray ?? []).OfType<JsonObject>())
            {
                var commentId = comment["id"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(commentId))
                {
                    rows.Add(NewRow(context, SquarespaceEntityType.Comment, SquarespaceKey.For("blog-comment", commentId), postKey, comments++,
                        comment.ToJsonString()));
                }
            }

            return rows;
        });

        await EndExtractAsync(context, staged);
    }

    public override async Task LoadAsync(MigrationContext context)
    {
        // Stored on the context so each post's map metadata can carry the slug. It is still worked
        // out in a dry run, though nothing is saved then.
        context.BlogSlug = await GetBlogSlugAsync(context);

        if (!string.IsNullOrEmpty(context.BlogSlug) && !context.IsDryRun)
        {
            await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Blog, BlogKey,
                SquarespaceMigrationDefaults.OldSlugField, 0, context.Run.Id, true,
                context.BlogSlug, 0, null, null, null, $"/{context.BlogSlug}");

            await LogAsync(context, MigrationLogLevel.Info, $"The migrated blog lives at /{context.BlogSlug}.");
        }

        await LoadRootsAsync(context, [SquarespaceEntityType.Post], SquarespaceMigrationDefaults.LoadBatchDefault,
            async batch =>
            {
                // Only the current batch's comments are held. _comments is replaced, not added to,
                // so a post can find its comments only while its own batch loads.
                var comments = await _services.StagingService.GetChildrenAsync(context.Run.Id,
                    batch.Select(row => row.SourceKey), SquarespaceEntityType.Comment);

                _comments = comments.GroupBy(row => row.ParentKey!).ToDictionary(group => group.Key, group => group.ToList(), StringComparer.Ordinal);
            },
            (row, json) => LoadPostAsync(context, row, json));
    }

    /// <summary>
    /// The blog's slug: the most common first segment among the URLs of a sample of the staged posts.
    /// </summary>
    protected async Task<string> GetBlogSlugAsync(MigrationContext context)
    {
        var paths = (await _services.StagingService.GetSamplesAsync(context.Run.Id, StepType, SquarespaceEntityType.Post, 200))
            .Select(row => SquarespaceJson.Str(SquarespaceJson.Parse(row.Json), "path"));

        // Paths with fewer than two segments are dropped. For "/blog/a", "/Blog/b", "/news/c" and
        // "/about", "about" is dropped and "blog" wins with 2 against 1. When no path qualifies
        // the result is null.
        return paths
            .Select(path => path?.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries))
            .Where(segments => segments is { Length: >= 2 })
            .GroupBy(segments => segments![0].ToLowerInvariant())
            .OrderByDescending(group => group.Count())
            .Select(group => group.Key)
            .FirstOrDefault();
    }

    protected async Task LoadCommentsAsync(MigrationContext context, string postKey, BlogPost post)
    {
        // Does nothing when comment import is off or when no comments were staged for this post in
        // the current batch.
        if (!context.Settings.ImportComments || !_comments.TryGetValue(postKey, out var rows))
        {
            return;
        }

        var skipped = 0;

        // SortOrder follows the comments' order in the export.
        foreach (var row in rows.OrderBy(row => row.SortOrder))
        {
            var comment = SquarespaceJson.Parse(row.Json);
            var status = SquarespaceJson.Str(comment, "status")?.ToLowerInvariant();

            // Removed comments are only counted, and they are reported once as a total after the
            // loop.
            if (status is "rejected" or "deleted" or "spam" or "trash")
            {
                skipped++;
                continue;
            }

            var isApproved = status is "approved" or "ham" or "status" or "1";

            // An already-mapped comment is not imported again. Only its approval is synced, and
            // only when overwriting is enabled.
            var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
            var existing = map == null ? null : await _blogService.GetBlogCommentByIdAsync(map.NopEntityId);

            if (existing != null)
            {
                if (context.Settings.OverwriteExisting && existing.IsApproved != isApproved)
                {
                    existing.IsApproved = isApproved;
                    await _blogService.UpdateBlogCommentAsync(existing);
                }
                continue;
            }

            // A comment whose text is empty once HTML is stripped is skipped and counted with the
            // removed ones.
            var text = HtmlHelper.TextFromHtml(SquarespaceJson.Str(comment, "content"));

            if (string.IsNullOrWhiteSpace(text))
            {
                skipped++;
                continue;
            }

            var author = WebUtility.HtmlDecode(SquarespaceJson.Str(comment, "author") ?? string.Empty).Trim();
            var (firstName, lastName) = NameHelper.Split(author);

            // A missing date falls back to the current time, which then also serves as the guest
            // customer's creation date.
            var createdOn = SquarespaceJson.Date(comment, "dateGmt") ?? DateTime.UtcNow;

            var customer = await GetOrCreateGuestByEmailAsync(context, SquarespaceJson.Str(comment, "email"), firstName, lastName,
                null, createdOn, "Blog comment author" + (string.IsNullOrEmpty(author) ? string.Empty : $" note /{author}"));

            var blogComment = new BlogComment
            {
                BlogPostId = post.Id,
                CustomerId = customer.Id,
                CommentText = text.Trim(),
                IsApproved = isApproved,
                StoreId = context.StoreId,
                CreatedOnUtc = createdOn
            };

            // The insert has to come before the map save, which records the new blogComment.Id.
            await _blogService.InsertBlogCommentAsync(blogComment);

            // Keeps source details that BlogComment has no field for.
            var meta = new JsonObject
            {
                ["authorDisplayName"] = author,
                ["status"] = status,
                ["externalAvatarUrl"] = SquarespaceJson.Str(comment, "externalAvatarUrl")
            };

            await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Comment, row.SourceKey,
                nameof(BlogComment), blogComment.Id, context.Run.Id, true, null, post.Id,
                null, null, meta.ToJsonString(), null);
        }

        if (skipped > 0)
        {
            await LogAsync(context, MigrationLogLevel.Debug,
                $"{skipped} comment(s) on {post.Title} were kept out of the import (rejected, removed, or empty).",
                null, SquarespaceEntityType.Post, postKey, post.Id);
        }
    }

    protected async Task<LoadResult> LoadPostAsync(MigrationContext context, MigrationStaging row, JsonElement json)
    {
        var settings = context.Settings;
        // The source slug is used both as the URL slug override and as a title fallback.
        var slugOverride = SquarespaceJson.Str(json, "slug");
        // The title falls back from title to slug to source key, and is then HTML-decoded, forced
        // onto one line and cut to 400 characters.
        var title = CommonHelper.EnsureMaximumLength(HtmlHelper.SingleLine(WebUtility.HtmlDecode(SquarespaceJson.Str(json, "title") ?? slugOverride ?? row.SourceKey)), 400, null!);
        // A hash of the raw staged JSON, which ShouldUpdate compares and the final map save
        // stores.
        var newHash = MigrationMapService.GetContentHash(row.Json);

        var map = await _services.MapService.GetAsync(context.StoreId, row.SourceKey);
        var post = map == null ? null : await _blogService.GetBlogPostByIdAsync(map.NopEntityId);

        // An unchanged post is not rewritten, but its comments are still loaded, so new or changed
        // comments arrive on a re-run.
        if (post != null && !ShouldUpdate(context, map, null, newHash))
        {
            await LoadCommentsAsync(context, row.SourceKey, post);
            return LoadResult.Skipped(null, post.Id);
        }

        var isNew = post == null;

        // A missing status counts as published. Only the exact lowercase values "draft" and
        // "unpublished" mark a post as unpublished.
        var published = string.IsNullOrEmpty(SquarespaceJson.Str(json, "status")) || SquarespaceJson.Str(json, "status") is not ("draft" or "unpublished");

        var body = await CleanHtmlAsync(context, SquarespaceJson.Str(json, "content"), title);
        var shortDescription = await CleanHtmlAsync(context, SquarespaceJson.Str(json, "excerpt"), title);

        // The plain text comes from the excerpt when it has content, otherwise from the body. It
        // feeds the overview fallback and the meta description.
        var searchText = HtmlHelper.TextFromHtml(string.IsNullOrWhiteSpace(shortDescription) ? body : shortDescription);

        var createdOnUtc = SquarespaceJson.Date(json, "postDateGmt") ?? DateTime.UtcNow;

        // CreatedOnUtc is set only on a new post, so a re-import keeps the original creation date.
        post ??= new BlogPost { IncludeInSitemap = true, CreatedOnUtc = createdOnUtc };

        //Only adopt the blog language when the post is new; on a re-import it would overwrite the previous assignment.
        //
        post.LanguageId = isNew ? GetBlogLanguageId(context) : post.LanguageId;
        post.Title = title;
        // An empty body is replaced with the encoded title, so the post never renders blank.
        post.Body = string.IsNullOrWhiteSpace(body) ? HtmlHelper.Encode(title) : body;
        // Without an excerpt, the overview is the first 300 characters of the plain text.
        post.BodyOverview = string.IsNullOrWhiteSpace(shortDescription) ? HtmlHelper.Encode(HtmlHelper.Truncate(searchText, 300)) : shortDescription;
        post.Tags = GetTags(context, json);
        // Comments are turned off only for posts whose custom content type is "confirmation",
        // compared without case.
        post.AllowComments = !string.Equals(SquarespaceJson.Str(json, "customContentType"), "confirmation", StringComparison.OrdinalIgnoreCase);
        post.MetaTitle = title;
        post.MetaDescription = HtmlHelper.Truncate(HtmlHelper.SingleLine(searchText), 400);

        //Which stores the post shows on, and when, decide whether it renders at all on the target store, so both follow the
        //admin's field choices rather than staying frozen where a field was preserved untouched.
        //
        if (isNew || settings.OverwriteAdminEditableFields)
        {
            post.LimitedToStores = settings.LimitToTargetStore;
            // A published post starts at its post date and has no end. An unpublished one gets an
            // end date in the past, which hides it.
            post.StartDateUtc = published ? createdOnUtc : null;
            post.EndDateUtc = published ? null : HiddenPostEndDateUtc;
        }

        if (isNew)
        {
            // Records the mapping as soon as the post has an Id. The fuller save after the slug
            // and store steps then passes the hash, metadata and source path.
            await _blogService.InsertBlogPostAsync(post);

            await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Post, row.SourceKey, nameof(BlogPost), post.Id, context.Run.Id, true,
                slugOverride ?? string.Empty, 0, null, string.Empty, null, null);
        }
        else
        {
            await _blogService.UpdateBlogPostAsync(post);
        }

        // The slug is set for new posts, when overwriting is enabled, or when the post has lost
        // its active slug. Otherwise an admin-edited slug stays as it is.
        if (isNew || settings.OverwriteAdminEditableFields || string.IsNullOrEmpty(await _services.UrlRecordService.GetActiveSlugAsync(post.Id, nameof(BlogPost), 0)))
        {
            await _services.SlugHelper.EnsureSlugAsync(post, slugOverride, title, 0);
        }

        await SaveStoreMappingAsync(context, post);

        if (!published)
        {
            await LogAsync(context, MigrationLogLevel.Debug, $"Posted {title} (from url /{SquarespaceJson.Str(json, "status")}).",
                null, SquarespaceEntityType.Post, row.SourceKey, post.Id);
        }

        var meta = new JsonObject
        {
            ["isFolder"] = SquarespaceJson.Str(json, "isFolder"),
            ["workflow"] = SquarespaceJson.Str(json, "status"),
            ["blogSlug"] = context.BlogSlug
        };

        // CreatedByPlugin keeps the value from an existing map entry and is true for a first
        // import.
        await _services.MapService.SaveAsync(context.StoreId, SquarespaceEntityType.Post, row.SourceKey, nameof(BlogPost), post.Id, context.Run.Id,
            map?.CreatedByPlugin ?? true, slugOverride ?? string.Empty, 0, null, newHash, meta.ToJsonString(),
            GetSourcePath(context, SquarespaceJson.Str(json, "path") ?? SquarespaceJson.Str(json, "fullPath")));

        // Comments load after the post is saved because each one needs post.Id.
        await LoadCommentsAsync(context, row.SourceKey, post);

        return isNew ? LoadResult.Inserted(post.Id) : LoadResult.Updated(post.Id);
    }

    protected static string GetTags(MigrationContext context, JsonElement json)
    {
        // Copied into a list so categories can be added when that setting is on.
        var terms = SquarespaceJson.Arr(json, "tags").ToList();

        if (context.Settings.PostCategoriesAsTags)
        {
            terms.AddRange(SquarespaceJson.Arr(json, "categories"));
        }

        // The name comes from value, text or name. Commas become spaces because the tags are
        // joined with ", ". For "News", "news" and "A,B" the result is "News, A B": the first
        // spelling wins and tags named "Updates" are dropped.
        var tags = terms
            .Select(term => WebUtility.HtmlDecode(SquarespaceJson.Str(term, "value") ?? SquarespaceJson.Str(term, "text") ?? SquarespaceJson.Str(term, "name") ?? string.Empty).Replace(',', ' ').Trim())
            .Where(tag => tag.Length > 0 && !string.Equals(tag, "Updates", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase);

        return string.Join(", ", tags);
    }

    /// <summary>
    /// The language for newly migrated posts: the configured blog language when it exists, otherwise the default language,
    /// the first language, or 0 when there is none.
    /// </summary>
    public static int GetBlogLanguageId(MigrationContext context)
    {
        var languageId = context.Settings.BlogLanguageId;

        // The configured id is used only when it is positive and matches a loaded language.
        if (languageId > 0 && context.Languages.Any(language => language.Id == languageId))
        {
            return languageId;
        }

        return context.DefaultLanguage?.Id ?? context.Languages.FirstOrDefault()?.Id ?? 0;
    }
}
