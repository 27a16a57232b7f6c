/*
 * Checks RFIDProcess.EmpArriveDataProcess against the shared database, gateway and mailbox through
 * Env. Each test builds one shift of three students whose alert minute is placed relative to now.
 * It then reads back tmpmonthTrans, LogHistory, the gateway outbox and the received mails.
 * Together the tests show that alerts go out only in the alert minute and not at all with
 * MachineConnect on and no device rows. They also show that the Configuration value passed as
 * alertFor chooses which reports are mailed, while an absentee is texted once however many
 * recipients there are.
 */
using System;
using EvneNor;
using Xunit;

namespace Tests
{
    public class AlertTests
    {
        private readonly RFIDProcess process = new RFIDProcess();
        /// <summary>
        /// Names today's columns in tmpmonthTrans: on the 7th of a month it is "D07", read as
        /// D07_IN and D07_L.
        /// </summary>
        private readonly string today = "D" + DateTime.Now.Day.ToString("00");

        // Three students of shift 1, whose alert minute is minutesFromNow away: Asha on time, Kiran 10 minutes late, Meera absent.
        private static void Shift(int minutesFromNow, string alertFor)
        {
            Env.Reset();
            // The wait comes after Reset and before the inserts, so localtimestamp below and the
            // run that follows fall in the same minute.
            Env.StartOfMinute();
            // StartTime is a time of day carried on 1900-01-01, set 30 minutes before the alert
            // minute. At 10:15:20 with @p0 = 0 it is 09:45, so the alert minute is the current
            // one; with 5 it is 09:50 and the alert lies 5 minutes ahead. Asha punches 10 minutes
            // before StartTime, Kiran 10 minutes after, and Meera not at all.
            Env.Sql(@"INSERT INTO ShiftMaster VALUES (1, 'Morning',
                    date '1900-01-01' + (date_trunc('minute', localtimestamp) + (@p0 - 30) * interval '1 minute')::time, 30);
                INSERT INTO EmpMaster VALUES (1, 'Asha', 9000000001, 1, 10, 501, 2001, 7), (2, 'Kiran', 9000000002, 1, 10, 502, 2001, 8),
                    (3, 'Meera', 9000000003, 1, 10, 503, 2001, 9);
                INSERT INTO tShiftallocation SELECT EmpCode, 1, 0, current_date - 1, current_date + 1 FROM EmpMaster;
                INSERT INTO AllDataSub (EmpCode, In_Out_Time, ShiftCode, Attn_Dt, Mode, AttnDt)
                    SELECT e, current_date + (StartTime::time + m * interval '1 minute'), 1, current_date, 'IN', to_char(current_date, 'YYYYMMDD')::int
                    FROM ShiftMaster, (VALUES (1, -10), (2, 10)) p(e, m);
                INSERT INTO Configuration VALUES (10, 0, @p1, 1);
                INSERT INTO PresentAlert VALUES (10, 'office@school.test', 1, 1, false);", minutesFromNow, alertFor);
        }

        [Fact]
        public void EmpArriveDataProcess_AtTheAlertMinute_MailsTheRegistersAndTextsTheAbsent()
        {
            Shift(0, "Both");

            process.EmpArriveDataProcess();

            // Meera has no punch, so her IN reads '00:00' and only she gets the extra ' 00:00'.
            // Kiran, 10 minutes after StartTime, is late by 00:10, and Asha by 00:00.
            Assert.Equal(new[] { "1 00:00", "2 00:10", "3 00:00 00:00" }, Env.Column(
                "SELECT EmpCode || CASE WHEN " + today + "_IN = '00:00' THEN ' 00:00' ELSE '' END || ' ' || " + today + "_L FROM tmpmonthTrans ORDER BY 1"));
            Assert.Equal(new[] { "1", "2", "3" }, Env.Column("SELECT DISTINCT EmpCode FROM LogHistory WHERE EmpCode <> 0 ORDER BY 1"));
            // Only the absent student is texted; the two trailing spaces are part of the text the
            // gateway received.
            Assert.Equal(new[] { "sms 9000000003 Meera is Not arriave yet  " }, Env.Sent());
            string[] mails = Env.Mails();
            // Env.Mails sorts by subject, so Absent, Arrive and Late come in that order whatever
            // order they were sent in.
            Assert.Equal(3, mails.Length);
            Assert.StartsWith("office@school.test | Student Absent Report | 3\tMeera\t", mails[0]);
            Assert.StartsWith("office@school.test | Student Arrive Report | 1\tAsha\t", mails[1]);
            Assert.StartsWith("office@school.test | Student Late Report | 2\tKiran\t", mails[2]);
        }

        [Fact]
        public void EmpArriveDataProcess_OutsideTheAlertMinuteOrWithNoDeviceConnected_SendsNothing()
        {
            // Five minutes before the alert minute nothing is mailed or texted, and LogHistory
            // holds only a row with EmpCode 0.
            Shift(5, "Both");
            process.EmpArriveDataProcess();
            Assert.Empty(Env.Mails());
            Assert.Empty(Env.Sent());
            Assert.Equal(new[] { "0" }, Env.Column("SELECT EmpCode FROM LogHistory"));

            Shift(0, "Both");
            // The setting is changed in a copied App.config, used by a separate domain. With it on
            // and DeviceMaster emptied by Reset, not even tmpmonthTrans is filled.
            Env.WithSetting("MachineConnect", "true", () => new RFIDProcess().EmpArriveDataProcess());
            Assert.Empty(Env.Mails());
            Assert.Empty(Env.Sent());
            Assert.Equal(new[] { "0" }, Env.Column("SELECT count(*) FROM tmpmonthTrans"));
        }

        [Fact]
        public void SendAlert_FollowsAlertFor()
        {
            // 'Present' sends the Arrive report only, and the absentee is not texted.
            Shift(0, "Present");
            process.EmpArriveDataProcess();
            Assert.StartsWith("office@school.test | Student Arrive Report | 1\tAsha\t", Assert.Single(Env.Mails()));
            Assert.Empty(Env.Sent());

            Shift(0, "Late_Absent");
            // A second recipient for department 10 doubles the mails to four, but Meera is still
            // texted once.
            Env.Sql("INSERT INTO PresentAlert VALUES (10, 'principal@school.test', 1, 1, false)");
            process.EmpArriveDataProcess();
            string[] mails = Env.Mails();
            Assert.Equal(4, mails.Length);
            Assert.Contains(mails, mail => mail.StartsWith("office@school.test | Student Absent Report | 3\tMeera"));
            Assert.Contains(mails, mail => mail.StartsWith("principal@school.test | Student Absent Report | 3\tMeera"));
            Assert.Contains(mails, mail => mail.StartsWith("office@school.test | Student Late Report | 2\tKiran"));
            Assert.Contains(mails, mail => mail.StartsWith("principal@school.test | Student Late Report | 2\tKiran"));
            Assert.Equal(new[] { "sms 9000000003 Meera is Not arriave yet  " }, Env.Sent());
        }
    }
}
