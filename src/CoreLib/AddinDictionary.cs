using System;

namespace CoreLib
{
    public delegate void AddinDictionary(Int32[] missingRouteDbIDs, Int64[] failedSampleSetIDLoads, Int32 deletedSampleSetCount, Exception[] deletionExceptions);
}
