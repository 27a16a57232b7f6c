// Stand-in for the maker's framework (Sapphire.Ohu.*), which no registry serves: the members that
// RFIDProcess calls, doing real ADO.NET through the provider that App.config names for each connection string.
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace Sapphire.Ohu.DataAccess.Framework.BaseDA
{
    public class DataBase
    {
        private readonly DbProviderFactory factory;
        private readonly string connectionString;

        public DataBase() : this("Default") { }

        public DataBase(string connectionName)
        {
            ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[connectionName];
            factory = DbProviderFactories.GetFactory(settings.ProviderName);
            connectionString = settings.ConnectionString;
        }

        public DbCommand GetSqlStringCommand(string sql)
        {
            DbCommand command = factory.CreateCommand();
            command.CommandText = sql;
            return command;
        }

        public DbCommand GetStoredProcCommand(string name)
        {
            DbCommand command = GetSqlStringCommand(name);
            command.CommandType = CommandType.StoredProcedure;
            return command;
        }

        public void AddInParameter(DbCommand command, string name, DbType type, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = type;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }

        public IDataReader ExecuteReader(DbCommand command)
        {
            command.Connection = factory.CreateConnection();
            command.Connection.ConnectionString = connectionString;
            command.Connection.Open();
            return command.ExecuteReader(CommandBehavior.CloseConnection);
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            using (DbConnection connection = factory.CreateConnection())
            {
                connection.ConnectionString = connectionString;
                command.Connection = connection;
                DbDataAdapter adapter = factory.CreateDataAdapter();
                adapter.SelectCommand = command;
                DataSet result = new DataSet();
                adapter.Fill(result);
                return result;
            }
        }
    }
}

namespace Sapphire.Ohu.BaseFramework.Utilities
{
    using Sapphire.Ohu.DataAccess.Framework.BaseDA;

    public class CommonFunctions
    {
        public DataSet GetDataset(string sql)
        {
            DataBase db = new DataBase();
            return db.ExecuteDataSet(db.GetSqlStringCommand(sql));
        }

        public DataSet GetDatasetWithConnection(string connectionName, string sql)
        {
            DataBase db = new DataBase(connectionName);
            return db.ExecuteDataSet(db.GetSqlStringCommand(sql));
        }
    }
}

namespace Sapphire.Ohu.BusinessEntity.Framework.BaseFrameworkBE
{
    public class DataParameter
    {
        public string Name { get; set; }
        public DbType DataType { get; set; }
        public object Value { get; set; }
    }
}

namespace Sapphire.Ohu.BaseFramework.Exceptions
{
    public enum ExceptionPolicyEnum
    {
        DataAccessPolicy
    }

    public static class ExceptionHelper
    {
        // Tells the caller whether to rethrow: data access errors go back to it.
        public static bool HandleException(Exception exception, ExceptionPolicyEnum policy)
        {
            return policy == ExceptionPolicyEnum.DataAccessPolicy;
        }
    }
}
