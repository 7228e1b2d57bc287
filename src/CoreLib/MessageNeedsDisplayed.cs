/*
 * Defines a void callback taking one IMaghubBetaMessageReceivedArgs argument.
 */
using Seldevel.Controller;

namespace CoreLib
{
    public delegate void MessageNeedsDisplayed(IMaghubBetaMessageReceivedArgs args);
}
