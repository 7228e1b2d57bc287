/*
 * Builds a licenses page. The license list is loaded once per process from resources, validated
 * and sorted by product name. RegisterCommand gets a context from the caller's delegate, given the
 * master CSS, and renders a template with the list. It then registers a script-callable toggle
 * that shows or hides one license's text, and hands the rendered string to the context. Template
 * rendering uses a page provider that resolves every path to null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using AngleSharp.Html.Dom;
using Seldevel.ViewModel;

namespace CoreLib
{
    public class MemoryContext
    {
        public const Int32 reasonEnabled = 580;
        public const Int32 previousAddress = 650;
    
        /// <summary>
        /// Reading the lazy value makes the first construction run LoadLicenses. Every instance
        /// shares the same array.
        /// </summary>
        public OpenSourceProductLicense[] kl = _licenses.Value;

        public static readonly PluginConverter ki = PluginConverter.CloseOutline(EditorOptions.RegisterCommand(2279), 1);
        static private Lazy<OpenSourceProductLicense[]> _licenses = new Lazy<OpenSourceProductLicense[]>(LoadLicenses);
        static private Lazy<string> _masterCss = new Lazy<string>(() => ScreenResources.Resources.GetString(EditorOptions.RegisterCommand(100585), true));

        public static String MasterCss => _masterCss.Value;

        public void RegisterCommand(DeploymentCollection reasonEnabled)
        {
            // The caller's delegate builds the context and receives the master CSS.
            var ctx = reasonEnabled(_masterCss.Value);
            var result = EditorOptions.RegisterCommand(2067);
            var file = ScreenResources.Resources.GetString(result, true);
            var json = new Dictionary<String, Object> { { EditorOptions.RegisterCommand(2120), kl } };
            var jsonString = new BitmapList(false).ReduceControl(result, file, json, new EmptyPageProvider());
            ctx.JSEngine = new ActivatorProvider(null, new[] { typeof(SolutionLoader), typeof(ConnectionProvider), typeof(DockingPaneEventArgs), typeof(MethodEditor) }, false);

            // Toggles by the label's class. If the class is present, it is removed and the content
            // gets the matching license text. If not, the class is added and the content is
            // cleared. In both cases ctx.ReduceControl() is called afterwards.
            ctx.JSEngine.RegisterCommand(EditorOptions.RegisterCommand(2137), new Action<string, IHtmlElement, IHtmlElement>((label, oLabel, oContent) =>
            {
                if (oLabel.ClassList.Contains(EditorOptions.RegisterCommand(100572)))
                {
                    oLabel.ClassList.Remove(EditorOptions.RegisterCommand(100572));
                    // First throws if no license has this ID. IDs are "1", "2", and so on, taken
                    // from the load order.
                    oContent.TextContent = kl.First(e => e.ID == label).LicenseContent;
                }
                else
                {
                    oLabel.ClassList.Add(EditorOptions.RegisterCommand(100572));
                    oContent.TextContent = "";
                }
                ctx.ReduceControl();
            }));

            ctx.RegisterCommand(jsonString);
        }

        static private OpenSourceProductLicense[] LoadLicenses()
        {
            var dRet = new List<OpenSourceProductLicense>();
            var keys = ScreenResources.Resources.GetResourceEntries(EditorOptions.RegisterCommand(2164));
            var idx = 0;
            foreach (var key in keys)
            {
                // Splitting into at most 4 parts keeps the license text whole. For example,
                // "Name\nType\nLink\nLine one\nLine two" gives words[3] as "Line one\nLine two".
                // Each entry needs at least four non-empty lines.
                var words = ScreenResources.Resources.GetString(key, true).Split(new[] { '\n' }, 4, StringSplitOptions.RemoveEmptyEntries);
                var license = new OpenSourceProductLicense
                {
                    ID = (++idx).ToString(),
                    ProductName = words[0],
                    LicenseType = words[1],
                    LicenseLink = words[2],
                    LicenseContent = words[3]
                };
                // The link must parse as an absolute URI whose scheme starts with the configured
                // prefix. Any other link throws, which fails the whole load.
                if (Uri.TryCreate(license.LicenseLink, UriKind.Absolute, out Uri uriResult) &&
                       uriResult.Scheme.StartsWith(EditorOptions.RegisterCommand(2203), StringComparison.InvariantCultureIgnoreCase))
                    dRet.Add(license);
                else
                    throw new Exception(EditorOptions.RegisterCommand(2212) + license.LicenseLink);
            }
            // Sorted by product name for display. The IDs keep their load-order values.
            return dRet.OrderBy(e => e.ProductName).ToArray();
        }

        private class EmptyPageProvider : PageProvider
        {
            public EmptyPageProvider() { }

            public override byte[] ShowIcon(string path)
            {
                return null;
            }
        }

        public delegate ReferenceContext DeploymentCollection(String masterCss);
    }
}
