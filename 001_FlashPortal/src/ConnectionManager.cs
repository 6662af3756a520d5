using System;

namespace FlashPortal
{
    public class ConnectionManager
    {
        public static ConnectionManager GetInstance()
        {
            throw new NotImplementedException("issue 8: the program start");
        }

        public void SendData(String text)
        {
            throw new NotImplementedException("issue 8: the program start");
        }
    }
}
