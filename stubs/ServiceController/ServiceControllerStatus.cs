// Stand-in for System.ServiceProcess.ServiceControllerStatus (Windows SCM), the states its callers test.
namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4
    }
}
