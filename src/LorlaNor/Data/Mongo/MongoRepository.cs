/*
 * Reads, upserts and deletes documents in MongoDB collections of one database, named by
 * MongoDbConfig.Database or "LorlaNor" when that is null. Filtered reads run on the server. A
 * projection read fetches whole documents and then runs the compiled projection in memory. A bulk
 * upsert turns each document into a replace-with-upsert keyed on the members a key selector names,
 * reads their values by reflection, and sends them all as one bulk write.
 */
using System.Linq.Expressions;
using LorlaNor.Core.Configuration.AppConfigs;
using LorlaNor.Core.Infrastructure.Mongo;
using MongoDB.Bson;
using MongoDB.Driver;

namespace LorlaNor.Data.Mongo
{
    /// <summary>One collection per document type, named after the type, in the program's database.</summary>
    public class MongoRepository : IMongoRepository
    {
        private readonly IMongoDatabase _database;

        public MongoRepository(IMongoClient client)
        {
            // The name is read once here, so a later change to MongoDbConfig does not move an
            // existing repository.
            _database = client.GetDatabase(MongoDbConfig.Database ?? "LorlaNor");
        }

        /// <summary>
        /// Only the short type name is used, so a type Shop.Order maps to the collection "Order".
        /// </summary>
        public Task<string> GetCollectionName<T>() => Task.FromResult(typeof(T).Name);

        public async Task<List<T>> GetAsync<T>(string collectionName, Expression<Func<T, bool>> filter) =>
            await _database.GetCollection<T>(collectionName).Find(filter).ToListAsync();

        /// <summary>The server only filters; the projection is applied here.</summary>
        public async Task<List<TProjection>> GetAsync<TProjection, TDocument>(string collectionName,
            Expression<Func<TDocument, TProjection>> projection, Expression<Func<TDocument, bool>> filter)
        {
            var documents = await GetAsync(collectionName, filter);
            return documents.Select(projection.Compile()).ToList();
        }

        public async Task BulkUpsertDocumentsAsync<T>(string collectionName, List<T> documents, Expression<Func<T, object>> keySelector)
        {
            if (documents == null || documents.Count == 0)
                return;

            // For example, x => new { x.Code, x.Year } gives Code and Year, and x => x.Id on an
            // int gives Id once KeyMembers unwraps the boxing conversion.
            var keys = KeyMembers(keySelector.Body).ToList();
            var models = documents.Select(document => new ReplaceOneModel<T>(
                new BsonDocument(keys.Select(k => new BsonElement(k, BsonValue.Create(typeof(T).GetProperty(k)!.GetValue(document))))),
                document) { IsUpsert = true });
            await _database.GetCollection<T>(collectionName).BulkWriteAsync(models);
        }

        public Task DeleteDocumentsAsync<T>(string collectionName, Expression<Func<T, bool>> filter) =>
            _database.GetCollection<T>(collectionName).DeleteManyAsync(filter);

        /// <summary>
        /// A nested member such as x.A.B yields only B, and any other expression shape throws.
        /// </summary>
        private static IEnumerable<string> KeyMembers(Expression body) => body switch
        {
            NewExpression n => n.Arguments.SelectMany(KeyMembers),
            UnaryExpression u => KeyMembers(u.Operand),
            MemberExpression m => new[] { m.Member.Name },
            _ => throw new ArgumentException($"Unsupported key selector: {body}")
        };
    }
}
