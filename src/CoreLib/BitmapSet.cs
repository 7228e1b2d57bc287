/*
 * Holds a byte array next to a list of actions and runs every action on demand, gathering their
 * failures so that one failing action does not stop the rest.
 */
using System;
using System.Linq;
using System.Collections.Generic;

namespace CoreLib
{
    public class BitmapSet
    {
        private readonly byte[] zipData;
        private readonly System.Collections.Generic.List<System.Action> actions = new System.Collections.Generic.List<System.Action>();

        public BitmapSet(byte[] zipData, IEnumerable<Action> actions)
        {
            this.zipData = zipData;
            // The actions are copied into this object's own list, so later changes to the sequence
            // passed in do not change what RegisterCommand runs.
            this.actions.AddRange(actions);
        }

        public byte[] ZipData
        {
            get { return this.zipData; }
        }

        /// <summary>
        /// Runs the actions in list order, even after one throws. If exactly one failed, that
        /// exception is thrown as it is. If two or more failed, they are thrown together as one
        /// AggregateException in the order they happened. With no failures it returns normally.
        /// </summary>
        public void RegisterCommand()
        {
            var list = new List<Exception>();
            foreach (var action in this.actions)
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    list.Add(ex);
                }
            }

            // If there was only one exception thrown, then throw that up without wrapping.
            if (list.Count == 1)
            {
                throw list.First();
            }

            if (list.Any())
            {
                throw new AggregateException(list);
            }
        }
    }
}
