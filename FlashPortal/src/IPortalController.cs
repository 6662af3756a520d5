namespace FlashPortal
{
    //common interface so code can use switch between hidportal and Xboxportal" ports

    public interface IPortalController
    {
        /// <summary>
        /// The setter lets the manager force the flag on connect and off on unplug.
        /// </summary>
        bool Connected{get; set;}

        void Disconnect();

        void Write(byte[] data, int length);

        void Read();
        /// <summary>
        /// Returns null once no more read data is queued.
        /// </summary>
        byte[] GetNextRead();
    }
}
