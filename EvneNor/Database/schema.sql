-- The RFID program's tables and its two stored procedures, in the dialect of the SQL Server stand-in
-- (PostgreSQL; see stubs/SqlServerOnPostgres.cs).
CREATE TABLE DmpTerminalData (EmpCode int, In_Out_Time timestamp, ShiftCode int, Attn_Dt timestamp, Mode varchar(3),
    CreatedDate int, RecDet int, IPaddress varchar(20), DeviceCode int, Extra1 varchar(50), EntryMode varchar(10),
    AttnDt int, InOutTime int, CardNO bigint, EmpID varchar(20));
CREATE TABLE BKPDmpTerminalData (LIKE DmpTerminalData);
CREATE TABLE AllDataSub (LIKE DmpTerminalData);
CREATE TABLE EmpArriveStatus (EmpCode int, DeptCode int, InOutStatus varchar(3), InDate date, InTime varchar(5),
    SourceTypeId int, SourceId int, ShiftCode int, IsSMS smallint);
CREATE TABLE PresentAlert (OrgId int, EmailId varchar(100), IsSMS smallint, IsEmail smallint, IsNotification boolean);
CREATE TABLE AlertConfig (AlertConfigId int, OrgId int, Description varchar(50), SMSUser varchar(100),
    SMSPassword varchar(100), SMSSenderId varchar(100), SMSXMLURL varchar(200), SenderMailId varchar(100),
    EmailPassword varchar(100), SMTPServer varchar(100), SMTPPort int, SSLEnable boolean);
CREATE TABLE LogHistory (GroupId int, EmpCode int, ShiftCode int, TransactionDate varchar(10), StartTime timestamp,
    EndTime timestamp, IsSMS smallint, IsEmail smallint, sMessage text, MsgType int, LastDataDownload timestamp,
    InternetStatus boolean, DeviceStatus boolean, PunchTime varchar(20));
CREATE TABLE EmpMaster (EmpCode int, EmpName varchar(100), EmpMNo bigint, ShiftCode int, DeptCode int, EmpId bigint,
    SourceTypeId int, SourceId int);
CREATE TABLE ShiftMaster (ShiftCode int, ShiftName varchar(50), StartTime timestamp, AlterGraceTime int);
CREATE TABLE tShiftallocation (EmpCode int, ShiftCode int, ShiftDay int, FromShiftdate timestamp, ToShiftDate timestamp);
CREATE TABLE Configuration (OrgId int, AutoPrint int, AlertFor varchar(20), AlertTo int);
CREATE TABLE DeviceMaster (DeviceCode int, DeviceLastDownloadRecordTime timestamp);
CREATE TABLE tblScheduleLogs (MastCode int, ScheduleDate timestamp, ConnectedDevice varchar(50));
CREATE TABLE tmpmonthTrans (EmpCode int);
DO $$
BEGIN
    FOR day IN 1..31 LOOP
        EXECUTE format('ALTER TABLE tmpmonthTrans ADD D%1$s_IN varchar(5) DEFAULT ''00:00'', ADD D%1$s_L varchar(5) DEFAULT ''00:00''',
                       to_char(day, 'FM00'));
    END LOOP;
END $$;

-- Refills tmpmonthTrans for the EmpCodes in Args, and returns it: each day's first punch (Ddd_IN) and how late
-- it was against the person's shift (Ddd_L), both 'HH:mm', '00:00' for none.
CREATE FUNCTION GenDailyRegReportMonthly(FromDt text, ToDt text, Args text) RETURNS SETOF tmpmonthTrans LANGUAGE plpgsql AS $$
DECLARE
    day date;
BEGIN
    DELETE FROM tmpmonthTrans;
    INSERT INTO tmpmonthTrans (EmpCode) SELECT DISTINCT unnest(string_to_array(Args, ',')::int[]);
    FOR day IN SELECT generate_series(FromDt::date, ToDt::date, interval '1 day') LOOP
        EXECUTE format('UPDATE tmpmonthTrans t SET D%1$s_IN = to_char(p.FirstIn, ''HH24:MI''),
                D%1$s_L = CASE WHEN p.FirstIn::time > s.StartTime::time
                               THEN to_char(p.FirstIn::time - s.StartTime::time, ''HH24:MI'') ELSE ''00:00'' END
            FROM (SELECT EmpCode, MIN(In_Out_Time) AS FirstIn FROM AllDataSub WHERE Attn_Dt = $1 GROUP BY EmpCode) p
            JOIN EmpMaster e ON e.EmpCode = p.EmpCode LEFT JOIN ShiftMaster s ON s.ShiftCode = e.ShiftCode
            WHERE t.EmpCode = p.EmpCode', to_char(day, 'DD')) USING day;
    END LOOP;
    RETURN QUERY SELECT * FROM tmpmonthTrans;
END $$;

-- The daily register of the EmpCodes in Args from FromDt to ToDt.
CREATE FUNCTION GenDailyRegReport(FromDt timestamp, ToDt timestamp, Args text)
    RETURNS TABLE (EmpCode int, EmpName varchar, AttnDate date, InTime text, OutTime text, LateBy text) LANGUAGE sql AS $$
    SELECT e.EmpCode, e.EmpName, d::date, to_char(MIN(a.In_Out_Time), 'HH24:MI'),
           to_char(MAX(a.In_Out_Time) FILTER (WHERE a.Mode = 'OUT'), 'HH24:MI'),
           CASE WHEN MIN(a.In_Out_Time)::time > s.StartTime::time
                THEN to_char(MIN(a.In_Out_Time)::time - s.StartTime::time, 'HH24:MI') ELSE '00:00' END
    FROM EmpMaster e CROSS JOIN generate_series(FromDt, ToDt, interval '1 day') d
    LEFT JOIN AllDataSub a ON a.EmpCode = e.EmpCode AND a.Attn_Dt = d
    LEFT JOIN ShiftMaster s ON s.ShiftCode = e.ShiftCode
    WHERE e.EmpCode = ANY (string_to_array(Args, ',')::int[])
    GROUP BY e.EmpCode, e.EmpName, d, s.StartTime
    ORDER BY e.EmpCode, d $$;
