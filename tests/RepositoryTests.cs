/*
 * Starts a private database on port 14350 for each test instance and stops it in Dispose, then
 * drives TRepository with no site in between. The test reads settings, adds a file, reopens the
 * repository to read that file back, checks the not-found error, and checks how a stored converter
 * command is split into query pairs.
 */
using System;
using System.Data.SqlClient;
using Repository;
using Xunit;

// The project's own TRepository against the SQL Server stand-in and the sample repository.
public class RepositoryTests : IDisposable
{
    const int Port = 14350;
    readonly System.Diagnostics.Process database = Servers.StartDatabase(Port);

    public void Dispose() { Servers.Stop(database); }

    static TRepository Open()
    {
        // All four adapter commands share the one connection, so every statement TRepository
        // issues goes through the same database.
        var connection = new SqlConnection(Servers.ConnectionString(Port));
        var adapter = new SqlDataAdapter
        {
            SelectCommand = new SqlCommand { Connection = connection },
            InsertCommand = new SqlCommand { Connection = connection },
            UpdateCommand = new SqlCommand { Connection = connection },
            DeleteCommand = new SqlCommand { Connection = connection }
        };
        return new TRepository(connection, adapter);
    }

    [Fact]
    public void ReadsSettingsAndStoresAFileThatReadsBack()
    {
        TRepository repository = Open();
        Assert.Equal("Sample Document Repository", repository.CenterEName);
        Assert.Equal(TAuthenticationMode.authBasic, repository.AuthenticationMode);
        Assert.Equal("/tmp/repos/index/", repository.IndexPath);

        var file = new TRepFile { FileName = "added", Extension = ".txt", Description = "it's new", ParentKey = 2,
            FileData = new byte[] { 65, 0, 255 } };
        file.Size = file.FileData.Length;
        int id = repository.AddFile(file);
        // The sample already holds objects up to id 10, as SearchFiles shows with 9 and 10, so a
        // new file must get a larger id.
        Assert.True(id > 10);
        Assert.Equal(new[] { 9, 10 }, Array.ConvertAll(repository.SearchFiles("do_ParentKey = 3", false, false), f => f.FileID));

        // A second TRepository on a new connection reads the file back, so the check does not
        // depend on anything the first instance kept.
        repository = Open();
        TRepFile stored = repository.GetFileInfo(id, true, false, false);
        Assert.Equal("added", stored.FileName);
        Assert.Equal("it's new", stored.Description);
        Assert.Equal(2, stored.ParentKey);
        Assert.Equal(new byte[] { 65, 0, 255 }, stored.FileData);
        Assert.Equal(DateTime.Now.Date, stored.CreateDate.Date);

        var missing = Assert.Throws<Exception>(() => repository.GetFileInfo(9999, false, false, false));
        Assert.Equal("ّFile Not Found.", missing.Message);

        // a converter stored without a trailing separator keeps its last pair
        new SqlCommand("update _Encapsulations set enc_Command = 'cmd=THUMB,thmMode=UPTO,thmMaxSize=64' where enc_ID = 1", repository.Connection).ExecuteNonQuery();
        var query = new System.Collections.Specialized.NameValueCollection { { "Enc", "THUMB64" } };
        // GetQuery is expected to add the pairs of the updated command to the query. With no
        // trailing comma, the last pair still comes through as thmMaxSize=64.
        new Encapsulator.TEncapsulator { DataAdapter = repository.DataAdapter }.GetQuery(query);
        Assert.Equal("64", query["thmMaxSize"]);
    }
}
