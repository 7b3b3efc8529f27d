using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using Xunit;

namespace DatabaseWrapper.Tests;

public class SQLDatabaseWrapperTests
{
    private static readonly SQLDatabaseWrapper _wrapper = new SQLDatabaseWrapper("Server=127.0.0.1,14330;User ID=sa;Password=any;Encrypt=false");

    static SQLDatabaseWrapperTests()
    {
        SqlServer.Server.Start(14330, "Host=localhost;Username=postgres;Password=postgres");
        _wrapper.ExecuteQuery("CREATE OR REPLACE FUNCTION tag(amount int, title text) RETURNS SETOF text LANGUAGE sql AS 'SELECT title || amount'");
    }

    [Fact]
    public void QueryGivesATableForEachResult()
    {
        Assert.Equal("2", _wrapper.ExecuteQuery("SELECT 1; SELECT 2").Tables[1].Rows[0][0]);
    }

    [Fact]
    public void ImportOutlastsTheDefaultTimeout()
    {
        Assert.Equal("done", _wrapper.ExecuteQueryImport("SELECT 'done' FROM pg_sleep(31)").Tables[0].Rows[0][0]);
    }

    [Fact]
    public void StoredProcedureTakesNamedArguments()
    {
        Assert.Equal("x2", _wrapper.ExecuteStoredProcedure("tag", new Dictionary<string, object> { { "title", "x" }, { "@amount", 2 } }).Tables[0].Rows[0][0]);
    }

    [Theory]
    [InlineData("tag")]
    [InlineData("postgres.public.tag")]
    public void FunctionTakesArgumentsInOrder(string name)
    {
        Assert.Equal("y3", _wrapper.ExecuteFunction(name, new Dictionary<string, object> { { "amount", 3 }, { "title", "y" } }).Tables[0].Rows[0][0]);
    }

    [Fact]
    public void FailuresReachTheCaller()
    {
        Assert.Throws<ArgumentException>(() => _wrapper.ExecuteFunction("missing", new Dictionary<string, object>()));
        Assert.Contains("missing", Assert.Throws<SqlException>(() => _wrapper.ExecuteQuery("SELECT * FROM missing")).Message);
    }
}
