namespace CoreLib
{
	/// <summary>
	/// A licence key code that has passed the local form check. Whether it entitles to anything
	/// only the licence server's signed answer decides.
	/// </summary>
	public class EditorInvoker
	{
		public EditorInvoker(string keyCode)
		{
			KeyCode = keyCode;
		}

		public string KeyCode { get; }
	}
}
