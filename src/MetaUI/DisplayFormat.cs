/*
 * Display choice for a value: unspecified, milliseconds, or display time; NotSpecified is the
 * default.
 */
namespace MetaUI
{
    public enum DisplayFormat
    {
        NotSpecified,
        Milliseconds,
        DisplayTime
    }
}
