/*
 * Event arguments with no data, so a handler learns only that the event fired.
 */
using System;

namespace DLM.Events
{
    public class SmartMeterHeartbeatEventArgs : EventArgs
    {
    }
}
