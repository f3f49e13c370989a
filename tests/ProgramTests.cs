using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using MongoDB.Bson;
using MongoDB.Driver;
using Xunit;

namespace GoogleMoviesParser.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Goes up four folders from the test build's output folder, and both project paths and the
        /// seed file are resolved from there.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

        /// <summary>
        /// Starts `dotnet run --no-build --project DIR -- ARGS` from the repository's root.
        /// </summary>
        public static Process Start(string project, bool redirect, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Root, RedirectStandardError = redirect, RedirectStandardOutput = redirect };
            // With --no-build, dotnet runs the last build, so both projects must be built before
            // the tests; arguments after -- go to the program.
            foreach (var arg in new[] { "run", "--no-build", "--project", project, "--" }.Concat(args))
                start.ArgumentList.Add(arg);
            return Process.Start(start);
        }

        public static (int ExitCode, string Error) Run(params string[] keys)
        {
            using var process = Start("src", true, keys);
            // Standard error is read in the background while standard output is drained, so
            // neither pipe can fill up and stall the child before it exits.
            var error = process.StandardError.ReadToEndAsync();
            process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, error.Result);
        }

        [Fact]
        public void UnknownKeyEndsInTheFabricsKeyNotFoundException()
        {
            var (exitCode, error) = Run("provider-by-nothing");

            Assert.NotEqual(0, exitCode);
            // The runtime prints an unhandled exception's type and stack trace to standard error,
            // and these two checks read that text.
            Assert.Contains("System.Collections.Generic.KeyNotFoundException", error);
            Assert.Contains("ProviderMovieFabric.Get", error);
        }
    }

    /// <summary>
    /// The stand-ins of stubs/, started once from stubs/seed.json for the parser tests.
    /// </summary>
    public sealed class StandIns : IDisposable
    {
        private readonly Process _process = ProgramTests.Start("stubs", false, Path.Combine(ProgramTests.Root, "stubs", "seed.json"));

        public StandIns()
        {
            foreach (var port in new[] { 27017, 8080, 8443 })
                for (int i = 0; !Listens(port); ++i)
                {
                    // Each port is polled up to 120 times, half a second apart, which gives each
                    // port about a minute before the fixture fails.
                    Assert.True(i < 120, $"the stand-ins do not listen on {port}");
                    Thread.Sleep(500);
                }
        }

        private static bool Listens(int port)
        {
            try
            {
                using var client = new TcpClient("127.0.0.1", port);
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _process.Kill(true);
        }
    }

    /// <summary>
    /// xUnit builds one StandIns for all tests of this class, so each test sees the data that
    /// earlier runs left, and each test checks a different provider.
    /// </summary>
    public class ParserTests : IClassFixture<StandIns>
    {
        private static readonly IMongoCollection<BsonDocument> Providers = new MongoClient("mongodb://127.0.0.1:27017").GetDatabase("contributions").GetCollection<BsonDocument>("ContributionMoviesProvider");

        private static readonly BsonArray Seed = BsonDocument.Parse(File.ReadAllText(Path.Combine(ProgramTests.Root, "stubs", "seed.json")))["contributions"]["ContributionMoviesProvider"].AsBsonArray;

        private static void AssertParsed(string key, string provider, params string[] movies)
        {
            Assert.Equal(0, ProgramTests.Run(key).ExitCode);

            var categories = Providers.Find(new BsonDocument("Name", provider)).Single()["Categories"].AsBsonArray;
            Assert.Equal(movies, categories[0]["Movies"].AsBsonArray.Select(m => $"{m["Name"]} {m["Year"]}"));
            // The driver maps the category's Id property to _id by convention, so a non-empty Guid
            // shows that the parsed category was written with an Id.
            Assert.NotEqual(Guid.Empty, categories[0]["_id"].AsGuid);
            // Only the parsed category is replaced: one that found nothing is as it was.
            Assert.Equal(Seed.Single(p => p["Name"] == provider)["Categories"].AsBsonArray.Skip(1), categories.Skip(1));
        }

        [Fact]
        public void GoogleAppendsTheFilmsThatMatchTheSearchText()
        {
            // A second run appends no film that the category already holds.
            Assert.Equal(0, ProgramTests.Run("provider-by-google").ExitCode);
            AssertParsed("provider-by-google", "google", "Alien 1979", "Blade Runner 1982", "Matrix 1999", "Interstellar 2014");
        }

        [Fact]
        public void SensCritiqueKeepsEachFilmOfEveryPageOnceWithItsYearUnbracketed()
        {
            AssertParsed("provider-by-senscritique", "Sens Critic", "Matrix 1999", "Interstellar 2014", "Jurassic Park 1993", "Les Aventuriers de l'arche perdue 1981");
        }

        [Fact]
        public void CinetraficKeepsEachFilmOfEveryPageOnce()
        {
            AssertParsed("provider-by-cinetrafic", "cinetrafic", "Alien 1979", "Blade Runner 1982", "Matrix 1999", "Interstellar 2014");
        }
    }
}
