/*
 * Reads and checks signed zip packages, and builds them from directories. TemplateConverter opens
 * a package from bytes, a stream or an existing ZipFile. When verify is set, it loads the
 * name-to-hash list in Signature.txt. It can then check one entry (DisconnectCondition) or the
 * whole archive (ShowIcon) against that list. MenuItemInfo does the writing side: it hashes every
 * file in a directory into Signature.txt, using " = " between name and value, then zips the
 * directory with the list inside it. The reader trims both halves of each line to match that
 * layout. The remaining classes are field-only carriers, three of them derived from EventArgs.
 */
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Utils;

namespace CoreLib
{
    public class SymbolScope : Exception
    {
        public SymbolScope(string message) : base(message) { }
    }

    /// <summary>
    /// One instance holds one opened package; a load method must run before DisconnectCondition,
    /// CloneStream or ShowIcon, and SaveFunction closes the archive and marks it unloaded.
    /// </summary>
    public class TemplateConverter
    {
        public Dictionary<string, MemoryStream> reasonEnabled;
        ZipFile zip; //any other content

        public bool sn; //is loaded
        public string so;

        /// <summary>
        /// Entry name to Base64 hash. It is refilled from the package's own Signature.txt on each
        /// verified load, and stays empty when verify is false.
        /// </summary>
        Dictionary<string, string> signatures = new Dictionary<string, string>(); // signature file
        /// <summary>
        /// Copied from the static MenuItemInfo.dataMap when the instance is built. It is handed to
        /// the hash check in SearchStore, so changing dataMap later does not affect existing
        /// instances.
        /// </summary>
        public string previousAddress = MenuItemInfo.dataMap;

        /// <summary>
        /// Defaults to true, so the parameterless constructor also verifies; only the
        /// three-argument constructor can turn it off.
        /// </summary>
        private bool verify = true;
        public TemplateConverter() { }
        public TemplateConverter(string name, byte[] data, bool verifyIntegrity = true)
        {
            verify = verifyIntegrity;
            RegisterCommand(name, data);
        }


        /// <summary>
        /// Every failure, including a null result from the helper, is rethrown as one Exception
        /// naming the package, with the cause kept as InnerException; sn becomes true only when
        /// every step succeeds.
        /// </summary>
        public void RegisterCommand(string name, byte[] data)
        {
            try
            {
                // Set first so the error message in the catch can name the package even when a
                // later step fails.
                so = name;
                byte[] statement = Utils.FormFactorySelectionType.SearchStore(data, "");
                
                  if (statement == null)
                      throw new Exception("invalid certificate from " + so);
                 
                MemoryStream stream_= new MemoryStream(statement);

                // DefaultCodePage is a process-wide static, set before opening so entry names are
                // decoded as UTF-8, matching how MenuItemInfo writes them.
                ZipConstants.DefaultCodePage = System.Text.Encoding.UTF8.CodePage;
                zip = new ZipFile(stream_);
      
                                if (verify) InsertToolbar();
                 
              
                sn = true;
            }
            catch (Exception e)
            {
                throw new Exception("error reading certificate '" + so + "': " + e.Message, e);
            }
        }

        /// <summary>
        /// Adopts a ZipFile the caller already opened; SaveFunction will later close it, so the
        /// caller should not close it separately.
        /// </summary>
        public void IncreaseConnection(ZipFile packageStream_)
        {
            zip = packageStream_;
     
            if (verify) InsertToolbar();
         
            sn = true;
        }

        /// <summary>
        /// Like RegisterCommand but on an already-prepared stream: no helper transform and no
        /// wrapping of exceptions.
        /// </summary>
        public void QuoteForm(Stream stream, bool flag = true)
        {
            ZipConstants.DefaultCodePage = System.Text.Encoding.UTF8.CodePage;
            zip = new ZipFile(stream);
      
            if (verify) InsertToolbar();
         
            sn = true;
        }


        /// <summary>
        /// Whole-archive check. It returns true only if every entry other than Signature.txt is
        /// listed and its content passes the hash check, and every listed name was matched. For
        /// example, with a list of {a, b} and an archive holding a and Signature.txt, b is left in
        /// the copy, so the result is false.
        /// </summary>
        public bool ShowIcon()
        {
            // Works on a copy so that removing matched names does not empty the loaded list.
            var children = new Dictionary<string, string>(signatures);
            for (int i = 0; i < zip.Count; i++)
            {
                var entry = zip[i];

                if (entry.Name.Equals("Signature.txt"))
                    continue;

                // Remove fails for an entry that is not listed, which is an extra file and ends
                // the check at once.
                if (!children.Remove(entry.Name))
                    return false;

                using (var memfile = new MemoryStream())
                {
                    zip.GetInputStream(i).CopyTo(memfile);
                    var fb = memfile.ToArray();
                    if (!SearchStore(entry.Name, fb))
                        return false;
                }
            }
            return children.Count == 0;
        }

        /// <summary>
        /// Reads Signature.txt from the open archive, or throws through CloneStream if it is
        /// absent. Lines with no '=' or starting with '=' are skipped. A name listed twice makes
        /// Dictionary.Add throw.
        /// </summary>
        private void InsertToolbar()
        {
            signatures.Clear();
            using (var reader = new StreamReader(CloneStream("Signature.txt")))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Splits at the first '=' only, so Base64 padding stays in the value: "a.txt =
                    // QUJD=" gives key "a.txt" and value "QUJD=".
                    int pos = line.IndexOf('=');
                    if (pos > 0)
                    {
                        // Trimmed, as the builder writes " = " between name and hash.
                        string key = line.Substring(0, pos).Trim();
                        string value = line.Substring(pos + 1).Trim();
                        signatures.Add(key, value);
                    }
                }
            }
        }

        /// <summary>
        /// An entry missing from the list gives false. A listed value that is not valid Base64
        /// throws FormatException from Convert.FromBase64String, not false.
        /// </summary>
        private bool SearchStore(string entryName, byte[] content)
        {
            var beforesig = false;
            string h;
            if (signatures.TryGetValue(entryName, out h))
            {
                byte[] b = Convert.FromBase64String(h);
               
                beforesig = Utils.ComponentInfoSelectionType.QuoteForm(content, b, this.previousAddress);
            }
            
            return beforesig;
        }

    
     
        /// <summary>
        /// Can be called more than once; later calls only reset sn.
        /// </summary>
        public void SaveFunction()
        {
            if (zip != null)
            {
                zip.Close();
                zip = null;
            }
            sn = false;
        }

        /// <summary>
        /// Returns an entry's bytes, checked against its listed hash when verify is on, or throws
        /// SymbolScope if the check fails.
        /// </summary>
        public byte[] DisconnectCondition(string entryName)
        {
            string up = entryName.ToUpper();
            // The prefix is compared against the upper-cased name, so the match ignores case. With
            // so = "abc", "partners/ABC/x.txt" becomes "x.txt"; when so is null the prefix is
            // "PARTNERS//".
            string BaseColor = "PARTNERS" + "/" + so?.ToUpper() + "/";
            if (up.StartsWith(BaseColor))
            {
                entryName = entryName.Substring(BaseColor.Length);
            }

          

            using (Stream stream_ = CloneStream(entryName))
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // Rewinds only streams that support seeking.
                    if (stream_.CanSeek)
                        stream_.Position = 0;
                    stream_.CopyTo(ms);
                    var fb = ms.ToArray();
                    if (verify)
                    {
                        if (!SearchStore(entryName, fb)) throw new SymbolScope("integrity check failed on " + entryName);
                    }
                    return fb;
                }
            }

        }


        /// <summary>
        /// Throws when no package is loaded or the name is absent; the caller must dispose the
        /// returned stream.
        /// </summary>
        public Stream CloneStream(string entryName)
        {
            if (zip == null)
                throw new Exception("invalid package");

            ZipEntry entry = zip.GetEntry(entryName);
            if (entry == null)
                throw new Exception("unable to find the package entry for " + entryName);

            return zip.GetInputStream(entry);
        }

    }

    /// <summary>
    /// A UTF-8 encoding whose GetBytes(string) turns every backslash into '/', so zip entry names
    /// encoded through this overload use forward slashes. Only this overload is overridden.
    /// </summary>
    class WindowSerializer : System.Text.UTF8Encoding
    {
        public WindowSerializer()
        {
        }

        public override byte[] GetBytes(string s)
        {
            s = s.Replace(@"\", "/");
            
            return base.GetBytes(s);
        }
    }

    public class MenuItemInfo
    {
        public const string reasonEnabled = "Maybe it was a lighting storm, static from the rug, or just too late at night to be working.";
        public const string previousAddress = "Signature.txt";

        public MenuItemInfo()
        {
        }

        public static string dataMap = "PartSecured.zip";
        public static string categoryEnabled = WindowLoader.reasonEnabled;

        /// <summary>
        /// Order matters here. Signature.txt is written into sourceDirectory first, so it is zipped
        /// along with the other files. The zip is built in the temp folder and turned into
        /// targetFile by the helper, then the temp zip is removed. Signature.txt is left behind in
        /// sourceDirectory.
        /// </summary>
        public static void RegisterCommand(string sourceDirectory, string targetFile)
        {
            InsertToolbar(sourceDirectory);
            File.Delete(targetFile);
            // Create a temporary file for the zip
            string zipPath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString() + ".zip");

            // Create the zip from the directory
            System.IO.Compression.ZipFile.CreateFromDirectory(sourceDirectory, zipPath, System.IO.Compression.CompressionLevel.Optimal, false, new WindowSerializer());
            // Compress the zip as the part and save
            Utils.FormFactorySelectionType.QuoteForm(zipPath, targetFile, "");

            // The temp zip should be deleted after the compress
            File.Delete(zipPath);
        }

        private static void IncreaseConnection(string directory)
        {
            // Extensions are compared case-sensitively, so ".CS" or ".Json" files are skipped.
            var options = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories);
            foreach (var pt in options)
            {
                var ex = Path.GetExtension(pt);
                if (ex != null)
                {
                    switch (ex)
                    {
                        case ".cs":
                        case ".txt":
                        case ".json":
                        case ".csproj":
                            break;
                        default:
                            continue;
                    }

                    string content = File.ReadAllText(pt);
                    var origcontent = File.ReadAllBytes(pt);
                    var utf8withoutpreamble = System.Text.Encoding.UTF8.GetBytes(content);
                    // ReadAllText drops a byte order mark, so any file that had one, or that was
                    // in another encoding, differs here and is reported. Every matched file is
                    // rewritten either way.
                    if (!origcontent.SequenceEqual(utf8withoutpreamble))
                    {
                        Console.WriteLine("fixing preamble for " + pt);
                    }
                 
                
                    File.WriteAllText(pt, content, System.Text.Encoding.UTF8);
                }
            }
        }

        /// <summary>
        /// Adds every file under directory to zipStream, the files of a folder first and then each
        /// subfolder depth-first. Each entry is named by the path text after the first offset
        /// characters, cleaned into zip form.
        /// </summary>
        private static void QuoteForm(string directory, ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipStream, int offset)
        {
            

            string[] drctries = Directory.GetFiles(directory);
            foreach (string dr in drctries)
            {
                FileInfo fi = new FileInfo(dr);
                ZipEntry entry = new ZipEntry(ZipEntry.CleanName(dr.Substring(offset)));
                entry.DateTime = fi.LastWriteTime;
                entry.Size = fi.Length;

                zipStream.PutNextEntry(entry);
                byte[] allbytes = new byte[4096];
                using (FileStream fstream = File.OpenRead(dr))
                {
                    StreamUtils.Copy(fstream, zipStream, allbytes);
                }
                zipStream.CloseEntry();
            }

            drctries = Directory.GetDirectories(directory);
            foreach (string d in drctries)
            {
                QuoteForm(d, zipStream, offset);
            }
        }

        /// <summary>
        /// Returns the package bytes: the raw zip, or the helper's transform of it when compress is
        /// true.
        /// </summary>
        public static byte[] ShowIcon(string directory, bool compress = true)
        {
            // A signature list is written only when categoryEnabled is non-null; otherwise the
            // archive has no Signature.txt and the later delete does nothing.
            if (categoryEnabled != null) InsertToolbar(directory);
          
            MemoryStream ms = new MemoryStream();
            ZipConstants.DefaultCodePage = System.Text.Encoding.UTF8.CodePage;
            // The last argument is FastZip's directory filter; the file filter is null, so all
            // files in the included folders are zipped.
            new FastZip().CreateZip(ms, directory, true, null, WindowLoader.reasonEnabled);

            var zipfile = ms.ToArray();

            // Removed from disk only after zipping, so the copy inside the archive survives while
            // the source directory is left as it was.
            File.Delete(Path.Combine(directory, "Signature.txt"));

            if (compress)
                return Utils.FormFactorySelectionType.InsertToolbar(zipfile, "");
            return zipfile;
        }

        /// <summary>
        /// Writes one "relative/name = value" line per file. The old Signature.txt is deleted first
        /// so it is not hashed into its own list. The value comes from the helper keyed by
        /// categoryEnabled, and the reader decodes it as Base64.
        /// </summary>
        private static void InsertToolbar(string directory)
        {
            Uri Ruri;
            string sigf;
            List<string> lst;
            // The trailing separator makes MakeRelativeUri treat directory as a folder. With
            // directory C:\pkg, the file C:\pkg\sub\a b.txt becomes "sub/a%20b.txt", and then
            // "sub/a b.txt" after unescaping.
            Ruri = new Uri(directory + Path.DirectorySeparatorChar, UriKind.Absolute);
            sigf = Path.Combine(directory, "Signature.txt");
            File.Delete(sigf);
           
            var options = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories);
            lst = new List<string>();
            foreach (var pt in options)
            {
                var ruri = new Uri(pt, UriKind.Absolute);
                string partname = Uri.UnescapeDataString(Ruri.MakeRelativeUri(ruri).ToString());
                string content = Utils.ComponentInfoSelectionType.IncreaseConnection(File.ReadAllBytes(pt), categoryEnabled);
                
                lst.Add(partname + " = " + content); // pair partname and content using =, do not allow multiline fields
            }
            File.WriteAllLines(sigf, lst.ToArray());

        }

    }

    public class TemplateDesigner
    {
        public int reasonEnabled;
        public int previousAddress;
        public int dataMap;
        public int categoryEnabled;
        public FileAttribute sq;
        public string sr;
        public int lockCache;
    }

    public class DeploymentAttribute : EventArgs
    {
        public string reasonEnabled;
        public List<TemplateDesigner> ss;
        public string previousAddress;
    }

    public class PluginTree : EventArgs
    {
        public string reasonEnabled;
        public byte[] st;
    }

    public class BitmapSerializer : EventArgs
    {
        public string reasonEnabled;
        public byte[] su;
        public bool sv;
    }

}
