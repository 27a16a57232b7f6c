/*
 * Holds one notification's fields as settable properties, with no logic or checks of its own.
 */
using System;
using System.Threading;

namespace EvneNor
{
    static class Program
    {
        static void Main()
        {
            RFIDProcess process = new RFIDProcess();
            while (true)
            {
                process.ProcessData();
                process.RFID_SMS_Present();
                process.EmpArriveDataProcess();
                DateTime now = DateTime.Now;
                // At 10:15:42.300 the sleep is 60000 - 42000 - 300 = 17700 ms.
                Thread.Sleep(60000 - now.Second * 1000 - now.Millisecond); // the next pass at the next minute
            }
        }
    }
}
