// Starts the stand-ins of stubs/: MongoDB on 27017 (seeded from the JSON file given as argument),
// the list sites on http 8080 and the search site on https 8443, all on 127.0.0.1.
namespace Stubs
{
    public class Program
    {
        public static Task Main(string[] args)
        {
            return Task.WhenAny(new MongoStandIn(args.FirstOrDefault()).Run(27017), WebStandIn.Run(8080, 8443)).Unwrap();
        }
    }
}
