/*
 * Tests RFIDProcess's punch posting, its stored-procedure helper and its log writing against the
 * shared database. ProcessData must move raw punches from DmpTerminalData into AllDataSub once
 * each, alternating IN and OUT per employee and taking the shift from tShiftallocation. It must
 * also keep a copy of each punch in BKPDmpTerminalData. GetDatasetFromSpLongProcess runs a named
 * procedure with DataParameter values. LogWrite appends to a dated file or, when it cannot, writes
 * to LogHistory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using EvneNor;
using Sapphire.Ohu.BusinessEntity.Framework.BaseFrameworkBE;
using Xunit;

namespace Tests
{
    public class RFIDProcessTests
    {
        private readonly RFIDProcess process = new RFIDProcess();

        [Fact]
        public void ProcessData_PostsEachPunchOnceWithAlternatingModes()
        {
            Env.Reset();
            Env.Sql(@"INSERT INTO EmpMaster VALUES (1, 'Asha', 9876543210, 1, 10, 501, 2001, 7), (2, 'Ravi', 9123456780, 2, 10, 502, 3, 8);
                INSERT INTO tShiftallocation VALUES (1, 1, 0, current_date - 1, current_date + 1), (2, 2, 0, current_date - 1, current_date + 1);");
            // Asha's three punches must give IN, OUT, IN and Ravi's two IN, OUT, each with the
            // shift allocated to them, 1 and 2.
            Punch(new[] { 1, 1, 1, 2, 2 }, new[] { "08:05", "12:30", "15:00", "07:55", "16:10" });

            process.ProcessData();

            Assert.Equal(new[] { "1 08:05 IN 1", "1 12:30 OUT 1", "1 15:00 IN 1", "2 07:55 IN 2", "2 16:10 OUT 2" },
                Env.Column("SELECT EmpCode || ' ' || to_char(In_Out_Time, 'HH24:MI') || ' ' || Mode || ' ' || ShiftCode FROM AllDataSub ORDER BY 1"));
            // All five raw rows are copied to the backup table and removed from the dump table.
            Assert.Equal("5", Env.Column("SELECT count(*) FROM BKPDmpTerminalData")[0]);
            Assert.Equal("0", Env.Column("SELECT count(*) FROM DmpTerminalData")[0]);

            // Sending Asha's 08:05 punch again adds no row, so a punch that is already posted is
            // skipped.
            Punch(new[] { 1 }, new[] { "08:05" });
            process.ProcessData();
            Assert.Equal("5", Env.Column("SELECT count(*) FROM AllDataSub")[0]);
        }

        private static void Punch(int[] empCodes, string[] times)
        {
            // unnest pairs the two arrays by position. A time such as '08:05' also gives InOutTime
            // 805, and AttnDt is today as a yyyymmdd integer.
            Env.Sql(@"INSERT INTO DmpTerminalData (EmpCode, In_Out_Time, Attn_Dt, AttnDt, InOutTime)
                SELECT e, current_date + t::time, current_date, to_char(current_date, 'YYYYMMDD')::int, replace(t, ':', '')::int
                FROM unnest(@p0, @p1) p(e, t)", empCodes, times);
        }

        [Fact]
        public void GetDatasetFromSpLongProcess_ReturnsTheRegisterOfTheCodesGiven()
        {
            Env.Reset();
            Env.Sql(@"INSERT INTO EmpMaster VALUES (1, 'Asha', 0, 1, 10, 501, 2001, 7), (2, 'Ravi', 0, 1, 10, 502, 3, 8), (3, 'Meera', 0, 1, 10, 503, 2001, 9);
                INSERT INTO ShiftMaster VALUES (1, 'Morning', '1900-01-01 08:00', 30);
                INSERT INTO AllDataSub (EmpCode, In_Out_Time, Attn_Dt, Mode) VALUES (1, current_date + time '08:20', current_date, 'IN'),
                    (1, current_date + time '14:00', current_date, 'OUT'), (2, current_date + time '07:50', current_date, 'IN');");
            // The names carry '@'; the provider strips it and adds it back, and it passes the
            // values to the PostgreSQL function in this order.
            List<DataParameter> parameters = new List<DataParameter>
            {
                new DataParameter { Name = "@FromDt", DataType = DbType.DateTime, Value = DateTime.Today },
                new DataParameter { Name = "@ToDt", DataType = DbType.DateTime, Value = DateTime.Today },
                new DataParameter { Name = "@Args", DataType = DbType.String, Value = "1,3" },
            };

            DataTable register = process.GetDatasetFromSpLongProcess("GenDailyRegReport", parameters).Tables[0];

            // Asha's IN at 08:20 against the 08:00 start gives LateBy 00:20. Ravi, code 2, is left
            // out by @Args. Meera, with no punches, has empty times and LateBy 00:00.
            Assert.Equal(new[] { "1 Asha 08:20 14:00 00:20", "3 Meera   00:00" },
                register.Rows.Cast<DataRow>().Select(r => string.Join(" ", r["EmpCode"], r["EmpName"], r["InTime"], r["OutTime"], r["LateBy"])));
            // An unknown procedure must surface as an exception, not as an empty result.
            Assert.ThrowsAny<Exception>(() => process.GetDatasetFromSpLongProcess("NoSuchProcedure", new List<DataParameter>()));
        }

        [Fact]
        public void LogWrite_AppendsToTodaysLogFileBesideTheProgram()
        {
            string message = "test message " + Guid.NewGuid();

            process.LogWrite(message);

            string log = Path.Combine(Application.StartupPath, "Log", "logfile_" + DateTime.Now.ToString("yyyyMMdd") + ".txt");
            // The entry holds two spaces and a colon right before the message.
            Assert.Contains("  :" + message, File.ReadAllText(log));

            // With no log folder to write in, the error goes to LogHistory.
            Env.Reset();
            string folder = Path.Combine(Application.StartupPath, "Log");
            Directory.Move(folder, folder + ".saved");
            // A plain file named Log takes the folder's place, so the log file can't be written.
            File.WriteAllText(folder, "");
            try
            {
                process.LogWrite(message);
            }
            finally
            {
                // Restored in finally so later runs still find their log folder.
                File.Delete(folder);
                Directory.Move(folder + ".saved", folder);
            }
            // Reset emptied LogHistory just before, so this single row, with GroupId 1000, is the
            // logged failure.
            Assert.Equal(new[] { "1000" }, Env.Column("SELECT GroupId FROM LogHistory"));
        }
    }
}
