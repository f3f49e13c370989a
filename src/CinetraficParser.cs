/*
 * Collects film titles and years for every category of the "cinetrafic" provider by driving one
 * Chrome session through each category's paged listing. For each category, the stored film list is
 * replaced by a fresh one and the page count is read from the pager on the first page. Each page
 * URL is rebuilt from the category's Searcheable address with the page number swapped in. Films
 * are read from PageResult after each LoadPage call and saved through UpdateCategory every fifth
 * page and once at the end. Exceptions are logged at the film, page and category level, so a
 * failing entry is skipped rather than ending the run.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using Common.Datas.Collections;
using Common.PageParsers;
using Common.SharedObject;
using Evrifen.Service.Utilities;
using MoreLinq;
using OpenQA.Selenium;
using OpenQA.Selenium.Chrome;

namespace GoogleMoviesParser
{
    public class CinetraficParser: WebPageParser
    {
        /// <summary>
        /// Loads the provider record named "cinetrafic"; Parse walks its Categories and saves each
        /// one back under Provider.Name.
        /// </summary>
        public CinetraficParser()
        {
            Provider =
                Common.Datas.MongoContext.Instance.ContributionMoviesProviderCollectionFactory.GetProvider(
                    "cinetrafic");
        }

        public override void Parse()
        {
            using (
                IWebDriver driver = new ChromeDriver(ConfigurationManager.AppSettings["chrome-driver-location"],
                    ChromeOptionsProvider.GetChromeOptions()))
            {
                Provider.Categories.Select((o, i) => new
                {
                    obj = o,
                    priority = i
                }).ForEach(category =>
                {
                    try
                    {
                        // The Id is set before anything is saved, so every UpdateCategory call
                        // receives a category with an Id.
                        if (category.obj.Id == Guid.Empty)
                            category.obj.Id = Guid.NewGuid();

                        // Films stored by earlier runs are dropped; the category ends up holding
                        // only what this run finds.
                        category.obj.Movies = new List<ContributionMoviesItem>();
                        LoadPage(driver, category.obj.Searcheable);

                        // The loop reads pages 1 to nbPages - 2, so the default of 3 reads page 1
                        // only, and a pager showing 12 gives 14 and pages 1 to 12.
                        var nbPages = 3;

                        var lastPagerLinks = PageResult.SelectNodes("//div[@class='pager']//a");

                        // The second-to-last pager link is read as the highest page number; the
                        // last one is taken to be a "next" style link. A pager with a single link
                        // gives none, so only page 1 is read.
                        var lastPagerLink = lastPagerLinks?.ElementAtOrDefault(lastPagerLinks.Count - 2)?.SelectSingleNode(".//div");

                        if (lastPagerLink != null)
                            nbPages = int.Parse(Utility.InnerTextCleaner(lastPagerLink.InnerText)) + 2;

                        for (int i = 1; i < nbPages - 1; ++i)
                        {
                            try
                            {
                                var split = category.obj.Searcheable.Replace("http://", string.Empty).Split('/');

                                var link = $"http://{split[0]}/{split[1]}/{split[2]}/{i}/{split[4]}";

                                LoadPage(driver, link);

                                var items = PageResult.SelectNodes("//div[contains(@class,'liste_film_tm')]");

                                // A page without films is passed over once films were found, so the
                                // later pages are read and the final UpdateCategory saves them; a
                                // category without any so far is left as stored.
                                if (items == null)
                                {
                                    if (category.obj.Movies.Any())
                                        continue;
                                    return;
                                }

                                items.ForEach(item =>
                                {
                                    try
                                    {
                                        // A film entry lacking either a title node or a year node
                                        // is skipped.
                                        var nameNode = item.SelectSingleNode(".//div[contains(@class,'liste_item_titre')]");

                                        if (nameNode == null)
                                            return;

                                        var name = Utility.InnerTextCleaner(nameNode.InnerText);

                                        var dateNode = item.SelectSingleNode(".//div[contains(@class,'info_film')]//div[@id='val_year']");

                                        if (dateNode == null)
                                            return;

                                        // The literal text "&nbsp;&nbsp;" is stripped from the
                                        // cleaned year.
                                        var date = Utility.InnerTextCleaner(dateNode.InnerText).Replace("&nbsp;&nbsp;",
                                            string.Empty);

                                        // Duplicates are matched on title alone, so a later film
                                        // with the same title but another year is dropped and the
                                        // first one found is kept.
                                        if (category.obj.Movies.All(a => a.Name != name))
                                            category.obj.Movies.Add(new ContributionMoviesItem
                                            {
                                                Name = name,
                                                Year = date
                                            });
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.Error(ex.ToString());
                                    }
                                });

                                // Saving on every fifth page keeps what was gathered so far stored
                                // while the remaining pages are read.
                                if (i%5 == 0)
                                    Common.Datas.MongoContext.Instance.ContributionMoviesProviderCollectionFactory
                                        .UpdateCategory(Provider.Name, category.obj);
                            }
                            catch (Exception ex)
                            {
                                Logger.Error(ex.ToString());
                            }
                        }

                        Common.Datas.MongoContext.Instance.ContributionMoviesProviderCollectionFactory.UpdateCategory(Provider.Name, category.obj);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex.ToString());
                    }
                });
            }
        }

        /// <summary>
        /// Gives the base wait the XPath of the film-title block that listing pages show.
        /// </summary>
        protected override void WaitAllThingsLoaded(IWebDriver driver)
        {
            base.WaitAllThingsLoaded(driver, "//*[contains(@class,'liste_item_titre')]");
        }
    }
}
