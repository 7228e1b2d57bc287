/*
 * Bundles a collector and host with an OptionsEditor that the constructor builds from the same
 * arguments, and gives each instance a GUID string as its ID.
 */
using Seldevel.Controller;
using Seldevel.Model;
using System;

namespace CoreLib
{
    public class StoreToken
    {
        /// <summary>
        /// Generated once per instance, and nothing shown reassigns it.
        /// </summary>
        private string _tokenID = Guid.NewGuid().ToString();

        ICollector _collector;
        public ICollector Collector
        {
            get { return _collector; }
            set { _collector = value; }
        }

        /// <summary>
        /// Reads through Collector on each call, so it throws NullReferenceException while
        /// Collector is null.
        /// </summary>
        public string CollectorID
        {
            get { return Collector.CollectorID; }
        }

        public string SessionID
        {
            get { return Collector.SessionID; }
        }
  

        public string UniqueID
        {
            get { return _tokenID; }
            private set { _tokenID = value; }
        }

        public OptionsEditor editor;
        public IHost host;
        public object previousEvent;
        public bool activeSeeker;
        /// <summary>
        /// These return the current public fields, so direct assignments to those fields show up
        /// here.
        /// </summary>
        public OptionsEditor ly { get { return editor; } }
        public IHost lz { get { return host; } }
        public bool mb { get { return activeSeeker; } }
        public OptionsEditor Editor { get { return editor; } }

        public StoreToken(IHost sourceHost, ICollector sourceCollector, bool sourceUsingFilters, string sourceFilterset, CollectorStatus sourceStatus, string sourceSessionName)
        {
            Collector = sourceCollector;
            editor = new OptionsEditor(0);
            editor.Host = sourceHost;
            editor.RegisterCommand(0, sourceUsingFilters, sourceHost);
            editor.Collector = sourceCollector;
            editor.ConfigName = sourceFilterset;
            editor.CollectorStatus = sourceStatus;
            editor.SentinelName = sourceSessionName;
            host = sourceHost;
            activeSeeker = sourceUsingFilters;
        }
    }
}
