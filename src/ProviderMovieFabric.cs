/*
 * Maps each provider type string to a factory that builds a new parser, all reached through one
 * shared Instance.
 */
using System;
using System.Collections.Generic;
using Common.PageParsers;
using GoogleMoviesParser.SensCritique;

namespace GoogleMoviesParser
{
    public static class ProviderMovieType
    {
        public static string Google = "provider-by-google";
        public static string SensCritic = "provider-by-senscritique";
        public static string CineTrafic = "provider-by-cinetrafic";
    }

    public class ProviderMovieFabric : Dictionary<string, Func<WebPageParser>>
    {
        private ProviderMovieFabric()
        {
            Add(ProviderMovieType.Google, () => new GoogleTagsMovieParser());
            Add(ProviderMovieType.SensCritic, () => new SensCritique.SensCritiqueParser());
            Add(ProviderMovieType.CineTrafic, () => new CinetraficParser());
        }

        /// <summary>
        /// Each call builds a fresh parser, which loads its provider again in its constructor; an
        /// unknown type makes the indexer throw KeyNotFoundException.
        /// </summary>
        public WebPageParser Get(string type)
        {
            return this[type]();
        }

        public static ProviderMovieFabric Instance { get; } = new ProviderMovieFabric();
    }
}
