using System.Linq;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using CoreLib;
using Seldevel.ScriptedDOMPage;
using Xunit;

namespace Engine.Tests
{
	public class ViewTests
	{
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

			var indexChanges = 0;
			control.SelectedIndexChanged += c => indexChanges++;
			control.SelectedOptionIndex = 1;
			Assert.Equal(1, control.SelectedOptionIndex);
			Assert.Equal(1, changes);
			Assert.Equal(1, indexChanges);

			// The page marks the first option and unmarks the second.
			select.Options.ElementAt(0).SetAttribute(EditorOptions.RegisterCommand(8691), EditorOptions.RegisterCommand(8691));
			select.Options.ElementAt(1).RemoveAttribute(EditorOptions.RegisterCommand(8691));
			Assert.Equal(0, control.SelectedOptionIndex);
			Assert.Equal(2, changes);
			Assert.Equal(2, indexChanges);
		}
	}
}
