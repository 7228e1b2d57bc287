using System;
using System.Collections.Generic;

namespace CoreLib
{
    public delegate void DeviceDesigner(List<String> sessionIDs);
}
