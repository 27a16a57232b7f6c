/*
 * Exercises RFIDProcess.RFID_SMS_Present through the real gateway and database. The tests cover
 * which punches become SMS and app notifications, and show that a pass whose sends fail leaves the
 * rows for the next pass. Punches seeds a student (type 2001) and an employee (type 3), whose
 * types give the 'Dear Parent' and 'Mr/Ms/Mrs.' wordings in the asserts. Its flag fills the last
 * column of department 10's PresentAlert row, and setting it turns app notifications on. Results
 * are read from EmpArriveStatus, LogHistory and the gateway outbox.
 */
using System.Diagnostics;
using System.Linq;
using System.Threading;
using EvneNor;
using Xunit;

namespace Tests
{
    public class MessageTests
    {
        private readonly RFIDProcess process = new RFIDProcess();

        // A student and an employee of department 10, with today's first and last punches.
        private static void Punches(bool notify)
        {
            Env.Reset();
            // Asha punches three times, so her 12:00 punch is neither first nor last and is never
            // texted; Ravi punches twice.
            Env.Sql(@"INSERT INTO EmpMaster VALUES (1, 'Asha', 9876543210, 1, 10, 501, 2001, 7), (2, 'Ravi', 9123456780, 1, 10, 502, 3, 8);
                INSERT INTO Configuration VALUES (10, 0, 'Both', 1);
                INSERT INTO PresentAlert VALUES (10, 'office@school.test', 1, 1, @p0);
                INSERT INTO AllDataSub (EmpCode, In_Out_Time, ShiftCode, Attn_Dt) SELECT e, current_date + t::time, 1, current_date
                    FROM (VALUES (1, '08:05'), (1, '12:00'), (1, '15:00'), (2, '07:55'), (2, '16:10')) p(e, t);", notify);
        }

        [Fact]
        public void RFID_SMS_Present_TextsEachFirstInAndLastOutOnce()
        {
            Punches(false);
            // Yesterday's row for Asha, already texted (IsSMS 1) and also an OUT at 15:00, must
            // not stop today's OUT at the same time from being texted.
            Env.Sql("INSERT INTO EmpArriveStatus VALUES (1, 10, 'OUT', current_date - 1, '15:00', 2001, 7, 1, 1)");

            process.RFID_SMS_Present();
            // The second pass in a row must send nothing new, which the count of four SMS below
            // proves.
            process.RFID_SMS_Present();

            // The last field is current_date - InDate: 0 for today's rows and 1 for yesterday's
            // row, which is left as it was.
            Assert.Equal(new[] { "1 IN 08:05 1 0", "1 OUT 15:00 1 0", "1 OUT 15:00 1 1", "2 IN 07:55 1 0", "2 OUT 16:10 1 0" },
                Env.Column("SELECT EmpCode || ' ' || InOutStatus || ' ' || InTime || ' ' || IsSMS || ' ' || (current_date - InDate) FROM EmpArriveStatus ORDER BY 1"));
            Assert.Equal(new[]
            {
                "sms 9123456780 Greeting from School,Mr/Ms/Mrs. Ravi have left the school at 16:10",
                "sms 9123456780 Greeting from School,Mr/Ms/Mrs. Ravi have reached school at 07:55",
                "sms 9876543210 Greeting from School,Dear Parent,Your child Asha have left school at 15:00",
                "sms 9876543210 Greeting from School,Dear Parent,Your child Asha have reached school at 08:05",
            }, Env.Sent().OrderBy(line => line));
            // Each texted punch is also logged in LogHistory with IsSMS 1 and MsgType 1.
            Assert.Equal(new[] { "1 08:05", "1 15:00", "2 07:55", "2 16:10" },
                Env.Column("SELECT EmpCode || ' ' || PunchTime FROM LogHistory WHERE IsSMS = 1 AND MsgType = 1 ORDER BY 1"));
        }

        [Fact]
        public void SendPPunchSMS_NotifiesTheAppAndSkipsDepartmentsWithoutSMS()
        {
            Punches(true);
            // Department 20's PresentAlert row has 0 in its third column, and department 30 has no
            // PresentAlert row at all.
            Env.Sql(@"INSERT INTO EmpMaster VALUES (3, 'Sunil', 9000000003, 1, 20, 503, 3, 9), (4, 'Lata', 9000000004, 1, 30, 504, 3, 10);
                INSERT INTO Configuration VALUES (20, 0, 'Present', 2), (30, 0, 'Present', 2);
                INSERT INTO PresentAlert VALUES (20, 'staff@school.test', 0, 1, true);
                INSERT INTO AllDataSub (EmpCode, In_Out_Time, ShiftCode, Attn_Dt) VALUES (3, current_date + time '09:00', 1, current_date),
                    (4, current_date + time '08:30', 1, current_date);");

            process.RFID_SMS_Present();

            string[] sent = Env.Sent();
            // Five SMS: two each for Asha and Ravi plus one for Lata. Four notifications, for
            // department 10 only, the one whose PresentAlert flag is set.
            Assert.Equal(new[] { 5, 4 }, new[] { sent.Count(line => line.StartsWith("sms")), sent.Count(line => line.StartsWith("notification")) });
            Assert.Contains("sms 9000000004 Greeting from School,Mr/Ms/Mrs. Lata have reached school at 08:30", sent);
            // A notification carries the member's sixth EmpMaster value as SourceId, 501 for Asha,
            // and the same text as the SMS.
            Assert.Contains("notification 501 2003 Greeting from School,Dear Parent,Your child Asha have reached school at 08:05", sent);
            Assert.Contains("notification 502 95 Greeting from School,Mr/Ms/Mrs. Ravi have left the school at 16:10", sent);
            // Sunil, of department 20, gets neither an SMS nor a notification, yet he still has an
            // EmpArriveStatus row, left at IsSMS 0.
            Assert.DoesNotContain(sent, line => line.Contains("Sunil"));
            Assert.Equal(new[] { "0" }, Env.Column("SELECT IsSMS FROM EmpArriveStatus WHERE EmpCode = 3"));
        }

        [Fact]
        public void SendPPunchSMS_WhenTheGatewayFails_TextsOnTheNextPass()
        {
            Punches(false);
            // Kills the gateway process outright, then polls port 8035 every 100 ms, for up to 5
            // s, until nothing listens.
            Process.Start("pkill", "-KILL -f stubs/gateway.py").WaitForExit();
            for (int i = 0; i < 50 && Env.Listening(8035); i++)
                Thread.Sleep(100);
            try
            {
                process.RFID_SMS_Present();
            }
            finally
            {
                // Run in finally so the gateway is back for later tests even when the pass throws.
                Process.Start(new ProcessStartInfo("bash", "stubs/services.sh") { WorkingDirectory = Env.Root, UseShellExecute = false }).WaitForExit();
            }
            // With the gateway down nothing reaches the outbox and every row stays unsent, so the
            // next pass, after the restart, sends all four.
            Assert.Empty(Env.Sent());
            Assert.Equal(new[] { "0" }, Env.Column("SELECT DISTINCT IsSMS FROM EmpArriveStatus"));

            process.RFID_SMS_Present();

            Assert.Equal(4, Env.Sent().Length);
        }
    }
}
