// Stand-in of nopCommerce's async LINQ helpers: they run the query through linq2db
// (a plain in-memory IQueryable runs synchronously).
using System.Linq.Expressions;
using LinqToDB.Async;
using Nop.Core;

namespace System.Linq;

public static class AsyncIQueryableExtensions
{
    public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => AsyncExtensions.ToListAsync(source);

    public static Task<T[]> ToArrayAsync<T>(this IQueryable<T> source) => AsyncExtensions.ToArrayAsync(source);

    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source) => AsyncExtensions.FirstOrDefaultAsync(source);

    public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) =>
        AsyncExtensions.FirstOrDefaultAsync(source, predicate);

    public static Task<bool> AnyAsync<T>(this IQueryable<T> source) => AsyncExtensions.AnyAsync(source);

    public static Task<bool> AnyAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) =>
        AsyncExtensions.AnyAsync(source, predicate);

    public static Task<int> CountAsync<T>(this IQueryable<T> source) => AsyncExtensions.CountAsync(source);

    public static Task<int> CountAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate) =>
        predicate == null ? AsyncExtensions.CountAsync(source) : AsyncExtensions.CountAsync(source, predicate);

    public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize, bool getOnlyTotalCount = false)
    {
        if (source == null)
            return new PagedList<T>(new List<T>(), pageIndex, pageSize);
        pageSize = Math.Max(pageSize, 1);
        var count = await AsyncExtensions.CountAsync(source);
        var data = new List<T>();
        if (!getOnlyTotalCount)
            data.AddRange(await AsyncExtensions.ToListAsync(source.Skip(pageIndex * pageSize).Take(pageSize)));
        return new PagedList<T>(data, pageIndex, pageSize, count);
    }
}
