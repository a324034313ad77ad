/*
 * Hands one instance of the service class below to the Windows service control manager.
 */
using System.ServiceProcess;

namespace WelsaLix
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new ServiceBase[] { new Service() });
        }
    }
}
