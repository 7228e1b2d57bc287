using System.Linq;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using CoreLib;
using MetaUI;
using Seldevel.ScriptedDOMPage;
using Xunit;

namespace Engine.Tests
{
	public class ViewTests
	{
		[Fact]
		public void ColourTextReadsHexAndNamesAndFallsBackToTransparent()
		{
			Assert.Equal(PluginConverter.DetachForm((byte)0, (byte)172, (byte)218), PluginConverter.CloseOutline("#00acda"));
			Assert.Equal(PluginConverter.DetachForm((byte)255, (byte)0, (byte)0, (byte)128), PluginConverter.CloseOutline("#80FF0000"));
			Assert.Equal(PluginConverter.ShowIcon, PluginConverter.CloseOutline("red"));
			Assert.Equal(PluginConverter.RegisterCommand, PluginConverter.CloseOutline(EditorOptions.RegisterCommand(77206)));
			Assert.Equal(PluginConverter.DetachForm(0f, 0f, 0f, 0.3f), PluginConverter.CloseOutline("#12345", 0.3f));

			Assert.Equal(PluginConverter.DetachForm(0.25f, 0.25f, 0.25f, 1f), PluginConverter.ResolveSolution(0f, 0f, 0.25f, 1f));
			var blue = PluginConverter.ResolveSolution(2f / 3f, 1f, 0.5f, 1f);
			Assert.Equal(0f, blue.ReplaceNode, 3);
			Assert.Equal(0f, blue.ReduceControl, 3);
			Assert.Equal(1f, blue.SearchProcess, 3);
		}

		[Fact]
		public void SelectControlReportsItsOptionsAndSelection()
		{
			var document = new HtmlParser().ParseDocument("<select id='pick'><option value='a'>Alpha</option><option value='b'>Beta</option></select>");
			var select = (IHtmlSelectElement)document.QuerySelector("select");
			var control = new SelectControlHtmlElement(select, null);
			var changes = 0;
			control.Changed += c => changes++;

			Assert.Equal("pick", control.ID);
			Assert.Equal(control.LiteHtmlTagIdent.ToString(), select.GetAttribute(EditorOptions.RegisterCommand(9523)));
			Assert.Equal(new[] { "a/Alpha", "b/Beta" }, control.GetOptions().Select(o => o.Value + "/" + o.Text));
			Assert.False(control.GetOptions()[0].AreSame(control.GetOptions()[1]));
			Assert.Equal(-1, control.SelectedOptionIndex);

			control.SelectedOptionIndex = 1;
			Assert.Equal(1, control.SelectedOptionIndex);
			Assert.Equal(1, changes);
		}

		public class CopySample
		{
			public string Name { get; set; }
		}

		[Fact]
		public void CopiedSettingSharesNoNodeOrObjectWithItsSource()
		{
			var sourceObject = new CopySample { Name = "one" };
			var source = new MetaSettings(sourceObject).Root;
			var copy = source.Copy(new MetaSetting(), false);

			copy["Name"].SetValue("two");
			Assert.Equal("one", source["Name"].ValueStr);
			Assert.Same(copy, copy["Name"].Parent);
			Assert.Null(copy["Name"].BackingObject);

			var target = new CopySample();
			copy.Save(target);
			Assert.Equal("two", target.Name);
			Assert.Equal("one", sourceObject.Name);
		}
	}
}
