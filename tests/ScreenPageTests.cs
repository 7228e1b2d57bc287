using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CoreLib;
using Remoting.Internal;
using ScreenService;
using Xunit;

namespace Engine.Tests
{
	public class ScreenPageTests : IDisposable
	{
		private readonly string folder = Path.Combine(Path.GetTempPath(), "screen-" + Guid.NewGuid().ToString("N"));

		public ScreenPageTests()
		{
			if (ActivatorProvider.reasonEnabled == null)
				ActivatorProvider.reasonEnabled = "tests";
			Directory.CreateDirectory(Path.Combine(folder, "sub"));
		}

		public void Dispose()
		{
			Directory.Delete(folder, true);
		}

		// Template code runs between two delimiters whose first two characters are those of the
		// placeholder; the output function's name is written with an escaped first letter so the
		// delimiter does not appear inside the code.
		private static string Code(string code)
		{
			return "hs " + code + " hs";
		}

		private static string Escaped(string name)
		{
			return "\\u0068" + name.Substring(1);
		}

		[Fact]
		public void PageScriptRendersItsHtmlThroughTheTemplateRenderer()
		{
			var output = Escaped(EditorOptions.RegisterCommand(7276));
			var page = Code("var n = 2 + 3; this['" + output + "']('<b>' + n + '</b>' + greeting);");
			var provider = new FolderPageProvider(folder);
			provider.CloneStream += (sender, args) => { args.su = Encoding.UTF8.GetBytes(page); args.sv = true; };

			var html = provider.JoinCondition("page.html", new Dictionary<string, object> { { "greeting", "hi" } });

			Assert.Equal("<b>5</b>hi", html);
		}

		[Fact]
		public void PageScriptRendersThroughTheScreenServerAndItsClientProxy()
		{
			var output = Escaped(EditorOptions.RegisterCommand(7276));
			var setMetaData = Escaped(EditorOptions.RegisterCommand(1273));
			var page = Code("settings.Title = 'set by script'; settings.Count = 3; this['" + setMetaData + "'](settings); this['" + output + "']('<b>' + (2 + 3) + '</b>');");
			var provider = new FolderPageProvider(folder);
			provider.CloneStream += (sender, args) => { args.su = Encoding.UTF8.GetBytes(page); args.sv = true; };
			int port = TestPorts.FreePort();
			using (var server = new TcpServerTransport(port))
			using (var client = new TcpClientTransport(port))
			{
				var screen = new ScreenServer(provider, server);
				screen.ScriptAddinSetters.Add("settings", () => new ScreenTests.PageSettings());
				var proxy = new OutlineManager(EditorOptions.RegisterCommand(1494), client);

				Assert.Equal("<b>5</b>", screen.GetPage(new ImageCollection { Page = "page.html" }).HTML);
				Assert.Equal("<b>5</b>", proxy.GetPage(new ImageCollection { Page = "page.html" }).HTML);
				Assert.Equal(page, proxy.GetStringResource("page.html"));

				var settings = new ScreenTests.PageSettings();
				proxy.DoAction(new ImageCollection { Page = "page.html" }).EditableSettings.Save(settings);
				Assert.Equal("set by script", settings.Title);
				Assert.Equal(3, settings.Count);
			}
		}

		[Fact]
		public void OutputOfATemplateParsedByThePageStaysInThePage()
		{
			var output = Escaped(EditorOptions.RegisterCommand(7276));
			var loadFile = Escaped(EditorOptions.RegisterCommand(7247));
			// The parsed text sits in a string of the code, so its delimiters and output name are
			// escaped for the string as well.
			var parsed = Escaped("hs") + " this[\"\\" + output + "\"](\"XY\"); " + Escaped("hs");
			var page = Code("this['" + loadFile + "']('" + parsed + "'); this['" + output + "']('Q');");

			Assert.Equal("XYQ", new BitmapList().ReduceControl("page.html", page, new Dictionary<string, object>(), new FolderPageProvider(folder)));
		}

		[Fact]
		public void PageRendersWithoutGlobalState()
		{
			var page = Code("this['" + Escaped(EditorOptions.RegisterCommand(7276)) + "']('Z');");

			Assert.Equal("Z", new BitmapList().ReduceControl("page.html", page, null, new FolderPageProvider(folder)));
		}

		[Fact]
		public void ScriptErrorIsReportedWithItsPosition()
		{
			var renderer = new BitmapList();
			var error = Assert.ThrowsAny<Exception>(() =>
				renderer.ReduceControl("page.html", Code("undefinedFunction();"), new Dictionary<string, object>(), new FolderPageProvider(folder)));
			Assert.Contains("undefinedFunction", error.Data["_myTag"].ToString());
		}

		[Fact]
		public void OneCharacterOfTrailingTextIsKept()
		{
			var set = new TreeNodeSet();
			new ProcessFactory(new FolderPageProvider(folder), "page.html").SearchStore(Code("x") + "A", set);
			Assert.EndsWith(EditorOptions.RegisterCommand(6196) + "0" + EditorOptions.RegisterCommand(3678), set.SaveFunction().TrimEnd());
		}

		[Fact]
		public void BundleBuiltFromAFolderServesItsEntriesAndVerifiedReadsAreRefused()
		{
			File.WriteAllText(Path.Combine(folder, "sub", "page.html"), "<p>one</p>");
			var bytes = MenuItemInfo.ShowIcon(folder, true);

			var bundle = new TemplateConverter("pages", bytes, false);
			Assert.Equal("<p>one</p>", Encoding.UTF8.GetString(bundle.DisconnectCondition("sub/page.html")));

			Assert.ThrowsAny<Exception>(() => new TemplateConverter("pages", bytes, true));

			// A package loaded from a stream has no name; its read reaches the integrity check.
			File.WriteAllText(Path.Combine(folder, "Signature.txt"), "sub/page.html = AA==");
			var loaded = new TemplateConverter();
			loaded.QuoteForm(new MemoryStream(MenuItemInfo.ShowIcon(folder, false)));
			Assert.Throws<SymbolScope>(() => loaded.DisconnectCondition("sub/page.html"));

			// A signed folder lists each file under its entry name, a space kept as it is.
			File.WriteAllText(Path.Combine(folder, "sub", "a b.html"), "<p>two</p>");
			MenuItemInfo.RegisterCommand(folder, folder + ".part");
			File.Delete(folder + ".part");
			Assert.Contains("sub/a b.html = ", File.ReadAllText(Path.Combine(folder, "Signature.txt")));
		}

		[Fact]
		public void ServedFolderKeepsItsSignatureListAndItsReadIsRefused()
		{
			File.WriteAllText(Path.Combine(folder, "page.html"), "<p>one</p>");
			File.WriteAllText(Path.Combine(folder, "Signature.txt"), "page.html = x");
			Assert.ThrowsAny<Exception>(() => new FolderPageProvider(folder).SelectEmulator("page.html"));
			Assert.Equal("page.html = x", File.ReadAllText(Path.Combine(folder, "Signature.txt")));
		}

		[Fact]
		public void MissingBundleIsReportedAsNotFound()
		{
			var provider = new FolderPageProvider(Path.Combine(folder, "missing"));
			Assert.Throws<SymbolScope>(() => provider.SelectEmulator("page.html"));
		}
	}
}
