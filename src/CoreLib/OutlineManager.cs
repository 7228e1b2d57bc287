namespace CoreLib
{
    using Remoting;
    using ScreenService;

    /// <summary>
    /// Client proxy: each call forwards the request to the member of the same role on the remote
    /// screen service.
    /// </summary>
    public class OutlineManager : Remotable, IScreenService
    {
        public OutlineManager(System.String name, IClientTransport transport)
            : base(name, transport)
        {}

        public IScreenResponse GetPage(IScreenRequest request)
        {
            // The remote member name is resolved from a registered string, so it must match the
            // name the server exposes.
            var memberName = GetMemberName(CoreLib.EditorOptions.RegisterCommand(1076));
            // Every call passes exactly one argument, in slot 0.
            var arguments = ConnectionManager.RegisterCommand(1);
            arguments[0] = request;

            return DoRemoteFunction<ScreenService.IScreenResponse>(memberName,
                arguments);
        }

        public IScreenResponse DoAction(IScreenRequest request)
        {
            var memberName = GetMemberName(CoreLib.EditorOptions.RegisterCommand(1091));
            var arguments = ConnectionManager.RegisterCommand(1);
            arguments[0] = request;

            return DoRemoteFunction<ScreenService.IScreenResponse>(memberName,
                arguments);
        }

        public System.Byte[] GetBinaryResource(System.String resourceName)
        {
            var memberName = GetMemberName(CoreLib.EditorOptions.RegisterCommand(1108));
            var arguments = ConnectionManager.RegisterCommand(1);
            arguments[0] = resourceName;
            // The remote call's result is returned as is, with no local caching.
            return DoRemoteFunction<System.Byte[]>(memberName, arguments);
        }

        public System.String GetStringResource(System.String resourceName)
        {
            var memberName = GetMemberName(CoreLib.EditorOptions.RegisterCommand(1143));
            var arguments = ConnectionManager.RegisterCommand(1);
            arguments[0] = resourceName;
            return DoRemoteFunction<System.String>(memberName, arguments);
        }
    }
}
