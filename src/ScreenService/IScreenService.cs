/*
 * Service contract: GetPage and DoAction both map an IScreenRequest to an IScreenResponse; two
 * lookups return named resources as bytes or string.
 */
using MagHubShared.Messaging.Messages.SentinelMessages;
using ScreenService;

namespace ScreenService
{
    public interface IScreenService
    {
        IScreenResponse GetPage(IScreenRequest request);

        IScreenResponse DoAction(IScreenRequest request);
        byte[] GetBinaryResource(string resourceName);

        string GetStringResource(string resourceName);
    }
}
