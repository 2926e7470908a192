/*
 * Holds four integer counters for program starts and running time; the code gives no unit for the
 * times.
 */
namespace Galdabex.Lansario.Application.Kernel.Kernel.BusinessObject {
    public class UseStatistics {

        public int NumberOfStartsByWatchdog { get; set; }
        public int OverallNumberOfStarts { get; set; }
        public int OverallRunningTime { get; set; }
        public int RunningTime { get; set; }
    }
}
