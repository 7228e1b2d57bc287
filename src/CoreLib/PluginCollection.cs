/*
 * Holds one static EncodingInfo array shared across the assembly; arrays are mutable, so an
 * element replaced through it is seen by every reader, and the field is null until assigned.
 */
using Jint.Parser;
using MetaUI;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO.Compression;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.XPath;
using System.Xml.Xsl;
using Utils;
using Wiry.Base32;

namespace CoreLib
{
    internal sealed class PluginCollection
    {
        internal static EncodingInfo[] reasonEnabled;
    }
}
