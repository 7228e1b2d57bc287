/*
 * Names an email attachment and holds a stream of its content.
 */
using System.IO;

namespace Seldevel.Alerts
{
    public class SmtpAttachment
    {
        public string FileName { get; set; }
        public Stream DataStream { get; set; }
    }
}
