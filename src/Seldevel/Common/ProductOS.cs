/*
 * Operating systems a product can target; NotSpecified is the zero default.
 */
namespace Seldevel.Common
{
    using Remoting;

    public enum ProductOS
    {
        NotSpecified,
        Windows,
        Mac,
        iOS,
        Android
    }
}
