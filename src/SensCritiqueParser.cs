/*
 * Scrapes film titles and years for each category of the stored provider by driving Firefox, then
 * saves each category back to the collection. Parse loads a category's page to read its pager,
 * then loads each numbered page and reads films from PageResult. WaitAllThingsLoaded waits for
 * film anchors, moves to the page footer and then pauses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CineBot.Utilities;
using Common.CineData;
using Common.PageParser;
using Common.SharedObject;
using HtmlAgilityPack;
using MoreLinq;
using OpenQA.Selenium;
using OpenQA.Selenium.Firefox;
using OpenQA.Selenium.Interactions;

namespace GoogleMoviesParser
{
	public class SensCritiqueParser : WebPageParser
	{
		public SensCritiqueParser()
		{
			Provider = MongoContext.Instance.ContributionMoviesProviderCollectionFactory.GetProvider("senscritique");
		}

		public override void Parse()
		{
			using (IWebDriver driver = new FirefoxDriver(new FirefoxBinary(), new FirefoxProfile(), TimeSpan.FromSeconds(180)))
			{
				Provider.Categories.ForEach(category =>
				{
					if (category.Id == Guid.Empty)
						category.Id = Guid.NewGuid();

					// The list is rebuilt from scratch on each run, so films from a previous run
					// are never kept.
					category.Movies = new List<ContributionMoviesItem>();

					LoadPage(driver, category.Searcheable);
					// Without a pager, nbPage stays 3 and only page 1 is read; if the last pager
					// entry reads 5, nbPage is 7 and pages 1 to 5 are read.
					var nbPage = 3;
					var pagesList = PageResult.SelectNodes("//ul[@class='eipa-pages']//li[@class='eipa-page']");
					if (pagesList != null)
					{
						var htmlNode = pagesList.LastOrDefault()?.SelectSingleNode(".//a");
						if (htmlNode == null)
							htmlNode = pagesList.LastOrDefault()?.SelectSingleNode(".//span");

						if (htmlNode != null)
							nbPage = int.Parse(htmlNode.InnerText.InnerTextCleaner()) + 2;
					}
					for (var i = 1; i < nbPage - 1; i++)
					{
						var url = $"{category.Searcheable}#page-{i}/";
						LoadPage(driver, url);

						var movies = PageResult.SelectNodes("//li[contains(@class,'elli-item')]");
						if (movies == null)
							movies = PageResult.SelectNodes("//li[contains(@class,'elpo-item')]");
						// A page without films is passed over once films were found, so they are
						// saved below; a category without any so far is left as stored.
						if (movies == null)
						{
							if (category.Movies.Any())
								continue;
							// This return ends only this category's lambda, so the remaining
							// categories are still parsed.
							return;
						}
						movies.ForEach(item =>
						{
							var nameSection = item.SelectSingleNode(".//a[@class='elco-anchor']");
							if (nameSection == null)
								return;
							var name = nameSection.InnerText.InnerTextCleaner();
							var yearSection = item.SelectSingleNode(".//span[@class='elco-date']");
							if (yearSection == null)
								return;
							var year = yearSection.InnerText.InnerTextCleaner().Replace("(", string.Empty)
								.Replace(")", string.Empty);

							// Names are matched exactly, so a repeated name keeps the year seen
							// first.
							if (category.Movies.All(a => a.Name != name))
								category.Movies.Add(new ContributionMoviesItem
								{
									Name = name,
									Year = year
								});
						});
					}
					MongoContext.Instance.ContributionMoviesProviderCollectionFactory.UpdateCategory(Provider.Name,
						category);
				});
			}
		}

		protected override void WaitAllThingsLoaded(IWebDriver driver)
		{
			base.WaitAllThingsLoaded(driver, "//*[contains(@class,'elco-anchor')]");

			Utility.TryAction(() =>
			{
				var footer = driver.FindElement(By.ClassName("lafo-footer"));
				var builder = new Actions(driver);
				builder.MoveToElement(footer);
				builder.Perform();
			}, 3);
			// The five-second pause runs even when moving to the footer did not succeed.
			Thread.Sleep(5000);
		}
	}
}
