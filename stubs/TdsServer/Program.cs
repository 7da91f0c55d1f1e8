// Stands in for SQL Server: entry point of the TDS server over SQLite.
using Microsoft.Data.Sqlite;
var c = new SqliteConnection("Data Source=:memory:"); c.Open();
var cmd = c.CreateCommand(); cmd.CommandText = "create table t(a int, b INTEGER, c nvarchar(50), d blob, e datetime); insert into t values(1,2,'x',null,'2020/01/02 10:11:12')"; cmd.ExecuteNonQuery();
cmd.CommandText = "select a,b,c,d,e, 1, 1.5, 'x', null, x'00', a+1 from t";
using var r = cmd.ExecuteReader();
for (int i=0;i<r.FieldCount;i++) Console.WriteLine(i+" before "+r.GetName(i)+" "+r.GetDataTypeName(i));
r.Read();
for (int i=0;i<r.FieldCount;i++) Console.WriteLine(i+" after "+r.GetName(i)+" "+r.GetDataTypeName(i));
Console.WriteLine(SQLitePCL.raw.sqlite3_libversion().utf8_to_string());
