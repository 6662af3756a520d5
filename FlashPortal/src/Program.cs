using System.Threading;

namespace FlashPortal
{
    internal static class Program
    {
        /// <summary>
        /// Opens the bridge to the web client, connects the portal and keeps running; the
        /// program's work runs on their threads and timers.
        /// </summary>
        private static void Main(string[] args)
        {
            ConnectionManager.GetInstance().Start();
            PortalManager.GetInstance().Connect();
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
