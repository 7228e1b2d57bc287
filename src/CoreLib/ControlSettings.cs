/*
 * Turns a time window of loaded sample sets into bucketed latency data points, and builds a
 * hop-difference bitmask for two routes. RegisterCommand loads the range through the collector and
 * locks the context. It finds the index span by binary-search style lookups widened to whole
 * bucket boundaries and, if asked, computes per-sample jitter reaching up to 16 samples earlier.
 * It then walks the span backwards, grouping samples into Pane buckets, and finally averages
 * jitter into each bucket. Target hop keys are cached per route, but only for complete routes;
 * IncreaseConnection packs per-hop host differences into one 64-bit value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Utils;
using Seldevel.Model;

namespace CoreLib
{
    public static class ControlSettings
    {
        /// <summary>
        /// Returns an empty AspectAttribute when no samples are loaded; otherwise Pane buckets in
        /// descending sample index order. samplePeriod must be non-zero because it divides tick
        /// counts.
        /// </summary>
        public static IDataPointBuckets RegisterCommand(Collector completionInstanceProvider, ConditionContext completionInstanceMutator, int interval,
            DateTime start, DateTime end, long samplePeriod,
            bool useCachedSamples)
        {
            // The flag only picks the value handed to EnsureSampleRangeLoaded: 16 when jitter is
            // computed, 2 otherwise.
            int bit = useCachedSamples ? 16 : 2;

            // Serializes callers that lock the same context, so loading and reading the samples
            // happen as one step.
            lock (completionInstanceMutator)
            {
                //计算时间间隔要注意时区变化
                completionInstanceProvider.EnsureSampleRangeLoaded(start, end, bit,-1);
                if (completionInstanceMutator.SampleSets.Count == 0)
                {
                    return new AspectAttribute();
                }

                var sampleTimeSpan = AspectResolver.RegisterCommand(end, start);

                // This only sets the initial capacity, one slot per samplePeriod in the span.
                var dataPoints = new List<IDataPointBucket>((int)(sampleTimeSpan.Ticks / samplePeriod));

                // A negative result is read as the complement of an insertion point, and stepping
                // back one lands on the last sample before start. Example: times 10, 20, 30 and
                // start 25 returning -3 give 2, then 1, the sample at 20.
                var startIndex = completionInstanceMutator.SampleSets.TestXmlFile(start);
                if (startIndex < 0)
                {
                    startIndex = ~startIndex;
                    if (startIndex > 0)
                        startIndex--;
                }
                // Same conversion for end; the loop below then moves forward over any following
                // samples still earlier than end.
                var endIndex = completionInstanceMutator.SampleSets.TestXmlFile(end);
                if (endIndex < 0)
                {
                    endIndex = ~endIndex;
                    if (endIndex > 0)
                        endIndex--;
                }

                // advance over buckets that are within the same time range
                while (endIndex + 1 < completionInstanceMutator.SampleSets.Count &&
                    completionInstanceMutator.SampleSets.PublishImage[endIndex + 1] < end) {
                    endIndex++;
                }

                // back track to first valid index in the result set
                long startTimeKey = -1;
                // Extends startIndex backwards. The sample just before it is always taken, then
                // further samples only while their bucket key matches that first one, so the
                // leading bucket is whole.
                for (var i = startIndex - 1; i >= 0; i--)
                {
                    var sampleSet = EmulatorProviderSelectionType.IncreaseConnection(completionInstanceMutator.SampleSets.PublishImage[i], samplePeriod);
                    var currentStartTimeKey = sampleSet.Ticks;

                    if (startTimeKey == -1)
                        startTimeKey = currentStartTimeKey;

                    if (startTimeKey != currentStartTimeKey)
                        // time range passed, cannot back track any further, start index is valid
                        break;
                    // advance start index
                    startIndex = i;
                }

                // forward track to first valid index in the result set
                long endTimeKey = -1;
                // Mirror of the backward pass. The sample right after endIndex is always taken,
                // then more while they share its bucket key.
                for (var i = endIndex + 1; i < completionInstanceMutator.SampleSets.Count; i++)
                {
                    var sampleSet = EmulatorProviderSelectionType.IncreaseConnection(completionInstanceMutator.SampleSets.PublishImage[i], samplePeriod);
                    var currentEndTimeKey = sampleSet.Ticks;

                    if (endTimeKey == -1)
                        endTimeKey = currentEndTimeKey;

                    if (endTimeKey != currentEndTimeKey)
                        // time range passed, cannot forward track ay further, end index is valid
                        break;
                    // advance end index
                    endIndex = i;
                }

                // Maps RouteID to its target hop key, where 0 means no target was found.
                var hostMap = new Dictionary<long, ushort>();
                // The int.MinValue unit number acts as a sentinel so the first kept sample opens a
                // new Pane.
                Pane current = new Pane { UnitNumber = int.MinValue };
                // pre-calculate results                      

                var jitters = IconTable.reasonEnabled;
                // Stays -1 when jitter is off; otherwise it is the sample index that jitters[0]
                // belongs to.
                var jitterTimeKey = -1;
                // if calculating jitter - need to expand over data points list -
                // 16 preceeding data points, as jitter is calculated over 16 data points
                // because 16 component trees are needed to calculate 16 latency deltas
                if (useCachedSamples)
                {
                    // Starts up to 16 samples before startIndex so early buckets still have
                    // deltas. Example: startIndex 20 and endIndex 30 give jitterTimeKey 4 and 27
                    // entries.
                    jitterTimeKey = Math.Max(0, startIndex - 16);
                    jitters = ImageInvoker.RegisterCommand(endIndex - jitterTimeKey + 1);
                    // begin with an invalid value -1, so it is a flag that this is a first sample                
                    float prevLatency = -1;
                    // calculate jitters
                    for (var i = jitterTimeKey; i <= endIndex; i++)
                    {
                        var route = completionInstanceMutator.SampleSets.QuoteVector[i].RegisterCommand;
                        ushort targettHopKey = 0;
                        // The key is resolved through route.QuoteForm when not cached, and a
                        // failed lookup stores 0. Only complete routes are cached, so incomplete
                        // ones are resolved again on every sample.
                        if (!hostMap.TryGetValue(route.RouteID, out targettHopKey))
                        {
                            if (route.QuoteForm(interval, out targettHopKey))
                            {
                                if (route.IsComplete) hostMap.Add(route.RouteID, targettHopKey);
                            }
                            else
                            {
                                targettHopKey = 0;
                                if (route.IsComplete) hostMap.Add(route.RouteID, targettHopKey);
                            }

                        }
                        var sampleSet = completionInstanceMutator.SampleSets.QuoteVector[i];

                        float latency;
                        if (targettHopKey == 0 || !sampleSet.HostLatencies.TryGetValue(targettHopKey, out latency))
                        {
                            // target is not found for this sample set - this is lost
                            // or latency wasn't recorded for a variety of different reasons
                            latency = LatencyStatCalculator.previousAddress;
                        }
                        // if delta could be calculated, 
                        // and samples have correct latency readings (not -1)
                        float delta = float.NaN;
                        // Each delta is the absolute change from the previous sample. It is NaN
                        // for the first sample and whenever either reading is negative.
                        if (latency >= 0 && prevLatency >= 0)
                        {
                            delta = Math.Abs(latency - prevLatency);
                        }

                        // Updated even for an unusable reading, so a negative reading also voids
                        // the next delta.
                        prevLatency = latency;
                        // Sample i maps to slot i - jitterTimeKey.
                        jitters[i - jitterTimeKey] = delta;
                    }
                }


                // do not filter out incomplete routes - user needs to see this to know that routes are being detecrted but they are not complete
                for (int i = endIndex; i >= startIndex; i--)
                {
                    // Walking from endIndex down brings the samples of one bucket together, so a
                    // new Pane starts only when the bucket key changes.
                    var sampleSet = completionInstanceMutator.SampleSets.QuoteVector[i];

                    var route = sampleSet.RegisterCommand;
                    ushort targetHopKey = 0;
                    if (!hostMap.TryGetValue(route.RouteID, out targetHopKey))
                    {
                        if (route.QuoteForm(interval, out targetHopKey))
                        {
                            if (route.IsComplete) hostMap.Add(route.RouteID, targetHopKey);
                        }
                        else
                        {
                            targetHopKey = 0;
                            if (route.IsComplete) hostMap.Add(route.RouteID, targetHopKey);
                        }

                    }

                    // The bucket key is the number of whole samplePeriods between end and the
                    // start of the sample's period, as computed by AspectResolver.RegisterCommand.
                    var realSampleSetTime = EmulatorProviderSelectionType.IncreaseConnection(sampleSet.TraceDatime, samplePeriod);

                    var sampleKey = (int)(AspectResolver.RegisterCommand(end, realSampleSetTime).Ticks / samplePeriod);
                    // append more nodes to graph
                    float latency;

                    // Incomplete samples without a target reading are skipped and never create a
                    // bucket. Complete ones are recorded with the fallback value, which ShowIcon
                    // then classifies.
                    if (targetHopKey == 0 || !sampleSet.HostLatencies.TryGetValue(targetHopKey, out latency))
                    {
                        if (!sampleSet.IsComplete)
                            continue;
                        latency = LatencyStatCalculator.previousAddress;
                    }

                    Pane currentGrid;
                    if (sampleKey != current.UnitNumber)
                    {
                        // SampleSetIndexEnd is fixed at the first, highest index seen;
                        // SampleSetIndexStart is overwritten below each time and ends at the
                        // lowest.
                        currentGrid = new Pane { FirstLatency = latency, IsStartTrace = sampleSet.IsStartTrace, SampleSetIndexEnd = i, UnitNumber = sampleKey };

                        current = currentGrid;
                        dataPoints.Add(currentGrid);
                    }
                    else
                    {
                        currentGrid = current;
                    }
                    currentGrid.Period = samplePeriod;
                    currentGrid.ShowIcon(latency);
                    // A bucket is marked as a trace start if any of its samples is.
                    currentGrid.IsStartTrace |= sampleSet.IsStartTrace;
                    currentGrid.SampleSetIndexStart = i;
                }


                // calculate jitters for each data point                        
                if (useCachedSamples)
                {
                    for (var dataPointIndex = 0; dataPointIndex < dataPoints.Count; dataPointIndex++)
                    {
                        var dataPoint = Queue.RegisterCommand(dataPoints[dataPointIndex]);
                        // At least 16 deltas are scanned, reaching back from SampleSetIndexEnd
                        // beyond the bucket when it is smaller. Example: End 30, Start 28 and
                        // jitterTimeKey 4 scan slots 26 down to 11.
                        var sampleSetCount = Math.Max(16, dataPoint.SampleSetIndexEnd - dataPoint.SampleSetIndexStart);
                        float totalJitter = 0;
                        float validCount = 0;
                        for (var i = 0; i < sampleSetCount; i++)
                        {
                            // jitter was calculated from time -16/+2 Sample Sets off...
                            var index = dataPoint.SampleSetIndexEnd - i - jitterTimeKey;
                            // Slots outside the computed range, such as those before index 0, are
                            // skipped.
                            if (index >= 0 && index < (int)ControlTable.RegisterCommand(jitters))
                            {
                                var jitter = jitters[index];
                                if (!float.IsNaN(jitter))
                                {
                                    // have valid jitter only for valid values
                                    totalJitter += jitter;
                                    validCount++;
                                }
                            }
                        }
                        // NaN deltas are left out, and a bucket with no valid deltas gets 0.
                        dataPoint.Jitter = validCount == 0 ? 0 : totalJitter / validCount;
                    }
                }
                return new AspectAttribute(dataPoints);
            }
        }
        //获得hostid的BitMask的long数值
        internal static long IncreaseConnection(RegistryTree regA, RegistryTree regB)
        {
            // A missing route counts as 0 hosts. The mask has one bit per hop, up to the longer
            // route.
            var lenA = regA?.Hosts.Count() ?? 0;
            var lenB = regB?.Hosts.Count() ?? 0;
            var maxLength = Math.Max(lenA, lenB);

            var bitArray = new BitArray(maxLength);
            // When either route is absent every hop is marked as different; with both absent the
            // mask is empty and the result is 0.
            if (regA == null || regB == null)
            {
                for (var i = 0; i < maxLength; i++)
                    bitArray[i] = true;
            }
            else if (regA.RouteID != regB.RouteID)
            {
                // Bit hop-1 is set when the hop is past the end of either route or the HostIDs at
                // that hop key differ. Routes with equal RouteID skip this and give 0. Example:
                // three hops that differ only at hop 2 set bit 1, value 2.
                for (ushort currentHop = 1; currentHop < maxLength + 1; currentHop++)
                {
                    if (currentHop > regA.Hosts.Count() || currentHop > regB.Hosts.Count())
                        bitArray[currentHop - 1] = true; // past end of one of the routes
                    else
                        bitArray[currentHop - 1] = regA.Hosts[currentHop]?.HostID != regB.Hosts[currentHop]?.HostID;
                }
            }

            // The bits are copied into an 8-byte buffer and read as one Int64 in machine byte
            // order, so at most 64 hops fit.
            var byteArray = ConnectionEventArgs.RegisterCommand(8);
            bitArray.CopyTo(byteArray, 0);
            return BitConverter.ToInt64(byteArray, 0);
        }
    }
}
