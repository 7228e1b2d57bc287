using System;

namespace CoreLib
{
    public delegate void ComponentCollection(ComponentTree sampleSet, Boolean createdNewRoute);
}
