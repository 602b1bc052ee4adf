using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

// Runs one of the stand-in devices in stubs/ on its own data and ends it
public class StandIn : IDisposable
{
    public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
    public readonly string Port;
    readonly string Data = Path.GetTempFileName();
    readonly Process Proc;

    public StandIn(string Script, string Port, string[] Lines, string Options = "")
    {
        this.Port = Port;
        File.WriteAllLines(Data, Lines);
        ProcessStartInfo Info = new ProcessStartInfo("python3", "-u " + Path.Combine(Stubs, Script) + " " + Port + " " + Data + " " + Options);
        Info.UseShellExecute = false;
        Info.RedirectStandardOutput = true;
        Proc = Process.Start(Info);
        for (int i = 0; i < 100 && !File.Exists(Port); i++) Thread.Sleep(20);
    }

    // Ends the stand-in and returns what it printed
    public string Stop()
    {
        if (!Proc.HasExited) Proc.Kill();
        string Output = Proc.StandardOutput.ReadToEnd();
        File.Delete(Port);
        File.Delete(Data);
        return Output;
    }

    public void Dispose() { Stop(); }
}
