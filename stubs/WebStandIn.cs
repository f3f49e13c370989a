// Stand-in for the three web sites that the parsers read, which can't be reached from here: the
// search site (https, with a certificate made at start) answers /search?q= with the films of a
// small catalogue that match every query word; the two list sites (http) show the films of a
// catalogue word, two a page, and their pagers count one page past a full last page, so that page
// shows no film. The markup is what the parsers' XPaths read, nothing more.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Stubs
{
    public static class WebStandIn
    {
        private const int PageSize = 2;

        private static readonly (string Title, string Year, string Words)[] Catalogue =
        {
            ("Alien", "1979", "science fiction horreur"),
            ("Blade Runner", "1982", "science fiction"),
            ("Matrix", "1999", "science fiction action aventure"),
            ("Interstellar", "2014", "science fiction aventure"),
            ("Jurassic Park", "1993", "aventure"),
            ("Les Aventuriers de l'arche perdue", "1981", "aventure action"),
            ("Le Parrain", "1972", "drame")
        };

        public static Task Run(int httpPort, int httpsPort)
        {
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                kestrel.Listen(IPAddress.Loopback, httpPort);
                kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(MakeCertificate()));
            });
            var app = builder.Build();

            app.MapGet("/search", (string q) => Html(string.Concat(Find(q.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Select(f => $"<div><div class=\"kltat\">{f.Title}</div><div class=\"ellip klmeta\">{f.Year}</div></div>"))));

            // Cinetrafic's list pages: http://HOST/A/B/PAGE/NAME.
            app.MapGet("/{a}/{b}/{page:int}/{name}", (string a, string b, int page, string name) =>
            {
                var films = Find(name);
                var pages = films.Length / PageSize + 1;
                var pager = "<div class=\"pager\">" + string.Concat(Enumerable.Range(1, pages)
                    .Select(p => $"<a href=\"/{a}/{b}/{p}/{name}\"><div>{p}</div></a>")) + $"<a href=\"/{a}/{b}/{Math.Min(page + 1, pages)}/{name}\"><div>&gt;</div></a></div>";
                return Html(pager + string.Concat(films.Skip((page - 1) * PageSize).Take(PageSize)
                    .Select(f => $"<div class=\"liste_film_tm\"><div class=\"liste_item_titre\">{f.Title}</div><div class=\"info_film\"><div id=\"val_year\">&nbsp;&nbsp;{f.Year}</div></div></div>")));
            });

            // Sens Critique's list pages: page j is shown by the page's script from the fragment #page-j/.
            app.MapGet("/liste/{name}", (string name) =>
            {
                var films = Find(name);
                var pages = films.Length / PageSize + 1;
                return Html("<ul class=\"eipa-pages\">" + string.Concat(Enumerable.Range(1, pages).Select(p => $"<li class=\"eipa-page\"><a href=\"#page-{p}/\">{p}</a></li>"))
                    + "</ul><ul id=\"list\"></ul><footer class=\"lafo-footer\">.</footer><script>var films = " + JsonSerializer.Serialize(films.Select(f => new[] { f.Title, f.Year }))
                    + $";function show() {{ var j = (location.hash.match(/page-(\\d+)/) || [0, 1])[1]; document.getElementById('list').innerHTML = films.slice((j - 1) * {PageSize}, j * {PageSize})"
                    + ".map(f => '<li class=\"elli-item\"><a class=\"elco-anchor\">' + f[0] + '</a> <span class=\"elco-date\">(' + f[1] + ')</span></li>').join(''); }"
                    + "onhashchange = show; show();</script>");
            });

            return app.RunAsync();
        }

        /// <summary>
        /// The films whose title or words hold every one of the given words.
        /// </summary>
        private static (string Title, string Year, string Words)[] Find(params string[] words)
        {
            return Catalogue.Where(f => words.All(w => $"{f.Title} {f.Words}".Split(' ', '\'').Contains(w, StringComparer.OrdinalIgnoreCase))).ToArray();
        }

        private static IResult Html(string body)
        {
            return Results.Content($"<!DOCTYPE html><html><head><meta charset=\"utf-8\"></head><body>{body}</body></html>", "text/html; charset=utf-8");
        }

        private static X509Certificate2 MakeCertificate()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=www.google.fr", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
        }
    }
}
