/*
 * xUnit tests for the MySQL ODBC wrapper against a local server, covering both constructors, the
 * failure path and a full create, insert, list and delete cycle. Results are checked both by
 * return values and by the text the wrapper writes into a TextBox log, and the inserted rows are
 * read back over a separate OdbcConnection.
 */
using System.Collections.Generic;
using System.Data.Odbc;
using System.Globalization;
using System.Windows.Forms;
using ODBC;
using Xunit;

// Against the MariaDB that setup.sh starts: database robotics, user robot, DSN robotics
public class MySQLTests
{
    [Fact]
    public void TestConectionSucceedsWithEitherConstructor()
    {
        TextBox Log = new TextBox();
        // Both objects log into one TextBox, cleared before each check so the message found
        // belongs to the current object.
        foreach (MySQL DB in new[] { new MySQL("localhost", "3306", "robotics", "robot", "robot", Log), new MySQL("robotics", "robot", "robot", Log) })
        {
            Log.Text = "";
            Assert.True(DB.Test_Conection());
            Assert.True(DB.SuccesAfterTest);
            Assert.Contains("Connection successful !", Log.Text);
            DB.Dispose();
        }
    }

    [Fact]
    public void WrongPasswordFailsAndLogsTheDriversMessage()
    {
        TextBox Log = new TextBox();
        MySQL DB = new MySQL("localhost", "3306", "robotics", "robot", "wrong", Log);
        Assert.False(DB.Test_Conection());
        Assert.False(DB.SuccesAfterTest);
        Assert.Contains("Access denied", Log.Text);
        Log.Text = "";
        // With the wrong password every later operation fails as well: Delete_Table returns false
        // and logs the driver's message again.
        Assert.False(DB.Delete_Table("test_cycle"));
        Assert.Contains("Access denied", Log.Text);
    }

    [Fact]
    public void CreateInsertListAndDeleteTable()
    {
        TextBox Log = new TextBox();
        MySQL DB = new MySQL("robotics", "robot", "robot", Log);
        DB.Delete_Table("test_cycle");  // left by a failed run
        Assert.True(DB.Create_Table("test_cycle", "id INT AUTO_INCREMENT PRIMARY KEY, reading DOUBLE, label VARCHAR(20)", "test"));
        Assert.True(DB.Insert_Record("test_cycle", "reading", "1.5"));
        Assert.True(DB.Insert_Record("test_cycle", "reading, label", "-2.25, 2026-12"));  // the label is text, not 2026 minus 12
        Assert.Contains("test_cycle", DB.Get_Tables("robotics"));
        // Get_Tables also writes each table name into the log in this form.
        Assert.Contains(". Table: test_cycle", Log.Text);

        List<string> Rows = new List<string>();
        using (OdbcConnection Con = new OdbcConnection("DSN=robotics;UID=robot;PWD=robot"))
        {
            Con.Open();
            OdbcDataReader Reader = new OdbcCommand("SELECT reading, label FROM test_cycle ORDER BY id", Con).ExecuteReader();
            while (Reader.Read()) Rows.Add(Reader.GetDouble(0).ToString(CultureInfo.InvariantCulture) + " " + Reader[1]);
        }
        // The first row has no label, so Reader[1] is DBNull, whose text is empty, leaving "1.5 "
        // with a trailing space.
        Assert.Equal(new[] { "1.5 ", "-2.25 2026-12" }, Rows);

        // The table is removed so the next run starts without it.
        Assert.True(DB.Delete_Table("test_cycle"));
        Assert.DoesNotContain("test_cycle", DB.Get_Tables("robotics"));
        DB.Close();
        DB.Dispose();
    }
}
