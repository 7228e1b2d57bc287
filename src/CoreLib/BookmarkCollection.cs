using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace CoreLib
{
    public class BookmarkCollection
    {
        private readonly List<StoreOptions> _list = new List<StoreOptions>();
        /// <summary>
        /// Maps each address to its position in _list; entries are only appended, so stored indexes
        /// stay valid until QuoteForm clears both.
        /// </summary>
        private readonly Dictionary<IPAddress, int> _map = new Dictionary<IPAddress, int>();
        private readonly object _sync = new object();

        public event BookmarkSerializer RegisterCommand;

        public void IncreaseConnection(IPAddress address, Func<StoreOptions> makeItem, Func<StoreOptions, bool> checkItem,
            long sessionId = 0)
        {
            var item = default(StoreOptions);
            var index = -1;
            var type = ConditionToken.CheckExisting;

            lock (_sync)
            {
                if (_map.TryGetValue(address, out index))
                {
                    item = _list[index];

                    if (checkItem?.Invoke(item) == true)
                        type = ConditionToken.CheckExisting;
                }
                else
                {
                    // The new item's index is the list count taken before the add.
                    index = _list.Count;

                    item = makeItem?.Invoke();

                    // When makeItem is null or returns null, nothing is stored and no event is
                    // raised.
                    if (item != null)
                    {
                        type = ConditionToken.MakeNew;

                        _list.Add(item);
                        _map.Add(address, index);
                    }
                }
            }

            // The event is raised outside the lock so handlers cannot block other callers.
            if (item == null)
                return;

            RegisterCommand?.Invoke(new DriveCollection
            {
                Type = type,
                Item = item,
                Index = index,
                SentinelID = sessionId
            });
        }

        public void QuoteForm()
        {
            lock (_sync)
            {
                _map.Clear();
                _list.Clear();
            }
        }

        public IEnumerable<string> ShowIcon()
        {
            return _list.Select(x => string.Join(",", x.SelectEmulator())).ToList();
        }
    }
}
