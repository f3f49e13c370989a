/*
 * For each category of the "google" contribution provider, runs a Google search in Firefox and
 * waits for result elements with class kltat. It then parses the page source with HtmlAgilityPack
 * and adds each title that has a year to the category. Each category is written back through the
 * provider collection factory. The provider is loaded once in the constructor and shared by
 * Parser. WaitAllThingsLoaded and then SetPageResult must run before _pageResult is read.
 */
using Common.CineData;
using Common.SearchableHelper;
using Common.SharedObject;
using CineBot.Utilities;
using HtmlAgilityPack;
using MoreLinq;
using OpenQA.Selenium;
using OpenQA.Selenium.Firefox;
using OpenQA.Selenium.Support.UI;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GoogleMoviesParser
{
    public class GoogleMovieParser
    {
        /// <summary>
        /// Root of the last page loaded by SetPageResult; Parser reads it right after each call, so
        /// it reflects only the current category.
        /// </summary>
        private HtmlNode _pageResult;
        private ContributionMoviesProvider _provider;

        public GoogleMovieParser()
        {
            // Parser iterates this provider's Categories and passes its Name when saving each one.
            _provider = MongoContext.Instance.ContributionMoviesProviderCollectionFactory.GetProvider("google");
        }

        public void Parser()
        {
            // The driver's command timeout is 180 seconds; leaving the using block closes the
            // browser after the last category.
            using (IWebDriver driver = new FirefoxDriver(new FirefoxBinary(), new FirefoxProfile(), TimeSpan.FromSeconds(180)))
            {
                string googleMoviesFile = Path.Combine(GoogleMovieParserPath.WorkDirectory, GoogleMovieParserPath.GoogleMoviesFile);
                HashSet<ContributionMoviesCategory> movies = File.Exists(googleMoviesFile) ? new HashSet<ContributionMoviesCategory>().FromJSON(File.ReadAllText(googleMoviesFile)) : new HashSet<ContributionMoviesCategory>();
                _provider.Categories.ForEach(category =>{
                    try
                    {
                        string web = category.Searcheable;
                        // Spaces become '+' for the query string, e.g. "films 2016" gives
                        // "films+2016"; other characters are sent as they are.
                        web = web.Replace(" ", "+");
                        driver.Url = string.Format("https://www.google.fr/search?q={0}&ie=utf-8&oe=utf-8&client=firefox-b&gfe_rd=cr&ei=BgirV_CuCOft8wf7j5foBw", web);
                        WaitAllThingsLoaded(driver);
                        SetPageResult(driver);
                        // Each kltat div holds one film title; its year is looked for under the
                        // same parent node.
                        HtmlNodeCollection liens = _pageResult.SelectNodes("//div[@class='kltat']");

                        if (liens.Any())
                        {
                            liens.ForEach(movie =>
                                {
                                    string parsedMovieNameResult = movie.InnerText.InnerTextCleaner();
                                    HtmlNode parsedMovieYearResult = movie.ParentNode.SelectSingleNode(".//div[@class='ellip klmeta']");
                                    // Titles with no ellip klmeta year node are not added.
                                    if (parsedMovieYearResult != null)
                                    {
                                        string parsedMovieYearCleaned = parsedMovieYearResult.InnerText.InnerTextCleaner();
                                        // Each title and year is kept once, so repeated runs add
                                        // only new films.
                                        if (category.Movies.All(a => a.Name != parsedMovieNameResult || a.Year != parsedMovieYearCleaned))
                                            category.Movies.Add(new ContributionMoviesItem()
                                            {
                                                Name = parsedMovieNameResult,
                                                Year = parsedMovieYearCleaned
                                            });
                                    }
                                });

                            // A category without an id gets one before saving, so later updates
                            // target the same record.
                            if (category.Id == Guid.Empty) category.Id = Guid.NewGuid();

                            // Saving per category keeps films already found when a later category
                            // fails.
                            MongoContext.Instance.ContributionMoviesProviderCollectionFactory.UpdateCategory(_provider.Name, category);
                        }
                    }
                    catch (Exception e)
                    {
                        // An error in one category is printed and the loop goes on to the next.
                        Console.WriteLine(e.ToString());
                    }
                });
            }
        }

        private void WaitAllThingsLoaded(IWebDriver driver)
        {
            WebDriverWait wait = new WebDriverWait(driver, TimeSpan.FromSeconds(50));
            By relationsBy = By.XPath("//*[contains(@class,'kltat')]");
            try
            {
                // Waits up to 20 seconds for a kltat element; on timeout the message is printed
                // and parsing still runs on the page as loaded.
                new WebDriverWait(driver, TimeSpan.FromSeconds(20)).Until(ExpectedConditions.ElementExists(relationsBy));
            }
            catch (WebDriverTimeoutException e)
            {
                Console.WriteLine(e.Message);
            }
        }

        private void SetPageResult(IWebDriver driver)
        {
            HtmlDocument doc = new HtmlDocument();
            HtmlNode repage = null;
            // Adds a closing </tr> to each row that runs into another <tr>, </tbody> or </table>
            // without one, so rows nest correctly, e.g. "<tr><td>a<tr>" becomes
            // "<tr><td>a</tr><tr>".
            string HtmlAgilityPackFix = Regex.Replace(driver.PageSource, "<tr[^>]*>(?:(?!</?tr>|</tbody>|</table>).)*?(?=<tr[^>]*>|</tbody>|</table>)", "$&</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            doc.LoadHtml(HtmlAgilityPackFix);

            if (doc.DocumentNode != null)
            {
                HtmlNode body = doc.DocumentNode.SelectSingleNode("//body");
                if (body != null)
                {
                    repage = body.ParentNode;
                }

                // The whole document node is stored, so Parser's //div XPath searches the full
                // page.
                this._pageResult = doc.DocumentNode;
            }
        }

        public void Persist()
        {
        }
    }
}
