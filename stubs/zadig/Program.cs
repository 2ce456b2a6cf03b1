// Stand-in for the zadig USB driver installer, a host program that can't be had here: it only
// says what it is. FlashGordon's Drivers button starts it as drivers/zadig-2.7.exe.
using System;

namespace Zadig
{
    class Program
    {
        static int Main()
        {
            Console.WriteLine("zadig-2.7 stand-in: installs no USB driver.");
            return 0;
        }
    }
}
