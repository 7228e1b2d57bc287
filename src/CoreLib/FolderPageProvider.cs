using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace CoreLib
{
	/// <summary>
	/// Serves page bundles from a folder: the empty bundle name stands for the folder itself, any
	/// other name for a subfolder of that name or a packed bundle file "name.zip" in it.
	/// </summary>
	public class FolderPageProvider : PageProvider
	{
		private readonly string folder;

		public FolderPageProvider(string folder)
		{
			this.folder = Path.GetFullPath(folder);
		}

		public string Folder
		{
			get { return folder; }
		}

		public override byte[] ShowIcon(string name)
		{
			var directory = string.IsNullOrEmpty(name) ? folder : Path.Combine(folder, name);
			if (Directory.Exists(directory))
			{
				// Packed as the folder stands: no signature list is written into it or taken from it.
				var zip = new MemoryStream();
				new FastZip().CreateZip(zip, directory, true, null, null);
				return Utils.FormFactorySelectionType.InsertToolbar(zip.ToArray(), "");
			}

			var packed = Path.Combine(folder, name + ".zip");
			if (File.Exists(packed))
			{
				return File.ReadAllBytes(packed);
			}

			return null;
		}
	}
}
