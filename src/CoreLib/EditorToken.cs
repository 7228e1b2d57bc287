namespace CoreLib
{
	/// <summary>
	/// The product's feature set held by PageInvoker.Features. Callers only create it; no feature
	/// is read from it.
	/// </summary>
	public class EditorToken
	{
	}
}
