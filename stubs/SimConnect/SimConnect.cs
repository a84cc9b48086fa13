// Stand-in for the managed SimConnect client library of Microsoft Flight Simulator
// (Microsoft.FlightSimulator.SimConnect.dll), which no package registry serves. It holds only the
// members SimConnectConnector calls. While no stand-in simulator runs it behaves as on a PC with no
// simulator: the SimConnect constructor throws a COMException. SimConnectSimulator is that
// stand-in simulator: a caller starts it with simulation variables, and each ReceiveMessage then
// answers every data request with the requested variables packed into the registered struct.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.FlightSimulator.SimConnect
{
    public enum SIMCONNECT_DATATYPE
    {
        FLOAT64,
        STRING256
    }

    public enum SIMCONNECT_PERIOD
    {
        SIM_FRAME,
        SECOND
    }

    public enum SIMCONNECT_DATA_REQUEST_FLAG
    {
        DEFAULT
    }

    public class SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_OPEN : SIMCONNECT_RECV
    {
    }

    public class SIMCONNECT_RECV_EXCEPTION : SIMCONNECT_RECV
    {
        public uint dwException;
        public uint dwIndex;
    }

    public class SIMCONNECT_RECV_SIMOBJECT_DATA : SIMCONNECT_RECV
    {
        public uint dwRequestID;
        public object[] dwData;
    }

    /// <summary>
    /// The stand-in simulator: simulation variables by name (numbers as double, strings as
    /// string). A variable nobody set reads as 0 or "".
    /// </summary>
    public static class SimConnectSimulator
    {
        private static readonly Dictionary<string, object> variables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public static bool IsRunning { get; private set; }

        public static void Start(IDictionary<string, object> values)
        {
            variables.Clear();
            if (values != null)
            {
                foreach (KeyValuePair<string, object> pair in values)
                {
                    variables[pair.Key] = pair.Value;
                }
            }

            IsRunning = true;
        }

        public static void Set(string variable, object value)
        {
            variables[variable] = value;
        }

        public static void Stop()
        {
            IsRunning = false;
        }

        internal static object Get(string variable)
        {
            object value;
            return variables.TryGetValue(variable, out value) ? value : null;
        }
    }

    public class SimConnect : IDisposable
    {
        public const uint SIMCONNECT_UNUSED = 0xFFFFFFFF;
        public const uint SIMCONNECT_OBJECT_ID_USER = 0;

        public delegate void RecvOpenEventHandler(SimConnect sender, SIMCONNECT_RECV_OPEN data);
        public delegate void RecvQuitEventHandler(SimConnect sender, SIMCONNECT_RECV data);
        public delegate void RecvExceptionEventHandler(SimConnect sender, SIMCONNECT_RECV_EXCEPTION data);
        public delegate void RecvSimobjectDataEventHandler(SimConnect sender, SIMCONNECT_RECV_SIMOBJECT_DATA data);

        public event RecvOpenEventHandler OnRecvOpen;
        public event RecvQuitEventHandler OnRecvQuit;
        public event RecvExceptionEventHandler OnRecvException;
        public event RecvSimobjectDataEventHandler OnRecvSimobjectData;

        private readonly Dictionary<int, List<KeyValuePair<string, SIMCONNECT_DATATYPE>>> definitions = new Dictionary<int, List<KeyValuePair<string, SIMCONNECT_DATATYPE>>>();
        private readonly Dictionary<int, Type> structs = new Dictionary<int, Type>();
        private readonly List<KeyValuePair<uint, int>> requests = new List<KeyValuePair<uint, int>>();
        private bool opened;
        private bool closed;

        public SimConnect(string name, IntPtr hWnd, uint userEventWin32, System.Threading.WaitHandle hEventHandle, uint configIndex)
        {
            if (!SimConnectSimulator.IsRunning)
            {
                throw new COMException("No simulator is running.", unchecked((int)0x80004005));
            }
        }

        public void AddToDataDefinition(Enum defineId, string datumName, string unitsName, SIMCONNECT_DATATYPE datumType, float epsilon, uint datumId)
        {
            int id = Convert.ToInt32(defineId);
            if (!definitions.ContainsKey(id))
            {
                definitions[id] = new List<KeyValuePair<string, SIMCONNECT_DATATYPE>>();
            }

            definitions[id].Add(new KeyValuePair<string, SIMCONNECT_DATATYPE>(datumName, datumType));
        }

        public void RegisterDataDefineStruct<T>(Enum defineId)
        {
            structs[Convert.ToInt32(defineId)] = typeof(T);
        }

        public void RequestDataOnSimObject(Enum requestId, Enum defineId, uint objectId, SIMCONNECT_PERIOD period, SIMCONNECT_DATA_REQUEST_FLAG flags, uint origin, uint interval, uint limit)
        {
            requests.Add(new KeyValuePair<uint, int>((uint)Convert.ToInt32(requestId), Convert.ToInt32(defineId)));
        }

        /// <summary>
        /// The first call opens the session; every call answers each request made. Once the
        /// stand-in simulator has stopped, the session is told it quit.
        /// </summary>
        public void ReceiveMessage()
        {
            if (closed)
            {
                return;
            }

            if (!opened)
            {
                opened = true;
                if (OnRecvOpen != null)
                {
                    OnRecvOpen(this, new SIMCONNECT_RECV_OPEN());
                }
            }

            if (!SimConnectSimulator.IsRunning)
            {
                closed = true;
                if (OnRecvQuit != null)
                {
                    OnRecvQuit(this, new SIMCONNECT_RECV());
                }

                return;
            }

            foreach (KeyValuePair<uint, int> request in requests.ToArray())
            {
                if (closed || !definitions.ContainsKey(request.Value) || !structs.ContainsKey(request.Value))
                {
                    continue;
                }

                object data = Pack(definitions[request.Value], structs[request.Value]);
                if (OnRecvSimobjectData != null)
                {
                    OnRecvSimobjectData(this, new SIMCONNECT_RECV_SIMOBJECT_DATA { dwRequestID = request.Key, dwData = new object[] { data } });
                }
            }
        }

        public void Dispose()
        {
            closed = true;
        }

        /// <summary>
        /// Lays the variables out in the order they were added, FLOAT64 as 8 bytes and STRING256
        /// as 256 characters, and marshals that block into the registered struct.
        /// </summary>
        private static object Pack(List<KeyValuePair<string, SIMCONNECT_DATATYPE>> definition, Type structType)
        {
            List<byte> block = new List<byte>();
            foreach (KeyValuePair<string, SIMCONNECT_DATATYPE> datum in definition)
            {
                object value = SimConnectSimulator.Get(datum.Key);
                if (datum.Value == SIMCONNECT_DATATYPE.STRING256)
                {
                    byte[] text = new byte[256];
                    byte[] encoded = Encoding.ASCII.GetBytes(Convert.ToString(value ?? ""));
                    Array.Copy(encoded, text, Math.Min(encoded.Length, 255));
                    block.AddRange(text);
                }
                else
                {
                    block.AddRange(BitConverter.GetBytes(Convert.ToDouble(value ?? 0.0)));
                }
            }

            IntPtr buffer = Marshal.AllocHGlobal(Math.Max(block.Count, Marshal.SizeOf(structType)));
            try
            {
                Marshal.Copy(block.ToArray(), 0, buffer, block.Count);
                return Marshal.PtrToStructure(buffer, structType);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }
}
