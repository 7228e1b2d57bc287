/*
 * Defines a void callback that receives one ILicense argument.
 */
using Seldevel.Licensing;

namespace CoreLib
{
    public delegate void PcitureOptions(ILicense license);
}
