using System;
using System.Collections.Generic;
using MongoDB.Bson.Serialization.Attributes;

namespace Common.SharedObject
{
    public class ContributionMoviesItem
    {
        public string Name { get; set; }
        public string Year { get; set; }
    }

    public class ContributionMoviesCategory
    {
        public Guid Id { get; set; }
        public string Searcheable { get; set; }
        public List<ContributionMoviesItem> Movies { get; set; } = new List<ContributionMoviesItem>();
    }

    /// <summary>
    /// A provider document: its name and its categories. The stored document's _id is not mapped.
    /// </summary>
    [BsonIgnoreExtraElements]
    public class ContributionMoviesProvider
    {
        public string Name { get; set; }
        public List<ContributionMoviesCategory> Categories { get; set; } = new List<ContributionMoviesCategory>();
    }
}
