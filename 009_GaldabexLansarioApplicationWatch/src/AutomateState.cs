/*
 * Watchdog lifecycle states; restarts happen only while the state is Running.
 */
namespace Galdabex.Lansario.Application.WatchDog.WatchDog.Business
{
    public enum AutomateState
    {
         Running = 0 ,
         Waiting = 1 , 
         Stopped = 2
    }
}
