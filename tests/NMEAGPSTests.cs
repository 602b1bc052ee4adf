/*
 * xUnit tests for NMEAGPS, each run against a StandIn receiver process that serves given NMEA
 * sentences on a pseudo-terminal under /tmp. They cover opening and closing, GGA position and
 * altitude and VTG speed and course in both hemispheres, the ValidData timeout, the configuration
 * sentences sent to the receiver, and that Dispose releases the port. Each test uses its own port
 * path, so receivers never share a device.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NMEA;
using Xunit;

public class NMEAGPSTests
{
    /// <summary>
    /// 4807.038 is degrees and minutes, 48 + 7.038 / 60 = 48.1173, and 01131.000 gives 11 + 31 / 60
    /// = 11.5167; VTG gives course 54.7 and 10.2 km/h.
    /// </summary>
    static readonly string[] Munich = { "$GPGGA,123519,4807.038,N,01131.000,E,1,08,0.9,545.4,M,46.9,M,,*47", "$GPVTG,054.7,T,034.4,M,005.5,N,010.2,K*48" };
    /// <summary>
    /// 3352.128 gives 33 + 52.128 / 60 = 33.8688 and 15112.558 gives 151 + 12.558 / 60 = 151.2093,
    /// with S, W and an altitude of -12.5 m below zero.
    /// </summary>
    static readonly string[] Sydney = { "$GPGGA,071500,3352.128,S,15112.558,W,1,06,1.2,-12.5,M,20.1,M,,*51", "$GPVTG,352.1,T,,M,3.2,N,5.9,K*68" };

    static StandIn Receiver(string Port, params string[] Lines) { return new StandIn("gps_receiver.py", Port, Lines); }

    [Fact]
    public void OpensAndClosesAndChangesPortOnlyWhileClosed()
    {
        // An empty port name must make Start fail without throwing, and SetNMEABaudRate on a
        // never-opened object must not throw either.
        NMEAGPS NoPort = new NMEAGPS("", 4800);
        Assert.False(NoPort.Start(true));
        Assert.False(NoPort.IsOpen);
        Assert.Equal("", NoPort.Port);
        NoPort.SetNMEABaudRate(9600);
        using (Receiver("/tmp/gps_open", Munich))
        {
            NMEAGPS GPS = new NMEAGPS("/tmp/gps_open", 4800);
            Assert.True(GPS.Start());
            Assert.True(GPS.IsOpen);
            // A port change is ignored while open and taken once stopped.
            GPS.Port = "/tmp/gps_other";
            Assert.Equal("/tmp/gps_open", GPS.Port);
            Assert.True(GPS.Stop());
            Assert.False(GPS.IsOpen);
            GPS.Port = "/tmp/gps_other";
            Assert.Equal("/tmp/gps_other", GPS.Port);
            // No receiver serves /tmp/gps_other, so Start reports failure.
            Assert.False(GPS.Start(true));
            GPS.Dispose();
        }
    }

    [Fact]
    public void ReadsPositionAltitudeSpeedAndCourseInBothHemispheres()
    {
        // With a decimal comma "545.4" would be misread; set as the default for new threads, this
        // culture also reaches the reading thread, so the test shows the parser does not depend on
        // it.
        CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");  // a decimal comma
        try
        {
            foreach (bool North in new[] { true, false })
                using (Receiver("/tmp/gps_position", North ? Munich : Sydney))
                {
                    NMEAGPS GPS = new NMEAGPS("/tmp/gps_position", 4800);
                    Assert.True(GPS.Start(true));
                    Thread.Sleep(1500);
                    GPSData D = GPS.GetGPSActual;
                    GPS.Dispose();
                    Assert.Equal(North ? 48.1173 : 33.8688, D.Latitude, 3);
                    Assert.Equal(North ? 11.5167 : 151.2093, D.Longitude, 3);
                    // N_S is true for north and E_W for east, so both are false for the S and W
                    // Sydney sentence.
                    Assert.Equal(North, D.N_S);
                    Assert.Equal(North, D.E_W);
                    Assert.Equal(North ? 545.4 : -12.5, D.Altitude, 3);
                    // Speed is VTG's km/h field, not its knots field.
                    Assert.Equal(North ? 10.2 : 5.9, D.Speed, 3);
                    Assert.Equal(North ? 54.7 : 352.1, D.Course, 3);
                }
        }
        finally { CultureInfo.DefaultThreadCurrentCulture = null; }
    }

    [Fact]
    public void ValidDataWhileGGAAndVTGArriveFalseAfterStopAndAfterFiveSecondsWithout()
    {
        using (Receiver("/tmp/gps_valid", Munich))
        {
            NMEAGPS GPS = new NMEAGPS("/tmp/gps_valid", 4800);
            Assert.True(GPS.Start(true));
            Thread.Sleep(1500);
            Assert.True(GPS.ValidData);
            // Stop makes ValidData false at once, without waiting for the timeout.
            GPS.Stop(true);
            Assert.False(GPS.ValidData);

            GPS.Start(true);
            Thread.Sleep(1500);
            Assert.True(GPS.ValidData);
            GPS.SetNMEAMsgRate(0, 0, 0, 0, 0, 0);
            // With all rates zero no sentence arrives; 6 s is past the 5 s window, so ValidData
            // must be false.
            Thread.Sleep(6000);
            Assert.False(GPS.ValidData);

            GPS.SetNMEAMsgRate(1, 0, 0, 0, 0, 1);
            Thread.Sleep(1500);
            Assert.True(GPS.ValidData);
            GPS.SetNMEAMsgRate(1, 0, 0, 0, 0, 0);  // VTG stops, GGA goes on
            // One of the two sentence types missing is enough to make the data invalid.
            Thread.Sleep(6000);
            Assert.False(GPS.ValidData);
            GPS.Dispose();
        }
    }

    [Fact]
    public void OnlyGGAAndVTGAreUsed()
    {
        // RMC carries speed and course too, GSA neither; without VTG the data is never valid
        using (Receiver("/tmp/gps_other_types", Sydney[0], "$GPRMC,071500,A,3352.128,S,15112.558,W,022.4,084.4,131226,,*1A", "$GPGSA,A,3,04,05,,09,12,,,24,,,,,2.5,1.3,2.1*39"))
        {
            NMEAGPS GPS = new NMEAGPS("/tmp/gps_other_types", 4800);
            Assert.True(GPS.Start(true));
            Thread.Sleep(1500);
            GPSData D = GPS.GetGPSActual;
            Assert.False(GPS.ValidData);
            GPS.Dispose();
            Assert.Equal(33.8688, D.Latitude, 3);
            // Speed and course stay 0 although RMC carries them, since only VTG supplies them.
            Assert.Equal(0, D.Speed);
            Assert.Equal(0, D.Course);
        }
    }

    [Fact]
    public void SendsMessageRatesAndBaudRateWithRightChecksums()
    {
        StandIn Rec = Receiver("/tmp/gps_config", Munich);
        NMEAGPS GPS = new NMEAGPS("/tmp/gps_config", 4800);
        GPS.SetNMEABaudRate(9600);  // closed: nothing is sent
        Assert.True(GPS.Start(true));
        GPS.SetNMEAMsgRate(1, 0, 2, 0, 0, 5);
        GPS.SetNMEABaudRate(38400);
        Thread.Sleep(500);
        GPS.Dispose();
        // The receiver prints each sentence it got and whether its checksum matched; the six
        // PSRF103 lines follow the rate arguments in order, message 0 to 5, and the 9600 request
        // made before Start is absent.
        Assert.Equal(new[] {
            "$PSRF103,0,0,1,1*25 checksum ok", "$PSRF103,1,0,0,1*25 checksum ok", "$PSRF103,2,0,2,1*24 checksum ok",
            "$PSRF103,3,0,0,1*27 checksum ok", "$PSRF103,4,0,0,1*20 checksum ok", "$PSRF103,5,0,5,1*24 checksum ok",
            "$PSRF100,1,38400,8,1,0*3D checksum ok" }, Rec.Stop().Trim().Split('\n'));
    }

    [DllImport("libc")] static extern int readlink(string Path, byte[] Buf, int Size);

    // Files of this process open on the pty behind Port
    static int OpenOn(string Port)
    {
        byte[] Target = new byte[256];
        // Port is a symlink to the pty; readlink returns the byte count and writes no terminator,
        // so only that many bytes are decoded.
        string Pty = Encoding.ASCII.GetString(Target, 0, readlink(Port, Target, Target.Length));
        int n = 0;
        // Each entry in /proc/self/fd links to what the descriptor has open, so counting links
        // equal to the pty counts this process's open handles on it.
        foreach (string Fd in Directory.GetFiles("/proc/self/fd"))
        {
            int Len = readlink(Fd, Target, Target.Length);
            if (Len > 0 && Encoding.ASCII.GetString(Target, 0, Len) == Pty) n++;
        }
        return n;
    }

    [Fact]
    public void DisposeClosesThePortAndEndsReading()
    {
        using (Receiver("/tmp/gps_dispose", Munich))
        {
            NMEAGPS GPS = new NMEAGPS("/tmp/gps_dispose", 4800);
            Assert.True(GPS.Start(true));
            Thread.Sleep(1200);
            // Exactly one descriptor is open on the pty while reading runs, and none may remain
            // after Dispose.
            Assert.Equal(1, OpenOn("/tmp/gps_dispose"));
            GPS.Dispose();
            Thread.Sleep(300);  // the reading thread meets the disposed port
            Assert.Equal(0, OpenOn("/tmp/gps_dispose"));
        }
    }
}
