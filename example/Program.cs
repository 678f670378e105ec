/*
 * Demo that reads and sets UWF state for drive C, then constructs, opens, writes and closes a CHdd
 * disk image, printing each result.
 */
using System;

namespace example
{
    unsafe class Program
    {
        static void Main(string[] args)
        {
            short status;
            // Left-to-right evaluation prints status only after the call fills it.
            Console.WriteLine("UWF status: " + Module1.WSGetStatusUWF(&status) + " " + status);
            Console.WriteLine("UWF on for C: " + Module1.WSEnableUWF(WS_DRIVE_LETTER.C, 1) + ", pending " + Module1.UWFIsUwfCommandPending());

            CHdd hdd;
            byte* records = stackalloc byte[] { (byte)'B', (byte)'D' };
            Module1.HddConstruct(&hdd, 0);
            Module1.HddOpen(&hdd);
            Console.WriteLine("hdd.bin writes: " + Module1.HddWrite(&hdd, 0, records, 1) + " " + Module1.HddWrite(&hdd, 1, records + 1, 1));
            Module1.HddClose(&hdd);
        }
    }
}
