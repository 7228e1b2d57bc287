/*
 * Message payload holding text, a CoreLib message type and a string array of arguments; its
 * contract version is 1.0.0 rather than 0.0.1.
 */
namespace Seldevel.Controller
{
    using Remoting;
    using System;

    [Contract(SemanticVersion = "1.0.0")]
    public interface ICloudConnectMessageArgs
    {
        [Member(1)]
        string Message { get; set; }

        [Member(2)]
        CoreLib.CloudConnectMessageType Type { get; set; }

        [Member(3)]
        string[] Args { get; set; }
    }
}
