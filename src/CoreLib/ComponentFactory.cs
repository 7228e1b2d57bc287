using System;
using System.Net;
using System.Net.Sockets;

namespace CoreLib
{
    public interface ComponentFactory
    {
        String[] RegisterCommand(IPAddress parent, Boolean leavedColumns);
        IPAddress[] IncreaseConnection(String parent, AddressFamily currentCounter);
    }
}
