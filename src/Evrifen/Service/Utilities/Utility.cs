using System;
using System.Text.RegularExpressions;

namespace Evrifen.Service.Utilities
{
    public static class Utility
    {
        /// <summary>
        /// Folds every run of white space into one space and trims; entities stay as they are.
        /// </summary>
        public static string InnerTextCleaner(string text)
        {
            return Regex.Replace(text, @"\s+", " ").Trim();
        }

        /// <summary>
        /// Runs the action until it does not throw, at most the given number of times.
        /// </summary>
        public static void TryAction(Action action, int times)
        {
            for (int i = 0; i < times; ++i)
            {
                try
                {
                    action();
                    return;
                }
                catch (Exception)
                {
                }
            }
        }
    }

    public static class Logger
    {
        public static void Error(string message)
        {
            Console.Error.WriteLine(message);
        }
    }
}
