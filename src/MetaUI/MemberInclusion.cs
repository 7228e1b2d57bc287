/*
 * Two-value enum: OptIn is 0 and the default, OptOut is 1.
 */
namespace MetaUI
{
    public enum MemberInclusion
    {
        OptIn,
        OptOut
    }
}
