/*
 * Holds one instance of each of the three monitors for the whole process and starts or stops them
 * together in a fixed order.
 */
using System.Threading;

namespace ClientShell
{
    public class MonitorsMgr //Monitor manager 
    {
        static NewClientVersionMonitor mNewClientMonitor = new NewClientVersionMonitor();
        static DriveLabelMonitor mDrvLabelMonitor = new DriveLabelMonitor();
        static SystemStatusMonitor mSystemMonitor = new SystemStatusMonitor();

        public static void StartMonitor()
        {
            mNewClientMonitor.StartMonitor();
            mDrvLabelMonitor.StartMonitor();
            mSystemMonitor.StartMonitor();
        }

        /// <summary>
        /// Stops in the same order as starting; the status monitor's stop blocks until its worker
        /// thread ends.
        /// </summary>
        public static void StopMonitor()
        {
            mNewClientMonitor.StopMonitor();
            mDrvLabelMonitor.StopMonitor();
            mSystemMonitor.StopMonitor();
        }
    }
}
