// Stand-in for SQL Server: an ADO.NET provider that hands each command to PostgreSQL through Npgsql after
// rewriting the SQL Server forms that RFIDProcess's SQL uses. The helper functions it calls are in mssql.sql.
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerOnPostgres
{
    public sealed class SqlServerOnPostgresFactory : DbProviderFactory
    {
        public static readonly SqlServerOnPostgresFactory Instance = new SqlServerOnPostgresFactory();

        public override DbConnection CreateConnection() { return new SqlServerOnPostgresConnection(); }
        public override DbCommand CreateCommand() { return new SqlServerOnPostgresCommand(); }
        public override DbParameter CreateParameter() { return new NpgsqlParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new SqlServerOnPostgresDataAdapter(); }
    }

    public sealed class SqlServerOnPostgresDataAdapter : DbDataAdapter { }

    public sealed class SqlServerOnPostgresConnection : DbConnection
    {
        internal readonly NpgsqlConnection Inner = new NpgsqlConnection();

        public override string ConnectionString { get { return Inner.ConnectionString; } set { Inner.ConnectionString = value; } }
        public override string Database { get { return Inner.Database; } }
        public override string DataSource { get { return Inner.DataSource; } }
        public override string ServerVersion { get { return Inner.ServerVersion; } }
        public override ConnectionState State { get { return Inner.State; } }
        public override void ChangeDatabase(string databaseName) { Inner.ChangeDatabase(databaseName); }
        public override void Open() { Inner.Open(); }
        public override void Close() { Inner.Close(); }
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return Inner.BeginTransaction(isolationLevel); }
        protected override DbCommand CreateDbCommand() { return new SqlServerOnPostgresCommand { Connection = this }; }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Inner.Dispose();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlServerOnPostgresCommand : DbCommand
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex UpdateJoin = new Regex(@"^\s*UPDATE\s+(?<alias>\w+)\s+SET\s+(?<set>.+?)\s+FROM\s+(?<table>\w+)\s+\k<alias>\s+INNER\s+JOIN\s+(?<join>\w+\s+\w+)\s+ON\s+(?<on>.+?)(?:\s+WHERE\s+(?<where>.+?))?\s*$", Options);
        private static readonly Regex DeleteJoin = new Regex(@"^\s*DELETE\s+(?<alias>\w+)\s+FROM\s+(?<table>\w+)\s+\k<alias>\s+INNER\s+JOIN\s+(?<join>\w+\s+\w+)\s+ON\s+(?<on>.+?)\s*$", Options);

        private readonly NpgsqlCommand inner = new NpgsqlCommand();
        private SqlServerOnPostgresConnection connection;

        public override string CommandText { get; set; }
        public override int CommandTimeout { get { return inner.CommandTimeout; } set { inner.CommandTimeout = value; } }
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get { return connection; } set { connection = (SqlServerOnPostgresConnection)value; } }
        protected override DbParameterCollection DbParameterCollection { get { return inner.Parameters; } }
        protected override DbTransaction DbTransaction { get; set; }
        public override void Cancel() { inner.Cancel(); }
        /// <summary>
        /// Does nothing here, whereas SqlCommand.Prepare makes a prepared version of the command on
        /// the server.
        /// </summary>
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return inner.CreateParameter(); }
        public override int ExecuteNonQuery() { return Bound().ExecuteNonQuery(); }
        public override object ExecuteScalar() { return Bound().ExecuteScalar(); }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            if (CommandType != CommandType.StoredProcedure)
                return Bound().ExecuteReader(behavior);
            // A procedure's writes are committed before its rows are handed back, as on SQL Server.
            DataTable result = new DataTable();
            // Rows are read fully into a DataTable, and for CloseConnection the connection is
            // closed at once; a SqlDataReader streams its rows and closes the connection only when
            // the reader is closed.
            using (DbDataReader reader = Bound().ExecuteReader())
                result.Load(reader);
            if ((behavior & CommandBehavior.CloseConnection) != 0)
                connection.Close();
            return result.CreateDataReader();
        }

        private NpgsqlCommand Bound()
        {
            inner.Connection = connection.Inner;
            // A procedure runs as a PostgreSQL function call, with its parameters placed in the
            // order they were added; SQL Server binds them by name, so their order does not matter
            // there.
            inner.CommandText = CommandType == CommandType.StoredProcedure
                ? "SELECT * FROM " + CommandText + "(" + string.Join(", ", inner.Parameters.Select(p => "@" + p.ParameterName.TrimStart('@'))) + ")"
                : Translate(CommandText);
            return inner;
        }

        /// <summary>
        /// Only the two join forms above, bracket quoting, isnull, getdate, convert to (n)varchar,
        /// datepart(dw) and dateadd(minute) are rewritten; any other T-SQL reaches PostgreSQL
        /// unchanged.
        /// </summary>
        public static string Translate(string sql)
        {
            Match match = UpdateJoin.Match(sql);
            if (match.Success)
            {
                string alias = match.Groups["alias"].Value;
                sql = "UPDATE " + match.Groups["table"] + " " + alias
                    + " SET " + Regex.Replace(match.Groups["set"].Value, @"(^|,)\s*" + alias + @"\.", "$1", RegexOptions.IgnoreCase)
                    + " FROM " + match.Groups["join"] + " WHERE (" + match.Groups["on"] + ")"
                    + (match.Groups["where"].Success ? " AND (" + match.Groups["where"] + ")" : "");
            }
            match = DeleteJoin.Match(sql);
            if (match.Success)
                sql = "DELETE FROM " + match.Groups["table"] + " " + match.Groups["alias"] + " USING " + match.Groups["join"] + " WHERE " + match.Groups["on"];
            sql = Regex.Replace(sql, @"\[(\w+)\]", "$1");
            sql = Regex.Replace(sql, @"\bisnull\s*\(", "mssql_isnull(", Options);
            sql = Regex.Replace(sql, @"\bgetdate\s*\(\s*\)", "LOCALTIMESTAMP", Options);
            sql = Regex.Replace(sql, @"\bconvert\s*\(\s*n?varchar\s*(?:\(\s*(\d+)\s*\))?\s*,", m => "mssql_convert(" + (m.Groups[1].Success ? m.Groups[1].Value : "30") + ",", Options);
            sql = Regex.Replace(sql, @"\bdatepart\s*\(\s*dw\s*,", "mssql_weekday(", Options);
            return Regex.Replace(sql, @"\bdateadd\s*\(\s*minute\s*,", "mssql_addminutes(", Options);
        }
    }
}
