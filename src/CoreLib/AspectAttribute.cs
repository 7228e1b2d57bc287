using System;
using System.Collections.Generic;
using Remoting;
using Seldevel.Model;

namespace CoreLib
{
    /// <summary>
    /// Holds the buckets produced for one chart request. Disposing it disposes every bucket it
    /// holds.
    /// </summary>
    [ConstructClass(ConstructType.Class)]
    public class AspectAttribute:IDataPointBuckets, IDisposable
    {
        public AspectAttribute()
        {
            Points = new List<IDataPointBucket>();
        }

        /// <summary>
        /// The given list is stored as is, not copied.
        /// </summary>
        public AspectAttribute(List<IDataPointBucket> dataPoints)
        {
            Points = dataPoints;
        }
        // Property
        public List<IDataPointBucket> Points { get; set; }

        private bool _disposed;
        protected virtual void RegisterCommand(bool tranPts)
        {
            if (!_disposed)
            {
                // Points must be non-null here, or ForEach throws.
                if (tranPts)
                {
                    // Free any other managed objects here. 
                    Points.ForEach(e => e.Dispose());
                }

                _disposed = true;
            }
        }
        public void Dispose()
        {
            // Call protected virtual method to do the work and pass
            // true to indicate that we are disposing managed and unmanaged resources.
            RegisterCommand(true);
        }
    }
}
