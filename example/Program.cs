using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using NMEA;
using ODBC;

namespace Example
{
    // One command per part: gps (001_NMEA), db and dsn (003_ODBC)
    class Program
    {
        static int Main(string[] args)
        {
            if ((args.Length == 3 || args.Length == 4) && args[0] == "gps") return Gps(args);
            if (args.Length >= 6 && args[0] == "db") return Db(args);
            if (args.Length == 4 && args[0] == "dsn") return Dsn(args);
            Console.WriteLine("Usage: Example.exe gps PORT BAUD [NEWBAUD]");
            Console.WriteLine("       Example.exe db SERVER PORT DATABASE USER PASSWORD READING...");
            Console.WriteLine("       Example.exe dsn DSN USER PASSWORD");
            return 2;
        }

        // Reads the receiver for 5 s, GGA and VTG once a second
        static int Gps(string[] args)
        {
            NMEAGPS GPS = new NMEAGPS(args[1], int.Parse(args[2]));
            if (!GPS.Start(true))
            {
                Console.WriteLine("Could not open port " + args[1]);
                return 1;
            }
            GPS.SetNMEAMsgRate(1, 0, 0, 0, 0, 1);
            for (int i = 0; i < 5; i++)
            {
                Thread.Sleep(1000);
                GPSData D = GPS.GetGPSActual;
                Console.WriteLine("Lat {0} {1}  Lon {2} {3}  Alt {4} m  Speed {5} km/h  Course {6}  ValidData {7}",
                    D.Latitude, D.N_S ? "N" : "S", D.Longitude, D.E_W ? "E" : "W", D.Altitude, D.Speed, D.Course, GPS.ValidData);
            }
            if (args.Length == 4) GPS.SetNMEABaudRate(int.Parse(args[3]));
            GPS.Stop(true);
            Console.WriteLine("Stopped, ValidData " + GPS.ValidData);
            GPS.Dispose();
            return 0;
        }

        // Creates robot_log, inserts one record per reading and lists the tables
        static int Db(string[] args)
        {
            TextBox txtLog = new TextBox();
            txtLog.Multiline = true;
            MySQL DB = new MySQL(args[1], args[2], args[3], args[4], args[5], txtLog);
            bool OK = DB.Test_Conection();
            Console.WriteLine("Test_Conection: " + OK);
            if (OK)
            {
                Console.WriteLine("Create_Table: " + DB.Create_Table("robot_log", "id INT AUTO_INCREMENT PRIMARY KEY, reading DOUBLE", "Robot readings"));
                for (int i = 6; i < args.Length; i++)
                {
                    double Reading;
                    if (!double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out Reading) || double.IsNaN(Reading) || double.IsInfinity(Reading))
                        Console.WriteLine("Not a number, not sent: " + args[i]);
                    else
                        Console.WriteLine("Insert_Record " + args[i] + ": " + DB.Insert_Record("robot_log", "reading", Reading.ToString("R", CultureInfo.InvariantCulture)));
                }
                Console.WriteLine("Get_Tables: " + string.Join(", ", DB.Get_Tables(args[3])));
            }
            DB.Dispose();
            Console.WriteLine("Log:" + txtLog.Text);
            return OK ? 0 : 1;
        }

        // Lists the tables, deletes robot_log and lists them again
        static int Dsn(string[] args)
        {
            TextBox txtLog = new TextBox();
            txtLog.Multiline = true;
            MySQL DB = new MySQL(args[1], args[2], args[3], txtLog);
            bool OK = DB.Test_Conection();
            Console.WriteLine("Test_Conection: " + OK);
            if (OK)
            {
                Console.WriteLine("Get_Tables: " + string.Join(", ", DB.Get_Tables(args[1])));
                Console.WriteLine("Delete_Table: " + DB.Delete_Table("robot_log"));
                Console.WriteLine("Get_Tables: " + string.Join(", ", DB.Get_Tables(args[1])));
            }
            DB.Dispose();
            Console.WriteLine("Log:" + txtLog.Text);
            return OK ? 0 : 1;
        }
    }
}
