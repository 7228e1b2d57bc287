using System;

namespace CoreLib
{
    /// <summary>
    /// The number given to Remoting.Contract and Remoting.Member is part of the declared contract,
    /// so changing it changes what the attribute carries for this member.
    /// </summary>
    [Remoting.Contract(1)]
    public interface FileHelper
    {
        [Remoting.Member(1)]
        Boolean ShouldUninstall
        {
            get;
            set;
        }

    }
}
