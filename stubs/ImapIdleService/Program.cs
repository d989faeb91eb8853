// Stand-in for the IMAP idle helper, another program that is not here: it says it was started
// and ends.
using System;

namespace ImapIdleService
{
    class Program
    {
        static void Main()
        {
            Console.WriteLine("ImapIdleService started");
        }
    }
}
