using System.Configuration;
using Common.Datas.Collections;
using Common.SharedObject;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;

namespace Common.Datas
{
    /// <summary>
    /// The database named by the "mongo" connection string and its collection factories.
    /// </summary>
    public class MongoContext
    {
        public static MongoContext Instance { get; } = new MongoContext();

        public ContributionMoviesProviderCollectionFactory ContributionMoviesProviderCollectionFactory { get; }

        private MongoContext()
        {
            // The driver stores no Guid until a representation is chosen.
            BsonSerializer.RegisterSerializer(new GuidSerializer(GuidRepresentation.Standard));

            var url = new MongoUrl(ConfigurationManager.ConnectionStrings["mongo"].ConnectionString);
            var database = new MongoClient(url).GetDatabase(url.DatabaseName);
            ContributionMoviesProviderCollectionFactory = new ContributionMoviesProviderCollectionFactory(database.GetCollection<ContributionMoviesProvider>("ContributionMoviesProvider"));
        }
    }
}
