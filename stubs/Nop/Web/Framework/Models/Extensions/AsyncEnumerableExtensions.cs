// Stand-in of the async LINQ helper nopCommerce code calls on plain lists (SelectAwait): projects each item with an async selector.
namespace System.Linq;

public static class AsyncEnumerableSelectExtensions
{
    /// <summary>Projects each item of <paramref name="source"/> in order, awaiting <paramref name="selector"/> for each.</summary>
    public static async IAsyncEnumerable<TResult> SelectAwait<TSource, TResult>(this IEnumerable<TSource> source,
        Func<TSource, ValueTask<TResult>> selector)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(selector);

        foreach (var item in source)
            yield return await selector(item);
    }
}
