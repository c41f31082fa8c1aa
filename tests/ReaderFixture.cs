using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using IDTechSDK;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>One event the SDK delivered to the callback.</summary>
public class Event
{
    public DeviceState State;
    public byte[] Data;
    public IDTTransactionData CardData;
    public RETURN_CODE Code;
}

/// <summary>
/// The reader stand-in on a pseudo-terminal named COM7 in a folder of its own (the working
/// folder), connected as the windows connect it, with every callback event recorded.
/// </summary>
public class Reader : IDisposable
{
    public const int Port = 7;
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "kioskiii-tests-" + Process.GetCurrentProcess().Id);
    public string CardFile { get { return Path.Combine(Folder, "card.txt"); } }
    readonly List<Event> events = new List<Event>();
    readonly List<Process> processes = new List<Process>();
    readonly List<FileStream> holders = new List<FileStream>();

    public Reader()
    {
        Directory.CreateDirectory(Folder);
        Environment.CurrentDirectory = Folder;
        string standIn = Path.Combine(Path.GetDirectoryName(typeof(Reader).Assembly.Location), "KioskIIIDevice.exe");
        StartPty("COM" + Port, "\"EXEC:mono " + standIn + " " + CardFile + "\"");
        IDT_Device.setCallback((type, state, data, cardData, emv, code) =>
        {
            lock (events)
                events.Add(new Event { State = state, Data = data, CardData = cardData, Code = code });
        });
        Assert.True(IDT_KioskIII.useSerialPort(Port));
    }

    /// <summary>
    /// Starts socat with a pseudo-terminal linked as name in the folder, joined to the given
    /// address, and holds the terminal open so that socat outlives a program closing it.
    /// </summary>
    public void StartPty(string name, string otherEnd)
    {
        string link = Path.Combine(Folder, name);
        processes.Add(Process.Start(new ProcessStartInfo("socat", "pty,link=" + link + ",raw,echo=0 " + otherEnd) { UseShellExecute = false }));
        for (int i = 0; i < 100 && !File.Exists(link); i++)
            Thread.Sleep(50);
        holders.Add(new FileStream(link, FileMode.Open, FileAccess.Read));
    }

    /// <summary>Connects the reader as the Serial radio does, and forgets the events so far.</summary>
    public void Connect()
    {
        Assert.True(IDT_KioskIII.useSerialPort(Port));
        ClearEvents();
    }

    public void ClearEvents()
    {
        Thread.Sleep(200);
        lock (events)
            events.Clear();
    }

    public Event WaitFor(DeviceState state, int milliseconds = 5000, RETURN_CODE? code = null)
    {
        for (int waited = 0; waited < milliseconds; waited += 50)
        {
            lock (events)
            {
                Event found = events.FirstOrDefault(e => e.State == state && (code == null || e.Code == code));
                if (found != null)
                    return found;
            }
            Thread.Sleep(50);
        }
        return null;
    }

    public void Dispose()
    {
        Profile.closeAllDevices();
        foreach (FileStream holder in holders)
            holder.Dispose();
        foreach (Process p in processes)
            if (!p.HasExited)
                p.Kill();
        Directory.Delete(Folder, true);
    }
}

[CollectionDefinition("reader")]
public class ReaderCollection : ICollectionFixture<Reader>
{
}
