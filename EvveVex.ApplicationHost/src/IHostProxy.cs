/*
 * Host-side operations on an AppDomain: send a message for a string reply, stop, or restart.
 */
using System;

namespace EvveVex.ApplicationHost
{
    public interface IHostProxy
    {
        string SendMessage (AppDomain appDomain, string message);

        void Stop (AppDomain appDomain);

        void Restart (AppDomain appDomain);
    }
}
