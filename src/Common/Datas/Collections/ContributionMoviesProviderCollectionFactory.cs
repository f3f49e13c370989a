/*
 * Reads and updates provider documents in the MongoDB collection passed in at construction. A
 * provider is found by its Name, and a category is written into the provider's Categories array in
 * place of the stored element that has the same Searcheable.
 */
using System.Linq;
using Common.SharedObject;
using MongoDB.Driver;
using MongoDB.Driver.Linq;

namespace Common.Datas.Collections
{
    public class ContributionMoviesProviderCollectionFactory
    {
        private readonly IMongoCollection<ContributionMoviesProvider> _collection;

        public ContributionMoviesProviderCollectionFactory(IMongoCollection<ContributionMoviesProvider> collection)
        {
            _collection = collection;
        }

        public ContributionMoviesProvider GetProvider(string name)
        {
            // Gives null when no provider has that name; if several have it, gives the first one
            // the server returns.
            return _collection.Find(p => p.Name == name).FirstOrDefault();
        }

        /// <summary>
        /// Replaces the provider's stored category that has the same Searcheable, since the given
        /// category's Id may be new.
        /// </summary>
        public void UpdateCategory(string providerName, ContributionMoviesCategory category)
        {
            // The positional update replaces only the first matching element; when no provider or
            // category matches, nothing is written and no error is raised.
            _collection.UpdateOne(p => p.Name == providerName && p.Categories.Any(c => c.Searcheable == category.Searcheable),
                Builders<ContributionMoviesProvider>.Update.Set(p => p.Categories.FirstMatchingElement(), category));
        }
    }
}
