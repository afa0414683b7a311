// Stand-in of nopCommerce's blog service (Nop.Services.Blogs): posts and comments in the BlogPost and BlogComment tables.
using Nop.Core.Domain.Blogs;
using Nop.Data;

namespace Nop.Services.Blogs;

/// <summary>Reads and writes blog posts and comments.</summary>
public interface IBlogService
{
    Task<BlogPost> GetBlogPostByIdAsync(int blogPostId);

    Task InsertBlogPostAsync(BlogPost blogPost);

    Task UpdateBlogPostAsync(BlogPost blogPost);

    /// <summary>Deletes a blog post and its comments.</summary>
    Task DeleteBlogPostAsync(BlogPost blogPost);

    Task<BlogComment> GetBlogCommentByIdAsync(int blogCommentId);

    Task InsertBlogCommentAsync(BlogComment comment);

    Task UpdateBlogCommentAsync(BlogComment comment);

    Task DeleteBlogCommentAsync(BlogComment blogComment);
}

/// <summary>Blog service over the blog tables.</summary>
public class BlogService : IBlogService
{
    protected readonly IRepository<BlogComment> _blogCommentRepository;
    protected readonly IRepository<BlogPost> _blogPostRepository;

    public BlogService(IRepository<BlogComment> blogCommentRepository,
        IRepository<BlogPost> blogPostRepository)
    {
        _blogCommentRepository = blogCommentRepository;
        _blogPostRepository = blogPostRepository;
    }

    public virtual async Task<BlogPost> GetBlogPostByIdAsync(int blogPostId) => await _blogPostRepository.GetByIdAsync(blogPostId);

    public virtual async Task InsertBlogPostAsync(BlogPost blogPost) => await _blogPostRepository.InsertAsync(blogPost);

    public virtual async Task UpdateBlogPostAsync(BlogPost blogPost) => await _blogPostRepository.UpdateAsync(blogPost);

    public virtual async Task DeleteBlogPostAsync(BlogPost blogPost)
    {
        ArgumentNullException.ThrowIfNull(blogPost);

        var blogPostId = blogPost.Id;
        await _blogCommentRepository.DeleteAsync(comment => comment.BlogPostId == blogPostId);
        await _blogPostRepository.DeleteAsync(blogPost);
    }

    public virtual async Task<BlogComment> GetBlogCommentByIdAsync(int blogCommentId) => await _blogCommentRepository.GetByIdAsync(blogCommentId);

    public virtual async Task InsertBlogCommentAsync(BlogComment comment) => await _blogCommentRepository.InsertAsync(comment);

    public virtual async Task UpdateBlogCommentAsync(BlogComment comment) => await _blogCommentRepository.UpdateAsync(comment);

    public virtual async Task DeleteBlogCommentAsync(BlogComment blogComment) => await _blogCommentRepository.DeleteAsync(blogComment);
}
