/*
 * Drives a CAN adapter over a serial port using a small framed protocol. Each command is
 * START_BYTE, a length, a command code and an optional parameter, followed by an XOR checksum and
 * a carriage return; SendCommand sends it, and GetAnsver and ValidAnswer read and check the reply.
 * A timer scans the available ports and sends each a device-ID request until one answers with the
 * expected name. Property getters query the adapter once and cache the result behind *_Init flags,
 * which ResetDevice clears. Logging runs a blocking read loop that decodes frames, keeps those
 * that pass the ID filter, and appends them to the shared list in DATA under a reader-writer lock,
 * where GetFirstMsg and RemoveFirstMsg consume them.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;
using System.Linq;
using System.Timers;
using System.Threading;

namespace CAN
{
    // Ansver Structure
    public struct AnsverCAN
    {
        /// <summary>
        /// Lenght is the reply's length byte, which counts the command byte plus the data bytes, so
        /// GetAnsver sizes Data as Lenght - 1.
        /// </summary>
        public byte Lenght;
        public byte Command;
        public byte[] Data;
        /// <summary>
        /// CS holds the first byte after the data, which ValidAnswer compares with the XOR of the
        /// frame.
        /// </summary>
        public byte CS;
    };

    // Bit timing values
    //
    //SJW = 1 
    //BRP        TQ      CLK       CIA   BTR0  BTR1  BTR2  BPS  NT  SP%(CAN2.0A/B)
    //600        1.6 uS  10 MHz    1     9D    7F    CE    10   18       68.8 
    //1200       0.8 uS  20 MHz    1     0D    7F    CE    20   18       68.8
    //3000       0.3 uS  50 MHz    2     04    7F    CE    50   18       68.8
    //7600       0.13 uS 125 MHz   3     04    7F    BE    125  20       75.0
    //15000      0.06 uS 250 MHz   1     04    7F    CE    250  18       68.8
    //30000      0.03 uS 500 MHz   0     04    7F    CE    500  18       68.8
    //38400      0.026uS 800 MHz   0     03    7F    CE    800  18       68.8
    //60000      0.016uS 1000 MHz  0     02    7F    CE    1000 18       68.8

    public struct BaudRateCAN
    {
            /// <summary>
            /// Only CIA is sent when setting the rate; BTR0 to BTR2 are filled from the adapter's
            /// reply.
            /// </summary>
            public byte CIA;
            public byte BTR0;
            public byte BTR1;
            public byte BTR2;
    }

    /// <summary>
    /// Nr holds two bytes, and GetID sets it to a copy of WrongID when the ID request fails.
    /// </summary>
    public struct DeviceID
    {
        public string Name;
        public byte[] Nr;
    }

    public struct DeviceVersionID
    {
        public string HW;
        public string SW;
        public string BootLoader;
        public DeviceID ID;
    }

    /// <summary>
    /// These values match Timestamp.OffAbsRel after the TimeStampCAN getter maps a device value of
    /// 3 to 2.
    /// </summary>
    public enum TimestampOffAbsRel
    {
        Off = 0x00,
        Absolut = 0x01,
        Relativ = 0x02
    }

    public struct Timestamp
    {
        public byte OffAbsRel;
        public bool Feedback;
        public Timestamp(byte OAR, bool F)
        {
            OffAbsRel = OAR;
            Feedback = F;
        }
    }

    public class CANview
    {
        public delegate void DeviceChangedHandler(bool Connected, string Port);
        public event DeviceChangedHandler DeviceConnectionChange;
        const string DeviceSuported = "CANview - USB";

        /// <summary>
        /// Every frame starts with this byte in both directions, and ValidAnswer includes it when
        /// recomputing a reply's checksum.
        /// </summary>
        const byte START_BYTE = 0x43;
        const byte ANS_PREFIX = 0x03;
        const byte ANS_SUFIX = 0x02;

        /// <summary>
        /// These eight strings are the same numbers as the BPS column of the table above.
        /// </summary>
        public static string[] BR_CAN_CAR = { "10", "20", "50", "125", "250", "500", "800", "1000" };

        private string ExceptionTxt = "CATCH : {0} : {1}";

        /// <summary>
        /// Guards swaps and edits of DATA.CANMsgList between the Logging thread and callers that
        /// read or remove messages.
        /// </summary>
        ReaderWriterLockSlim rw = new ReaderWriterLockSlim();
                                
        /// <summary>
        /// Reported as the device number when no valid ID reply arrives; GetID clones it so writes
        /// to the result never change it.
        /// </summary>
        private byte[] WrongID = { 0xFF, 0xFF };

        // Control messages
        byte[] COMM_RESET_DEVICE = { START_BYTE, 0x01, 0xC0 };
        /// <summary>
        /// The second byte counts the command code plus its parameter bytes, so set commands carry
        /// 0x02 and their callers append the one parameter byte.
        /// </summary>
        byte[] COMM_SET_BR_CAN = { START_BYTE, 0x02, 0x57 };
        byte[] COMM_GET_BR_CAN = { START_BYTE, 0x01, 0x56 };
        byte[] COMM_GET_ERROR = { START_BYTE, 0x01, 0x42 };
        byte[] COMM_GET_DEVICE_VERSION = { START_BYTE, 0x01, 0x41 };
        byte[] COMM_GET_DEVICE_ID = { START_BYTE, 0x01, 0x40 };
        byte[] COMM_CLEAR_ERROR = { START_BYTE, 0x01, 0x58 };
        byte[] COMM_SET_TIMESTAMP = { START_BYTE, 0x02, 0xA1 };
        byte[] COMM_GET_TIMESTAMP = { START_BYTE, 0x01, 0xA1 };
        byte[] COMM_SET_SERIAL_OUTPUT = { START_BYTE, 0x02, 0x61 };
        byte[] COMM_GET_SERIAL_OUTPUT = { START_BYTE, 0x01, 0x61 };

        public uint TotalMessages;

        SerialPort SerPort = new SerialPort();
        /// <summary>
        /// Polls every 500 ms for the adapter; DetectDevice stops it while probing ports and leaves
        /// it stopped once the adapter answers. Dispose ends it, and a scan still running then.
        /// </summary>
        System.Timers.Timer TimerDetectorDevice = new System.Timers.Timer(500);

        /// <summary>
        /// Each flag marks its cached value as read from the device; when a flag is false, the next
        /// getter call queries the adapter again.
        /// </summary>
        bool SerialOutputMessage_Init = false;
        bool ListeningFlag = false;
        bool TimeStamp_Init = false; //OffAbsRel, Feedback
        bool CANBaud_Init = false; //CIA, BTR0, BTR1, BTR2
        bool DevVersion_Init = false; //HW, SW, BootLoader, ID

            /// <summary>
            /// These are the cached device values, valid only while the matching *_Init flag is
            /// set.
            /// </summary>
            bool DevConnected = false;
            bool SerialOutputMessage;
            Timestamp TimeStamp;
            BaudRateCAN CANBaud;
            DeviceVersionID DevVersion;

        public int CountMsgList
        {
            // Count is read without taking rw.
            get { return DATA.CANMsgList.Count; }
        }

        public bool Listening
        {
            get { return ListeningFlag; }
        }

        public string COMPort
        {
            get { return SerPort.PortName; }
        }

        public bool Connected
        {
            get { return DevConnected; }
        }

        public bool SerialOutput
        {
            get
            {
                if (!SerialOutputMessage_Init)
                {
                    // If the reply is invalid, the flag stays false and the previous cached value
                    // is returned, so the next read asks the device again.
                    SendCommand(COMM_GET_SERIAL_OUTPUT);
                    AnsverCAN Ansver = GetAnsver();
                    if (ValidAnswer(Ansver, COMM_GET_SERIAL_OUTPUT))
                    {
                        SerialOutputMessage = (Ansver.Data[0x00] == 0x01);
                        SerialOutputMessage_Init = true;
                    }
                 }
                return SerialOutputMessage;
            }
            set
            {
                // Builds the set frame one byte longer than the template; the parameter byte
                // defaults to 0 (off) and becomes 1 for true.
                byte[] COMM_SERIAL_OUTPUT = new byte[COMM_SET_SERIAL_OUTPUT.Length + 0x01];
                COMM_SET_SERIAL_OUTPUT.CopyTo(COMM_SERIAL_OUTPUT, 0x00);
                if (value) COMM_SERIAL_OUTPUT[COMM_SERIAL_OUTPUT.Length - 0x01] = 0x01;
                SendCommand(COMM_SERIAL_OUTPUT);
                AnsverCAN Ansver = GetAnsver();
                if (ValidAnswer(Ansver, COMM_SERIAL_OUTPUT))
                {
                    SerialOutputMessage = (Ansver.Data[0x00] == 0x01);
                    SerialOutputMessage_Init = true;
                }
            }
        }

        public Timestamp TimeStampCAN
        {
            get
            {
                if (!TimeStamp_Init)
                {
                    SerPort.DiscardInBuffer();
                    SendCommand(COMM_GET_TIMESTAMP);
                    AnsverCAN Ansver = GetAnsver();
                    if (ValidAnswer(Ansver, COMM_GET_TIMESTAMP))
                    {
                        // Bit 0x10 of the reply is Feedback and the low nibble is the mode; for
                        // example, 0x13 gives Feedback true and mode 3, which is mapped to 2
                        // (Relativ).
                        TimeStamp.Feedback = ((Ansver.Data[0x00] & 0x10) == 0x10) ? true : false;
                        TimeStamp.OffAbsRel = (byte)(Ansver.Data[0x00] & 0x0F);
                        if (TimeStamp.OffAbsRel == 0x03) TimeStamp.OffAbsRel = 0x02;
                        TimeStamp_Init = true;
                    }
                }
                return TimeStamp;
            }
            set
            {
                byte[] COMM_TIMESTAMP = new byte[COMM_SET_TIMESTAMP.Length + 0x01];
                COMM_SET_TIMESTAMP.CopyTo(COMM_TIMESTAMP, 0x00);
                // Builds the parameter byte as the mirror of the getter: Relativ with feedback
                // gives 0x10 + 0x03 = 0x13, and Absolut without feedback gives 0x01; other
                // OffAbsRel values leave the low nibble 0.
                if (value.Feedback) COMM_TIMESTAMP[COMM_TIMESTAMP.Length - 0x01] = 0x10;
                switch (value.OffAbsRel)
                {
                    case 0x00: break;
                    case 0x01: COMM_TIMESTAMP[COMM_TIMESTAMP.Length - 0x01] += 0x01; break;
                    case 0x02: COMM_TIMESTAMP[COMM_TIMESTAMP.Length - 0x01] += 0x03; break;
                }
                SerPort.DiscardInBuffer();
                SendCommand(COMM_TIMESTAMP);
                AnsverCAN Ansver = GetAnsver();
                if (ValidAnswer(Ansver, COMM_TIMESTAMP))
                {
                    TimeStamp.Feedback = ((Ansver.Data[0x00] & 0x10) == 0x10) ? true : false;
                    TimeStamp.OffAbsRel = (byte)(Ansver.Data[0x00] & 0x0F);
                    if (TimeStamp.OffAbsRel == 0x03) TimeStamp.OffAbsRel = 0x02;
                    TimeStamp_Init = true;
                }
            }
        }

        public BaudRateCAN CANbaudRate
        {
            get
            {
                if (!CANBaud_Init)
                {
                    SendCommand(COMM_GET_BR_CAN);
                    AnsverCAN Ansver = GetAnsver();
                    if (ValidAnswer(Ansver, COMM_GET_BR_CAN))
                    {
                        CANBaud.CIA = Ansver.Data[0x00];
                        CANBaud.BTR0 = Ansver.Data[0x01];
                        CANBaud.BTR1 = Ansver.Data[0x02];
                        CANBaud.BTR2 = Ansver.Data[0x03];
                        CANBaud_Init = true;
                    }
                }
                return CANBaud;
            }
            set
            {
                SerPort.DiscardInBuffer();
                // Only CIA goes out as the parameter; the adapter answers with all four timing
                // bytes, which are then cached.
                byte[] COMM_SET_BR_CAN_Value = new byte[COMM_SET_BR_CAN.Length + 0x01];
                COMM_SET_BR_CAN.CopyTo(COMM_SET_BR_CAN_Value, 0x00);
                COMM_SET_BR_CAN_Value[COMM_SET_BR_CAN.Length] = value.CIA;
                SendCommand(COMM_SET_BR_CAN_Value);
                AnsverCAN Ansver = GetAnsver();
                // The template is passed here, but ValidAnswer checks only the command code at
                // index 2, which the template and the sent frame share.
                if (ValidAnswer(Ansver, COMM_SET_BR_CAN))
                {
                        CANBaud.CIA = Ansver.Data[0x00];
                        CANBaud.BTR0 = Ansver.Data[0x01];
                        CANBaud.BTR1 = Ansver.Data[0x02];
                        CANBaud.BTR2 = Ansver.Data[0x03];
                    CANBaud_Init = true;
                }
            }
        }

        public DeviceVersionID Version_ID
        {
            get
            {
                if (!DevVersion_Init)
                {
                    DevVersion.HW = DevVersion.SW = DevVersion.BootLoader = "";
                    SerPort.DiscardInBuffer();
                    SendCommand(COMM_GET_DEVICE_VERSION);
                    AnsverCAN Ansver = GetAnsver();
                    if (ValidAnswer(Ansver, COMM_GET_DEVICE_VERSION))
                    {
                        // Each version is built from two decimal byte values, for example bytes 2
                        // and 10 give "2.10".
                        DevVersion.HW = Ansver.Data[0x00] + "." + Ansver.Data[0x01];
                        DevVersion.SW = Ansver.Data[0x02] + "." + Ansver.Data[0x03];
                        DevVersion.BootLoader = Ansver.Data[0x04] + "." + Ansver.Data[0x05];
                        DevVersion_Init = true;
                    }
                    Thread.Sleep(100);
                    // The ID is requested after a 100 ms pause even if the version reply failed,
                    // in which case the version strings stay empty.
                    DevVersion.ID = GetID();
                }
                return DevVersion;
            }
        }
        
        /// <summary>
        /// First throws InvalidOperationException on an empty list; callers should check
        /// CountMsgList first.
        /// </summary>
        public CANMessage GetFirstMsg()
        {
            rw.EnterReadLock();
            try { return DATA.CANMsgList.First(); }
            finally { rw.ExitReadLock(); }
        }

        /// <summary>
        /// LinkedList.RemoveFirst throws InvalidOperationException on an empty list.
        /// </summary>
        public void RemoveFirstMsg()
        {
            rw.EnterWriteLock();
            try { DATA.CANMsgList.RemoveFirst(); }
            finally { rw.ExitWriteLock(); }
        }

        public void DiscardFilters()
        {
            rw.EnterWriteLock();
            // Replaces the list instead of clearing it, so FilterID starts accepting every ID
            // again.
            DATA.FilterList = new List<CANFilter>();
            rw.ExitWriteLock();    
        }

        public void AddFilter(CANFilter Filt)
        {
            // Adds to whatever list is current without taking rw.
            DATA.FilterList.Add(Filt);
        }

        public void DiscardBuffer()
        {
            try
            {
                rw.EnterWriteLock();
                // Replaces the list under the write lock, and any exception is swallowed.
                DATA.CANMsgList = new LinkedList<CANMessage>();
                rw.ExitWriteLock();    
            }
            catch { }
        }

        public CANview()
        {
            try
            {
                // These lists are static in DATA, so every CANview shares them and constructing
                // another instance empties both.
                DATA.CANMsgList = new LinkedList<CANMessage>();
                DATA.FilterList = new List<CANFilter>();

                SerPort.NewLine = "\r";
                SerPort.DataReceived += new SerialDataReceivedEventHandler(SerPort_DataReceived);
            }
            catch (Exception e)
            {
                Console.WriteLine(ExceptionTxt, e.Message);
            }
            finally
            {
                // Placed in finally so port detection starts even if the setup above threw;
                // Elapsed runs DetectDevice on a thread-pool thread.
                TimerDetectorDevice.Elapsed += new System.Timers.ElapsedEventHandler(DetectDevice);
                TimerDetectorDevice.Start();
            }
        }
        // ~ => Destructor
        ~CANview()
        {
            Dispose();
        }

        public void Dispose()
        {
            TimerDetectorDevice.Dispose();
            ListeningFlag = false;
            DevConnected = false;
            // Listeners are told the device is gone, with an empty port name.
            if (DeviceConnectionChange != null) DeviceConnectionChange(false, "");
            if (SerPort!=null)
            {
                try { SerPort.Close(); }
                catch { }
                GC.SuppressFinalize(SerPort);
                SerPort = null;
            }
            GC.SuppressFinalize(DATA.CANMsgList);
            // Suppressing finalization of this instance keeps the finalizer from calling Dispose
            // again after an explicit call.
            GC.SuppressFinalize(this);          

        }

        /// <summary>
        /// Tries each port name in turn: it closes the port, reopens it on the new name, switches
        /// serial output off and requests the ID. A matching name sets Connected, raises
        /// DeviceConnectionChange with the port and stops scanning. Otherwise it turns serial
        /// output back on and moves to the next port. Any exception, such as a busy port or a short
        /// ID name that makes Substring throw, closes the port and restarts the timer.
        /// </summary>
        private void DetectDevice(object source, ElapsedEventArgs e)
        {
            string[] CommBuffer = SerialPort.GetPortNames();
            foreach (string p in CommBuffer)
            {
                try
                {
                    TimerDetectorDevice.Stop();
                    SerPort.Close();
                    SerPort.PortName = p;
                    SerPort.Open();
                    SerialOutput = false;
                    if (GetID().Name == DeviceSuported)
                    {
                        DevConnected = true;
                        TimerDetectorDevice.Enabled = false;
                        if (DeviceConnectionChange != null) DeviceConnectionChange(true, p);
                        return;
                    }
                    else
                    {
                       SerialOutput = true;
                       DevConnected = false;
                       TimerDetectorDevice.Start();
                    }
                }
                catch (Exception ex)
                {
                    DevConnected = false;
                    Console.WriteLine(ExceptionTxt, ex.StackTrace, ex.Message);
                    if (SerPort != null) SerPort.Close();
                    TimerDetectorDevice.Start();
                }
                finally
                {
                }
            }
        }

        public int StopListening()
        {
                // Logging tests this flag only at the top of each pass, so it finishes the frame
                // it is reading before returning; this method returns 1.
                ListeningFlag = false;
                try
                {
                    return 1;
                }
                catch (Exception e)
                {
                    Console.WriteLine(ExceptionTxt, e.Message);
                    return 0;
                }
        }

        private void ResetInitFlags()
        {
            // Clearing these flags makes the next read of each property query the adapter instead
            // of returning stale cached values.
            CANBaud_Init = false;
            TimeStamp_Init = false;
            SerialOutputMessage_Init = false;
            DevVersion_Init = false;
        }
        public byte[] ResetDevice()
        {
            // The reply is returned unvalidated; with no reply it is the single zero byte that
            // GetAnsver uses as a default. The caches are then cleared, followed by a one-second
            // pause.
            SendCommand(COMM_RESET_DEVICE);
            AnsverCAN Ansver = GetAnsver();
            ResetInitFlags();
            Thread.Sleep(1000);
            return Ansver.Data;
        }

        public byte[] GetErrorStatus()
        {
            SerPort.DiscardInBuffer();
            SendCommand(COMM_GET_ERROR);
            // Returned in place of device data when no reply passes ValidAnswer.
            byte[] DefaultAns = { 0x80,0x07 };
            AnsverCAN Ansver = GetAnsver();
            if (ValidAnswer(Ansver, COMM_GET_ERROR)) return Ansver.Data;
            return DefaultAns;
        }

        public byte[] ClearErrorStatus()
        {
            SendCommand(COMM_CLEAR_ERROR);
            byte[] DefaultAns = { 0x80, 0x07 };
            AnsverCAN Ansver = GetAnsver();
            if (ValidAnswer(Ansver, COMM_CLEAR_ERROR)) return Ansver.Data;
            return DefaultAns;
        }

        /// <summary>
        /// Blocks the calling thread until StopListening clears ListeningFlag, so it is run on its
        /// own thread. Each frame is START_BYTE, a length, a command, an ID, data, an optional
        /// timestamp, a checksum and one trailing byte.
        /// </summary>
        public void Logging()
        {
            ListeningFlag = true;
            CANMessage CANMsg = new CANMessage();
            CANMsg.Data = new byte[8];
            CANMsg.CS = 0x00;
            CANMsg.Lenght = CANMsg.Command = 0x00;
            CANMsg.ID = CANMsg.TimeStamp = 0x00;
            CANMsg.Standard = true;
            TotalMessages = 0;
     
            SerPort.DiscardInBuffer();

            while (ListeningFlag)
            {
                // With nothing buffered, it sleeps 10 ms and checks the flag again.
                if (SerPort.BytesToRead == 0x00) { Thread.Sleep(0x0A); continue; }
                // Bytes before a START_BYTE are skipped one by one and counted in bad.
                if (SerPort.ReadByte() != START_BYTE) { bad++; continue; }
                // The length counts the bytes from the command through the timestamp; the loop
                // below waits until that many bytes are buffered.
                CANMsg.Lenght = (byte)SerPort.ReadByte();
                while (SerPort.BytesToRead < CANMsg.Lenght) Thread.Sleep(0x01);

                CANMsg.Command = (byte)SerPort.ReadByte();
                switch (CANMsg.Command)
                {
                    // Standard ID with timestamp: length minus 7 (command 1, ID 2, timestamp 4)
                    // leaves the data count, so a length of 15 gives 8 data bytes.
                    case 0x01:
                        CANMsg.Standard = true;
                        CANMsg.Lenght -= 0x07;
                        // A fresh array is made for each frame because CANMsg is a struct whose
                        // copy in the list would otherwise share the same Data array.
                        CANMsg.Data = new byte[8];
                        CANMsg.ID = ReadID(bit29:false);
                        SerPort.Read(CANMsg.Data, 0x00, CANMsg.Lenght);
                        CANMsg.TimeStamp = ReadTimeStamp();
                        break;
                    // Extended ID with timestamp: length minus 9 (command 1, ID 4, timestamp 4).
                    case 0x03:
                        CANMsg.Standard = false;
                        CANMsg.Lenght -= 0x09;
                        CANMsg.Data = new byte[8];
                        CANMsg.ID = ReadID(bit29:true);
                        SerPort.Read(CANMsg.Data, 0x00, CANMsg.Lenght);
                        CANMsg.TimeStamp = ReadTimeStamp();
                        break;
                    // Extended ID without timestamp: length minus 5 (command 1, ID 4).
                    case 0x02:
                        CANMsg.Standard = false;
                        CANMsg.Lenght -= 0x05;
                        CANMsg.Data = new byte[8];
                        CANMsg.ID = ReadID(bit29:true);
                        SerPort.Read(CANMsg.Data, 0x00, CANMsg.Lenght);
                        break;
                    // Any other command is read as a standard ID without timestamp: length minus 3
                    // (command 1, ID 2).
                    default:
                        CANMsg.Standard = true;
                        CANMsg.Lenght -= 0x03;
                        CANMsg.Data = new byte[8];
                        CANMsg.ID = ReadID(bit29:false);
                        SerPort.Read(CANMsg.Data, 0x00, CANMsg.Lenght);
                        break;
                };
                CANMsg.CS = (byte)SerPort.ReadByte();
                if (FilterID(CANMsg.ID))
                {
                        rw.EnterWriteLock();
                        // AddLast stores a copy of the struct, so reusing CANMsg for the next
                        // frame leaves stored messages unchanged.
                        DATA.CANMsgList.AddLast(CANMsg);
                        rw.ExitWriteLock();
                        TotalMessages++;
                }

                // Consumes the trailing byte so the next pass starts at a frame boundary.
                SerPort.ReadByte();
            }
        }

        /// <summary>
        /// An empty filter list accepts every ID; otherwise an ID passes only when it equals some
        /// filter's int ID, so negative filter IDs never match.
        /// </summary>
        private bool FilterID(uint ID)
        {
            if (DATA.FilterList.Count == 0) return true;
            for (int i = 0; i < DATA.FilterList.Count; i++)
                if (ID == DATA.FilterList[i].ID) return true;
            return false;
        }

        /// <summary>
        /// The timestamp arrives most significant byte first, and the bytes are stored in reverse
        /// for BitConverter; for example, 00 00 01 02 gives 258 on a little-endian machine.
        /// </summary>
        private uint ReadTimeStamp()
        {
            byte[] TS = new byte[4];
            TS[0x03] = (byte)SerPort.ReadByte();
            TS[0x02] = (byte)SerPort.ReadByte();
            TS[0x01] = (byte)SerPort.ReadByte();
            TS[0x00] = (byte)SerPort.ReadByte();
            return BitConverter.ToUInt32(TS, 0x00);
        }

        /// <summary>
        /// Reads two bytes for an 11-bit ID or four for a 29-bit ID, most significant first; for
        /// example, 07 FF gives 0x7FF.
        /// </summary>
        private uint ReadID(bool bit29)
        {
            byte[] ID = new byte[4];
            if (bit29)
            {
                ID[0x03] = (byte)SerPort.ReadByte();
                ID[0x02] = (byte)SerPort.ReadByte();
            }
            ID[0x01] = (byte)SerPort.ReadByte();
            ID[0x00] = (byte)SerPort.ReadByte();
            return BitConverter.ToUInt32(ID, 0x00);
        }

        private void SerPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
        }

        /// <summary>
        /// Returns an empty Name and a copy of WrongID unless a valid reply arrives. DetectDevice
        /// compares the Name with DeviceSuported.
        /// </summary>
        private DeviceID GetID()
        {
            SerPort.DiscardInBuffer();
            SendCommand(COMM_GET_DEVICE_ID);
            AnsverCAN Ansver = GetAnsver();
            DeviceID ID;
            ID.Name = "";
            ID.Nr = (byte[])WrongID.Clone();
            if (ValidAnswer(Ansver, COMM_GET_DEVICE_ID))
            {
                    // The last two data bytes hold the device number; the name is the text before
                    // them, cut to the length of DeviceSuported.
                    ID.Nr[0x00] = Ansver.Data[Ansver.Data.Length - 0x02];
                    ID.Nr[0x01] = Ansver.Data[Ansver.Data.Length - 0x01];
                    ID.Name = ASCIIEncoding.ASCII.GetString(Ansver.Data, 0x00, Ansver.Data.Length - 0x03);
                    ID.Name = ID.Name.Substring(0x00, DeviceSuported.Length);
            }
            return ID;
        }

        /// <summary>
        /// Frames a command by appending the XOR of its bytes and 0x0D; for example, 43 01 40 goes
        /// out as 43 01 40 02 0D. The port is opened if needed.
        /// </summary>
        private void SendCommand(byte[] Comm)
        {
            int iLength = Comm.Length;
            byte[] COMM_en = new byte[iLength + 0x02];
            Comm.CopyTo(COMM_en, 0x00);
            if (!SerPort.IsOpen) SerPort.Open();
            COMM_en[iLength] = CalcXORSC(Comm);
            COMM_en[iLength + 0x01] = 0x0D;
            // Discarding pending input first lets the next GetAnsver read only the reply to this
            // command.
            SerPort.DiscardInBuffer();
            SerPort.Write(COMM_en, 0x00, COMM_en.Length);
        }

        /// <summary>
        /// Waits up to about 100 ms for input, then reads START_BYTE, the length and the command,
        /// then Lenght - 1 data bytes, then the checksum and one trailing byte. Each read happens
        /// only if enough bytes are buffered; otherwise the defaults are kept: command 0 and a
        /// single zero data byte, which ValidAnswer rejects for every defined command.
        /// </summary>
        private AnsverCAN GetAnsver()
        {
            AnsverCAN Ansver = new AnsverCAN();
            byte[] StringAns = new byte[0x03];
            Ansver.CS = Ansver.Command = Ansver.Lenght = 0x00;
            Ansver.Data = new byte[0x01];
            WaitData();
            if (SerPort.BytesToRead >= 0x03)
            {
                SerPort.Read(StringAns, 0x00, 0x03);
                Ansver.Lenght = StringAns[0x01];
                Ansver.Command = StringAns[0x02];
                Ansver.Data = new byte[Ansver.Lenght - 1];
                if (SerPort.BytesToRead >= Ansver.Data.Length)
                    SerPort.Read(Ansver.Data, 0x00, Ansver.Data.Length);
                StringAns = new byte[0x02];
                if (SerPort.BytesToRead >= 0x02)
                    SerPort.Read(StringAns, 0x00, 0x02);
                Ansver.CS = StringAns[0x00];
            }
            return Ansver;
        }

        /// <summary>
        /// XOR of all bytes in the array, which needs at least one byte; for example, 0x43 ^ 0x01 ^
        /// 0x40 = 0x02.
        /// </summary>
        private byte CalcXORSC(byte[] Comm)
        {
            byte TempCompCS = Comm[0x00];
            for (int i = 0x01; i < Comm.Length; i++) TempCompCS ^= Comm[i];
            return TempCompCS;
        }

        /// <summary>
        /// Polls up to 50 times, sleeping iSleep ms each time, and returns as soon as any byte
        /// arrives.
        /// </summary>
        private void WaitData()
        {
            int i = 0x00;
            while (SerPort.BytesToRead == 0x00 && i<50)
            {
                Thread.Sleep(iSleep);
                i++;
            }
        }

        /// <summary>
        /// A reply is accepted only if its command matches the code at index 2 of the sent frame
        /// and its CS equals the XOR of START_BYTE, the length, the command and the data.
        /// </summary>
        private bool ValidAnswer(AnsverCAN Ans, byte[] arrByte)
        {
            if (Ans.Command != arrByte[0x02]) return false;
            byte[] MessageValidate = new byte[Ans.Data.Length + 0x03];
            Ans.Data.CopyTo(MessageValidate, 0x03);
            MessageValidate[0x00] = START_BYTE;
            MessageValidate[0x01] = Ans.Lenght;
            MessageValidate[0x02] = Ans.Command;
            if (Ans.CS == CalcXORSC(MessageValidate)) return true;
            return false;
        }

        /// <summary>
        /// Applies the same checksum test as ValidAnswer but does not check the command.
        /// </summary>
        private bool ValidMessage(AnsverCAN Ans)
        {
            byte[] MessageValidate = new byte[Ans.Data.Length + 0x03];
            Ans.Data.CopyTo(MessageValidate, 0x03);
            MessageValidate[0x00] = START_BYTE;
            MessageValidate[0x01] = Ans.Lenght;
            MessageValidate[0x02] = Ans.Command;
            if (Ans.CS == CalcXORSC(MessageValidate)) return true;
            return false;
        }

        /// <summary>
        /// bad counts bytes skipped while Logging searches for START_BYTE; iSleep is the WaitData
        /// polling step in milliseconds.
        /// </summary>
        long bad = 0;
        int iSleep = 2;

    }
}
