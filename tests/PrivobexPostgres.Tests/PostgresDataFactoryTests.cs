/*
 * Runs a PostgreSQL data factory against a real database and checks what comes back from its
 * calls. The TestDatabase fixture builds that database once, and xUnit shares the one instance
 * with every test in the class. The tests call the four functions it creates by name. They check
 * output parameters, rows read through a reader and a DataSet, the user name passed in as an
 * argument, and behaviour after a failure. The last test runs the host's "db" verb and compares
 * its printed text.
 */
using System.Data;
using System.IO;
using Npgsql;
using Privobex.Data;
using Privobex.Postgres;
using Xunit;

namespace Privobex.Postgres.Tests;

/// <summary>Creates the test database and its functions on the server named by PRIVOBEX_PG.</summary>
public sealed class TestDatabase
{
    public readonly string ConnectionString;

    public TestDatabase()
    {
        // With no PRIVOBEX_PG set, the fixture uses a loopback server with the postgres account.
        var admin = Environment.GetEnvironmentVariable("PRIVOBEX_PG") ?? "Host=127.0.0.1;Username=postgres;Password=postgres";
        using (var connection = new NpgsqlConnection(admin))
        {
            connection.Open();
            // WITH (FORCE) ends any sessions still open on an earlier copy, so the drop does not
            // fail and each run starts empty.
            new NpgsqlCommand("DROP DATABASE IF EXISTS privobex_tests WITH (FORCE); CREATE DATABASE privobex_tests", connection).ExecuteNonQuery();
        }
        // The test string keeps the admin host and credentials and changes only the database.
        this.ConnectionString = new NpgsqlConnectionStringBuilder(admin) { Database = "privobex_tests" }.ConnectionString;
        using (var connection = new NpgsqlConnection(this.ConnectionString))
        {
            connection.Open();
            // The quotes keep AddOne mixed case, so a call must quote its name. fails always
            // raises, with x in the message.
            new NpgsqlCommand(@"
CREATE FUNCTION ""AddOne""(x integer, OUT y integer) LANGUAGE sql AS 'SELECT x + 1';
CREATE FUNCTION squares(n integer) RETURNS TABLE(i integer, sq integer) LANGUAGE sql AS 'SELECT g, g * g FROM generate_series(1, n) g';
CREATE FUNCTION who(session_user_name text, OUT greeting text) LANGUAGE sql AS $$SELECT 'hi ' || session_user_name$$;
CREATE FUNCTION fails(x integer, OUT y integer) LANGUAGE plpgsql AS $$BEGIN RAISE EXCEPTION 'no %', x; END$$;", connection).ExecuteNonQuery();
        }
    }
}

public sealed class PostgresDataFactoryTests : IClassFixture<TestDatabase>
{
    private readonly TestDatabase db;
    public PostgresDataFactoryTests(TestDatabase db) => this.db = db;

    private static GenericDbParameter[] Params(int x, object y) => new[]
    {
        new GenericDbParameter { Name = "@X", DbType = DbType.Int32, Value = x },
        new GenericDbParameter { Name = "@Y", DbType = DbType.Int32, Direction = ParameterDirection.Output, Value = y }
    };

    [Fact]
    public void OutParameterComesBackFromExecuteNonQuery()
    {
        var parameters = Params(41, null);
        // The factory is expected to copy y back into parameters[1]: 41 + 1 gives 42.
        new PostgresDataFactory { ConnectionString = this.db.ConnectionString }.ExecuteNonQuery("AddOne", parameters);
        Assert.Equal(42, parameters[1].Value);
    }

    [Fact]
    public void TableIsReadThroughReaderAndDataSet()
    {
        var factory = new PostgresDataFactory { ConnectionString = this.db.ConnectionString };
        var n = new[] { new GenericDbParameter { Name = "n", DbType = DbType.Int32, Value = 3 } };
        var squares = new List<int>();
        using (var result = factory.ExecuteReader("squares", n))
        {
            while (result.Reader.Read())
                squares.Add(result.Reader.GetInt32(1));
        }
        Assert.Equal(new[] { 1, 4, 9 }, squares);

        // The reader test reads column 1 (sq), giving 1, 4, 9. Here Rows[2] is the third row, i =
        // 3 and sq = 9.
        var table = factory.ExecuteDataSet("squares", new[] { "Squares" }, n).Tables["Squares"];
        Assert.Equal(new object[] { 3, 9 }, table.Rows[2].ItemArray);
    }

    [Fact]
    public void UserNameIsPassedAsSessionUserName()
    {
        var greeting = new[] { new GenericDbParameter { Name = "greeting", Direction = ParameterDirection.Output } };
        // The function's session_user_name argument is expected to receive UserName "bob", so the
        // result is "hi bob".
        new PostgresDataFactory { ConnectionString = this.db.ConnectionString, UserName = "bob" }.ExecuteNonQuery("who", greeting);
        Assert.Equal("hi bob", greeting[0].Value);
    }

    [Fact]
    public void FailureLeavesParametersAndReleasesConnection()
    {
        // One pooled connection only: a call that kept it would make the next one wait and time out.
        var factory = new PostgresDataFactory { ConnectionString = this.db.ConnectionString + ";Maximum Pool Size=1;Timeout=3" };
        // With y at -1, the check below shows that none of the three failed calls wrote an output
        // value.
        var parameters = Params(5, -1);
        Assert.Throws<PostgresException>(() => factory.ExecuteNonQuery("fails", parameters));
        Assert.Throws<PostgresException>(() => factory.ExecuteReader("fails", parameters));
        Assert.Throws<PostgresException>(() => factory.ExecuteDataSet("fails", new[] { "T" }, parameters));
        Assert.Equal(-1, parameters[1].Value);

        // This call succeeds only if the failures returned the single pooled connection; 5 + 1
        // gives 6.
        factory.ExecuteNonQuery("AddOne", parameters);
        Assert.Equal(6, parameters[1].Value);
    }

    [Fact]
    public void DbVerbPrintsTableAndOutputValues()
    {
        var output = new StringWriter();
        // "x:Int32=41" gives a typed input and "--out y" names the output; Run must return 0.
        Assert.Equal(0, Privobex.Host.BmHost.Run(new[] { "db", "--connection", this.db.ConnectionString, "AddOne", "x:Int32=41", "--out", "y" }, output));
        // Expected output is a bracketed header, the column name, the row, then the output value.
        // Removing "\r" lets the check pass with either line ending.
        Assert.Equal("[AddOne]\ny\n42\ny = 42\n", output.ToString().Replace("\r", ""));
    }
}
