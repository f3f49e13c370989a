/*
 * Gathers film titles and years for every category of the "Sens Critic" provider by paging through
 * each category's list in one Chrome session. The pager on the first page gives the page count.
 * Each page is then opened as the category address with a "#page-n/" fragment, and its list
 * entries are read into a freshly emptied film list. After the pages are read, the category is
 * saved with UpdateCategory. Each page load ends in the overridden WaitAllThingsLoaded, which adds
 * a move to the footer and a fixed pause.
 */
using Common.Datas.Collections;
using Common.PageParsers;
using Common.SharedObject;
using Evrifen.Service.Utilities;
using MoreLinq;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;
using System;
using System.Configuration;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Action = System.Action;
using OpenQA.Selenium.Interactions;

namespace GoogleMoviesParser.SensCritique
{
    public class SensCritiqueParser : WebPageParser
    {
        public SensCritiqueParser()
        {
            Provider = Common.Datas.MongoContext.Instance.ContributionMoviesProviderCollectionFactory.GetProvider("Sens Critic");
        }

        public override void Parse()
        {
            using (IWebDriver driver = new ChromeDriver(ConfigurationManager.AppSettings["chrome-driver-location"], ChromeOptionsProvider.GetChromeOptions()))
            {
                Provider.Categories.ForEach(category =>
                {
                    if (category.Id == System.Guid.Empty)
                        category.Id = System.Guid.NewGuid();

                    // Films from earlier runs are discarded; the category is saved with only what
                    // this run finds.
                    category.Movies = new List<ContributionMoviesItem>();
                    LoadPage(driver, category.Searcheable);

                    int nbPages = 3;
                    // The last numbered pager entry holds the highest page number, which may sit
                    // in a link or in a span, so both are tried.
                    var lastPage = PageResult.SelectNodes("//ul[@class='eipa-pages']//li[@class='eipa-page']")?.LastOrDefault();
                    if (lastPage != null)
                    {
                        var lastPageLink = lastPage.SelectSingleNode(".//a") ?? lastPage.SelectSingleNode(".//span");

                        if (lastPageLink != null)
                            nbPages = int.Parse(Utility.InnerTextCleaner(lastPageLink.InnerText)) + 2;
                    }

                    // Pages 1 to nbPages - 2 are read, so the default of 3 reads page 1 only, and
                    // a last page of 8 gives 10 and pages 1 to 8.
                    for (int j = 1; j < nbPages - 1; ++j)
                    {
                        // Only the fragment changes between pages, as in Searcheable followed by
                        // "#page-2/".
                        string link = $"{category.Searcheable}#page-{j}/";
                        LoadPage(driver, link);
                        // Two list layouts are accepted, and the second is looked up only when the
                        // first finds nothing.
                        var items = PageResult.SelectNodes("//li[contains(@class,'elli-item')]") ?? PageResult.SelectNodes("//li[contains(@class,'elpo-item')]");

                        // A page without films is passed over once films were found, so the
                        // later pages are read and the category saved; a category without any so
                        // far is left as stored. Unlike the other parsers, exceptions here are not
                        // caught and stop the whole run.
                        if (items == null)
                        {
                            if (category.Movies.Any())
                                continue;
                            return;
                        }

                        items.ForEach(item =>
                        {
                            var nameNode = item.SelectSingleNode(".//a[@class='elco-anchor']");

                            if (nameNode == null)
                                return;

                            var name = Utility.InnerTextCleaner(nameNode.InnerText);

                            var dateNode = item.SelectSingleNode(".//span[@class='elco-date']");

                            if (dateNode == null)
                                return;

                            // Parentheses are stripped, so "(1999)" is stored as "1999".
                            var date = Utility.InnerTextCleaner(dateNode.InnerText).Replace("(", string.Empty).Replace(")", string.Empty);

                            // Duplicates are matched on title only, so the first year seen for a
                            // title is kept.
                            if (category.Movies.All(a => a.Name != name))
                                category.Movies.Add(new ContributionMoviesItem
                                {
                                    Name = name,
                                    Year = date
                                });
                        });
                    }

                    Common.Datas.MongoContext.Instance.ContributionMoviesProviderCollectionFactory.UpdateCategory(Provider.Name, category);
                });
            }
        }

        protected override void WaitAllThingsLoaded(IWebDriver driver)
        {
            base.WaitAllThingsLoaded(driver, "//*[contains(@class,'elco-anchor')]");

            // Once the title anchors appear, the pointer is moved onto the footer through an
            // Actions sequence, with Utility.TryAction given 3.
            Utility.TryAction(() =>
            {
                var footer = driver.FindElement(By.ClassName("lafo-footer"));
                Actions actions = new Actions(driver);
                actions.MoveToElement(footer);
                actions.Perform();
            }, 3);

            // Every page load then waits a fixed five seconds, which adds up across all pages and
            // categories.
            Thread.Sleep(5000);
        }
    }
}
