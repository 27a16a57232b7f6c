-- Stand-in for SQL Server's built-in functions: the PostgreSQL helpers that SqlServerOnPostgres.cs rewrites
-- ISNULL, CONVERT(varchar(n), value, style), DATEPART(dw, ...) and DATEADD(MINUTE, ...) into.
CREATE OR REPLACE FUNCTION mssql_isnull(anycompatible, anycompatible) RETURNS anycompatible
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2)';
CREATE OR REPLACE FUNCTION mssql_isnull(boolean, integer) RETURNS boolean
    LANGUAGE sql IMMUTABLE AS 'SELECT COALESCE($1, $2 <> 0)';
CREATE OR REPLACE FUNCTION mssql_convert(integer, timestamp, integer) RETURNS varchar
    LANGUAGE sql IMMUTABLE AS $$
    SELECT left(to_char($2, CASE $3 WHEN 108 THEN 'HH24:MI:SS' WHEN 110 THEN 'MM-DD-YYYY' WHEN 112 THEN 'YYYYMMDD'
                                    WHEN 114 THEN 'HH24:MI:SS:MS' WHEN 121 THEN 'YYYY-MM-DD HH24:MI:SS.MS' END), $1) $$;
CREATE OR REPLACE FUNCTION mssql_weekday(timestamp) RETURNS integer
    LANGUAGE sql IMMUTABLE AS 'SELECT extract(dow FROM $1)::integer + 1';
CREATE OR REPLACE FUNCTION mssql_addminutes(integer, timestamp) RETURNS timestamp
    LANGUAGE sql IMMUTABLE AS $$SELECT $2 + $1 * interval '1 minute'$$;
