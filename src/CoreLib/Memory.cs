/*
 * Holds two settable delegates, one taking a PacketInformation and one taking an Exception;
 * nothing in this class invokes either of them.
 */
using System;
using Seldevel.PacketGenerator;

namespace CoreLib
{
    public class Memory
    {
        public Memory()
        {

        }
        private Action<PacketInformation> _packetCallback;
        private Action<Exception> _exceptionCallback;

        public Action<PacketInformation> PacketResponseCallback { get => _packetCallback; set => _packetCallback = value; }
        public Action<Exception> EngineContextExceptionCallback { get => _exceptionCallback; set => _exceptionCallback = value; }
    }
}
