/*
 * Read-only contract exposing a period together with a start and end DateTime; unlike
 * IDateTimeRange, none of its members has a setter.
 */
namespace Seldevel.Common
{
    using System;
    using Remoting;

    [Contract]
    public interface ITemporalRange
    {
        [Member(1)]
        TimeSpan Period { get; }
        [Member(2)]
        DateTime StartDatime { get; }
        [Member(3)]
        DateTime EndDatime { get; }
    }
}
