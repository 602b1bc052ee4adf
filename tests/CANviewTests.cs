/*
 * xUnit tests for CANview against a StandIn adapter process on /dev/ttyUSB0 that serves three
 * frames (standard 0x123 with eight bytes, extended 0x1ABCDEF0 with two, standard 0x7FF with none)
 * and a two-byte error status. One CANviewFixture, and so one adapter and one CANview, is shared
 * by every test in CANviewTests, so settings such as filters and timestamp mode carry over and
 * each test sets what it relies on. Log is the common path: it clears the buffer, runs Logging on
 * a thread for a given time, stops it and drains the message list. Both test classes are in the
 * "CAN" collection, so xUnit never runs them at the same time on the one port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CAN;
using Xunit;

// One adapter stand-in and one CANview, detected on /dev/ttyUSB0
public class CANviewFixture : IDisposable
{
    public readonly StandIn Adapter;
    public readonly CANview CAN;
    public readonly List<string> Events = new List<string>();

    // A CANview opens every serial port it finds: only inside stubs/run is the console's hidden
    public static void InSandbox()
    {
        // The check only looks for LD_PRELOAD being set; without it the constructor throws before
        // any CANview is created.
        if (Environment.GetEnvironmentVariable("LD_PRELOAD") == null) throw new InvalidOperationException("Run the tests through stubs/run");
    }

    public CANviewFixture()
    {
        InSandbox();
        // The adapter process starts before the CANview so its port exists when the scan looks;
        // the data lines are the three frames and the option is the error status the tests expect.
        Adapter = new StandIn("can_adapter.py", "/dev/ttyUSB0", new[] { "123 0102030405060708", "1ABCDEF0 AABB", "7FF" }, "--error 0102");
        CAN = new CANview();
        // Events are appended under a lock as Connected, a space and Port, e.g. "True
        // /dev/ttyUSB0", the form the tests compare against.
        CAN.DeviceConnectionChange += (Connected, Port) => { lock (Events) Events.Add(Connected + " " + Port); };
        // Waits up to 10 s for detection without failing; DetectsTheAdapter is the test that
        // checks it happened.
        for (int i = 0; i < 100 && !CAN.Connected; i++) Thread.Sleep(100);
    }

    public void Dispose()
    {
        // The CANview is disposed before the adapter process is killed and its port file deleted.
        CAN.Dispose();
        Adapter.Stop();
    }
}

[Collection("CAN")]
public class CANviewTests : IClassFixture<CANviewFixture>
{
    readonly CANviewFixture F;
    readonly CANview CAN;

    public CANviewTests(CANviewFixture Fixture)
    {
        F = Fixture;
        CAN = Fixture.CAN;
    }

    // Logs the bus with serial output on for Ms and returns what was taken off the list
    List<CANMessage> Log(int Ms)
    {
        // Discarding first drops frames left by earlier tests, and the last assertion expects
        // TotalMessages to count only frames logged after this point.
        CAN.DiscardBuffer();
        CAN.SerialOutput = true;
        Thread Logger = new Thread(CAN.Logging);
        Logger.IsBackground = true;
        Logger.Start();
        Thread.Sleep(Ms);
        // Listening must still be true after the wait, so Logging has not ended on its own.
        Assert.True(CAN.Listening);
        CAN.StopListening();
        // The 2 s bound on Join fails the test instead of hanging if Logging does not return after
        // StopListening.
        Assert.True(Logger.Join(2000));
        CAN.SerialOutput = false;
        List<CANMessage> Msgs = new List<CANMessage>();
        while (CAN.CountMsgList > 0)
        {
            Msgs.Add(CAN.GetFirstMsg());
            CAN.RemoveFirstMsg();
        }
        Assert.Equal((uint)Msgs.Count, CAN.TotalMessages);
        return Msgs;
    }

    static string[] Text(List<CANMessage> Msgs)
    {
        // Renders each frame as hex ID, bit width and data bytes, e.g. "1ABCDEF0 29 AA-BB"; a
        // frame with no data ends in a trailing space, as in "7FF 11 ".
        return Msgs.Select(M => M.ID.ToString("X") + (M.Standard ? " 11 " : " 29 ") + BitConverter.ToString(M.Data, 0, M.Lenght)).ToArray();
    }

    static CANFilter Filter(int ID)
    {
        CANFilter Filt = new CANFilter();
        Filt.ID = ID;
        return Filt;
    }

    [Fact]
    public void DetectsTheAdapter()
    {
        Assert.True(CAN.Connected);
        Assert.Equal("/dev/ttyUSB0", CAN.COMPort);
        Assert.Contains("True /dev/ttyUSB0", F.Events);
    }

    [Fact]
    public void ReadsVersionsAndID()
    {
        DeviceVersionID V = CAN.Version_ID;
        Assert.Equal(new[] { "2.5", "1.12", "1.0", "CANview - USB" }, new[] { V.HW, V.SW, V.BootLoader, V.ID.Name });
        Assert.Equal(new byte[] { 0x01, 0x23 }, V.ID.Nr);
    }

    [Fact]
    public void SetsAndReadsTheBitRate()
    {
        BaudRateCAN BR = new BaudRateCAN();
        // "800" sits at index 6 of BR_CAN_CAR, the CIA value checked below; the BTR bytes are the
        // ones the adapter reports for it.
        BR.CIA = (byte)Array.IndexOf(CANview.BR_CAN_CAR, "800");
        CAN.CANbaudRate = BR;
        BR = CAN.CANbaudRate;
        Assert.Equal(new byte[] { 6, 0x03, 0x7F, 0xCE }, new[] { BR.CIA, BR.BTR0, BR.BTR1, BR.BTR2 });
    }

    [Fact]
    public void RelativeTimestampsWithFeedback()
    {
        CAN.TimeStampCAN = new Timestamp((byte)TimestampOffAbsRel.Relativ, true);
        Assert.Equal((byte)TimestampOffAbsRel.Relativ, CAN.TimeStampCAN.OffAbsRel);
        Assert.True(CAN.TimeStampCAN.Feedback);
        // The test expects the first relative stamp between 900 and 1500 and the next two at most
        // 100, whereas with absolute stamps all three fall between 900 and 1500.
        uint[] TS = Log(1500).Select(M => M.TimeStamp).ToArray();
        Assert.Equal(3, TS.Length);
        Assert.InRange(TS[0], 900u, 1500u);
        Assert.InRange(TS[1], 0u, 100u);
        Assert.InRange(TS[2], 0u, 100u);
    }

    [Fact]
    public void SwitchesSerialOutput()
    {
        CAN.SerialOutput = true;
        Assert.True(CAN.SerialOutput);
        CAN.SerialOutput = false;
        Assert.False(CAN.SerialOutput);
    }

    [Fact]
    public void LogsAllFourFrameKinds()
    {
        // Filters from earlier tests are dropped so all three frames pass.
        CAN.DiscardFilters();
        CAN.TimeStampCAN = new Timestamp((byte)TimestampOffAbsRel.Off, false);
        string[] Expected = { "123 11 01-02-03-04-05-06-07-08", "1ABCDEF0 29 AA-BB", "7FF 11 " };
        // The same three frames are expected with timestamps off and with absolute stamps; only
        // the absolute run checks the stamp values.
        Assert.Equal(Expected, Text(Log(1500)));

        CAN.TimeStampCAN = new Timestamp((byte)TimestampOffAbsRel.Absolut, false);
        List<CANMessage> Msgs = Log(1500);
        Assert.Equal(Expected, Text(Msgs));
        foreach (CANMessage M in Msgs) Assert.InRange(M.TimeStamp, 900u, 1500u);
    }

    [Fact]
    public void FiltersKeepOnlyTheirIDs()
    {
        CAN.TimeStampCAN = new Timestamp((byte)TimestampOffAbsRel.Absolut, false);
        CAN.DiscardFilters();
        // Only 0x1ABCDEF0 and 0x7FF are allowed, so frame 0x123 must be missing while one extended
        // and one standard ID get through.
        CAN.AddFilter(Filter(0x1ABCDEF0));
        CAN.AddFilter(Filter(0x7FF));
        Assert.Equal(new[] { "1ABCDEF0 29 AA-BB", "7FF 11 " }, Text(Log(1500)));
        // Cleared again because the fixture, and so its filters, is shared with later tests.
        CAN.DiscardFilters();
    }

    [Fact]
    public void MoreThan255FiltersStillEndAndMatch()
    {
        CAN.DiscardFilters();
        // IDs 0x200 to 0x32A make 299 filters, 300 with 0x7FF, more than a byte can count; no
        // frame in 0x200 to 0x32A is served, so only the 0x7FF frame should be logged.
        for (int ID = 0x200; ID < 0x200 + 299; ID++) CAN.AddFilter(Filter(ID));
        CAN.AddFilter(Filter(0x7FF));
        Assert.Equal(new[] { "7FF 11 " }, Text(Log(1500)));
        CAN.DiscardFilters();
    }

    [Fact]
    public void FirstMsgOnAnEmptyListThrowsAndReleasesTheLock()
    {
        CAN.DiscardBuffer();
        Assert.Throws<InvalidOperationException>(() => CAN.GetFirstMsg());
        Assert.Throws<InvalidOperationException>(() => CAN.RemoveFirstMsg());
        // DiscardBuffer on another thread must finish within 2 s, which it could not if either
        // throwing call had left the list's lock held.
        Assert.True(Task.Run(() => CAN.DiscardBuffer()).Wait(2000));
    }

    [Fact]
    public void ReadsAndClearsTheErrorStatus()
    {
        Assert.Equal(new byte[] { 0x01, 0x02 }, CAN.GetErrorStatus());
        // ClearErrorStatus is expected to return the status after clearing, and the following read
        // confirms it stays zero.
        Assert.Equal(new byte[] { 0x00, 0x00 }, CAN.ClearErrorStatus());
        Assert.Equal(new byte[] { 0x00, 0x00 }, CAN.GetErrorStatus());
    }

    [Fact]
    public void ResetAsksTheSettingsAgain()
    {
        BaudRateCAN BR = new BaudRateCAN();
        // Setting a CIA other than 3 first makes the later check show that the value came from the
        // reset.
        BR.CIA = 1;
        CAN.CANbaudRate = BR;
        CAN.ResetDevice();
        Assert.Equal(3, CAN.CANbaudRate.CIA);  // the adapter's start setting
    }
}

[Collection("CAN")]
public class CANviewDisposeTests
{
    [Fact]
    public void DisposeRaisesTheDisconnectEvent()
    {
        // A fixture of its own, because this test ends the CANview; the shared collection keeps it
        // from overlapping the class fixture above.
        using (CANviewFixture F = new CANviewFixture())
        {
            Assert.True(F.CAN.Connected);
            F.CAN.Dispose();
            Assert.False(F.CAN.Connected);
            // Take(2) checks the connect and then the disconnect event in order; the disconnect
            // carries an empty port.
            Assert.Equal(new[] { "True /dev/ttyUSB0", "False " }, F.Events.Take(2));
        }
    }

    [Fact]
    public void DisposeWithoutAnAdapterEndsTheScan()
    {
        CANviewFixture.InSandbox();
        CANview CAN = new CANview();
        Thread.Sleep(1000);  // the timer scans the ports and finds none
        Assert.False(CAN.Connected);
        CAN.Dispose();
        Thread.Sleep(500);   // a scan still running meets the disposed port
        TextWriter Out = Console.Out;
        StringWriter Scan = new StringWriter();
        // Console output is captured for 1.5 s after disposal, and the test fails if any "CATCH"
        // text is written in that time.
        Console.SetOut(Scan);
        Thread.Sleep(1500);
        Console.SetOut(Out);
        Assert.DoesNotContain("CATCH", Scan.ToString());
    }
}
