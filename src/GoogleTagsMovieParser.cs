/*
 * Runs one Google search per category of the "google" provider, using the category's Searcheable
 * text as the query. It collects the title and year of each film in the result panel into that
 * category. Categories are handled one by one in a shared Chrome session: navigate, wait for the
 * title nodes, snapshot the page with SetPageResult, then parse and save. A category is saved only
 * when the search returned film nodes, and any exception is logged before the next category
 * starts.
 */
using Common.Datas.Collections;
using Common.PageParsers;
using OpenQA.Selenium.Interactions;
using System.Configuration;
using System.Linq;
using Evrifen.Service.Utilities;
using MoreLinq;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;

namespace GoogleMoviesParser
{
    public class GoogleTagsMovieParser : WebPageParser
    {
        public GoogleTagsMovieParser()
        {
            Provider = Common.Datas.MongoContext.Instance.ContributionMoviesProviderCollectionFactory.GetProvider("google");
        }

        public override void Parse()
        {
            using (IWebDriver driver = new ChromeDriver(ConfigurationManager.AppSettings["chrome-driver-location"], ChromeOptionsProvider.GetChromeOptions()))
            {
                Provider.Categories.ForEach(category =>
                {
                    try
                    {
                        string tag = category.Searcheable;

                        // Spaces become '+' in the query string and no other characters are
                        // escaped, so "films de guerre" is sent as films+de+guerre.
                        tag = tag.Replace(" ", "+");

                        driver.Url = $"https://www.google.fr/search?q={tag}&ie=utf-8&oe=utf-8&client=firefox-b&gfe_rd=cr&ei=BgirV_CuCOft8wf7j5foBw";

                        WaitAllThingsLoaded(driver);

                        SetPageResult(driver);

                        var movies = PageResult.SelectNodes("//div[@class='kltat']");

                        if (movies != null && movies.Any())
                        {
                            movies.ForEach(movie =>
                            {
                                var title = Utility.InnerTextCleaner(movie.InnerText);

                                // The year is looked up under the title's parent node; a title
                                // with no year node there is not added.
                                var yearDiv = movie.ParentNode.SelectSingleNode(".//div[@class='ellip klmeta']");

                                if (yearDiv != null)
                                {
                                    var year = Utility.InnerTextCleaner(yearDiv.InnerText);

                                    // Movies are appended to whatever the category already holds,
                                    // each title and year once, so repeated runs add only new films.
                                    if (category.Movies.All(a => a.Name != title || a.Year != year))
                                        category.Movies.Add(new Common.SharedObject.ContributionMoviesItem
                                        {
                                            Name = title,
                                            Year = year
                                        });
                                }
                            });

                            // The Id is assigned and the category saved only when the search
                            // produced film nodes; categories without results stay as stored.
                            if (category.Id == System.Guid.Empty)
                                category.Id = System.Guid.NewGuid();

                            Common.Datas.MongoContext.Instance.ContributionMoviesProviderCollectionFactory.UpdateCategory(Provider.Name, category);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        Logger.Error(ex.ToString());
                    }
                });
            }
        }

        protected override void WaitAllThingsLoaded(IWebDriver driver)
        {
            // Waits for the result-title class before the page is captured.
            base.WaitAllThingsLoaded(driver, "//*[contains(@class,'kltat')]");
        }
    }
}
