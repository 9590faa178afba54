// Stand-in for Windows service control (IServiceManipulator), which can't be had here: every
// service is taken as running.
using IXVEVO.CommonTools.CSI;

namespace Stubs
{
    public class ServiceManipulator : IServiceManipulator
    {
        public bool MakeSureServiceIsRunning(string serviceName, int timeoutSeconds, int retries)
        {
            return true;
        }
    }
}
