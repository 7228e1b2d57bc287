using CoreLib;
using Xunit;

namespace Engine.Tests
{
	public class HiddenStringsTests
	{
		[Fact]
		public void PlaceholdersAreStableDistinctAndUsableAsIdentifiers()
		{
			Assert.Equal(EditorOptions.RegisterCommand(98094), EditorOptions.RegisterCommand(98094));
			Assert.NotEqual(EditorOptions.RegisterCommand(98094), EditorOptions.RegisterCommand(98125));
			Assert.Matches("^[A-Za-z_][A-Za-z0-9_]*$", EditorOptions.RegisterCommand(98094));
			Assert.Matches("^[A-Za-z_][A-Za-z0-9_]*$", EditorOptions.LookupTarget);
		}
	}
}
