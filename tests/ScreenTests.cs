using System.Collections.Generic;
using System.Globalization;
using CoreLib;
using LiteHtmlSharp;
using MetaUI;
using Seldevel.ScriptedDOMPage;
using Xunit;

namespace Engine.Tests
{
	public class ScreenTests
	{
		public class PageSettings
		{
			public string Title { get; set; }
			public int Count { get; set; }
			public bool Enabled { get; set; }
			public double Scale { get; set; }
		}

		public class OuterSettings
		{
			public PageSettings Inner { get; set; } = new PageSettings();
		}

		[Fact]
		public void MetaSettingsBuiltFromAnObjectRoundTripThroughJson()
		{
			var source = new PageSettings { Title = "trace", Count = 7, Enabled = true };
			var json = new MetaSettings(source).Serialize(false);

			var target = new PageSettings();
			MetaSettings.Deserialize(json).Save(target);

			Assert.Equal("trace", target.Title);
			Assert.Equal(7, target.Count);
			Assert.True(target.Enabled);
		}

		[Fact]
		public void MetaSettingsReadOnAnotherCultureKeepTheirNumbers()
		{
			var culture = CultureInfo.CurrentCulture;
			try
			{
				CultureInfo.CurrentCulture = new CultureInfo("de-DE");
				var json = new MetaSettings(new PageSettings { Scale = 1.5 }).Serialize(false);
				CultureInfo.CurrentCulture = new CultureInfo("en-US");
				var target = new PageSettings();
				MetaSettings.Deserialize(json).Save(target);
				Assert.Equal(1.5, target.Scale);
			}
			finally
			{
				CultureInfo.CurrentCulture = culture;
			}
		}

		[Fact]
		public void AliasIsReplacedOnlyAtTheStartOfAPath()
		{
			var settings = new MetaSettings(new OuterSettings { Inner = new PageSettings { Title = "inner" } });
			settings.Aliases["t"] = "Inner";
			Assert.Equal("inner", settings["t.Title"].ValueStr);
		}

		[Fact]
		public void RangeControlWritesAttributesItDoesNotHaveYet()
		{
			var input = (AngleSharp.Html.Dom.IHtmlInputElement)new AngleSharp.Html.Parser.HtmlParser().ParseDocument("<input id='level'>").QuerySelector("input");
			var range = new RangeControlHtmlElement(input, null);
			range.Min = 0;
			range.Value = 2.5f;
			Assert.Equal(2.5f, range.Value);
			Assert.Equal("0", input.GetAttribute(EditorOptions.RegisterCommand(9300)));
		}

		[Fact]
		public void PageHostRegistersItsControlsWhichReadAndWriteTheirElementsAndRunTheirScripts()
		{
			if (ActivatorProvider.reasonEnabled == null)
				ActivatorProvider.reasonEnabled = "tests";
			var host = new ReferenceContext(new Container(), null, new System.Type[0]);
			host.IncreaseConnection();
			var controls = new Dictionary<string, ControlHtmlElement>();
			host.QuoteForm += control => controls.Add(control.ID, control);

			host.RegisterCommand("<html><body><textarea id='note'>old</textarea><textarea id='echo'></textarea><p>text</p></body></html>");

			Assert.Equal(new[] { "note", "echo" }, controls.Keys);
			var note = (TextBoxControlHtmlElement)controls["note"];
			var echo = (TextBoxControlHtmlElement)controls["echo"];
			Assert.Equal("old", note.Text);
			host.JSEngine.RegisterCommand("note", note).RegisterCommand("echo", echo);
			note.OnChangeExpression = "echo.Text = note.Text + '!'";

			note.Text = "new";

			Assert.Equal("new", note.HtmlElement.TextContent);
			Assert.Equal("new!", echo.HtmlElement.TextContent);
		}

		[Fact]
		public void LossPercentCountsAnsweredAndLostProbes()
		{
			var point = new MenuType { LatencyCount = 8, LostPacketCount = 2 };
			Assert.Equal(20f, point.LostPacketPc, 3);
		}

		[Fact]
		public void NotParticipatingMarkerHasItsOwnText()
		{
			Assert.Equal(EditorOptions.RegisterCommand(77132), LatencyStatCalculator.DisconnectCondition(LatencyStatCalculator.previousAddress));
			Assert.Equal(EditorOptions.RegisterCommand(77125), LatencyStatCalculator.DisconnectCondition(LatencyStatCalculator.dataMap));
		}
	}
}
