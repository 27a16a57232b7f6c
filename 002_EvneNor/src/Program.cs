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
                Thread.Sleep(60000);
            }
        }
    }
}
