/*
 * Console driver that exercises each library part from the command line. Main picks a command by
 * its first argument and the argument count, and each command builds one device or database
 * object, drives it through a fixed sequence, prints what it reads and disposes it. Gps and Can
 * poll their objects after fixed sleeps while the libraries read in the background, so the timings
 * decide how much data arrives. Db and Dsn send the library's log into a TextBox that is never
 * displayed and print its text after disposal. Exit code 0 is success, 1 a failed open or
 * connection, 2 a usage error.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using CAN;
using NMEA;
using ODBC;

namespace Example
{
    // One command per part: gps (001_NMEA), can (002_CAN), db and dsn (003_ODBC)
    class Program
    {
        static int Main(string[] args)
        {
            // gps takes PORT and BAUD plus an optional NEWBAUD, so only three or four arguments
            // reach Gps; any other count falls through to the usage text.
            if ((args.Length == 3 || args.Length == 4) && args[0] == "gps") return Gps(args);
            if (args.Length >= 1 && args[0] == "can") return Can(args);
            // db needs at least one READING after the five connection arguments, so fewer than six
            // arguments show the usage text.
            if (args.Length >= 6 && args[0] == "db") return Db(args);
            if (args.Length == 4 && args[0] == "dsn") return Dsn(args);
            // Reached whenever no command matched, including a known command given the wrong
            // number of arguments.
            Console.WriteLine("Usage: Example.exe gps PORT BAUD [NEWBAUD]");
            Console.WriteLine("       Example.exe can [KBPS [ID...]]");
            Console.WriteLine("       Example.exe db SERVER PORT DATABASE USER PASSWORD READING...");
            Console.WriteLine("       Example.exe dsn DSN USER PASSWORD");
            return 2;
        }

        // Reads the receiver for 5 s, GGA and VTG once a second
        static int Gps(string[] args)
        {
            // int.Parse throws on a non-numeric baud rate before any port is opened.
            NMEAGPS GPS = new NMEAGPS(args[1], int.Parse(args[2]));
            if (!GPS.Start(true))
            {
                Console.WriteLine("Could not open port " + args[1]);
                return 1;
            }
            // Per the tests, the first and sixth rates control GGA and VTG, so this asks for both
            // once a second and leaves the other four off; both must keep arriving for ValidData
            // to be true.
            GPS.SetNMEAMsgRate(1, 0, 0, 0, 0, 1);
            for (int i = 0; i < 5; i++)
            {
                Thread.Sleep(1000);
                GPSData D = GPS.GetGPSActual;
                Console.WriteLine("Lat {0} {1}  Lon {2} {3}  Alt {4} m  Speed {5} km/h  Course {6}  ValidData {7}",
                    D.Latitude, D.N_S ? "N" : "S", D.Longitude, D.E_W ? "E" : "W", D.Altitude, D.Speed, D.Course, GPS.ValidData);
            }
            // The new baud rate is sent after the readings while the port is still open; the tests
            // show nothing is sent once it is closed.
            if (args.Length == 4) GPS.SetNMEABaudRate(int.Parse(args[3]));
            GPS.Stop(true);
            Console.WriteLine("Stopped, ValidData " + GPS.ValidData);
            GPS.Dispose();
            return 0;
        }

        // Finds the adapter, sets it up and logs the bus for 3 s
        static int Can(string[] args)
        {
            CANview CAN = new CANview();
            CAN.DeviceConnectionChange += (Connected, Port) => Console.WriteLine("DeviceConnectionChange: " + Connected + " " + Port);
            // Waits up to 100 x 100 ms = 10 s for the background port scan to find the adapter,
            // leaving early once Connected turns true.
            for (int i = 0; i < 100 && !CAN.Connected; i++) Thread.Sleep(100);
            if (!CAN.Connected)
            {
                Console.WriteLine("No adapter found");
                CAN.Dispose();
                return 1;
            }
            Console.WriteLine("COMPort: " + CAN.COMPort);
            DeviceVersionID V = CAN.Version_ID;
            Console.WriteLine("HW {0}  SW {1}  BootLoader {2}  Name {3}  Nr {4}", V.HW, V.SW, V.BootLoader, V.ID.Name, BitConverter.ToString(V.ID.Nr));
            if (args.Length > 1)
            {
                BaudRateCAN BR = new BaudRateCAN();
                // Array.IndexOf returns -1 for a rate not in the table, and the unchecked cast
                // turns that into 255, which the length check on the next line rejects; "800", for
                // example, gives index 6.
                BR.CIA = (byte)Array.IndexOf(CANview.BR_CAN_CAR, args[1]);
                if (BR.CIA < CANview.BR_CAN_CAR.Length) CAN.CANbaudRate = BR;
                else Console.WriteLine("Not a CAN bit rate: " + args[1] + " kbps");
            }
            // The rate is read back from the adapter, so the printed value is what it holds
            // whether or not it was just changed.
            BaudRateCAN B = CAN.CANbaudRate;
            Console.WriteLine("CANbaudRate: {0} kbps  BTR {1:X2} {2:X2} {3:X2}", CANview.BR_CAN_CAR[B.CIA], B.BTR0, B.BTR1, B.BTR2);
            CAN.TimeStampCAN = new Timestamp((byte)TimestampOffAbsRel.Absolut, false);
            Console.WriteLine("TimeStampCAN: " + (TimestampOffAbsRel)CAN.TimeStampCAN.OffAbsRel + "  Feedback " + CAN.TimeStampCAN.Feedback);
            for (int i = 2; i < args.Length; i++)
            {
                CANFilter F = new CANFilter();
                // Filter IDs are parsed as hex; an ID up to 0x7FF fits in 11 bits and is marked
                // standard, so "7FF" is standard and "1ABCDEF0" is a 29-bit extended ID.
                F.ID = Convert.ToInt32(args[i], 16);
                F.Standard = F.ID <= 0x7FF;
                CAN.AddFilter(F);
            }
            // Serial output is switched on before the logging thread starts, so frames flow while
            // Logging runs.
            CAN.SerialOutput = true;
            Thread Logger = new Thread(CAN.Logging);
            Logger.Start();
            Thread.Sleep(3000);
            // StopListening ends the Logging loop and Join waits for it, so the message list is no
            // longer being filled when it is drained below.
            CAN.StopListening();
            Logger.Join();
            // No frames between the replies that follow
            CAN.SerialOutput = false;
            // Each frame is read with GetFirstMsg and only then dropped with RemoveFirstMsg, until
            // the list is empty.
            while (CAN.CountMsgList > 0)
            {
                CANMessage M = CAN.GetFirstMsg();
                CAN.RemoveFirstMsg();
                Console.WriteLine("ID {0:X} {1}-bit  Data {2}  TimeStamp {3}", M.ID, M.Standard ? 11 : 29, BitConverter.ToString(M.Data, 0, M.Lenght), M.TimeStamp);
            }
            Console.WriteLine("TotalMessages: " + CAN.TotalMessages);
            Console.WriteLine("GetErrorStatus: " + BitConverter.ToString(CAN.GetErrorStatus()));
            Console.WriteLine("ClearErrorStatus: " + BitConverter.ToString(CAN.ClearErrorStatus()));
            CAN.ResetDevice();
            CAN.Dispose();
            return 0;
        }

        // Creates robot_log, inserts one record per reading and lists the tables
        static int Db(string[] args)
        {
            // The library writes its log into this TextBox, whose text is printed at the end.
            TextBox txtLog = new TextBox();
            txtLog.Multiline = true;
            MySQL DB = new MySQL(args[1], args[2], args[3], args[4], args[5], txtLog);
            bool OK = DB.Test_Conection();
            Console.WriteLine("Test_Conection: " + OK);
            if (OK)
            {
                Console.WriteLine("Create_Table: " + DB.Create_Table("robot_log", "id INT AUTO_INCREMENT PRIMARY KEY, reading DOUBLE", "Robot readings"));
                // Arguments from the sixth on are readings, each inserted as its own row; a valid
                // value is sent in round-trip "R" format so the stored double equals the parsed
                // one.
                for (int i = 6; i < args.Length; i++)
                {
                    double Reading;
                    // Parsing uses the invariant culture and NumberStyles.Float, which allows no
                    // thousands separator, so "1,5" is refused rather than read as 15; NaN and
                    // infinities parse but are refused too.
                    if (!double.TryParse(args[i], NumberStyles.Float, CultureInfo.InvariantCulture, out Reading) || double.IsNaN(Reading) || double.IsInfinity(Reading))
                        Console.WriteLine("Not a number, not sent: " + args[i]);
                    else
                        Console.WriteLine("Insert_Record " + args[i] + ": " + DB.Insert_Record("robot_log", "reading", Reading.ToString("R", CultureInfo.InvariantCulture)));
                }
                Console.WriteLine("Get_Tables: " + string.Join(", ", DB.Get_Tables(args[3])));
            }
            DB.Dispose();
            Console.WriteLine("Log:" + txtLog.Text);
            // The exit code reflects only the connection test, not whether the individual inserts
            // succeeded.
            return OK ? 0 : 1;
        }

        // Lists the tables, deletes robot_log and lists them again
        static int Dsn(string[] args)
        {
            TextBox txtLog = new TextBox();
            txtLog.Multiline = true;
            // This constructor takes a DSN name instead of server, port and database; the same
            // name is passed to Get_Tables below.
            MySQL DB = new MySQL(args[1], args[2], args[3], txtLog);
            bool OK = DB.Test_Conection();
            Console.WriteLine("Test_Conection: " + OK);
            if (OK)
            {
                // Listing the tables before and after Delete_Table shows whether robot_log was
                // removed.
                Console.WriteLine("Get_Tables: " + string.Join(", ", DB.Get_Tables(args[1])));
                Console.WriteLine("Delete_Table: " + DB.Delete_Table("robot_log"));
                Console.WriteLine("Get_Tables: " + string.Join(", ", DB.Get_Tables(args[1])));
            }
            DB.Dispose();
            // The log is printed after Dispose, so it holds everything written up to disposal.
            Console.WriteLine("Log:" + txtLog.Text);
            return OK ? 0 : 1;
        }
    }
}
