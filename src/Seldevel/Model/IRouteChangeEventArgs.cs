namespace Seldevel.Model
{
	/// <summary>
	/// Arguments of a route change (the DiskDesigner delegate); no caller reads a member.
	/// </summary>
	public interface IRouteChangeEventArgs
	{
	}
}
