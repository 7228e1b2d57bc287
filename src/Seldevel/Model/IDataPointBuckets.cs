namespace Seldevel.Model
{
    using System;
    using System.Collections.Generic;
    using Remoting;

    [Contract(SemanticVersion = "0.0.1")]
    public interface IDataPointBuckets : IDisposable
    {
        [Member(1)]
        List<IDataPointBucket> Points { get; set; }
    }
}
