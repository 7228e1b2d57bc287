/*
 * Data holder implementing IHostNameResolutionArgs. The IHost constructor copies that host's ID,
 * alias and name and leaves CollectorID null, while the parameterless constructor leaves every
 * property at its default.
 */
using Remoting;
using Seldevel.Model;

namespace CoreLib
{
    [ConstructClass(ConstructType.Class)]
    public class BuilderType:IHostNameResolutionArgs
    {


        public BuilderType(IHost host)
        {
            HostID = host.HostID;
            AliasName = host.AliasName;
            HostName = host.HostName;
        }

        public BuilderType() 
        {

        }
        public string CollectorID { get; set; }

        public int HostID{ get; set; }

        public string AliasName { get; set; }

        public string HostName { get; set; }
    }
}
