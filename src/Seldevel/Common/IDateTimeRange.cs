/*
 * Contract for a settable start and end DateTime; the interface does not check that Start comes
 * before End.
 */
namespace Seldevel.Common
{
    using System;
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public interface IDateTimeRange
    {
        [Member(1)]
        DateTime Start { get; set; }

        [Member(2)]
        DateTime End { get; set; }
    }
}
