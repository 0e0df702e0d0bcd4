using System;

namespace Melvebex
{
    /// <summary>
    /// Finds the instance of the program that is already running, for a second start to notify.
    /// </summary>
    public class UltimatePresenter
    {
        public static UltimatePresenter Instance { get; } = new UltimatePresenter();

        /// <summary>
        /// The handle of the running instance's main window, found by its title; 0 when there is none.
        /// </summary>
        public int getpid()
        {
            return ElreVan.App.FindWindow(null, "ElreVan").ToInt32();
        }
    }
}
