/*
 * Watches a directory tree and, on each change, rereads the path through MenuItemInfo.ShowIcon and
 * passes a new TemplateConverter to the RegisterCommand subscribers. Handlers are added and
 * removed without locks, and the change handler reads the delegate only once, so a concurrent
 * unsubscribe cannot turn it null mid-call. IO and access errors during the reread are dropped; a
 * later change event tries again.
 */
using System;
using System.IO;


namespace CoreLib
{
    public class SelectionType
    {
        private string _path;
        private string _name;
        private FileSystemWatcher _mfsw;
        /// <summary>
        /// Only Changed is handled, so files that are created, deleted or renamed raise nothing
        /// here.
        /// </summary>
        public SelectionType(string name, string path)
        {
            _path = path;

            _name = name;

            _mfsw = new FileSystemWatcher(path);
            _mfsw.Path = path; 
            _mfsw.EnableRaisingEvents = true; 
            _mfsw.IncludeSubdirectories = true; 
            _mfsw.Changed += new FileSystemEventHandler(OnChanged); 
        }
        /// <summary>
        /// Compare-and-swap loop: it combines the handler with a snapshot and retries if another
        /// thread replaced the field in between, so concurrent adds and removes are never lost.
        /// </summary>
        public event Action<TemplateConverter> RegisterCommand
        {
            add
            {
                Action<TemplateConverter> action = RaiseIniSettingsChangedEvent;
                Action<TemplateConverter> action2;
                do
                {
                    action2 = action;
                    Action<TemplateConverter> value2 = (Action<TemplateConverter>)Delegate.Combine(action2, value);
                    action = System.Threading.Interlocked.CompareExchange(ref RaiseIniSettingsChangedEvent, value2, action2);
                }
                while ((object)action != action2);
            }
            remove
            {
                Action<TemplateConverter> action = RaiseIniSettingsChangedEvent;
                Action<TemplateConverter> action2;
                do
                {
                    action2 = action;
                    Action<TemplateConverter> value2 = (Action<TemplateConverter>)Delegate.Remove(action2, value);
                    action = System.Threading.Interlocked.CompareExchange(ref RaiseIniSettingsChangedEvent, value2, action2);
                }
                while ((object)action != action2);
            }
        }
        private Action<TemplateConverter> RaiseIniSettingsChangedEvent;
        /// <summary>
        /// Reads the content again on each call, so every event carries the current file state.
        /// </summary>
        public TemplateConverter IncreaseConnection()
        {
            var content = MenuItemInfo.ShowIcon(_path, true);
            return new TemplateConverter(_name, content, false);
        }

        /// <summary>
        /// FileSystemWatcher raises this on a thread pool thread, so subscribers run off the thread
        /// that created the watcher.
        /// </summary>
        private void OnChanged(object sender, FileSystemEventArgs e)
        {
            var handler = RaiseIniSettingsChangedEvent;
            if (handler == null)
                return;
            TemplateConverter converter;
            try
            {
                converter = IncreaseConnection();
            }
            catch (IOException)
            {
                // File still locked or unreadable; a later change event will reload it.
                return;
            }
            catch (UnauthorizedAccessException)
            {
                return;
            }
            handler(converter);
        }
    }
}
