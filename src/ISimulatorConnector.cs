/*
 * Defines the contract a simulator connector follows. Connect receives the host window handle, and
 * the host forwards window messages through ProcessWindowMessage. Data, state changes and log text
 * come back through the TelemetryReceived, StatusChanged and LogMessage events. The enums list the
 * connection states and the selectable connector kinds.
 */
using System;

namespace EvneRio
{
    public interface ISimulatorConnector : IDisposable
    {
        string Name { get; }

        SimulatorConnectionType ConnectionType { get; }

        SimulatorConnectionStatus Status { get; }

        bool IsConnected { get; }

        event EventHandler<SimulatorTelemetryEventArgs> TelemetryReceived;
        event EventHandler<SimulatorStatusChangedEventArgs> StatusChanged;
        event EventHandler<string> LogMessage;

        void Connect(IntPtr windowHandle);

        void Disconnect();

        void ProcessWindowMessage(ref System.Windows.Forms.Message message);
    }

    public enum SimulatorConnectionStatus
    {
        Disconnected,
        Connecting,
        Connected,
        Error
    }

    public enum SimulatorConnectionType
    {
        Auto,
        SimConnect,
        FSUIPC,
        XPlaneBridge
    }
}
