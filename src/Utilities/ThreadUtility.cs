/*
 * Creates, names and starts a thread with the given background flag and COM apartment, and returns
 * it already running.
 */
using System.Threading;

namespace Brimerel.TriPlusII.Utilities
{
    public static class ThreadUtility
    {
        public delegate void ThreadMethod();

        public static Thread StartThread(string name, bool isBackground, ApartmentState apartmentState, ThreadMethod method)
        {
            Thread thread = new Thread(new ThreadStart(method));
            thread.Name = name;
            thread.IsBackground = isBackground;
            // The apartment must be set before Start.
            thread.SetApartmentState(apartmentState);
            thread.Start();
            return thread;
        }
    }
}
