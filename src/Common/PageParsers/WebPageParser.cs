using System;
using System.Text.RegularExpressions;
using Common.SharedObject;
using Evrifen.Service.Utilities;
using HtmlAgilityPack;
using OpenQA.Selenium;
using OpenQA.Selenium.Support.UI;

namespace Common.PageParsers
{
    /// <summary>
    /// Base of the provider parsers: loads a page in the driver and keeps its source as PageResult.
    /// </summary>
    public abstract class WebPageParser
    {
        public ContributionMoviesProvider Provider { get; protected set; }

        public HtmlNode PageResult { get; private set; }

        public abstract void Parse();

        protected void LoadPage(IWebDriver driver, string url)
        {
            driver.Url = url;
            WaitAllThingsLoaded(driver);
            SetPageResult(driver);
        }

        protected abstract void WaitAllThingsLoaded(IWebDriver driver);

        protected void WaitAllThingsLoaded(IWebDriver driver, string xpath)
        {
            try
            {
                new WebDriverWait(driver, TimeSpan.FromSeconds(20)).Until(d => d.FindElements(By.XPath(xpath)).Count > 0);
            }
            catch (WebDriverTimeoutException e)
            {
                Logger.Error(e.Message);
            }
        }

        protected void SetPageResult(IWebDriver driver)
        {
            HtmlDocument doc = new HtmlDocument();
            // Closes every table row that ends at the next row or at the end of its body or table,
            // so that HtmlAgilityPack nests unclosed rows as siblings.
            doc.LoadHtml(Regex.Replace(driver.PageSource, "<tr[^>]*>(?:(?!</?tr>|</tbody>|</table>).)*?(?=<tr[^>]*>|</tbody>|</table>)", "$&</tr>", RegexOptions.IgnoreCase | RegexOptions.Singleline));
            PageResult = doc.DocumentNode;
        }
    }
}
