using System;
using System.Collections.Generic;

namespace CoreLib
{
    public interface DatabaseEditor
    {
        List<OutlineConverter> RegisterCommand(Int64 parent, Int32 formCurrentClassKey, DateTime logCurrentMagnetoOption, DateTime layoutProgressCurrentOption);
    }
}
