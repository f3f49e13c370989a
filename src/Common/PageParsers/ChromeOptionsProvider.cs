using System.Configuration;
using OpenQA.Selenium.Chrome;

namespace Common.PageParsers
{
    public static class ChromeOptionsProvider
    {
        /// <summary>
        /// Chrome options with the ';'-separated arguments of the "chrome-arguments" setting.
        /// </summary>
        public static ChromeOptions GetChromeOptions()
        {
            var options = new ChromeOptions();
            options.AddArguments(ConfigurationManager.AppSettings["chrome-arguments"].Split(';'));
            return options;
        }
    }
}
