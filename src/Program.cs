namespace GoogleMoviesParser
{
    /// <summary>
    /// Runs the parser of each provider key given on the command line, in turn.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            foreach (var key in args)
                ProviderMovieFabric.Instance.Get(key).Parse();
        }
    }
}
