/*
 * Base for objects that collect a fixed set of string fields and report them as labeled pairs.
 * RegisterCommand turns the fields into label and value pairs, combining some fields into one
 * value through helper calls, and drops every pair whose value is null or empty.
 * IncreaseConnection turns each remaining pair into one string. Subclasses fill the fields through
 * QuoteForm and ShowIcon, which run a getter and store either its result or text describing the
 * failure instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CoreLib
{
    public abstract class OptionsOptions
    {

        /// <summary>
        /// Every field starts as null, and a field left null produces no pair in RegisterCommand.
        /// </summary>
        public string reasonEnabled;
        public string previousAddress;
        public string dataMap;
        public string categoryEnabled;
        public string optionsSet;
        public string lockCache;
        public string currentGenerator;
        public string queryCollection;
        public string lastUserData;
        public string dataToken;
        public string lineEnabled;
        public string nameAvailable;
        public string parentOutput;
        public string pathCollection;
        public string colorCollection;
        public string parentContainer;
        public string nextManager;
        public string lineCollection;
        public string queryCache;
        public string variableAvailable;
        public string versionList;
        public string reasonAvailable;
        public string firstQuery;
        public string childAddress;
        public List<string> aof;

        protected OptionsOptions()
        {
        }

        /// <summary>
        /// Pairs keep the order in which they are added below. Labels come from EditorOptions
        /// lookups, and some values are built from several fields before filtering.
        /// </summary>
        public virtual List<KeyValuePair<string, string>> RegisterCommand()
        {
            List<KeyValuePair<string, string>> values = new List<KeyValuePair<string, string>>();
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67284), this.reasonEnabled));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67303), previousAddress));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67320), dataMap));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67335), categoryEnabled));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67356), BitmapQueue.RegisterCommand(optionsSet, EditorOptions.RegisterCommand(3934))));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67399), FileLoader.RegisterCommand(EditorOptions.RegisterCommand(67420), parentContainer, EditorOptions.RegisterCommand(67441), nextManager)));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67470), ReferenceSet.RegisterCommand(new string[] { EditorOptions.RegisterCommand(67497), lockCache, EditorOptions.RegisterCommand(67518), currentGenerator, EditorOptions.RegisterCommand(67541), queryCollection, EditorOptions.RegisterCommand(67558), lastUserData })));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67579), dataToken));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67612), lineEnabled));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67635), nameAvailable));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67644), parentOutput));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67659), pathCollection));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67670), colorCollection));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67687), FileLoader.RegisterCommand(EditorOptions.RegisterCommand(67704), queryCache, EditorOptions.RegisterCommand(67715), lineCollection)));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67736), variableAvailable));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67763), versionList));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67810), versionList));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67863), firstQuery));
            values.Add(new KeyValuePair<string, string>(EditorOptions.RegisterCommand(67900), childAddress));
            // Filtering runs after the values are built, so a combined value is dropped only when
            // its helper returns null or an empty string.
            return values.Where(pair => !string.IsNullOrEmpty(pair.Value)).ToList();
        }

        public virtual List<string> IncreaseConnection()
        {
            List<KeyValuePair<string, string>> values = this.RegisterCommand();
            // Works on the filtered list, so the output has one string per non-empty pair, in the
            // same order.
            return values.Select(pair => GroupManager.RegisterCommand(pair.Key, EditorOptions.RegisterCommand(5528), pair.Value)).ToList();
        }

        protected void QuoteForm(ref string target, Func<string> getter, Func<Exception, string> onError = null)
        {
            // A failed getter yields the exception message, so the field then holds that message
            // and it appears in RegisterCommand like any other value.
            target = this.ShowIcon(getter, onError);
        }

        protected string ShowIcon(Func<string> getter, Func<Exception, string> onError = null)
        {
            try
            {
                return getter();
            }
            catch (Exception ex)
            {
                // A value returned by onError is used even when it is null or empty, which removes
                // the field from RegisterCommand's output. If onError itself throws, that
                // exception is swallowed and the original message is used.
                if (onError != null)
                {
                    try
                    {
                        return onError(ex);
                    }
                    catch
                    {
                    }
                }

                // Reached when there is no onError or when it threw; for example, a getter that
                // throws InvalidOperationException stores that exception's Message.
                return ex.Message;
            }
        }
    }
}
