/*
 * A disposable object that raises an event when its connection closes.
 */
using System;

namespace Privobex.BuildMaster.Extensibility.Agents.LegacyTcp
{
    interface INotifyConnectionClosed : IDisposable
    {
        event EventHandler ConnectionClosed;
    }
}
