using System;
using System.IO.Ports;
using System.Text;
using System.Diagnostics;
using System.Globalization;
using System.Windows.Forms;
using System.Threading;
using System.Timers;

namespace NMEA
{
  public struct GPSData
  {
    public float Latitude;
    public bool  N_S;
    public float Longitude;
    public bool  E_W;
    public float Altitude;
    public float Speed;
    public float Course;
  }

  public class NMEAGPS
  {
    private GPSData GPSActual;

    //--- SerialPort declaration ---//

    private SerialPort SerPort;

    //--- Which fields we are looking for? ---//

    private char[] delimiterChars = {',', '*', '\r' };

    private int    defCodePage = 1252;

    //--- If valid messages arrive within 5000 ms, then valid is true ---//

    System.Timers.Timer ValidationTimer = new System.Timers.Timer(5000);
    private bool ValidVTG = false;
    private bool ValidGGA = false;
    // Arrived since the timer last restarted: it restarts only once both have, so either one
    // missing for 5000 ms clears ValidData.
    private bool SeenVTG = false;
    private bool SeenGGA = false;

    // Constructor, must get port name and baud rate
    public NMEAGPS(string SP, int BR)
    {
      // With an empty port name or a baud rate below 1 the port is never created: Start and Stop
      // return false, IsOpen is false, Port is "", SetNMEABaudRate sends nothing and SetNMEAMsgRate
      // throws.
      if((SP=="")|(BR<1)) return;

      SerPort = new SerialPort(SP, BR, Parity.None,8, StopBits.One);
      SerPort.Encoding = Encoding.GetEncoding(defCodePage);

      // DataReceived fires on a thread-pool thread, so GPSActual and the valid flags are written
      // off the UI thread.
      SerPort.DataReceived += new SerialDataReceivedEventHandler(ProcessNMEA_Message);

      ValidationTimer.Elapsed += new ElapsedEventHandler(ValidationTimer_Tick);
      ValidationTimer.Start();

      // Mono never raises DataReceived: there a background thread reads the port instead.
      if (Type.GetType("Mono.Runtime") != null) new Thread(PollPort){IsBackground = true}.Start();
    }

    // Reads the open port every 100 ms until Dispose
    private void PollPort()
    {
      while (SerPort != null)
      {
        try{ProcessNMEA_Message(null, null);}catch{};
        Thread.Sleep(100);
      }
    }

    // Destructor
    ~NMEAGPS()
    {
      Dispose();
    }

    public void Dispose ()
    {
      if (SerPort != null)
      {
        try{SerPort.Close();}catch{};
        GC.SuppressFinalize(SerPort);
      }
      SerPort = null;
      ValidationTimer.Dispose();
      GC.SuppressFinalize(this);
    }
    
    // Is data from GPS regularly arriving?
    public bool ValidData {get {return ValidVTG & ValidGGA;}}

    public bool Start( )
    {
         return Start( false);
    }

    public bool Start(bool Silent)
    {
      if(SerPort == null || SerPort.PortName == "") return false;
      try
      {
        if (SerPort.IsOpen)
          SerPort.Close();
        SerPort.Open();
        ValidationTimer.Enabled = true;
        ValidationTimer.Start();
      }
      catch (Exception ee)
      {
        if(!Silent)MessageBox.Show(ee.Message, "Opening Port GPS", MessageBoxButtons.OK,MessageBoxIcon.Warning);
        return false;
      }
      return true;
    } 

    public bool Stop()
    {
         return Stop( false);
    }

    public bool Stop(bool Silent)
    {
      ValidGGA = ValidVTG = false;
      ValidationTimer.Stop();

      try
      {
        if (SerPort.IsOpen)
          SerPort.Close();
      }
      catch (Exception ee)
      {
        if(!Silent)MessageBox.Show(ee.Message,"Closing Port GPS", MessageBoxButtons.OK,MessageBoxIcon.Warning);
        return false;
      }
      return true;
    }

    public bool IsOpen{get {return SerPort != null && SerPort.IsOpen;}}

    /// <summary>
    /// The port name can only change while the port is closed; otherwise the new value is ignored.
    /// </summary>
    public string Port{get {return SerPort == null ? "" : SerPort.PortName;} set{if(SerPort != null && !SerPort.IsOpen) SerPort.PortName = value;}}

    public GPSData GetGPSActual{get {return GPSActual;}}

    //--- change the sending rate of NMEA messages ---//   

    public void SetNMEAMsgRate(byte GGA, byte GLL, byte GSA, byte GSV, byte RMC, byte VTG)
    {
      // Each PSRF103 sentence sets the output rate for one message type; the second field selects
      // GGA=0 to VTG=5.
      string NMEA_Msg = "$PSRF103,0,0,"+GGA.ToString()+",1*" ;
      SerPort.WriteLine(NMEA_Msg + CalcCS(NMEA_Msg) + "\r");
      NMEA_Msg = "$PSRF103,1,0,"+GLL.ToString()+",1*" ;
      SerPort.WriteLine(NMEA_Msg + CalcCS(NMEA_Msg) + "\r");
      NMEA_Msg = "$PSRF103,2,0,"+GSA.ToString()+",1*" ;
      SerPort.WriteLine(NMEA_Msg + CalcCS(NMEA_Msg) + "\r");
      NMEA_Msg = "$PSRF103,3,0,"+GSV.ToString()+",1*" ;
      SerPort.WriteLine(NMEA_Msg + CalcCS(NMEA_Msg) + "\r");
      NMEA_Msg = "$PSRF103,4,0,"+RMC.ToString()+",1*" ;
      SerPort.WriteLine(NMEA_Msg + CalcCS(NMEA_Msg) + "\r");
      NMEA_Msg = "$PSRF103,5,0,"+VTG.ToString()+",1*" ;
      SerPort.WriteLine(NMEA_Msg + CalcCS(NMEA_Msg) + "\r"); 
    }

    public void SetNMEABaudRate(int BR)
    {
      if(!IsOpen) return;
      try
      {
        // PSRF100 switches the receiver's baud rate; only the receiver changes, the local SerPort
        // keeps its own rate.
        string NMEA_Msg = "$PSRF100,1,"+BR.ToString()+",8,1,0*" ;
        SerPort.WriteLine(NMEA_Msg + CalcCS(NMEA_Msg) + "\r");
      }
      catch
      {
      }
      finally
      {
      }
    }

    private void ProcessNMEA_Message(object sender, SerialDataReceivedEventArgs ev)
    {
      if(!SerPort.IsOpen) return;
      try
      {
        while (SerPort.BytesToRead > 0)  
        {
          while (SerPort.ReadByte() != '$') Thread.Sleep(2);
 
          // ReadLine stops at the port's NewLine (default "\n"), so the trailing '\r' stays in the
          // text and is split off by delimiterChars; fields[0] is the sentence name without '$'.
          string[] fields = SerPort.ReadLine().Split(delimiterChars);
    
          // Only GGA and VTG sentences are used; any other sentence is read and dropped.
          switch(fields[0])
          {
            case "GPGGA":   // altitude
            ProcessGPGGA(fields);
            break;

            case "GPVTG":    // speed, course
            ProcessGPVTG(fields);
            break; 
          }
        }
      }
      catch(Exception ee)
      {
        Trace.WriteLine("Chaos in ProcessGPGGA! " + ee.ToString());
        // Any read or parse failure in the loop marks both sentence types invalid at once.
        ValidGGA=ValidVTG=false;        // message not valid -> antenna/receiver has problem
        Reset_ValidationTimer();
      }
    }

    private void ProcessGPGGA(string[] fields)
    {
      try
      {
        // Latitude and longitude are stored unsigned; hemisphere is kept separately in N_S and
        // E_W.
        GPSActual.Latitude  = ConvertToDeg((float)Convert.ToDouble(fields[2], CultureInfo.InvariantCulture)/100F);
        GPSActual.N_S       = fields[3]=="N";

        GPSActual.Longitude = ConvertToDeg((float)Convert.ToDouble(fields[4], CultureInfo.InvariantCulture)/100F);
        GPSActual.E_W       = fields[5]=="E";

        GPSActual.Altitude  = (float)Convert.ToDouble(fields[9], CultureInfo.InvariantCulture);
        // ValidData needs both GGA and VTG to have arrived since the last timer tick or Stop.
        ValidGGA = SeenGGA = true;      // message valid
        if (SeenVTG) { SeenGGA = SeenVTG = false; Reset_ValidationTimer(); }
      }
      catch(Exception ee)
      {
        Trace.WriteLine("Chaos in Process GPGGA! " + ee.ToString()); 
      }
    }

    private float ConvertToDeg(float FL)
    {
      // Input is ddmm.mmmm already divided by 100, so the fraction holds minutes/100; dividing by
      // 0.6 turns it into degrees. Example: 4807.038 -> 48.07038 -> 48 + 0.07038/0.6 = 48.1173.
      float f1 = FL % 1.0F;             // decimal part
      int   k1;                         // full degrees
      k1 = (int)FL;
      return((float)(f1/0.6 + k1));
    }

    private void ProcessGPVTG(string[] fields)
    {
      try
      {
        GPSActual.Course   = (float)Convert.ToDouble(fields[1], CultureInfo.InvariantCulture);          // course over ground
        // Field 7 of VTG is ground speed in km/h; field 1 is true course in degrees.
        GPSActual.Speed    = (float)Convert.ToDouble(fields[7], CultureInfo.InvariantCulture);          // Km/hr
        ValidVTG = SeenVTG = true;      // message valid
        if (SeenGGA) { SeenGGA = SeenVTG = false; Reset_ValidationTimer(); }
      }
      catch(Exception ee)
      {
        Trace.WriteLine("Chaos in ProcessGPVTG! " + ee.ToString());
      }
    }

    private string CalcCS(string inStr)
    {
      // Strings shorter than two characters get the fixed text "X0" instead of a checksum.
      if (inStr.Length < 2) return "X0";                // can't calculate
      // Checksum is the XOR of every character between '$' and '*', written as two hex digits; the
      // '$' and '*' themselves are excluded.
      int CS = inStr[inStr.IndexOf('$') + 1];   
      for (int i  = inStr.IndexOf('$') + 2;i < inStr.IndexOf('*');  i++ )
        CS ^= Convert.ToByte(inStr[i]);
      return CS.ToString("X2");
    }

    // If this timer ticks, somethig is wrong with message format
    private void ValidationTimer_Tick(Object source, ElapsedEventArgs e)
    {
      // Fires when GGA or VTG has not arrived for 5000 ms, since each pair of valid sentences restarts
      // the timer.
      ValidGGA=ValidVTG=false;
    }

    private void Reset_ValidationTimer()
    {
      ValidationTimer.Stop();
      ValidationTimer.Start();
    }
  }
}
