/*
 * Defines a void callback that takes one IMagnetoConnectionChangedArgs argument.
 */
using Seldevel.Controller;

namespace CoreLib
{
    public delegate void MagnetoConnectionChanged(IMagnetoConnectionChangedArgs args);
}
