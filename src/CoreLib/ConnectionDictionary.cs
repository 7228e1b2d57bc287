/*
 * Builds the set of loaders for a grid scope and keeps a static list of plugin loaders.
 * IncreaseConnection puts the fixed loaders and, under a Professional license, the registered
 * plugins into one list. It keeps only the loaders whose GridType covers the requested scope.
 * InsertToolbar clears the plugins, runs the reload callback, which can register them again
 * through QuoteForm, and then raises the RegisterCommand event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Seldevel;
using Seldevel.Licensing;

namespace CoreLib
{
    public static class ConnectionDictionary
    {
        public static event Action RegisterCommand;

        /// <summary>
        /// Список плагинов
        /// </summary>
        public static readonly List<DiskLoader> reasonEnabled = new List<DiskLoader>();

        public static ConnectionEditor IncreaseConnection(LicenseScope type, LicenseStatusMode previousAddress,
            bool dataMap = false, StatDefList categoryEnabled = null)
        {
            var layouts = new List<DiskLoader>
            {
                new PaneStack(type),
                new DialogService(),
                new MenuStack(),
                new GroupFactory(),
                new ContextInvoker()
            };
            layouts.Add(new StoreFactory() { Visible = dataMap });
            layouts.Add(new ProjectService());
            layouts.Add(new PluginLayout());
            layouts.Add(new ClientType());
            layouts.Add(new ReferenceInvoker());
            layouts.Add(new CommandLayout());
            // EmulatorToken needs the status to equal Professional exactly, while the plugins
            // below only need the Professional flag to be set. A status that combines Professional
            // with other flags therefore gets the plugins but not EmulatorToken.
            if (previousAddress == LicenseStatusMode.Professional)
            {
                layouts.Add(new EmulatorToken());
            }

            layouts.Add(new RegistryStream());
            layouts.Add(new GroupInfo());
            var ce = new ConnectionEditor();
            if (reasonEnabled != null && previousAddress.HasFlag(LicenseStatusMode.Professional))
            {
                layouts.AddRange(reasonEnabled);
            }

            layouts.Add(new BuilderLayout());
            // HasFlag is true when every bit of type is set in GridType, so a loader marked for
            // several scopes passes for each of them.
            ce.AddRange(layouts.Where(ee => ee.GridType.HasFlag(type)));
            if (categoryEnabled != null)
            {
                // Without a StatDefList, StatDefs keeps its default of null.
                ce.StatDefs = categoryEnabled;
            }

            return ce;
        }

        public static void QuoteForm(DiskLoader layout)
        {
            reasonEnabled.Add(layout);
        }

        /// <summary>
        /// Удаление плагинов
        /// </summary>
        public static void ShowIcon()
        {
            reasonEnabled.Clear();
        }

        public static void InsertToolbar(Action reload)
        {
            ShowIcon();
            reload();
            RegisterCommand?.Invoke();
        }
    }
}
