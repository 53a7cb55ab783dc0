/*
 * Data access for GeneralTable rows. Each method opens its own dependency-injection scope, asks
 * DbHelper.GetContext for the context registered under the GeneralTable namespace, runs one query
 * or save, and disposes the scope on return. Reads use AsNoTracking, so the entities they return
 * are detached. Passing those entities back to UpdateData or DeleteData attaches them to a fresh
 * context there.
 */
using System.Linq.Expressions;
using EntityModel.Internal;
using LorlaNor.Core.Infrastructure;
using LorlaNor.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace LorlaNor.Services.Helpers;


public class GeneralService : IGeneralService
{
    private readonly IServiceProvider _serviceProvider;

    public GeneralService(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public async Task<int> AddData(GeneralTable generalTable)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = DbHelper.GetContext(scope, typeof(GeneralTable).Namespace);
        await context.AddAsync(generalTable);
        // Returns the count SaveChangesAsync reports as written, which is 1 for a lone row with no
        // related entities attached.
        return await context.SaveChangesAsync();
    }

    public async Task<List<GeneralTable>> All(Expression<Func<GeneralTable, bool>> expression)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = DbHelper.GetContext(scope, typeof(GeneralTable).Namespace);
        return await context.Set<GeneralTable>().AsNoTracking().Where(expression).ToListAsync();
    }

    public async Task<bool> Any(Expression<Func<GeneralTable, bool>> expression)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = DbHelper.GetContext(scope, typeof(GeneralTable).Namespace);
        return await context.Set<GeneralTable>().AsNoTracking().Where(expression).AnyAsync();
    }

    public async Task<int> Count(Expression<Func<GeneralTable, bool>> expression)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = DbHelper.GetContext(scope, typeof(GeneralTable).Namespace);
        return await context.Set<GeneralTable>().AsNoTracking().Where(expression).CountAsync();
    }

    public async Task<int> DeleteData(GeneralTable generalTable)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = DbHelper.GetContext(scope, typeof(GeneralTable).Namespace);
        // Entry attaches the detached entity to this new context. Setting Deleted makes
        // SaveChangesAsync issue a delete matched on the entity's key values, without loading the
        // row first.
        var deletedEntity = context.Entry(generalTable);
        deletedEntity.State = EntityState.Deleted;
        return await context.SaveChangesAsync();
    }

    public async Task<GeneralTable> First(Expression<Func<GeneralTable, bool>> expression = null)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = DbHelper.GetContext(scope, typeof(GeneralTable).Namespace);
        // A null predicate becomes an always-true one, so the call returns the first row the
        // database yields, or null when the table is empty.
        return await context.Set<GeneralTable>().AsNoTracking().FirstOrDefaultAsync(expression ?? (_ => true));
    }

    public async Task<List<GeneralTable>> GetFilter(Expression<Func<GeneralTable, bool>> expression, int page, int limit)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = DbHelper.GetContext(scope, typeof(GeneralTable).Namespace);
        // Page is 1-based. For example, page 3 with limit 20 skips (3-1)*20 = 40 rows and takes
        // rows 41 to 60.
        var query = context.Set<GeneralTable>().AsNoTracking().Where(expression).Skip((page - 1) * limit).Take(limit);
        return await query.ToListAsync();
    }

    public async Task<List<GeneralTable>> GetFilter(Expression<Func<GeneralTable, bool>> expression)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = DbHelper.GetContext(scope, typeof(GeneralTable).Namespace);
        return await context.Set<GeneralTable>().AsNoTracking().Where(expression).ToListAsync();
    }

    public async Task<int> UpdateData(GeneralTable generalTable)
    {
        using var scope = _serviceProvider.CreateScope();
        var context = DbHelper.GetContext(scope, typeof(GeneralTable).Namespace);
        // Update attaches the detached entity with every property marked modified, so all columns
        // are written from its current values.
        context.Update(generalTable);
        return await context.SaveChangesAsync();
    }

    public async Task<List<GeneralTable>> GetAll()
    {
        using var scope = _serviceProvider.CreateScope();
        var context = DbHelper.GetContext(scope, typeof(GeneralTable).Namespace);
        return await context.Set<GeneralTable>().AsNoTracking().ToListAsync();
    }

        /// <summary>
        /// Unlike the methods, this property creates no scope. The context comes from the root
        /// provider and is not disposed here, so the query can be composed and enumerated after the
        /// property returns.
        /// </summary>
        public virtual IQueryable<GeneralTable> Table => DbHelper.GetContext(_serviceProvider, typeof(GeneralTable).Namespace).Set<GeneralTable>().
AsNoTracking().AsQueryable();
}
