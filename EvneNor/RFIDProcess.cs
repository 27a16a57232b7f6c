/*
 * Moves raw terminal punches into a working attendance table and marks each punch IN or OUT. It
 * then reports arrival, lateness and absence by PDF email, SMS and push notification. ProcessData
 * feeds AllDataSub from DmpTerminalData through a backup table. EmpArriveDataProcess picks the
 * shifts whose alert minute is now, runs a monthly register procedure and calls SendAlert, which
 * sorts people into lists and hands each list to CheckSMSEmailAlert. RFID_SMS_Present records each
 * person's first and last punch of the day in EmpArriveStatus, and SendPPunchSMS messages the rows
 * not yet marked as sent. The methods share instance fields (GroupId, the transaction times,
 * device and internet status, mail and SMS settings, code lists), so values set by one call are
 * read by the calls that follow it.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Mime;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

using System.Net;

using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;

using EvneNor.com.blogdns.mobi1;
using Sapphire.Ohu.BusinessEntity.Framework.BaseFrameworkBE;
using Sapphire.Ohu.BaseFramework.Exceptions;
using Sapphire.Ohu.BaseFramework.Utilities;
using Sapphire.Ohu.DataAccess.Framework.BaseDA;

namespace EvneNor
{
    /// <summary>
    /// Per-run state lives in instance fields, so one instance carries values from one call into
    /// the next. sQuery and ReportPath are static and therefore shared by every instance of the
    /// class.
    /// </summary>
    public class RFIDProcess
    {
        /// <summary>
        /// Every SQL statement in this class, whether a query or an UPDATE, INSERT or DELETE, runs
        /// through cf.GetDataset. Result rows are always read from Tables[0].
        /// </summary>
        private CommonFunctions cf = new CommonFunctions();
        /// <summary>
        /// Scratch datasets that several methods reuse. Some methods declare locals with the same
        /// names, which hide these fields. LogWrite and PDFGenerate assign the field Ds, so its
        /// contents can change underneath any caller that logs or builds a PDF.
        /// </summary>
        private DataSet Ds = new DataSet();
        private DataSet DsEmp = new DataSet();
        private DataSet Ds1 = new DataSet();

        /// <summary>
        /// Holds the SQL text that was built last. Every method overwrites it before running a
        /// statement, so it carries no meaning from one statement to the next.
        /// </summary>
        private static string sQuery = string.Empty;
        /// <summary>
        /// Set by SendAlert to the Report folder under the current working directory. That
        /// directory can differ from Application.StartupPath, which LogWrite uses.
        /// </summary>
        private static string ReportPath = string.Empty;
        public static string AlertTo = string.Empty;
        public static string AlertFor = string.Empty;
        /// <summary>
        /// Set to true by EmpArriveDataProcess when today's latest schedule log names a connected
        /// device. It is written into LogHistory as the text 'True' or 'False'.
        /// </summary>
        private bool DeviceStatus = false;
        /// <summary>
        /// Holds the latest result of CheckConnection. It is written into LogHistory as 'True' or
        /// 'False' and keeps its last value between calls.
        /// </summary>
        private bool InternetStatus = false;

        /// <summary>
        /// Computed as one more than the largest GroupId in LogHistory. It tags every LogHistory
        /// row written in one run, and SendEmail and SendSMS later update those rows by this value.
        /// </summary>
        private int GroupId;
        /// <summary>
        /// The code-list fields below hold comma-separated employee codes that are spliced straight
        /// into SQL IN (...) lists. The trailing comma is trimmed before a list is used.
        /// </summary>
        string EmpCode = string.Empty;
        string LateEmpCode = string.Empty;
        string AbsentEmpCode = string.Empty;
        string PresentEmpCode = string.Empty;
        string LateStudCode = string.Empty;
        string AbsentStudCode = string.Empty;
        string PresentStudCode = string.Empty;
        /// <summary>
        /// Emptied for each alert run and appended to the absence SMS text.
        /// </summary>
        string ShiftTime = string.Empty;
        /// <summary>
        /// The IN or OUT mode that ProcessData writes on the next punch it inserts into AllDataSub.
        /// </summary>
        string StatusStr = string.Empty;

        /// <summary>
        /// Read from DeviceMaster at the start of each run, or set to the current time when that
        /// table has no value. It is stored in the LastDataDownload column of each LogHistory row.
        /// </summary>
        DateTime DeviceLastDownloadRecordTime;

        /// <summary>
        /// Loads the mail and SMS settings from the first row of AlertConfig, reading columns by
        /// position rather than by name. Every text value passes through DecryptURL. The fields are
        /// assigned in order, so if one parse fails, the fields set before it keep their new values
        /// and the rest keep their old ones.
        /// </summary>
        public void CommonConfiguration()
        {
            try
            {
                DataSet Ds = cf.GetDataset("Select * From AlertConfig");
                if (Ds != null || Ds.Tables.Count > 0)
                {
                    // Only the first row is used; any further AlertConfig rows are ignored.
                    if (Ds.Tables[0].Rows.Count > 0)
                    {
                        SenderMailId = DecryptURL(Ds.Tables[0].Rows[0][7].ToString()); //To fetch Sender Mail Id
                        EmailPassword = DecryptURL(Ds.Tables[0].Rows[0][8].ToString());
                        SMTPServer = DecryptURL(Ds.Tables[0].Rows[0][9].ToString());
                        // The port and the SSL flag are parsed as plain text without DecryptURL. A
                        // bad value throws here and lands in the catch, after the sender address,
                        // password and server have already been set.
                        SMTPPort = int.Parse(Ds.Tables[0].Rows[0][10].ToString());
                        SSLEnable = bool.Parse(Ds.Tables[0].Rows[0][11].ToString());

                        // The SMS settings are read from columns 6, 3, 4 and 5, in that order.
                        // SendSMS and SendPPunchSMS need them loaded before they call the web
                        // service.
                        SMSXMLURL = DecryptURL(Ds.Tables[0].Rows[0][6].ToString());
                        SMSUSer = DecryptURL(Ds.Tables[0].Rows[0][3].ToString());
                        SMSPassword = DecryptURL(Ds.Tables[0].Rows[0][4].ToString());
                        SMSSenderId = DecryptURL(Ds.Tables[0].Rows[0][5].ToString());
                    }
                }
            }
            catch (Exception Ex)
            {
                LogWrite(Ex.Message);
            }
        }

        /// <summary>
        /// Moves the pending raw punches into AllDataSub in four steps. Shift codes are refreshed
        /// first. Raw rows are then copied to the backup table, and each employee-day is replayed
        /// with alternating IN/OUT modes. Last, the raw table is emptied. An exception anywhere
        /// stops the run before that final DELETE, so the raw rows stay for the next call.
        /// </summary>
        public void ProcessData()
        {
            try
            {
                // Finds the earliest attendance date still waiting in the raw table, or the
                // server's current time when the table is empty (via isnull). This value bounds
                // every later date filter in this method.
                DateTime MinTime = DateTime.Parse(cf.GetDataset("SELECT isnull(Min(ATTN_DT),Getdate()) FROM DmpTerminalData").Tables[0].Rows[0][0].ToString());
                // Applies weekday shift allocations. DATEPART(dw) returns 1 to 7, so ShiftDay is
                // compared as ShiftDay + 1: with SQL Server's default DATEFIRST of 7, a Monday
                // gives dw 2 and matches ShiftDay 1. Style 121 renders dates as yyyy-mm-dd
                // hh:mi:ss.mmm, so the string comparison orders the same way as the dates.
                sQuery = "UPDATE A SET A.ShiftCode = E.ShiftCode From AllDataSub A INNER JOIN tShiftallocation E ON E.EmpCode =A.EmpCode  WHERE CONVERT(VARCHAR(23),A.Attn_dt,121) >= '" + MinTime.ToString("yyyy-MM-dd 00:00:00.000") + "' And  datepart(dw,A.Attn_dt) = (E.ShiftDay + 1)";
                cf.GetDataset(sQuery);

                // Applies the date-range allocations second, so for punches that fall between
                // FromShiftdate and ToShiftDate they win over the weekday allocation set above.
                sQuery = "UPDATE A SET A.ShiftCode = E.ShiftCode From AllDataSub A INNER JOIN tShiftallocation E ON E.EmpCode =A.EmpCode  WHERE A.Attn_dt Between  E.FromShiftdate AND E.ToShiftDate";
                cf.GetDataset(sQuery);

                sQuery = "Select * From DmpTerminalData";
                Ds = cf.GetDataset(sQuery);

                // Leaves early when nothing new has arrived. The two shift updates above have
                // already run even in that case.
                if(Ds == null || !(Ds.Tables.Count > 0))
                    return;
                if (Ds.Tables[0].Rows.Count <= 0)
                    return;

                // Removes backup rows that match an incoming punch on EmpCode and In_Out_Time
                // before the copy, so re-running the same raw data leaves no duplicate rows in the
                // backup.
                sQuery = "DELETE B from BKPDmpTerminalData  B INNER JOIN DmpTerminalData D ON B.EmpCode =D.EmpCode AND B.In_Out_Time=D.In_Out_Time";
                cf.GetDataset(sQuery);

                // INSERT without a target column list: the selected columns must line up with the
                // column order of BKPDmpTerminalData.
                sQuery = "INSERT INTO BKPDmpTerminalData SELECT EmpCode, In_Out_Time, ShiftCode, Attn_Dt, Mode, CreatedDate, RecDet, IPaddress, DeviceCode, Extra1, EntryMode, AttnDt, InOutTime, CardNO,EmpID FROM DmpTerminalData";
                cf.GetDataset(sQuery);
                // Sets RecDet to 1 on every backup row, including rows copied in earlier runs.
                cf.GetDataset("update bkpdmpterminalData set recDet=1");

                // Overwrites the backup's shift codes with the employee's default shift from
                // EmpMaster for every row on or after MinTime.
                sQuery = "UPDATE B SET B.ShiftCode = E.ShiftCode From BKPDmpTerminalData B INNER JOIN EmpMaster E ON E.EmpCode =B.EmpCode  WHERE CONVERT(VARCHAR(23),B.Attn_dt,121) >= '" + MinTime.ToString("yyyy-MM-dd 00:00:00.000")  + "'";
                cf.GetDataset(sQuery);

                // Lists each distinct employee/day in the backup from MinTime onward. This
                // includes days that earlier runs already processed; the existence check further
                // down keeps their punches from being inserted twice.
                sQuery = "select distinct Empcode,attn_dt from bkpdmpterminaldata where CONVERT(VARCHAR(23),attn_dt,121)>='" + MinTime.ToString("yyyy-MM-dd 00:00:00.000")  + "'";
                Ds = cf.GetDataset(sQuery);
                for (int i = 0; i < Ds.Tables[0].Rows.Count; i++)
                {                   
                    DsEmp = new DataSet();

                     // Loads all backup punches of one employee on one day, ordered by time, so
                     // the IN/OUT alternation follows the order of the punches.
                     sQuery = "select in_out_time,attn_dt,empcode from bkpdmpterminaldata where CONVERT(VARCHAR(23),attn_dt,121)='" + DateTime.Parse(Ds.Tables[0].Rows[i]["Attn_dt"].ToString()).ToString("yyyy-MM-dd 00:00:00.000") + "' AND EmpCode = " + Ds.Tables[0].Rows[i]["Empcode"] + "  Order By EmpCode,AttnDt,InOutTime";

                    DsEmp = cf.GetDataset(sQuery);
                    StatusStr = "IN";
                    for (int j = 0; j < DsEmp.Tables[0].Rows.Count; j++)
                    {
                        // Reads the mode of the latest punch already stored for this employee-day.
                        // A stored OUT makes the next punch IN; anything else makes it OUT.
                        // Example: with 09:00 stored as IN, a 13:00 punch becomes OUT. The check
                        // runs again for every punch, so each insert drives the mode of the punch
                        // after it.
                        sQuery = "select Mode from AllDataSub where EmpCode = " + Ds.Tables[0].Rows[i]["Empcode"] + " and Attn_Dt = '" + DateTime.Parse(Ds.Tables[0].Rows[i]["Attn_Dt"].ToString()).ToString("yyyy-MM-dd 00:00:00.000") + "' And InOutTime IN  (Select MAX(InOutTime) From  AllDataSub where EmpCode = " + Ds.Tables[0].Rows[i]["Empcode"] + " and Attn_Dt = '" + DateTime.Parse(Ds.Tables[0].Rows[i]["Attn_Dt"].ToString()).ToString("yyyy-MM-dd 00:00:00.000") + "')";
                        Ds1 = cf.GetDataset(sQuery);
                        if (Ds1.Tables[0].Rows.Count > 0)
                        {
                            if (Ds1.Tables[0].Rows[0]["Mode"].ToString().Equals("OUT"))
                                StatusStr = "IN";
                            else
                                StatusStr = "OUT";
                        }

                       // Looks for an existing row at the same minute. The time is truncated to
                       // the minute, so a punch at 09:05:42 is looked up as 09:05:00.
                       sQuery = "select * from AllDataSub where EmpCode = " + Ds.Tables[0].Rows[i]["Empcode"] + " and In_Out_Time = '" + DateTime.Parse(DsEmp.Tables[0].Rows[j]["In_Out_Time"].ToString()).ToString("yyyy-MM-dd HH:mm:00.000") + "'";
                        Ds1 = cf.GetDataset(sQuery);
                        if (Ds1.Tables[0].Rows.Count == 0)
                        {

                            // Copies the punch from the backup with the chosen mode, matching the
                            // exact second. The NOT IN subquery skips the insert when AllDataSub
                            // already holds that employee at that second.
                            sQuery = "INSERT INTO AllDataSub  (EmpCode, In_Out_Time, ShiftCode, Attn_Dt, Mode, CreatedDate, RecDet, IPaddress, DeviceCode, Extra1, EntryMode, AttnDt, InOutTime, CardNO,  EmpID) SELECT EmpCode, In_Out_Time, ShiftCode, Attn_Dt,'" + StatusStr + "', CreatedDate, RecDet, IPaddress, DeviceCode, Extra1, EntryMode, AttnDt, InOutTime, CardNO,EmpID FROM BKPDmpTerminalData WHERE empcode =" + Ds.Tables[0].Rows[i]["Empcode"] + " AND convert(varchar(23),attn_dt,121)='" + DateTime.Parse(Ds.Tables[0].Rows[i]["Attn_Dt"].ToString()).ToString("yyyy-MM-dd 00:00:00.000") + "' AND CONVERT(VARCHAR(23), In_Out_Time, 121)='" + DateTime.Parse(DsEmp.Tables[0].Rows[j]["In_Out_Time"].ToString()).ToString("yyyy-MM-dd HH:mm:ss.000") + "' AND EmpCode Not In  (Select EmpCode From Alldatasub Where empcode =" + Ds.Tables[0].Rows[i]["Empcode"] + " AND convert(varchar(23),attn_dt,121)='" + DateTime.Parse(Ds.Tables[0].Rows[i]["Attn_Dt"].ToString()).ToString("yyyy-MM-dd 00:00:00.000") + "' AND CONVERT(VARCHAR(23), In_Out_Time, 121)='" + DateTime.Parse(DsEmp.Tables[0].Rows[j]["In_Out_Time"].ToString()).ToString("yyyy-MM-dd HH:mm:ss.000") + "')";
                            cf.GetDataset(sQuery);

                            // Flips IN to OUT after an insert. When the lookup at the top of the
                            // next pass finds a row, it recalculates the mode anyway.
                            if (StatusStr == "IN")
                                StatusStr = "OUT";
                        }
                    }
                }                
                // Blanks CreatedDate, CardNo and EmpId on every AllDataSub row, not only the rows
                // inserted in this run.
                cf.GetDataset("update AllDataSub set CreatedDate=0,CardNo=0,EmpId=''");
                // Runs after the allocation updates at the top of the method, so for rows on or
                // after MinTime the EmpMaster default shift replaces the shift set from
                // tShiftallocation.
                sQuery = "UPDATE A SET A.ShiftCode = E.ShiftCode From AllDataSub A INNER JOIN EmpMaster E ON E.EmpCode =A.EmpCode  WHERE CONVERT(VARCHAR(23),A.Attn_dt,121) >= '" + MinTime.ToString("yyyy-MM-dd 00:00:00.000")  + "'";
                cf.GetDataset(sQuery);
                // Empties the raw table only after every step above has succeeded.
                cf.GetDataset("Delete From DmpTerminalData");
            }
            catch (Exception Ex)
            {
                LogWrite(Ex.Message);
            }
        }

        /// <summary>
        /// Runs one alert cycle. It takes a new GroupId, captures the device status and download
        /// time, finds the shifts whose alert minute is now, and for each one refreshes the monthly
        /// register and calls SendAlert. The finally block always stamps the end time and may write
        /// a summary row to LogHistory, including after the early returns taken when no device is
        /// connected.
        /// </summary>
        public void EmpArriveDataProcess()
        {
            try
            {
                try
                {
                    // The next GroupId is the current maximum plus one, or 1 on an empty table:
                    // for a largest stored value of 41 this run uses 42. An empty result leaves
                    // GroupId at the value from the previous run.
                    sQuery = "SELECT Isnull(Max(GroupId),0) + 1 FROM LogHistory ";
                    Ds = cf.GetDataset(sQuery);
                    if (Ds != null && Ds.Tables[0].Rows.Count > 0)
                    {
                        if (!string.IsNullOrEmpty(Ds.Tables[0].Rows[0][0].ToString()))
                            GroupId = int.Parse(Ds.Tables[0].Rows[0][0].ToString());
                    }
                    else
                        GroupId = 1;

                    // Start of the transaction window, stored as StartTime in every LogHistory row
                    // of this run.
                    TransactionStartTime = DateTime.Now;
                    // Only the first DeviceMaster row is read. An empty value or an empty table
                    // falls back to the current time.
                    sQuery = "Select DeviceLastDownloadRecordTime from DeviceMaster";
                    Ds = cf.GetDataset(sQuery);
                    if (Ds != null && Ds.Tables[0].Rows.Count > 0)
                    {
                        if (!string.IsNullOrEmpty(Ds.Tables[0].Rows[0][0].ToString()))
                            DeviceLastDownloadRecordTime = DateTime.Parse(Ds.Tables[0].Rows[0][0].ToString());
                        else
                            DeviceLastDownloadRecordTime = DateTime.Now;
                    }
                    else
                        DeviceLastDownloadRecordTime = DateTime.Now;

                    // The setting must be exactly the lowercase text "true" to turn on the device
                    // check. Style 112 gives yyyymmdd, so the subquery picks the highest mastcode
                    // among today's schedule logs.
                    if (ConfigurationManager.AppSettings["MachineConnect"] == "true")
                    {
                        sQuery = "SELECT ConnectedDevice FROM tblScheduleLogs  WHERE MASTCODE IN   (SELECT MAX(mastcode) FROM tblSchedulelogs WHERE CONVERT(VARCHAR(8), ScheduleDate, 112)=CONVERT(VARCHAR(8), GETDATE(), 112))";
                        Ds = cf.GetDataset(sQuery);
                        if (Ds != null && Ds.Tables[0].Rows.Count > 0)
                        {
                            if (!string.IsNullOrEmpty(Ds.Tables[0].Rows[0][0].ToString()))
                                DeviceStatus = true;
                            else
                            {
                                DeviceStatus = false;
                                // No connected device: beep and stop. The finally block still
                                // writes a summary row with DeviceStatus 'False'.
                                BeepSound();
                                return;
                            }
                        }
                        else
                        {
                            // No schedule log for today also stops the run. DeviceStatus keeps
                            // whatever value it had before.
                            BeepSound();
                            return;
                        }
                    }

                    int Cnt = 0;
                    // Matches shifts whose StartTime plus AlterGraceTime minutes equals the
                    // current HH:mm. For example, a start of 08:00 with a grace of 15 matches only
                    // during 08:15, so alerts fire only if this method runs within that minute.
                    // This query uses the SapphireRFID connection.
                    DataSet Ds1 = cf.GetDatasetWithConnection("SapphireRFID", "select ShiftCode,ShiftName,convert(varchar(5), GETDATE(), 108),convert(varchar(5),  DATEADD(MINUTE,AlterGraceTime,StartTime), 108) FROM ShiftMaster where convert(varchar(5), DATEADD(MINUTE,AlterGraceTime,StartTime), 108) = convert(varchar(5), GETDATE(), 108)"); // Check Which Shift has alert time arrives

                    if (Ds1 != null && Ds1.Tables[0].Rows.Count > 0)
                    {
                        Cnt = Ds1.Tables[0].Rows.Count;
                        ShiftTime = string.Empty;
                        for (int j = 0; j < Cnt; j++)
                        {
                            // Checks whether the shift has any allocations. If it does, the list
                            // is the allocated employees who have punches today under that shift;
                            // if not, it is everyone whose EmpMaster default shift is this one.
                            sQuery = "SELECT DISTINCT  1 FROM tShiftallocation WHERE SHIFTCODE = " + int.Parse(Ds1.Tables[0].Rows[j]["ShiftCode"].ToString()) + "";
                            DsEmp = cf.GetDataset(sQuery);
                            if (DsEmp != null && DsEmp.Tables.Count > 0)
                            {
                                if (DsEmp.Tables[0].Rows.Count > 0)
                                    sQuery = "select DISTINCT E.EMPCODE FROM AllDataSub A INNER JOIN tShiftallocation S ON S.ShiftCode =A.ShiftCode  INNER JOIN EmpMaster E ON E.EmpCode= S.EmpCode AND A.Attn_Dt = '" + DateTime.Now.Date.ToString("yyyy-MM-dd") + "' AND A.ShiftCode =" + int.Parse(Ds1.Tables[0].Rows[j]["ShiftCode"].ToString()) + "";
                                else
                                {
                                    sQuery = "select DISTINCT EMPCODE From EmpMaster WHERE SHIFTCODE=" + int.Parse(Ds1.Tables[0].Rows[j]["ShiftCode"].ToString()) + "";
                                }
                            }

                            DsEmp = cf.GetDataset(sQuery);
                            EmpCode = string.Empty;
                            if (DsEmp != null && DsEmp.Tables.Count > 0)
                            {
                                for (int i = 0; i < DsEmp.Tables[0].Rows.Count; i++)
                                {
                                    // Builds a comma-separated code list for the procedure call
                                    // below.
                                    EmpCode = EmpCode + DsEmp.Tables[0].Rows[i]["EmpCode"].ToString() + ",";
                                }
                            }
                            // Drops the trailing comma. A shift with nobody in it is skipped.
                            if (EmpCode != "")
                                EmpCode = EmpCode.Substring(0, EmpCode.Length - 1);
                            else
                            {
                                EmpCode = "0";
                                continue;
                            }
                            // Calculation of daily register before sending alerts
                            DataBase db = new DataBase();
                            // Rebuilds the register from the first of the current month through
                            // today for the listed employees. CommandTimeout 0 lets the procedure
                            // run without a time limit.
                            using (DbCommand dbcmd = db.GetStoredProcCommand("GenDailyRegReportMonthly"))
                            {
                                db.AddInParameter(dbcmd, "@FromDt", DbType.String, DateTime.Now.Date.ToString("yyyy-MM-01"));
                                db.AddInParameter(dbcmd, "@ToDt", DbType.String, DateTime.Now.Date.ToString("yyyy-MM-dd"));
                                dbcmd.CommandTimeout = 0;
                                db.AddInParameter(dbcmd, "@Args", DbType.String, EmpCode);
                                using (IDataReader dataReader = db.ExecuteReader(dbcmd))
                                {
                                    // SendAlert runs once for each matching shift while the reader
                                    // is still open, and reads nothing from it. It builds its own
                                    // lists by department and does not use the EmpCode list
                                    // computed above.
                                    SendAlert();
                                }
                            }
                        }
                    }
                }
                catch (Exception Ex)
                {
                    LogWrite(Ex.Message);                   
                }

            }
            finally
            {
                // Runs on every exit path. A summary row is written only when no per-person rows
                // were logged during this run (see LogFlg).
                TransactionEndTime = System.DateTime.Now;                
                LogHistoryOnErrorCase();
            }
        }

        /// <summary>
        /// Compared with EmpMaster.SourceTypeID. An AlertTo of "1" selects AlertStud and "2"
        /// selects AlertEmp.
        /// </summary>
        public const int AlertStud = 2001;
        public const int AlertEmp = 3;
        private DateTime TransactionStartTime;
        /// <summary>
        /// A new report document is created on every PDFGenerate call and replaces the previous one
        /// in this field.
        /// </summary>
        CrystalDecisions.CrystalReports.Engine.ReportDocument cryRpt;        
      
        /// <summary>
        /// Stays 0 when AlertTo is neither "1" nor "2".
        /// </summary>
        public int AlertTypeId = 0;

        /// <summary>
        /// Builds the present, late and absent code lists from the day columns of tmpmonthTrans and
        /// sends each non-empty list through CheckSMSEmailAlert with a status code. The SingleEMail
        /// setting picks between one overall status report, decided by the first configuration row,
        /// and one pass per configuration/department row.
        /// </summary>
        public void SendAlert()
        {
            try
            {
                // Returns one row for each distinct configuration and department pair that has at
                // least one employee.
                sQuery = "SELECT DISTINCT AutoPrint,AlertFor,AlertTo,DeptCode From Configuration C  INNER JOIN EMPMaster E on E.DeptCode = C.OrgId ";
               
                ReportPath = Environment.CurrentDirectory + "\\Report\\";

                // The day columns are chosen by today's day of month: on the 7th they are D07_L
                // and D07_IN. The value '00:00' in such a column means no time was recorded.
                string LateColumn = "D" + DateTime.Now.Day.ToString("00") + "_L";
                string InColumn = "D" + DateTime.Now.Day.ToString("00") + "_IN";

                DataSet Ds = cf.GetDataset(sQuery);
                string StudCode,EmpCode;
                if (Ds != null || Ds.Tables.Count > 0)
                {
                    if (Ds.Tables[0].Rows.Count > 0)
                    {
                        // Single-report mode: only the first configuration row decides whether
                        // students or employees get the status report.
                        if (ConfigurationManager.AppSettings["SingleEMail"] == "1")
                        {

                            StudCode = string.Empty;
                            EmpCode = string.Empty;

                            AlertTypeId = 0;
                            if (Ds.Tables[0].Rows[0]["AlertTo"].ToString().Equals("1"))
                                AlertTypeId = AlertStud; //Student
                            else if (Ds.Tables[0].Rows[0]["AlertTo"].ToString().Equals("2"))
                                AlertTypeId = AlertEmp; //Employee

                            if (AlertTypeId == AlertStud)
                            {
                                // Takes every EmpMaster row of the student type. The LEFT JOIN
                                // keeps people with no tmpmonthTrans row, and a person can appear
                                // once for each matching tmpmonthTrans row.
                                DsEmp = cf.GetDataset("SELECT E.EmpCode,E.SourceTypeId FROM EmpMaster E  LEFT JOIN tmpmonthTrans t ON E.EmpCode = t.EmpCode WHERE E.SourceTypeID= " + AlertStud + "");
                                if (DsEmp != null || DsEmp.Tables.Count > 0)
                                {
                                    for (int i = 0; i < DsEmp.Tables[0].Rows.Count; i++)
                                    {
                                        StudCode = StudCode + DsEmp.Tables[0].Rows[i]["EmpCode"].ToString() + ",";
                                    }
                                }
                            }

                            if (AlertTypeId == AlertEmp)
                            {
                                DsEmp = cf.GetDataset("SELECT E.EmpCode,E.SourceTypeId FROM EmpMaster E  LEFT JOIN tmpmonthTrans t ON E.EmpCode = t.EmpCode WHERE E.SourceTypeID= " + AlertEmp + "");
                                if (DsEmp != null || DsEmp.Tables.Count > 0)
                                {
                                    for (int i = 0; i < DsEmp.Tables[0].Rows.Count; i++)
                                    {
                                        EmpCode = EmpCode + DsEmp.Tables[0].Rows[i]["EmpCode"].ToString() + ",";
                                    }
                                }
                            }

                            if (!string.IsNullOrEmpty(StudCode))
                                StudCode = StudCode.Substring(0, StudCode.Length - 1);
                            if (!string.IsNullOrEmpty(EmpCode))
                                EmpCode = EmpCode.Substring(0, EmpCode.Length - 1);

                            // Status 1 sends the student status report and 2 the employee one;
                            // each goes to its own PDF file.
                            if (AlertTypeId == AlertStud && !string.IsNullOrEmpty(StudCode))
                                CheckSMSEmailAlert(StudCode, ReportPath + "DetailDeptDailyRegister.rpt", Environment.CurrentDirectory + "\\DetailDeptDailyRegisterStudent.pdf", 1);
                            else if (AlertTypeId == AlertEmp && !string.IsNullOrEmpty(EmpCode))
                                CheckSMSEmailAlert(EmpCode, ReportPath + "DetailDeptDailyRegister.rpt", Environment.CurrentDirectory + "\\DetailDeptDailyRegisterEmp.pdf", 2);
                            else
                            {
                                if (!string.IsNullOrEmpty(StudCode))
                                    CheckSMSEmailAlert(PresentStudCode + LateStudCode + AbsentStudCode, ReportPath + "DetailDeptDailyRegister.rpt", Environment.CurrentDirectory + "\\DetailDeptDailyRegisterStudent.pdf", 1);

                                if (!string.IsNullOrEmpty(EmpCode))
                                    CheckSMSEmailAlert(EmpCode, ReportPath + "DetailDeptDailyRegister.rpt", Environment.CurrentDirectory + "\\DetailDeptDailyRegisterEmp.pdf", 2);
                            }

                        }
                        else
                        {
                            // Per-department mode: the six lists are rebuilt from empty for each
                            // configuration row.
                            for (int i = 0; i < Ds.Tables[0].Rows.Count; i++)
                            {

                                LateEmpCode = string.Empty;
                                AbsentEmpCode = string.Empty;
                                PresentEmpCode = string.Empty;

                                LateStudCode = string.Empty;
                                AbsentStudCode = string.Empty;
                                PresentStudCode = string.Empty;

                                AlertTypeId = 0;

                                if (Ds.Tables[0].Rows[i]["AlertTo"].ToString().Equals("1"))
                                    AlertTypeId = AlertStud; //Student
                                else if (Ds.Tables[0].Rows[i]["AlertTo"].ToString().Equals("2"))
                                    AlertTypeId = AlertEmp; //Employee

                                // Late students: a recorded late time today, i.e. D{dd}_L is not
                                // '00:00'.
                                DsEmp = cf.GetDataset("SELECT t.EmpCode,E.SourceTypeId FROM tmpmonthTrans  t  INNER JOIN EmpMaster E ON E.EmpCode = t.EmpCode AND E.DeptCode = " + Ds.Tables[0].Rows[i]["DeptCode"] + " AND E.SourceTypeID= " + AlertStud + " AND " + LateColumn + " <> '00:00'");
                                if (DsEmp != null || DsEmp.Tables.Count > 0)
                                {
                                    for (int j = 0; j < DsEmp.Tables[0].Rows.Count; j++)
                                    {
                                        LateStudCode = LateStudCode + DsEmp.Tables[0].Rows[j]["EmpCode"].ToString() + ",";
                                    }
                                }
                                DsEmp = cf.GetDataset("SELECT t.EmpCode,E.SourceTypeId FROM tmpmonthTrans t  INNER JOIN EmpMaster E ON E.EmpCode = t.EmpCode AND E.DeptCode = " + Ds.Tables[0].Rows[i]["DeptCode"] + " AND E.SourceTypeID= " + AlertEmp + " AND " + LateColumn + " <> '00:00'");
                                if (DsEmp != null || DsEmp.Tables.Count > 0)
                                {
                                    for (int j = 0; j < DsEmp.Tables[0].Rows.Count; j++)
                                    {
                                        LateEmpCode = LateEmpCode + DsEmp.Tables[0].Rows[j]["EmpCode"].ToString() + ",";
                                    }
                                }


                                // Absent students: no in-time today, i.e. D{dd}_IN is '00:00'.
                                DsEmp = cf.GetDataset("SELECT t.EmpCode,E.SourceTypeId FROM tmpmonthTrans t  INNER JOIN EmpMaster E ON E.EmpCode = t.EmpCode AND E.DeptCode = " + Ds.Tables[0].Rows[i]["DeptCode"] + " AND E.SourceTypeID= " + AlertStud + " AND " + InColumn + " = '00:00'");
                                if (DsEmp != null || DsEmp.Tables.Count > 0)
                                {
                                    for (int j = 0; j < DsEmp.Tables[0].Rows.Count; j++)
                                    {
                                        AbsentStudCode = AbsentStudCode + DsEmp.Tables[0].Rows[j]["EmpCode"].ToString() + ",";
                                    }
                                }

                                // Absent employees. Here the department and type filters sit in
                                // the WHERE clause of a RIGHT JOIN instead of in the join
                                // condition.
                                DsEmp = cf.GetDataset("SELECT t.EmpCode,E.SourceTypeId FROM tmpmonthTrans t  Right JOIN EmpMaster E ON E.EmpCode = t.EmpCode WHERE E.DeptCode = " + Ds.Tables[0].Rows[i]["DeptCode"] + " AND E.SourceTypeID= " + AlertEmp + " AND " + InColumn + " = '00:00'");
                                if (DsEmp != null || DsEmp.Tables.Count > 0)
                                {
                                    for (int j = 0; j < DsEmp.Tables[0].Rows.Count; j++)
                                    {
                                        AbsentEmpCode = AbsentEmpCode + DsEmp.Tables[0].Rows[j]["EmpCode"].ToString() + ",";
                                    }
                                }

                                // Present means on time: an in-time recorded and no late time. For
                                // example, IN 08:02 with L 00:00 counts as present, IN 08:20 with
                                // L 00:05 counts as late only, and IN 00:00 counts as absent.
                                DsEmp = cf.GetDataset("SELECT t.EmpCode,E.SourceTypeId FROM tmpmonthTrans t  RIGHT JOIN EmpMaster E ON E.EmpCode = t.EmpCode WHERE E.DeptCode = " + Ds.Tables[0].Rows[i]["DeptCode"] + " AND E.SourceTypeID= " + AlertStud + " AND " + InColumn + " <> '00:00' AND " + LateColumn + " = '00:00'");
                                if (DsEmp != null || DsEmp.Tables.Count > 0)
                                {
                                    for (int j = 0; j < DsEmp.Tables[0].Rows.Count; j++)
                                    {
                                        PresentStudCode = PresentStudCode + DsEmp.Tables[0].Rows[j]["EmpCode"].ToString() + ",";
                                    }
                                }

                                DsEmp = cf.GetDataset("SELECT t.EmpCode,E.SourceTypeId FROM tmpmonthTrans t  INNER JOIN EmpMaster E ON E.EmpCode = t.EmpCode AND E.DeptCode = " + Ds.Tables[0].Rows[i]["DeptCode"] + " AND E.SourceTypeID= " + AlertEmp + " AND " + InColumn + " <> '00:00' AND " + LateColumn + " = '00:00'");
                                if (DsEmp != null || DsEmp.Tables.Count > 0)
                                {
                                    for (int j = 0; j < DsEmp.Tables[0].Rows.Count; j++)
                                    {
                                        PresentEmpCode = PresentEmpCode + DsEmp.Tables[0].Rows[j]["EmpCode"].ToString() + ",";
                                    }
                                }

                                // The six lists below all lose their trailing comma before use.
                                if (!string.IsNullOrEmpty(PresentStudCode))
                                    PresentStudCode = PresentStudCode.Substring(0, PresentStudCode.Length - 1);
                                if (!string.IsNullOrEmpty(PresentEmpCode))
                                    PresentEmpCode = PresentEmpCode.Substring(0, PresentEmpCode.Length - 1);


                                if (!string.IsNullOrEmpty(LateStudCode))
                                    LateStudCode = LateStudCode.Substring(0, LateStudCode.Length - 1);
                                if (!string.IsNullOrEmpty(LateEmpCode))
                                    LateEmpCode = LateEmpCode.Substring(0, LateEmpCode.Length - 1);


                                if (!string.IsNullOrEmpty(AbsentStudCode))
                                    AbsentStudCode = AbsentStudCode.Substring(0, AbsentStudCode.Length - 1);
                                if (!string.IsNullOrEmpty(AbsentEmpCode))
                                    AbsentEmpCode = AbsentEmpCode.Substring(0, AbsentEmpCode.Length - 1);

                                // AlertFor picks the reports: "Present", "Late_Absent" or "Both";
                                // any other value sends nothing. In the status codes, the tens
                                // digit 1 means student and 2 means employee, and the units digit
                                // 1, 2 and 3 means present, late and absent.
                                if (Ds.Tables[0].Rows[i]["AlertFor"].ToString() == "Present")
                                {
                                    if (AlertTypeId == AlertStud && !string.IsNullOrEmpty(PresentStudCode))
                                        CheckSMSEmailAlert(PresentStudCode, ReportPath + "DeptINRegister.rpt", Environment.CurrentDirectory + "\\StudAlertPresent.pdf", 11);
                                    else if (AlertTypeId == AlertEmp && !string.IsNullOrEmpty(PresentEmpCode))
                                        CheckSMSEmailAlert(PresentEmpCode, ReportPath + "DeptINRegister.rpt", Environment.CurrentDirectory + "\\EmpAlertPresent.pdf", 21);
                                    else
                                    {
                                        // With no alert type set, the two present reports go out
                                        // only when both lists are non-empty; if either list is
                                        // empty, neither is sent.
                                        if (!string.IsNullOrEmpty(PresentStudCode) && !string.IsNullOrEmpty(PresentEmpCode))
                                        {
                                            CheckSMSEmailAlert(PresentStudCode, ReportPath + "DeptINRegister.rpt", Environment.CurrentDirectory + "\\StudAlertPresent.pdf", 11);
                                            CheckSMSEmailAlert(PresentEmpCode, ReportPath + "DeptINRegister.rpt", Environment.CurrentDirectory + "\\EmpAlertPresent.pdf", 21);
                                        }
                                    }
                                }
                                else if (Ds.Tables[0].Rows[i]["AlertFor"].ToString() == "Late_Absent")
                                {
                                    // A single alert type writes both types' late and absent
                                    // reports to the shared files AlertLate.pdf and
                                    // AlertAbsent.pdf. PDFGenerate deletes and rebuilds the file
                                    // on each call.
                                    if (AlertTypeId == AlertStud)
                                    {
                                        if (!string.IsNullOrEmpty(LateStudCode))
                                            CheckSMSEmailAlert(LateStudCode, ReportPath + "DeptLateINRegister.rpt", Environment.CurrentDirectory + "\\AlertLate.pdf", 12);
                                        if (!string.IsNullOrEmpty(AbsentStudCode))
                                            CheckSMSEmailAlert(AbsentStudCode, ReportPath + "AbsentReport.rpt", Environment.CurrentDirectory + "\\AlertAbsent.pdf", 13);
                                    }
                                    else if (AlertTypeId == AlertEmp)
                                    {
                                        if (!string.IsNullOrEmpty(LateEmpCode))
                                            CheckSMSEmailAlert(LateEmpCode, ReportPath + "DeptLateINRegister.rpt", Environment.CurrentDirectory + "\\AlertLate.pdf", 22);
                                        if (!string.IsNullOrEmpty(AbsentEmpCode))
                                            CheckSMSEmailAlert(AbsentEmpCode, ReportPath + "AbsentReport.rpt", Environment.CurrentDirectory + "\\AlertAbsent.pdf", 23);
                                    }
                                    else
                                    {
                                        if (!string.IsNullOrEmpty(LateStudCode))
                                            CheckSMSEmailAlert(LateStudCode, ReportPath + "DeptLateINRegister.rpt", Environment.CurrentDirectory + "\\StudAlertLate.pdf", 12);
                                        if (!string.IsNullOrEmpty(LateEmpCode))
                                            CheckSMSEmailAlert(LateEmpCode, ReportPath + "DeptLateINRegister.rpt", Environment.CurrentDirectory + "\\EmpAlertLate.pdf", 22);

                                        if (!string.IsNullOrEmpty(AbsentStudCode))
                                            CheckSMSEmailAlert(AbsentStudCode, ReportPath + "AbsentReport.rpt", Environment.CurrentDirectory + "\\StudAlertAbsent.pdf", 13);
                                        if (!string.IsNullOrEmpty(AbsentEmpCode))
                                            CheckSMSEmailAlert(AbsentEmpCode, ReportPath + "AbsentReport.rpt", Environment.CurrentDirectory + "\\EmpAlertAbsent.pdf", 23);
                                    }
                                }
                                else if (Ds.Tables[0].Rows[i]["AlertFor"].ToString() == "Both")
                                {
                                    if (AlertTypeId == AlertStud)
                                    {
                                        if (!string.IsNullOrEmpty(PresentStudCode))
                                            CheckSMSEmailAlert(PresentStudCode, ReportPath + "DeptINRegister.rpt", Environment.CurrentDirectory + "\\StudAlertPresent.pdf", 11);
                                        if (!string.IsNullOrEmpty(LateStudCode))
                                            CheckSMSEmailAlert(LateStudCode, ReportPath + "DeptLateINRegister.rpt", Environment.CurrentDirectory + "\\StudAlertLate.pdf", 12);
                                        if (!string.IsNullOrEmpty(AbsentStudCode))
                                            CheckSMSEmailAlert(AbsentStudCode, ReportPath + "AbsentReport.rpt", Environment.CurrentDirectory + "\\StudAlertAbsent.pdf", 13);


                                    }
                                    else if (AlertTypeId == AlertEmp)
                                    {
                                        if (!string.IsNullOrEmpty(PresentEmpCode))
                                            CheckSMSEmailAlert(PresentEmpCode, ReportPath + "DeptINRegister.rpt", Environment.CurrentDirectory + "\\EmpAlertPresent.pdf", 21);
                                        if (!string.IsNullOrEmpty(LateEmpCode))
                                            CheckSMSEmailAlert(LateEmpCode, ReportPath + "DeptLateINRegister.rpt", Environment.CurrentDirectory + "\\EmpAlertLate.pdf", 22);
                                        if (!string.IsNullOrEmpty(AbsentEmpCode))
                                            CheckSMSEmailAlert(AbsentEmpCode, ReportPath + "AbsentReport.rpt", Environment.CurrentDirectory + "\\EmpAlertAbsent.pdf", 23);
                                    }
                                    else
                                    {
                                        // The "Both" case with no alert type sends all six lists.
                                        // Each non-empty list produces its own report and
                                        // messages.
                                        if (!string.IsNullOrEmpty(PresentStudCode))
                                            CheckSMSEmailAlert(PresentStudCode, ReportPath + "DeptINRegister.rpt", Environment.CurrentDirectory + "\\StudAlertPresent.pdf", 11);
                                        if (!string.IsNullOrEmpty(LateStudCode))
                                            CheckSMSEmailAlert(LateStudCode, ReportPath + "DeptLateINRegister.rpt", Environment.CurrentDirectory + "\\StudAlertLate.pdf", 12);
                                        if (!string.IsNullOrEmpty(AbsentStudCode))
                                            CheckSMSEmailAlert(AbsentStudCode, ReportPath + "AbsentReport.rpt", Environment.CurrentDirectory + "\\StudAlertAbsent.pdf", 13);

                                        if (!string.IsNullOrEmpty(PresentEmpCode))
                                            CheckSMSEmailAlert(PresentEmpCode, ReportPath + "DeptINRegister.rpt", Environment.CurrentDirectory + "\\EmpAlertPresent.pdf", 21);
                                        if (!string.IsNullOrEmpty(LateEmpCode))
                                            CheckSMSEmailAlert(LateEmpCode, ReportPath + "DeptLateINRegister.rpt", Environment.CurrentDirectory + "\\EmpAlertLate.pdf", 22);
                                        if (!string.IsNullOrEmpty(AbsentEmpCode))
                                            CheckSMSEmailAlert(AbsentEmpCode, ReportPath + "AbsentReport.rpt", Environment.CurrentDirectory + "\\EmpAlertAbsent.pdf", 23);
                                    }
                                }
                            }
                        }
                    }

                }
            }
            catch (Exception Ex)
            {
                LogWrite(Ex.Message);
            }
        }

        /// <summary>
        /// Appends a message to a daily text file under the Log folder next to the executable. The
        /// file name uses the database server's date in yyyyMMdd form, so writing a log needs a
        /// working database call. If anything fails, the message is inserted into LogHistory with
        /// GroupId 1000, and a failure of that insert is swallowed.
        /// </summary>
        public void LogWrite(string logMessage)
        {
            try
            {
                StreamWriter w;
                string fileName = string.Empty;
                if (!Directory.Exists(Application.StartupPath + @"\Log"))
                {
                    Directory.CreateDirectory(Application.StartupPath + @"\Log");
                }
                // This call also replaces the instance field Ds, so any data a caller kept in it
                // is lost whenever something is logged.
                Ds = cf.GetDataset("Select convert(varchar(8),cast(getdate() as date),112)");
                if (Ds.Tables[0].Rows.Count > 0)
                {
                    fileName = @"\Log\logfile_" + Ds.Tables[0].Rows[0][0].ToString() + ".txt";
                    if (!File.Exists(Application.StartupPath + fileName))
                    {
                        // Both branches open the file for appending; the append flag also creates
                        // the file when it is missing.
                        w = new StreamWriter(Application.StartupPath + fileName, true);
                    }
                    else
                    {
                        w = File.AppendText(Application.StartupPath + fileName);


                    }

                    // Log closes the writer once the entry is written.
                    Log(logMessage, w);
                }
            }
            catch (Exception Ex)
            {
               
                // Single quotes in the exception text are doubled so that they survive the SQL
                // string literal.
                sQuery = "Insert Into LogHistory (GroupId,EmpCode,ShiftCode,TransactionDate,StartTime,EndTime,IsSMS,IsEmail,sMessage,MsgType,LastDataDownload,InternetStatus,DeviceStatus,PunchTime) Values  (1000,0,0,CONVERT(VARCHAR(10), GETDATE(), 110),'" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.000") + "','" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.000") +"',0,0,'" +Ex.Message.Replace("'", "''") + "',0,'" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.000") + "','1','0','--')";

                try { cf.GetDataset(sQuery); } catch (Exception) { }
            }
        }

        /// <summary>
        /// Writes one entry (time, date, message and a separator line) and then closes the writer,
        /// so a writer passed in cannot be used again afterwards.
        /// </summary>
        public void Log(string logMessage, TextWriter txtWriter)
        {
            try
            {
                txtWriter.Write("\r\nLog Entry : ");
                txtWriter.WriteLine("{0} {1}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString());
                txtWriter.WriteLine("  :");
                txtWriter.WriteLine("  :{0}", logMessage);
                txtWriter.WriteLine("-------------------------------");
                txtWriter.Close();
            }
            catch (Exception Ex)
            {
                // An exception from this insert is not caught here. It propagates to LogWrite's
                // catch, which tries the same kind of insert once more and then gives up silently.
                sQuery = "Insert Into LogHistory (GroupId,EmpCode,ShiftCode,TransactionDate,StartTime,EndTime,IsSMS,IsEmail,sMessage,MsgType,LastDataDownload,InternetStatus,DeviceStatus,PunchTime) Values  (1000,0,0,CONVERT(VARCHAR(10), GETDATE(), 110),'" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.000") + "','" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.000") + "',0,0,'" + Ex.Message.Replace("'", "''") + "',0,'" + System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.000") + "','1','0','--')";

                cf.GetDataset(sQuery);
            }
        }

        /// <summary>
        /// Set when the object is created and overwritten at the end of each run and before the
        /// LogHistory inserts.
        /// </summary>
        DateTime TransactionEndTime = System.DateTime.Now;


        /// <summary>
        /// Writes the run-level LogHistory row (EmpCode 0, empty message) only when
        /// CheckSMSEmailAlert logged no per-person rows during this run. It then clears LogFlg so
        /// that the next run starts fresh. The internet check runs first so its result is recorded
        /// in that row.
        /// </summary>
        private void LogHistoryOnErrorCase()
        {
            try
            {
                if (!LogFlg)
                {
                    InternetStatus = CheckConnection();
                    if (!InternetStatus)
                        BeepSound();

                    TransactionEndTime = System.DateTime.Now;
                    sQuery = "Insert Into LogHistory (GroupId,EmpCode,ShiftCode,TransactionDate,StartTime,EndTime,IsSMS,IsEmail,sMessage,MsgType,LastDataDownload,InternetStatus,DeviceStatus,PunchTime) Values  (" + GroupId + ",0,0,CONVERT(VARCHAR(10), GETDATE(), 110),'" + TransactionStartTime.ToString("yyyy-MM-dd HH:mm:ss.000") + "','" + TransactionEndTime.ToString("yyyy-MM-dd HH:mm:ss.000") + "',0,0,'',0,'" + DeviceLastDownloadRecordTime.ToString("yyyy-MM-dd HH:mm:ss.000") + "','" + InternetStatus + "','" + DeviceStatus + "','--')";

                    cf.GetDataset(sQuery);
                }

                // Cleared whether or not the row was written.
                LogFlg = false;
            }
            catch (Exception Ex) { LogWrite(Ex.Message); }
        }

        string SenderMailId = string.Empty;
        string EmailPassword = string.Empty;
        string SMTPServer = string.Empty;
        int SMTPPort = 0;
        bool SSLEnable = false;
        /// <summary>
        /// Set to true by CheckSMSEmailAlert when it starts writing per-person rows, which
        /// suppresses the summary row; reset by LogHistoryOnErrorCase.
        /// </summary>
        bool LogFlg = false;

        /// <summary>
        /// Sends one message to a single recipient with the PDF attached, using the settings loaded
        /// by CommonConfiguration. On success, every LogHistory row of the current GroupId is
        /// marked as emailed; a failed send skips that update and is only logged.
        /// </summary>
        public void SendEmail(string EmailTo, string BodyText, string SubjectText, string PDFFileName)
        {
            try
            {
                // Disposing the message also releases the attachment's file handle. That matters
                // because PDFGenerate deletes and rewrites the same file on the next send.
                using (MailMessage mail = new MailMessage())
                using (SmtpClient SmtpServer = new SmtpClient())
                {
                    // MailAddress throws on an empty or malformed sender, so the settings must be
                    // loaded before this point; such a failure is caught and logged below.
                    mail.From = new MailAddress(SenderMailId);
                    mail.To.Add(new MailAddress(EmailTo));
                    mail.Subject = SubjectText;
                    mail.Body = BodyText;
                    SmtpServer.Port = SMTPPort;
                    SmtpServer.Host = SMTPServer;

                    SmtpServer.EnableSsl = SSLEnable;
                    SmtpServer.UseDefaultCredentials = false;
                    SmtpServer.Credentials = new System.Net.NetworkCredential(SenderMailId, EmailPassword);
                    SmtpServer.DeliveryMethod = SmtpDeliveryMethod.Network;
                    mail.Attachments.Add(new Attachment(PDFFileName));

                    SmtpServer.Send(mail);
                }

                // Marks the whole group as emailed, not only the employees in this message.
                sQuery = "Update LogHistory Set IsEmail= 1 Where GroupId = " + GroupId;
                cf.GetDataset(sQuery);

            }
            catch (Exception Ex)
            {
                LogWrite(Ex.Message);
            }
        }

        string SMSXMLURL = string.Empty;
        string SMSUSer = string.Empty;
        string SMSPassword = string.Empty;
        string SMSSenderId = string.Empty;


        /// <summary>
        /// Builds and sends absence SMS messages for a list of codes. Present (11, 21) and late
        /// (12, 22) statuses return straight away. For any other status, each person's LogHistory
        /// row in the current group receives the message text. Only when IsSMSFlg is 1 are the rows
        /// flagged and the web service called.
        /// </summary>
        public void SendSMS(string EmpCodestr,int StatusId,int IsSMSFlg)
        {
            try
            {
                int MsgTypeFlg = 0;
                string Message=string.Empty;
                string MsgText = string.Empty;

                DataSet Ds = new DataSet();
                if (StatusId == 11 || StatusId == 21) // No Need To Send SMS on Arrive
                {
                    return;
                }
                if (StatusId == 12 || StatusId == 22) // No Need To Send SMS on Late
                {
                    return;
                }

                if (StatusId == 13 || StatusId == 23) // Absent
                {
                    // Only absence statuses (13, 23) set a message and MsgType 3. Other codes,
                    // such as 1 and 2, leave the text as the bare name with MsgType 0.
                    Message = " is Not arriave yet  " + ShiftTime;
                    MsgTypeFlg = 3;
                }

                DataTable dt = new DataTable();
                DataSet ds = new DataSet();
                string WsReply = string.Empty;
                
                dt.Columns.Add("MsgID");
                dt.Columns.Add("MobileNo");
                dt.Columns.Add("MsgText");


                // EmpCodestr is spliced into IN (...), so it must be a non-empty comma-separated
                // list; the callers check for empty before calling. A missing mobile number comes
                // back as 0.
                sQuery = "Select ISNULL(EmpMNo,0) AS MobileNo,EmpName,EmpCode From EmpMaster Where EmpCode IN (" + EmpCodestr + ")";
                Ds = cf.GetDataset(sQuery);
                if (Ds != null || Ds.Tables.Count > 0)
                {
                    for (int i = 0; i < Ds.Tables[0].Rows.Count; i++)
                    {
                        MsgText = Ds.Tables[0].Rows[i]["EmpName"].ToString() + Message;

                        // Updates the rows that CheckSMSEmailAlert inserted for this GroupId and
                        // employee.
                        sQuery = "Update LogHistory Set MsgType = " + MsgTypeFlg + ", sMessage ='" + MsgText.Replace("'", "''") + "' Where GroupId = " + GroupId + " AND EmpCode=" + Ds.Tables[0].Rows[i]["EmpCode"].ToString() + "";
                        cf.GetDataset(sQuery);
                       
                        // For SMS Flag
                        if (IsSMSFlg == 1) //Sms Configuration Set on 
                        {
                            sQuery = "Update LogHistory Set IsSMS = 1 Where GroupId = " + GroupId + " AND EmpCode=" + Ds.Tables[0].Rows[i]["EmpCode"].ToString() + "";
                            cf.GetDataset(sQuery);
                        }

                        // Only ten-character numbers are queued. A missing number reads as "0"
                        // (length 1) and is skipped, but its LogHistory row has already been
                        // updated above.
                        if (Ds.Tables[0].Rows[i]["MobileNo"].ToString().Length == 10)
                        {
                            DataRow row = dt.NewRow();
                            // MsgID is the 1-based position in the query result, so skipped
                            // numbers leave gaps in the sequence.
                            row[0] = (i + 1);
                            row[1] = Ds.Tables[0].Rows[i]["MobileNo"].ToString();
                            row[2] = MsgText;
                            dt.Rows.Add(row);
                        }
                    }

                    ds.Clear();
                    ds.Tables.Add(dt);

                    com.blogdns.mobi1.Service ws = new com.blogdns.mobi1.Service();

                    // The web service is called only when SMS is enabled, even if no number
                    // qualified.
                    if (IsSMSFlg == 1)
                    {
                        WsReply = ws.SendSMS(ds, SMSUSer, SMSPassword, SMSSenderId);
                    }                    
                }

                Ds = null;
                ds = null;

            }
            catch (Exception ex)
            {
                LogWrite(ex.Message);
            }
        }

        /// <summary>
        /// Shifts every character's code up by one, so a stored "a" becomes "b" and an empty input
        /// returns an empty string. A null input, or a character at the top of the char range
        /// (where the +1 overflows), throws inside the loop. The exception is logged, and the
        /// characters converted up to that point are returned.
        /// </summary>
        public string DecryptURL(string Text)
        {
            string Enc = string.Empty;
            try
            {

                for (int i = 0; i < Text.Length; i++)
                {
                    Enc = Enc + Convert.ToChar(Convert.ToInt32(char.Parse(Text.Substring(i, 1))) + 1).ToString();
                }
            }
            catch (Exception ex) { LogWrite(ex.Message);  }
            return Enc;
        }

        /// <summary>
        /// Sends one alert: it picks a subject by status code, writes a LogHistory row for each
        /// listed person with today's first punch, and then goes through the alert recipients. Each
        /// recipient with email enabled gets a freshly generated PDF. SMS is attempted until one
        /// recipient row has SMS enabled.
        /// </summary>
        private void CheckSMSEmailAlert(string EmpCodestr, string ReportFileName, string PDFFileName,int StatusId)
        {
            try
            {
                short IsSms = 0;
                short IsMail = 0;
                string Subject = string.Empty;

                // Status codes 11, 12 and 13 are the student arrive, late and absent reports, 21,
                // 22 and 23 the employee ones, and 1 and 2 the overall status reports. Any other
                // code leaves the subject empty.
                if (StatusId == 11)
                    Subject = "Student Arrive Report On :"+ DateTime.Now;
                else if (StatusId == 12)
                    Subject = "Student Late Report On :" + DateTime.Now;
                else if (StatusId == 13)
                    Subject = "Student Absent Report On :" + DateTime.Now;
                else if (StatusId == 21)
                    Subject = "Employee Arrive Report On :" + DateTime.Now;
                else if (StatusId == 22)
                    Subject = "Employee Late Report On :" + DateTime.Now;
                else if (StatusId == 23)
                    Subject = "Employee Absent Report On :" + DateTime.Now;
                else if (StatusId == 1)
                    Subject = "Student Status Report On :" + DateTime.Now;
                else if (StatusId == 2)
                    Subject = "Employee Status Report On :" + DateTime.Now;

                DataSet Ds = new DataSet();
               // Lists each person's earliest punch today as hh:mi:ss:mmm (style 114), or '--'
               // when there is none. Grouping by A.ShiftCode means that someone with punches under
               // two shift codes gets two rows.
               sQuery = "Select Distinct E.EmpCode,A.ShiftCode,E.SHIFTCODE,ISNULL(Convert(nvarchar,MIN(A.In_Out_Time),114),'--') AS PunchTime From EmpMaster E LEFT JOIN AllDataSub A ON A.EmpCode= E.EmpCode  AND A.Attndt= " + DateTime.Now.Date.ToString("yyyyMMdd") + "  WHERE E.EmpCode IN (" + EmpCodestr + ") GROUP BY E.EmpCode,A.ShiftCode,E.SHIFTCODE";

                Ds = cf.GetDataset(sQuery);
                if (Ds != null || Ds.Tables.Count > 0)
                {
                    int ShiftCode = 0;
                    // The connectivity check runs once per call, and its result goes into every
                    // row written below.
                    InternetStatus = CheckConnection();
                    if (!InternetStatus)
                        BeepSound();
                    TransactionEndTime = System.DateTime.Now;

                    // Set before the loop, so the run's summary row is suppressed even when the
                    // list yields no rows.
                    LogFlg = true;
                    for (int i = 0; i < Ds.Tables[0].Rows.Count; i++)
                    {
                        // Uses the shift from today's punches when there is one, and otherwise the
                        // EmpMaster default shift. If both are empty, int.Parse throws and the
                        // rest of this alert is skipped.
                        if (!string.IsNullOrEmpty(Ds.Tables[0].Rows[i][1].ToString()))
                            ShiftCode = int.Parse(Ds.Tables[0].Rows[i][1].ToString());
                        else
                            ShiftCode = int.Parse(Ds.Tables[0].Rows[i][2].ToString());

                        if (StatusId != 11 || StatusId != 21 || StatusId != 12 || StatusId != 22)
                        {
                            // The rows start with IsSMS and IsEmail at 0; SendEmail and SendSMS
                            // set them later through GroupId.
                            sQuery = "Insert Into LogHistory (GroupId,EmpCode,ShiftCode,TransactionDate,StartTime,EndTime,IsSMS,IsEmail,sMessage,MsgType,LastDataDownload,InternetStatus,DeviceStatus,PunchTime) Values  (" + GroupId + "," + Ds.Tables[0].Rows[i][0].ToString() + "," + ShiftCode + ", CONVERT(VARCHAR(10),GETDATE(), 110),'" + TransactionStartTime.ToString("yyyy-MM-dd HH:mm:ss.000") + "','" + TransactionEndTime.ToString("yyyy-MM-dd HH:mm:ss.000") + "'," + IsSms + "," + IsMail + ",'',0,'" + DeviceLastDownloadRecordTime.ToString("yyyy-MM-dd HH:mm:ss.000") + "','" + InternetStatus + "','" + DeviceStatus + "','" + Ds.Tables[0].Rows[i]["PunchTime"].ToString() + "')";

                            cf.GetDataset(sQuery);
                        }
                    }
                }

                // Per-department mode takes every PresentAlert recipient, while single-report mode
                // takes only the recipients linked to a Configuration organisation. Columns are
                // read by name, so the extra constant column in the second query is ignored.
                if (ConfigurationManager.AppSettings["SingleEMail"] != "1")
                {
                    sQuery = "select distinct EmailId,ISNull(IsSMS,0) As IsSMS,IsNull(IsEmail,0) AS IsEmail,IsNull(IsNotification,0) AS IsNotification from PresentAlert";
                }
                else
                    sQuery = "SELECT DISTINCT EmailId,1,ISNull(IsSMS,0) As IsSMS,IsNull(IsEmail,0) AS IsEmail,IsNull(IsNotification,0) AS IsNotification From Configuration C  INNER Join PresentAlert P ON P.OrgId = C.OrgId ";


                Ds = cf.GetDataset(sQuery);
                if (Ds != null || Ds.Tables.Count > 0)
                {
                    for (int i = 0; i < Ds.Tables[0].Rows.Count; i++)
                    {
                        if (short.Parse(Ds.Tables[0].Rows[i]["IsEmail"].ToString()) == 1)
                        {
                            IsMail = 1;
                            // The PDF is regenerated and the settings are reloaded for every
                            // recipient with email enabled, always into the same file.
                            PDFGenerate(EmpCodestr, ReportFileName, PDFFileName);
                            CommonConfiguration();
                            SendEmail(Ds.Tables[0].Rows[i]["EmailId"].ToString(), "Arrived Status Report", Subject, PDFFileName);
                        }

                        // IsSms starts at 0, so SendSMS runs for each recipient until a row with
                        // IsSMS 1 is reached. After that it is not called again for the rest of
                        // this list.
                        if ((StatusId != 11 || StatusId != 21 || StatusId != 12 || StatusId != 22) && IsSms == 0)
                        {
                            IsSms = short.Parse(Ds.Tables[0].Rows[i]["IsSMS"].ToString());
                            SendSMS(EmpCodestr, StatusId, IsSms);
                        }
                    }
                }
                
            }
            catch(Exception Ex) { LogWrite(Ex.Message);}
        }

        /// <summary>
        /// Deletes any earlier file first. It then runs GenDailyRegReport for today only with the
        /// code list, binds the first result table to the Crystal Reports template and exports it
        /// as a PDF to PDFFileName. Any failure is logged, and when it happens after the delete, no
        /// file is left at that path.
        /// </summary>
        private void PDFGenerate(string EmpCodestr, string ReportFileName, string PDFFileName)
        {
            try
            {
                if (File.Exists(PDFFileName))
                {
                    File.Delete(PDFFileName);
                }

                DataBase db = new DataBase();
                using (DbCommand dbcmd = db.GetStoredProcCommand("GenDailyRegReport"))
                {
                    // Unlike the monthly call in EmpArriveDataProcess, these dates are passed as
                    // DateTime values; both are today's date.
                    db.AddInParameter(dbcmd, "@FromDt", DbType.DateTime, DateTime.Now.Date);
                    db.AddInParameter(dbcmd, "@ToDt", DbType.DateTime, DateTime.Now.Date);
                    db.AddInParameter(dbcmd, "@Args", DbType.String, EmpCodestr);

                    // The result lands in the instance field Ds.
                    Ds = db.ExecuteDataSet(dbcmd);
                }

                cryRpt = new ReportDocument();
                cryRpt.Load(ReportFileName);

                cryRpt.SetDataSource(Ds.Tables[0]);

                DiskFileDestinationOptions DiskOpts = new DiskFileDestinationOptions();
                PdfRtfWordFormatOptions objFormatOptions = new PdfRtfWordFormatOptions();

                DiskOpts.DiskFileName = PDFFileName;

                ExportOptions exportOptions = cryRpt.ExportOptions;

                exportOptions.ExportDestinationType = ExportDestinationType.DiskFile;
                exportOptions.ExportFormatType = ExportFormatType.PortableDocFormat;
                exportOptions.DestinationOptions = DiskOpts;
                exportOptions.FormatOptions = objFormatOptions;

                cryRpt.Export();
            }
            catch (Exception Ex)
            { LogWrite(Ex.Message); }
        }


        /// <summary>
        /// Prints a file through the shell "print" verb of its associated application. It waits for
        /// that process to become idle, gives it three seconds and then closes its window, killing
        /// the process if the close request is refused. Exceptions are not caught here and reach
        /// the caller.
        /// </summary>
        private void SendToPrinter(string PrintFileName)
        {
            ProcessStartInfo Info = new ProcessStartInfo();
            Info.Verb = "print";
            Info.FileName = PrintFileName;
            Info.CreateNoWindow = true;
            Info.WindowStyle = ProcessWindowStyle.Hidden;

            System.Diagnostics.Process p = new System.Diagnostics.Process();
            p.StartInfo = Info;
            p.Start();

            p.WaitForInputIdle();
            System.Threading.Thread.Sleep(3000);
            if (!p.CloseMainWindow())
                p.Kill();
        }

        /// <summary>
        /// Reports whether a fixed public web site answers with HTTP 200 within 10 seconds. Error
        /// responses and timeouts arrive as exceptions, which are logged (through the database) and
        /// return false.
        /// </summary>
        private bool CheckConnection()
        {
            HttpWebResponse response=null;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://www.google.com");
                request.Timeout = 10000;
                request.Credentials = CredentialCache.DefaultNetworkCredentials;
                response = (HttpWebResponse)request.GetResponse();
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    response.Close();
                    return true;
                }
                else
                {
                    response.Close();
                    return false;
                }
            }
            catch (Exception ex)
            {
                LogWrite(ex.Message);
                if (response != null)
                    response.Close();
                return false;
            }
        }        

        /// <summary>
        /// For each configuration row whose AlertFor is "Both" or "Present", records today's first
        /// punch per person as an IN row and the latest punch as an OUT row in EmpArriveStatus. It
        /// then calls SendPPunchSMS to message the unsent rows. Rows are keyed by SourceTypeId and
        /// SourceId, not by EmpCode.
        /// </summary>
        public void RFID_SMS_Present()
        {
            try
            {
                DataSet Ds = new DataSet();
                DataSet DsStd = new DataSet();
                DataSet lDs = new DataSet();

                string InTime = string.Empty;

                sQuery = "SELECT DISTINCT AutoPrint,AlertFor,AlertTo,E.DeptCode From Configuration C  INNER JOIN EMPMaster E on E.DeptCode = C.OrgId  ";
                lDs = cf.GetDataset(sQuery);

                if (lDs != null || lDs.Tables.Count > 0 || lDs.Tables[0].Rows.Count > 0)
                {
                    for (int i = 0; i < lDs.Tables[0].Rows.Count; i++)
                    {
                        // The stored value is a boxed string, so Equals compares its text.
                        if (lDs.Tables[0].Rows[i]["AlertFor"].Equals("Both") || lDs.Tables[0].Rows[i]["AlertFor"].Equals("Present"))
                        {
                            // Earliest punch today per person and shift code, restricted to this
                            // configuration row's department.
                            string qry = "select min(In_OUT_time) AS IN_,A.EmpCode,E.DeptCode,E.EmpId,convert(varchar(12),Attn_dt,110) as Attn_dt,A.ShiftCode,E.SourceTypeId,E.SourceId from AllDataSub  A INNER JOIN EmpMaster E ON E.EmpCode=A.EmpCode Where E.DeptCode = " + lDs.Tables[0].Rows[i]["DeptCode"] + " AND Attn_Dt = '" + DateTime.Now.Date.ToString("yyyy-MM-dd 00:00:00.000") + "' Group by A.EmpCode,E.DeptCode,E.EmpId,Attn_dt,A.ShiftCode,E.SourceTypeId,E.SourceId Order By Attn_dt,A.EmpCode";

                            Ds = cf.GetDataset(qry);

                            if (Ds != null || Ds.Tables.Count > 0)
                            {
                                for (int j = 0; j < Ds.Tables[0].Rows.Count; j++)
                                {
                                    DsStd = cf.GetDataset("Select * From EmpArriveStatus Where InDate = '" + DateTime.Now.Date.ToString("yyyy-MM-dd 00:00:00.000") + "' AND  SourceTypeId=" + Ds.Tables[0].Rows[j]["SourceTypeId"] + " AND  SourceId=" + Ds.Tables[0].Rows[j]["SourceId"]);

                                    // An IN row is added only when the person has no
                                    // EmpArriveStatus row at all today, so each person gets at
                                    // most one IN per day.
                                    if (DsStd == null || DsStd.Tables.Count <= 0 || DsStd.Tables[0].Rows.Count == 0)
                                    {
                                        DateTime d = DateTime.Parse(Ds.Tables[0].Rows[j]["IN_"].ToString());
                                        InTime = string.Format("{0:HH:mm}", d);
                                        // A positional insert with IsSMS 0 as the last value,
                                        // which makes the row pending for SendPPunchSMS.
                                        sQuery = "INSERT INTO EmpArriveStatus VALUES (" + Ds.Tables[0].Rows[j]["EmpCode"] + "," + Ds.Tables[0].Rows[j]["DeptCode"] + " ,'IN','" + Ds.Tables[0].Rows[j]["Attn_dt"] + "','" + InTime + "' ," + Ds.Tables[0].Rows[j]["SourceTypeId"] + "," + Ds.Tables[0].Rows[j]["SourceId"] + "," + Ds.Tables[0].Rows[j]["ShiftCode"] + ",0)";
                                        cf.GetDataset(sQuery);
                                    }
                                }
                            }

                            // Latest punch today for the same people.
                            qry = "select MAX(In_OUT_time) AS IN_,A.EmpCode,E.DeptCode,E.EmpId,convert(varchar(12),Attn_dt,110) as Attn_dt,A.ShiftCode,E.SourceTypeId,E.SourceId from AllDataSub  A INNER JOIN EmpMaster E ON E.EmpCode=A.EmpCode Where E.DeptCode = " + lDs.Tables[0].Rows[i]["DeptCode"] + " AND Attn_Dt = '" + DateTime.Now.Date.ToString("yyyy-MM-dd 00:00:00.000") + "' Group by A.EmpCode,E.DeptCode,A.Shiftcode,Attn_dt,E.EmpId,E.SourceTypeId,E.SourceId Order By Attn_dt,A.EmpCode";
                            Ds = cf.GetDataset(qry);

                            if (Ds != null || Ds.Tables.Count > 0)
                            {
                                for (int j = 0; j < Ds.Tables[0].Rows.Count; j++)
                                {

                                    DateTime d = DateTime.Parse(Ds.Tables[0].Rows[j]["IN_"].ToString());
                                    InTime = string.Format("{0:HH:mm}", d);

                                    sQuery = "Select * From EmpArriveStatus Where InDate = '" + DateTime.Now.Date.ToString("yyyy-MM-dd 00:00:00.000") + "' AND SourceTypeId=" + Ds.Tables[0].Rows[j]["SourceTypeId"] + " AND SourceId= " + Ds.Tables[0].Rows[j]["SourceId"] + " And InTime = '" + InTime + "'";
                                    DsStd = cf.GetDataset(sQuery);

                                    // The OUT row is skipped when a row with that time already
                                    // exists. Someone with a single punch at 08:10 has the same
                                    // minimum and maximum, so the IN row already holds 08:10 and
                                    // no OUT row is added; each later new punch adds another OUT
                                    // row.
                                    if (DsStd == null || DsStd.Tables.Count <= 0 || DsStd.Tables[0].Rows.Count == 0)
                                    {
                                        sQuery = "INSERT INTO EmpArriveStatus VALUES (" + Ds.Tables[0].Rows[j]["EmpCode"] + "," + Ds.Tables[0].Rows[j]["DeptCode"] + " ,'OUT','" + Ds.Tables[0].Rows[j]["Attn_dt"] + "','" + InTime + "' ," + Ds.Tables[0].Rows[j]["SourceTypeId"] + "," + Ds.Tables[0].Rows[j]["SourceId"] + "," + Ds.Tables[0].Rows[j]["ShiftCode"] + ",0)";
                                        cf.GetDataset(sQuery);
                                    }
                                }
                            }
                            // Called after each qualifying department, but it processes every
                            // pending row in the table, not just this department's.
                            SendPPunchSMS();
                        }
                    }
                }
            }
            catch (Exception Ex) { LogWrite(Ex.Message); }
        }


        /// <summary>
        /// Messages every EmpArriveStatus row that is still pending. It writes a LogHistory row for
        /// each, queues ten-character numbers for one SMS web-service call and builds push
        /// notifications. The IsSMS updates are collected and run only after the SMS call, so an
        /// exception before that point leaves every row pending for the next call.
        /// </summary>
        public void SendPPunchSMS()
        {
            try
            {
                string Message = string.Empty;
                DataSet ds1 = new DataSet();
                DataTable dt = new DataTable();
                DataSet ds = new DataSet();
                DataSet outdataValue = new DataSet();
                string WsReply = string.Empty;
                List<NotificationList> listNotification = new List<NotificationList>();
                List<string> sentUpdates = new List<string>();
                NotificationList notification = new NotificationList();
                // ToString on a missing setting throws before anything is sent; the catch logs it
                // and ends the method.
                string lUrl = ConfigurationManager.AppSettings["BiometricServiceURL"].ToString();

                // Starts a new GroupId in the same way as EmpArriveDataProcess.
                sQuery = "SELECT Isnull(Max(GroupId),0) + 1 FROM LogHistory ";
                Ds = cf.GetDataset(sQuery);
                if (Ds != null && Ds.Tables[0].Rows.Count > 0)
                {
                    if (!string.IsNullOrEmpty(Ds.Tables[0].Rows[0][0].ToString()))
                        GroupId = int.Parse(Ds.Tables[0].Rows[0][0].ToString());
                }
                else
                    GroupId = 1;

                TransactionStartTime = DateTime.Now;
                sQuery = "Select DeviceLastDownloadRecordTime from DeviceMaster";
                Ds = cf.GetDataset(sQuery);
                if (Ds != null && Ds.Tables[0].Rows.Count > 0)
                {
                    if (!string.IsNullOrEmpty(Ds.Tables[0].Rows[0][0].ToString()))
                        DeviceLastDownloadRecordTime = DateTime.Parse(Ds.Tables[0].Rows[0][0].ToString());
                    else
                        DeviceLastDownloadRecordTime = DateTime.Now;
                }
                else
                    DeviceLastDownloadRecordTime = DateTime.Now;

                dt.Columns.Add("MsgID");
                dt.Columns.Add("MobileNo");
                dt.Columns.Add("MsgText");

                // Pending rows (IsSMS = 0) joined to their EmpMaster record on source, type,
                // department and code.
                sQuery = "select EM.EmpName,EM.EmpMNo,E.InTime,E.InOutStatus,E.EmpCode,E.ShiftCode,E.SourceId,E.SourceTypeId,EM.EmpId from [EmpArriveStatus] E INNER JOIN EmpMaster EM ON EM.SourceId=E.SourceId AND EM.SourceTypeId=E.SourceTypeId AND E.deptCode=EM.DeptCode AND E.empCode=EM.EmpCode AND E.IsSMS=0";
                ds1 = cf.GetDataset(sQuery);
                if (ds1 != null || ds1.Tables.Count > 0)
                {
                    // Loads the SMS credentials that the web-service call below uses.
                    CommonConfiguration();
                    for (int i = 0; i < ds1.Tables[0].Rows.Count; i++)
                    {
                        // Reads the person's department flags. When the first row's IsSMS is "0",
                        // the row is skipped: no log entry, no message, and it stays pending. When
                        // there is no row, the person is handled as enabled.
                        sQuery = "select Isnull(isSMS,0) IsSMS,isnull(IsNotification,0) AS IsNotification from presentAlert P inner join EmpMaster E on E.DeptCode = P.OrgId Where EmpCode=" + ds1.Tables[0].Rows[i]["EmpCode"] + "";
                        outdataValue = cf.GetDataset(sQuery);

                        if (outdataValue.Tables[0].Rows.Count > 0)
                        {
                            if (outdataValue.Tables[0].Rows[0]["IsSMS"].ToString().Equals("0"))
                                continue;
                        }
                        // InternetStatus and DeviceStatus in the row below keep whatever values
                        // earlier calls on this instance left in them.
                        TransactionEndTime = System.DateTime.Now;
                        string MsgText = string.Empty;
                        // Picks the text by mode and type. An OUT row, or any type other than
                        // AlertStud or AlertEmp, falls through to the final "left the school"
                        // text.
                        if (ds1.Tables[0].Rows[i]["InOutStatus"].Equals("IN") && int.Parse(ds1.Tables[0].Rows[i]["SourceTypeId"].ToString()) == AlertStud)
                        {
                            MsgText = "Greeting from School,Dear Parent,Your child " + ds1.Tables[0].Rows[i]["EmpName"] + " have reached school at " + ds1.Tables[0].Rows[i]["InTime"];
                        }
                        else if (ds1.Tables[0].Rows[i]["InOutStatus"].Equals("OUT") && int.Parse(ds1.Tables[0].Rows[i]["SourceTypeId"].ToString()) == AlertStud)
                        {
                            MsgText = "Greeting from School,Dear Parent,Your child " + ds1.Tables[0].Rows[i]["EmpName"] + " have left school at " + ds1.Tables[0].Rows[i]["InTime"];
                        }
                        else if (ds1.Tables[0].Rows[i]["InOutStatus"].Equals("IN") && int.Parse(ds1.Tables[0].Rows[i]["SourceTypeId"].ToString()) == AlertEmp)
                        {
                            MsgText = "Greeting from School,Mr/Ms/Mrs. " + ds1.Tables[0].Rows[i]["EmpName"] + " have reached school at " + ds1.Tables[0].Rows[i]["InTime"];
                        }
                        else
                        {
                            MsgText = "Greeting from School,Mr/Ms/Mrs. " + ds1.Tables[0].Rows[i]["EmpName"] + " have left the school at " + ds1.Tables[0].Rows[i]["InTime"];
                        }


                        // Logged with IsSMS 1 and MsgType 1 before any send is attempted.
                        sQuery = "Insert Into LogHistory (GroupId,EmpCode,ShiftCode,TransactionDate,StartTime,EndTime,IsSMS,IsEmail,sMessage,MsgType,LastDataDownload,InternetStatus,DeviceStatus,PunchTime) Values  (" + GroupId + "," + ds1.Tables[0].Rows[i]["EmpCode"] + "," + ds1.Tables[0].Rows[i]["ShiftCode"] + ",CONVERT(VARCHAR(10), GETDATE(), 110), '" + TransactionStartTime.ToString("yyyy-MM-dd HH:mm:ss.000") + "','" + TransactionEndTime.ToString("yyyy-MM-dd HH:mm:ss.000") + "',1,0,'" + MsgText.Replace("'", "''") + "',1,'" + DeviceLastDownloadRecordTime.ToString("yyyy-MM-dd HH:mm:ss.000") + "','" + InternetStatus + "','" + DeviceStatus + "','" + ds1.Tables[0].Rows[i]["InTime"] + "')";
                        cf.GetDataset(sQuery);

                        // Only ten-character numbers are queued; the row is still marked as sent
                        // below.
                        if (ds1.Tables[0].Rows[i]["EmpMNo"].ToString().Length == 10)
                        {
                            DataRow row = dt.NewRow();
                            row[0] = (i + 1);
                            row[1] = ds1.Tables[0].Rows[i]["EmpMNo"].ToString();
                            row[2] = MsgText;
                            dt.Rows.Add(row);
                        }

                        // IsNotification is compared with the text of a boolean ("True"). EmpId is
                        // parsed as long, so an empty EmpId throws and ends the whole method
                        // before anything is sent.
                        if (outdataValue.Tables[0].Rows.Count > 0 && outdataValue.Tables[0].Rows[0]["IsNotification"].ToString().Equals("True") && int.Parse(ds1.Tables[0].Rows[i]["SourceTypeId"].ToString()) == AlertStud)
                        {
                            notification = new NotificationList();
                            notification.SourceId = long.Parse(ds1.Tables[0].Rows[i]["EmpId"].ToString());
                            notification.SourceTypeId = 2003;
                            notification.NotificationText = MsgText;
                            notification.OrgGroupId = int.Parse(ConfigurationManager.AppSettings["OrgGroupId"].ToString());
                            notification.UserId = 3;
                            notification.TokenKey = "YOUR_TOKEN_KEY";
                            listNotification.Add(notification);
                        }

                        if (outdataValue.Tables[0].Rows.Count > 0 && outdataValue.Tables[0].Rows[0]["IsNotification"].ToString().Equals("True") && int.Parse(ds1.Tables[0].Rows[i]["SourceTypeId"].ToString()) == AlertEmp)
                        {
                            notification = new NotificationList();
                            notification.SourceId = long.Parse(ds1.Tables[0].Rows[i]["EmpId"].ToString());
                            notification.SourceTypeId = 95;
                            notification.NotificationText = MsgText;
                            notification.OrgGroupId = int.Parse(ConfigurationManager.AppSettings["OrgGroupId"].ToString());
                            notification.UserId = 3;
                            notification.TokenKey = "YOUR_TOKEN_KEY";
                            listNotification.Add(notification);
                        }


                        // The update is only collected here and runs after the SMS call. It
                        // matches on SourceTypeId, SourceId and InTime.
                        sQuery = " Update EmpArriveStatus set IsSMS = 1 Where SourceTypeId =" + ds1.Tables[0].Rows[i]["SourceTypeId"] + " And SourceId = " + ds1.Tables[0].Rows[i]["SourceId"] + " AND InTime ='" + ds1.Tables[0].Rows[i]["InTime"].ToString() + "'";

                        sentUpdates.Add(sQuery);
                    }
                }
                ds.Clear();
                ds.Tables.Add(dt);

                // The web service is called only when at least one number qualified.
                if (ds.Tables[0].Rows.Count > 0)
                {
                    com.blogdns.mobi1.Service ws = new com.blogdns.mobi1.Service();
                    WsReply = ws.SendSMS(ds, SMSUSer, SMSPassword, SMSSenderId);
                }
                // Runs after a normal SMS call whatever the reply was. If the service call throws,
                // these updates are skipped.
                foreach (string update in sentUpdates)
                    cf.GetDataset(update);

                // Notifications are posted as a JSON array to the configured service URL only when
                // the SendAlert setting is exactly "1".
                if (ConfigurationManager.AppSettings["SendAlert"] == "1" && listNotification.Count > 0)
                {
                    JavaScriptSerializer js = new JavaScriptSerializer();
                    string jsonStr = js.Serialize(listNotification);
                    WebClient wc = new WebClient();
                    wc.Headers["Content-type"] = "application/json";
                    wc.Headers["AuthenticationKey"] = "YOUR_AUTHENTICATION_KEY";
                    wc.Encoding = Encoding.UTF8;
                    string response = wc.UploadString(lUrl + "/api/alert/sendnotification", jsonStr);

                }

                ds1 = null;
                ds = null;

            }
            catch (Exception Ex)
            {
                LogWrite(Ex.Message);
            }
        }




        /// <summary>
        /// Console.Beep with the default tone, used as an audible signal when no device is
        /// connected or the internet check fails.
        /// </summary>
        public void BeepSound()
        {
            Console.Beep();
        }



        /// <summary>
        /// Runs a stored procedure with only input parameters and a long command timeout, then
        /// returns its dataset. An exception is rethrown only when the exception handler asks for
        /// it; otherwise the method returns an empty DataSet.
        /// </summary>
        public DataSet GetDatasetFromSpLongProcess(string spName, List<DataParameter> dataParameter)
        {
            DataBase db = new DataBase();
            DataSet resultDataSet = new DataSet();
            try
            {
                using (DbCommand dbCommand = db.GetStoredProcCommand(spName))
                {
                    // Parameters are cleared first so that only the supplied list is sent, each as
                    // an input parameter.
                    dbCommand.Parameters.Clear();
                    foreach (DataParameter Dp in dataParameter)
                    {
                        db.AddInParameter(dbCommand, Dp.Name, Dp.DataType, Dp.Value);
                    }
                    dbCommand.CommandTimeout = 100000;
                    using (DataSet Result = db.ExecuteDataSet(dbCommand))
                    {
                        resultDataSet = Result;
                        db = null;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ExceptionHelper.HandleException(ex, ExceptionPolicyEnum.DataAccessPolicy))
                    throw;
            }
            finally
            {
                db = null;
            }
            return resultDataSet;
        }
    }
}
