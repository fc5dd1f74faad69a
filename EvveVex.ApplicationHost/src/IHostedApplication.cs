/*
 * Contract for a hosted application: licence access, disposal, a start call with parameters, and
 * incoming messages.
 */
using System;

namespace EvveVex.ApplicationHost
{
    public interface IHostedApplication : ILicenceManager, IDisposable
    {
        void Run (HostedApplicationParameters parameters);

        void SendMessage (params string[] messages);
    }
}
