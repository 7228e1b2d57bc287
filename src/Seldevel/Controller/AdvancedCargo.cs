/*
 * Three-way choice of cargo kind; Default is the zero value that an unset field takes.
 */
namespace Seldevel.Controller
{
    using System;
    using Remoting;

    #region Enum
    public enum AdvancedCargo
    {
        Default,
        String,
        File
    }
    #endregion
}
