using System;

namespace FlashPortal
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            throw new NotImplementedException("issue 8: the program start");
        }
    }
}
