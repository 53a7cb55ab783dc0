using System.Linq.Expressions;

namespace LorlaNor.Core
{
    /// <summary>Reads and writes one entity set; every write is saved at once.</summary>
    public interface IQueryRepository<T> where T : class
    {
        IQueryable<T> Table { get; }
        Task<T> GetById(int id);
        Task<List<T>> GetFilter(Expression<Func<T, bool>> predicate, bool asNoTracking = false);
        Task<int> Update(T entity);
        Task BulkAdd(List<T> entities);
        Task BulkDelete(List<T> entities);
        /// <summary>Runs SQL whose {n} placeholders become parameters; returns the affected rows.</summary>
        Task<int> RunQuery(string sql, params object[] parameters);
        Task<List<T>> FromSqlRawAsync(string sql, params object[] parameters);
    }

    public interface IRepository<T> : IQueryRepository<T> where T : class
    {
        Task<T> First(Expression<Func<T, bool>> predicate, bool asNoTracking = false);
        Task<bool> Any(Expression<Func<T, bool>> predicate);
        /// <summary>Inserts the row and fills its generated key.</summary>
        Task<int> Add(T entity);
        Task<int> Delete(T entity);
    }

    /// <summary>The container's identity, filled from the management server at start.</summary>
    public static class LorlaNorVersion
    {
        public static string ApiKey { get; set; }
        public static int ContainerID { get; set; }
        public static string Email { get; set; }
        public static string ContainerDescription { get; set; }
        public static string BillIxdedorSiteUUID { get; set; }
        public static string ContainerImageTag { get; set; }
        public static bool IsBase { get; set; }
        public static List<string> Integrations { get; set; }
    }

    public interface ILocalizationService
    {
        EntityModel.Internal.LocalizationResource GetLocalizationResourceByName(string resourceName);
        EntityModel.Internal.LocalizationResource GetLocalizationResourceByName(string resourceName, int languageId, bool logIfNotFound = true);
    }
}
