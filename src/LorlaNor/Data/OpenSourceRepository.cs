/*
 * Gives EF Core access to one entity type on the DbContext that DbHelper picks from the type's
 * namespace. Reads go through Table or the filter helpers, tracked or not, and raw SQL runs on the
 * same context. Every write goes through Save, which stages one change and commits it with a
 * single SaveChangesAsync call.
 */
using System.Linq.Expressions;
using LorlaNor.Core;
using Microsoft.EntityFrameworkCore;

namespace LorlaNor.Data
{
    public interface IOpenSourceRepository<T> : IRepository<T> where T : class
    {
    }

    /// <summary>
    /// The repository of one entity set, on the context DbHelper picks for the entity's namespace. Every
    /// write is saved at once and leaves nothing tracked, so rows read earlier can be written back.
    /// </summary>
    public class OpenSourceRepository<T> : IOpenSourceRepository<T> where T : class
    {
        private readonly DbContext _context;

        public OpenSourceRepository(IServiceProvider serviceProvider)
        {
            _context = DbHelper.GetContext(serviceProvider, typeof(T).Namespace);
        }

        private DbSet<T> Set => _context.Set<T>();

        public IQueryable<T> Table => Set;

        /// <summary>
        /// FindAsync looks at tracked entities before querying, needs a single int key, and yields
        /// null when nothing matches.
        /// </summary>
        public async Task<T> GetById(int id) => await Set.FindAsync(id);

        public Task<T> First(Expression<Func<T, bool>> predicate, bool asNoTracking = false) =>
            Query(asNoTracking).FirstOrDefaultAsync(predicate);

        public Task<List<T>> GetFilter(Expression<Func<T, bool>> predicate, bool asNoTracking = false) =>
            Query(asNoTracking).Where(predicate).ToListAsync();

        public Task<bool> Any(Expression<Func<T, bool>> predicate) => Set.AnyAsync(predicate);

        public Task<int> Add(T entity) => Save(() => Set.Add(entity));

        public Task<int> Update(T entity) => Save(() => Set.Update(entity));

        public Task<int> Delete(T entity) => Save(() => Set.Remove(entity));

        /// <summary>
        /// The whole list is saved with one SaveChangesAsync call, and the row count is dropped.
        /// </summary>
        public Task BulkAdd(List<T> entities) => Save(() => Set.AddRange(entities));

        public Task BulkDelete(List<T> entities) => Save(() => Set.RemoveRange(entities));

        public Task<int> RunQuery(string sql, params object[] parameters) =>
            _context.Database.ExecuteSqlRawAsync(sql, parameters);

        public Task<List<T>> FromSqlRawAsync(string sql, params object[] parameters) =>
            Set.FromSqlRaw(sql, parameters).AsNoTracking().ToListAsync();

        private IQueryable<T> Query(bool asNoTracking) => asNoTracking ? Set.AsNoTracking() : Set;

        private async Task<int> Save(Action change)
        {
            // Clearing first drops entities still tracked from tracking reads, so their unsaved
            // edits are not written by this save.
            _context.ChangeTracker.Clear();
            change();
            try
            {
                return await _context.SaveChangesAsync();
            }
            finally
            {
                // This runs in finally, so even a failed save leaves no staged change behind for
                // the next one.
                _context.ChangeTracker.Clear();
            }
        }
    }
}
