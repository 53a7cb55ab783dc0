using Microsoft.EntityFrameworkCore;

namespace LorlaNor.Core.Extension
{
    /// <summary>Async execution of repository queries, for code that does not import a LINQ provider.</summary>
    public static class QueryableAsyncExtensions
    {
        public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) =>
            EntityFrameworkQueryableExtensions.ToListAsync(source);

        public static Task<T> MaxAsync<T>(this IQueryable<T> source) =>
            EntityFrameworkQueryableExtensions.MaxAsync(source);
    }
}
