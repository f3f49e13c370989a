/*
 * Fixed working folder and file names where the parser keeps its data.
 */
namespace GoogleMoviesParser
{
    public class GoogleMovieParserPath
    {
        public const string WorkDirectory = @"D:\CineBotData\GoogleMovies\";
        public const string CategoriesFile = "categories.txt";
        public const string GoogleMoviesFile = @"googleMovies.json";
    }
}
