/*
 * Runs ReposService as a Windows service, blocking until the service stops.
 */
using System.ServiceProcess;

namespace ReposService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ReposService());
        }
    }
}
