/*
 * Exposes TimeSpanParser's display and parsing functions as instance methods; ActivatorProvider
 * gives scripts an instance of this class under the name "functions".
 */
using System;
using System.Net.Http;

namespace ScriptEngine
{
    public class JavascriptHelper

    {
        public JavascriptHelper()
        {
        }

        public string TimeSpanToDisplay(TimeSpan timeSpan) { return Seldevel.Utils.TimeSpanParser.TimeSpanToDisplay(timeSpan); }
        public TimeSpan TimeSpanFromString(string timeString) { return Seldevel.Utils.TimeSpanParser.TimeSpanFromString(timeString); }
    }
}
