using System.Linq.Expressions;

namespace LorlaNor.Core.Infrastructure.Mongo
{
    /// <summary>Documents of one type per collection in the program's MongoDB database.</summary>
    public interface IMongoRepository
    {
        Task<string> GetCollectionName<T>();
        Task<List<T>> GetAsync<T>(string collectionName, Expression<Func<T, bool>> filter);
        Task<List<TProjection>> GetAsync<TProjection, TDocument>(string collectionName,
            Expression<Func<TDocument, TProjection>> projection, Expression<Func<TDocument, bool>> filter);
        /// <summary>Inserts or replaces each document, matched on the fields the key selector names.</summary>
        Task BulkUpsertDocumentsAsync<T>(string collectionName, List<T> documents, Expression<Func<T, object>> keySelector);
        Task DeleteDocumentsAsync<T>(string collectionName, Expression<Func<T, bool>> filter);
    }
}

namespace LorlaNor.Core.Infrastructure.Mongo.Abstractions
{
    /// <summary>Maps a source record into a Mongo document; the target may be an existing document.</summary>
    public interface ISourceToMongoMapper<TSource, TMongo>
    {
        TMongo Map(TSource source, TMongo target);
    }

    public interface IMongoToTargetMapper<TMongo, TTarget>
    {
    }

    public interface IPartialSourceToMongoMapper<TSource, TMongo>
    {
    }
}
