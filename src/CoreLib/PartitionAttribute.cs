/*
 * Holds byte and short constants, two byte enums and two classes that pack header fields and a
 * payload into one byte array. Each RegisterCommand asks ConnectionEventArgs.RegisterCommand for a
 * buffer of 8 plus the count that BuilderConverter.RegisterCommand gives for the payload. It then
 * puts the enum tag in byte 0, a byte field in byte 1, two ushorts in bytes 4 to 7 and the payload
 * from byte 8 on. TextFileDesigner also stores a 16-bit ones'-complement checksum of the whole
 * buffer in bytes 2 and 3.
 */
using System.Runtime.ConstrainedExecution;
using System.Runtime.CompilerServices;
using System;
using System.Security.Cryptography;

namespace CoreLib
{
    public static class PartitionAttribute
    {
        public const short reasonEnabled = 8;

        public const byte aed = 32;

        public const short previousAddress = 20;

        public const short dataMap = 28;

        public const short categoryEnabled = 48;

        public const short lockCache = 40;

        public const short queryCollection = 48;

        public const short currentGenerator = 8;

        public enum ActionEventArgs : byte
        {
            reasonEnabled = 0,

            previousAddress = 8,

            dataMap = 13,

            categoryEnabled = 14,

            lockCache = 15,

            queryCollection = 16,

            currentGenerator = 2,

            lastUserData = 3,

            optionsSet = 4,

            parentContainer = 5,

            nextManager = 11,

            colorCollection = 12
        }

        public enum DeploymentTable : byte
        {
            reasonEnabled = 1,

            previousAddress = 2,

            dataMap = 3,

            categoryEnabled = 4,

            lockCache = 128,

            queryCollection = 129,

            currentGenerator = 130,

            lastUserData = 131,

            optionsSet = 132,

            parentContainer = 133,

            nextManager = 134,

            colorCollection = 135,

            dataToken = 136
        }

        public class NodeType
        {
            public DeploymentTable reasonEnabled;

            public byte cdh;

            public ushort cdi;

            public ushort previousAddress;

            public ushort dataMap;

            public byte[] cdj;

            /// <summary>
            /// BitConverter writes the ushorts in machine byte order, so bytes 4 to 7 are
            /// little-endian on typical hardware; this method does not write bytes 2 and 3.
            /// </summary>
            public byte[] RegisterCommand()
            {
                var current = ConnectionEventArgs.RegisterCommand(8 + (int)BuilderConverter.RegisterCommand(cdj));
                current[0] = (byte)reasonEnabled;
                current[1] = cdh;
                Buffer.BlockCopy(cdj, 0, current, 8, (int)BuilderConverter.RegisterCommand(cdj));
                Buffer.BlockCopy(BitConverter.GetBytes(previousAddress), 0, current, 4, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(dataMap), 0, current, 6, 2);
                return current;
            }
        }

        public class TextFileDesigner
        {
            public ActionEventArgs reasonEnabled;

            public byte cdk;

            public ushort cdl;

            public ushort previousAddress;

            public byte[] cdm;

            public byte[] RegisterCommand()
            {
                var current = ConnectionEventArgs.RegisterCommand(8 + (int)BuilderConverter.RegisterCommand(cdm));
                current[0] = (byte)reasonEnabled;
                current[1] = cdk;
                Buffer.BlockCopy(cdm, 0, current, 8, (int)BuilderConverter.RegisterCommand(cdm));
                Buffer.BlockCopy(BitConverter.GetBytes(cdl), 0, current, 4, 2);
                Buffer.BlockCopy(BitConverter.GetBytes(previousAddress), 0, current, 6, 2);
                var registeringCount = 0UL;
                var registering = 0;
                // Sums the buffer as 16-bit words read with BitConverter, stepping two bytes at a
                // time; for a 9-byte buffer it reads offsets 0, 2, 4 and 6 and stops at 8.
                while (registering < (int)BuilderConverter.RegisterCommand(current) - 1)
                {
                    registeringCount += BitConverter.ToUInt16(current, registering);
                    registering += 2;
                }
                // An odd length leaves one trailing byte, which is added as it is: byte 8 of a
                // 9-byte buffer. A 10-byte buffer ends at 10 and adds nothing here.
                if (registering != (int)BuilderConverter.RegisterCommand(current))
                {
                    registeringCount += current[registering];
                }
                // Folds the carries back into the low 16 bits twice. For example, a sum of 0x12345
                // becomes 0x1 + 0x2345 = 0x2346, and its complement 0xDCB9 is written to bytes 2
                // and 3.
                registeringCount = (registeringCount >> 16) + (registeringCount & 65535UL);
                registeringCount += (registeringCount >> 16);
                Buffer.BlockCopy(BitConverter.GetBytes((ushort)(~registeringCount)), 0, current, 2, 2);
                return current;
            }
        }
    }
}
