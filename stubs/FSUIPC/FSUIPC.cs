// Stand-in for the FSUIPC client library (fsuipcClient.dll), which no package registry serves.
// It holds only the members FSUIPCConnector calls. While no stand-in simulator runs it behaves as
// on a PC with no simulator: FSUIPCConnection.Open throws an FSUIPCException. FSUIPCSimulator is
// that stand-in simulator: a caller starts it and writes its offset memory, and Process then
// fills every declared Offset from that memory (little-endian; a string by its length).
using System;
using System.Collections.Generic;
using System.Text;

namespace FSUIPC
{
    public class FSUIPCException : Exception
    {
        public FSUIPCException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The stand-in simulator's 64 KB of offset memory.
    /// </summary>
    public static class FSUIPCSimulator
    {
        internal static readonly byte[] Memory = new byte[0x10000];

        public static bool IsRunning { get; private set; }

        public static void Start()
        {
            Array.Clear(Memory, 0, Memory.Length);
            IsRunning = true;
        }

        public static void Stop()
        {
            IsRunning = false;
        }

        public static void Write(int address, long value, int size)
        {
            Array.Copy(BitConverter.GetBytes(value), 0, Memory, address, size);
        }

        public static void Write(int address, string value, int length)
        {
            byte[] text = new byte[length];
            byte[] encoded = Encoding.ASCII.GetBytes(value ?? "");
            Array.Copy(encoded, text, Math.Min(encoded.Length, length));
            Array.Copy(text, 0, Memory, address, length);
        }
    }

    public abstract class OffsetBase
    {
        internal static readonly List<WeakReference> Declared = new List<WeakReference>();

        protected OffsetBase()
        {
            lock (Declared)
            {
                Declared.Add(new WeakReference(this));
            }
        }

        internal abstract void Read(byte[] memory);
    }

    public class Offset<T> : OffsetBase
    {
        private readonly int address;
        private readonly int length;

        public Offset(int address)
            : this(address, 0)
        {
        }

        public Offset(int address, int length)
        {
            this.address = address;
            this.length = length;
        }

        /// <summary>
        /// Value has only a private setter in this stub, so a caller cannot write to the simulator
        /// through it. In the FSUIPC client library the setter is public, and the new value is
        /// written on the next Process.
        /// </summary>
        public T Value { get; private set; }

        internal override void Read(byte[] memory)
        {
            object value;
            if (typeof(T) == typeof(string))
            {
                string text = Encoding.ASCII.GetString(memory, address, length);
                int end = text.IndexOf('\0');
                value = end >= 0 ? text.Substring(0, end) : text;
            }
            else if (typeof(T) == typeof(long))
            {
                value = BitConverter.ToInt64(memory, address);
            }
            else if (typeof(T) == typeof(int))
            {
                value = BitConverter.ToInt32(memory, address);
            }
            else if (typeof(T) == typeof(uint))
            {
                value = BitConverter.ToUInt32(memory, address);
            }
            else
            {
                // Every type other than string, long, int and uint is read here as a 2-byte Int16,
                // whereas the library reads each type it supports at that type's own size.
                value = BitConverter.ToInt16(memory, address);
            }

            Value = (T)value;
        }
    }

    public static class FSUIPCConnection
    {
        private static bool open;

        public static void Open()
        {
            if (!FSUIPCSimulator.IsRunning)
            {
                throw new FSUIPCException("No simulator is running.");
            }

            open = true;
        }

        public static void Process()
        {
            if (!open || !FSUIPCSimulator.IsRunning)
            {
                throw new FSUIPCException("The connection is not open.");
            }

            lock (OffsetBase.Declared)
            {
                OffsetBase.Declared.RemoveAll(reference => !reference.IsAlive);
                foreach (WeakReference reference in OffsetBase.Declared)
                {
                    OffsetBase offset = reference.Target as OffsetBase;
                    if (offset != null)
                    {
                        offset.Read(FSUIPCSimulator.Memory);
                    }
                }
            }
        }

        public static void Close()
        {
            open = false;
        }
    }
}
