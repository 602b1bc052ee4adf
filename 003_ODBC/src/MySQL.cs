/*
 * Wraps an ODBC connection to a MySQL server, built from either a driver connection string or a
 * DSN, and runs table listing, drop, create and insert statements against it. Each public
 * operation calls Connect first, which creates one shared connection on first use and reopens it
 * when needed. The command and reader fields are also shared and replaced by each statement.
 * Progress and ODBC errors go to an optional text box, failed statements go to trace output, and
 * the user sees a message box. Test_Conection opens and closes a connection and records the
 * outcome for SuccesAfterTest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Odbc;
using System.Windows.Forms;
using System.Diagnostics;

namespace ODBC
{
    public class MySQL
    {
        /// <summary>
        /// The single connection shared by every operation; it is created by Connect or
        /// Test_Conection and stays open between calls until Close.
        /// </summary>
        private OdbcConnection OdbcCon ;
        /// <summary>
        /// These fields hold only the latest statement's objects, overwritten on each
        /// ExecuteCommand or Get_Tables call, so Close releases just the last ones.
        /// </summary>
        private OdbcCommand OdbcCom;
        private OdbcDataReader OdbcDR;
        private string ConStr;
        /// <summary>
        /// Set only by Test_Conection; it stays false until a test open succeeds, and a failed test
        /// resets it.
        /// </summary>
        private bool ConectedOK = false;
        /// <summary>
        /// Every write to this box is guarded by a null check, so passing null turns logging off.
        /// </summary>
        private TextBox txtLog = null;

        // Constructor without DSN
        public MySQL(string Server, string Port, string DB, string User, string Pass, TextBox txt)
        {
            // Example: server "localhost", port "3306" and DB "shop" give
            // SERVER=localhost;PORT=3306;DATABASE=shop; after the driver key.
            ConStr = "DRIVER={MySQL ODBC 5.1 Driver};" +
                "SERVER=" + Server + ";" +
                "PORT=" + Port + ";" +
                "DATABASE=" + DB + ";" +
                "UID=" + User + ";" +
                "PWD=" + Pass + ";" +
                "OPTION=3";
            txtLog = txt;
        }

        
        // Constructor with DSN
        public MySQL(string DSN, string User, string Pass, TextBox txt)
        {
            ConStr = "dsn=" + DSN + ";" +
                "UID=" + User + ";" +
                "PWD=" + Pass + ";";
                txtLog = txt;
        }


	    ~MySQL()
	    {
	        this.Dispose();
	    }


        // Finalize Connection
        public void Dispose()
        {
            // Close runs first so the command, reader and connection are released before
            // finalization is suppressed.
            Close();
            if (OdbcCon != null) GC.SuppressFinalize(OdbcCon);
            if (OdbcCom != null) GC.SuppressFinalize(OdbcCom);
            if (OdbcDR != null) GC.SuppressFinalize(OdbcDR);
            GC.SuppressFinalize(this);
         }


        /// <summary>
        /// Reflects only the last Test_Conection result; Connect does not update it.
        /// </summary>
        public bool SuccesAfterTest { get { return ConectedOK; } }


		// Test Database Conection
		public bool Test_Conection()
		{
			// The new object replaces the shared connection; it is left closed after the test, and
			// Connect later reopens this same object.
			if (OdbcCon != null) OdbcCon.Dispose();
			OdbcCon = new OdbcConnection(this.ConStr);
			try
			{
                if (txtLog != null) txtLog.AppendText("\r\n" + "Openning connection OBDC...");
                if(OdbcCon.State == System.Data.ConnectionState.Closed)
                {
                    OdbcCon.Open();
                    if (txtLog != null) txtLog.AppendText("Connection successful !");
                    ConectedOK = true;
                }
                // Closing right away means the test leaves no open connection behind.
                OdbcCon.Close();
				return true;
			}
			catch (OdbcException ex)
			{
                if(txtLog != null)txtLog.AppendText("\r\n"+ex.Message);
                ConectedOK = false;
				return false;
			}
		}



        // Get Database Tables
        public string[] Get_Tables(string DB)
        {
            // This is returned unchanged when Connect fails: a one-element array holding null, not
            // an empty array.
            string[] DBTables = new string[1];
            if (!Connect()) return DBTables;
            if (OdbcCon.State == System.Data.ConnectionState.Open)
            {
                // SHOW TABLES lists the tables of the database named in the connection string; the
                // DB argument only appears in the log text.
                OdbcCom = new OdbcCommand("SHOW TABLES", OdbcCon);
                OdbcDR = OdbcCom.ExecuteReader();
                if (txtLog != null) txtLog.AppendText("\r\nTables inside " + DB + ":");
                int n = 0;
                List<string> tables = new List<string>();
                while (OdbcDR.Read())
                {
                    // Column 0 holds the table name, and n gives the 1-based log numbering, so the
                    // third row logs "3. Table: name".
                    tables.Add(OdbcDR[0].ToString());
                    if (txtLog != null) txtLog.AppendText("\r\n" + (n+1)+ ". Table: "+tables[n]);
                    n++;
                }
                DBTables = tables.ToArray();
            }
            OdbcDR.Close();
            return DBTables;
        }


        // Delete Table
        public bool Delete_Table(string tab)
        {
            if (!Connect()) return false; 
            // IF EXISTS means dropping a table that is not there still succeeds.
            if (ExecuteCommand(@"DROP TABLE IF EXISTS `" + EscapeIdentifier(tab) + "`")) return true;
            MessageBox.Show(
                "Could Not Delete Table in the Database.",
                "Database connection error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
                );
            return false;
        }    


		// Create Table
		public bool Create_Table(string tab, string Struct, string Coment)
		{
            if (!Connect()) return false;
            // Struct is placed between the parentheses as given and must be a valid column
            // definition list; only the comment text is escaped.
            if (ExecuteCommand(@"CREATE TABLE IF NOT EXISTS `" + EscapeIdentifier(tab) + "` ("+ Struct + ") ENGINE = MYISAM COMMENT = '"+EscapeLiteral(Coment)+"'")) return true;
            MessageBox.Show(
                "Could Not Create Table in the Database.",
                "Database connection error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
                );
			return false;
		}


		// Insert Record: Fields and Data are comma separated lists of column names and plain values
		public bool Insert_Record(string tab, string Fields, string Data)
		{
            if (!Connect()) return false;
            // Example: Fields " id, name" becomes `id`, `name`.
            string Columns = string.Join(", ", Fields.Split(',').Select(F => "`" + EscapeIdentifier(F.Trim()) + "`"));
            // Data "5, Bob" becomes the strings "5" and "Bob", bound to two ? markers. The number
            // of values must match the number of fields, or the server rejects the statement and
            // false is returned.
            string[] Values = Data.Split(',').Select(V => V.Trim()).ToArray();
            if (ExecuteCommand("INSERT INTO `" + EscapeIdentifier(tab) + "` (" + Columns + ") VALUES (" + string.Join(", ", Values.Select(V => "?")) + ")", Values)) return true;
            MessageBox.Show(
                "Could not insert record into the table.",
                "Database connection error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error
                );
			return false;
		}


        // Connect to DB
        public bool Connect()
        {
            try
            {
                // Created once and reused; later calls only reopen it if it is not open.
                if (OdbcCon == null) OdbcCon = new OdbcConnection(this.ConStr);
                if (OdbcCon.State != System.Data.ConnectionState.Open) OdbcCon.Open();
            }
            catch (OdbcException ex)
            {
                if (txtLog != null) txtLog.AppendText("\r\n" + ex.Message);
                return false;
            }
            return true;
        }
        

        // Close connection
        public void Close()
        {
            // Each release has its own empty catch so one failure does not stop the rest; the
            // fields keep their references.
            if (OdbcCom != null) { try { OdbcCom.Dispose(); } catch { } }
            if (OdbcDR != null) { try { OdbcDR.Close(); } catch { } }
            if (OdbcCon != null) { try { OdbcCon.Close(); } catch { } }            
        }

        // Execute sql command with out records returned, Values bound in order to its ? parameters
        private bool ExecuteCommand(string Com, params string[] Values)
        {
            try
            {
                OdbcCom = new OdbcCommand(Com, OdbcCon);
                // ODBC parameters are positional, so the empty name works and Values must be in
                // the same order as the ? markers.
                foreach (string Value in Values) OdbcCom.Parameters.AddWithValue("", Value);
                OdbcCom.ExecuteNonQuery();
                return true;
            }
            catch (OdbcException ex)
            {
                // The error goes only to trace output; callers just see false and show their own
                // message box.
                System.Diagnostics.Trace.WriteLine("ExecuteCommand Error! " + ex.ToString());
                return false;
            }
        }

        // Escape a quoted identifier
        private static string EscapeIdentifier(string name)
        {
            if (name == null) return name;
            // Doubling backticks keeps the name inside one quoted identifier: "a`b" becomes
            // "a``b".
            return name.Replace("`", "``");
        }

        // Escape a quoted string literal
        private static string EscapeLiteral(string text)
        {
            if (text == null) return text;
            // "it's" becomes "it''s" and one backslash becomes two, since MySQL treats backslash
            // as an escape inside string literals by default.
            return text.Replace("\\", "\\\\").Replace("'", "''");
        }
    }
}
