namespace Seldevel.Utils
{
	/// <summary>
	/// Class-style enumeration whose Name is the text shown in settings. The settings tree turns
	/// that text back into a member through a public static FromDisplayString(string) that each
	/// subclass declares.
	/// </summary>
	public abstract class ExtendedEnum : Enumeration
	{
		protected ExtendedEnum(int value, string displayString)
			: base(value, displayString)
		{
		}
	}
}
