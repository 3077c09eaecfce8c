// Stand-in for this project: the System.Data.OleDb types the plug-in calls, compiled into the
// plug-in only off Windows. Mono's System.Data.OleDb is not implemented (new OleDbConnection()
// throws and the half-built object's finalizer then ends the process); these types shadow
// System.Data's (warning CS0436, suppressed in the csproj). Only the members the plug-in's code
// calls are here. No OLE DB provider is registered on this machine: Open always fails, so every
// caller takes its ODBC branch, and commands, readers, adapters and transactions, which need an
// open connection, throw as ADO.NET does.
using System;
using System.Data;
using System.Data.Common;

namespace System.Data.OleDb
{
    public sealed class OleDbConnection : DbConnection
    {
        private string connectionString = string.Empty;

        public OleDbConnection()
        {
        }

        public OleDbConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value ?? string.Empty; }
        }

        /// <summary>The Provider= value of the connection string, or empty.</summary>
        public string Provider => Value("Provider");

        public override string DataSource => Value("Data Source");

        public override string Database => Value("Initial Catalog");

        /// <summary>Never open: Open always fails.</summary>
        public override ConnectionState State => ConnectionState.Closed;

        public override string ServerVersion => throw NotOpen("ServerVersion");

        /// <summary>Fails as on a machine where the OLE DB provider is not registered.</summary>
        public override void Open()
        {
            if (connectionString.Length == 0)
                throw new InvalidOperationException("The ConnectionString property has not been initialized.");
            if (Provider.Length == 0)
                throw new InvalidOperationException("No OLE DB provider is registered on the local machine.");
            throw new InvalidOperationException("The '" + Provider + "' provider is not registered on the local machine.");
        }

        public override void Close()
        {
        }

        public new OleDbTransaction BeginTransaction(IsolationLevel isolationLevel)
        {
            throw NotOpen("BeginTransaction");
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw NotOpen("BeginTransaction");
        }

        public override void ChangeDatabase(string databaseName)
        {
            throw NotOpen("ChangeDatabase");
        }

        protected override DbCommand CreateDbCommand()
        {
            throw new NotSupportedException("This OLE DB stand-in has no DbCommand; use new OleDbCommand(...).");
        }

        internal static InvalidOperationException NotOpen(string member)
        {
            return new InvalidOperationException(member + " requires an open and available Connection. The connection's current state is closed.");
        }

        private string Value(string key)
        {
            try
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                return builder.TryGetValue(key, out object value) ? Convert.ToString(value) : string.Empty;
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }
    }

    public sealed class OleDbCommand : IDisposable
    {
        private readonly OleDbConnection connection;

        public OleDbCommand(string commandText, OleDbConnection connection)
            : this(commandText, connection, null)
        {
        }

        public OleDbCommand(string commandText, OleDbConnection connection, OleDbTransaction transaction)
        {
            CommandText = commandText;
            this.connection = connection;
        }

        public string CommandText { get; set; }

        public OleDbParameterCollection Parameters { get; } = new OleDbParameterCollection();

        public OleDbDataReader ExecuteReader()
        {
            throw NotRunnable("ExecuteReader");
        }

        public int ExecuteNonQuery()
        {
            throw NotRunnable("ExecuteNonQuery");
        }

        public void Cancel()
        {
        }

        public void Dispose()
        {
        }

        // No connection can be open (OleDbConnection.Open always fails), so a command never runs.
        private InvalidOperationException NotRunnable(string member)
        {
            if (connection == null)
                return new InvalidOperationException(member + ": Connection property has not been initialized.");
            return OleDbConnection.NotOpen(member);
        }
    }

    /// <summary>Takes the parameters; no command runs, so none is ever bound.</summary>
    public sealed class OleDbParameterCollection
    {
        public void AddWithValue(string parameterName, object value)
        {
        }
    }

    /// <summary>None is ever made: only a command on an open connection could return one.</summary>
    public sealed class OleDbDataReader : IDisposable
    {
        private OleDbDataReader()
        {
        }

        public bool HasRows => false;

        public bool Read()
        {
            return false;
        }

        public object this[int ordinal] => throw new InvalidOperationException("No data exists for the row/column.");

        public object this[string name] => throw new InvalidOperationException("No data exists for the row/column.");

        public void Close()
        {
        }

        public void Dispose()
        {
        }
    }

    public sealed class OleDbDataAdapter
    {
        private readonly OleDbCommand selectCommand;

        public OleDbDataAdapter(OleDbCommand selectCommand)
        {
            this.selectCommand = selectCommand;
        }

        public int Fill(DataTable dataTable)
        {
            return Select();
        }

        public int Fill(DataSet dataSet, string srcTable)
        {
            return Select();
        }

        // Runs the select command, which throws since no connection can be open.
        private int Select()
        {
            if (selectCommand == null)
                throw new InvalidOperationException("The SelectCommand property has not been initialized before calling 'Fill'.");
            selectCommand.ExecuteReader().Close();
            return 0;
        }
    }

    /// <summary>None is ever made: BeginTransaction fails on a connection that is not open.</summary>
    public sealed class OleDbTransaction : IDisposable
    {
        private OleDbTransaction()
        {
        }

        public void Commit()
        {
        }

        public void Rollback()
        {
        }

        public void Dispose()
        {
        }
    }
}
