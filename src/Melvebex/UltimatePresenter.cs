using System.Diagnostics;

namespace Melvebex
{
    /// <summary>
    /// Finds the instance of the program that is already running, for a second start to notify.
    /// </summary>
    public class UltimatePresenter
    {
        public static UltimatePresenter Instance { get; } = new UltimatePresenter();

        /// <summary>
        /// The process id of another running instance of this program; 0 when there is none.
        /// </summary>
        public int getpid()
        {
            Process current = Process.GetCurrentProcess();
            foreach (Process process in Process.GetProcessesByName(current.ProcessName))
            {
                if (process.Id != current.Id)
                {
                    return process.Id;
                }
            }
            return 0;
        }
    }
}
