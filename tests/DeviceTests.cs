/*
 * Runs HIDPortal and FlashPortal.GenericManager against an emulated portal that is listed while
 * the folder named by PORTAL_FIGURES exists, with one file per slot holding a figure image.
 * Creating or deleting the folder connects or disconnects the portal, and writing or deleting a
 * slot file places or lifts a figure. The tests share that process-wide variable, so they sit in
 * one collection and do not run side by side.
 */
using System;
using System.IO;
using System.Threading;
using SpyroLibrary;
using Xunit;

/// <summary>A figure folder for the portal stand-in of stubs/portal.</summary>
public sealed class FigureFolder : IDisposable
{
    public readonly string Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "figures-" + Guid.NewGuid().ToString("N"));

    public FigureFolder()
    {
        Directory.CreateDirectory(Path);
        Environment.SetEnvironmentVariable("PORTAL_FIGURES", Path);
    }

    public string Slot(int slot)
    {
        return System.IO.Path.Combine(Path, slot + ".bin");
    }

    public void Dispose()
    {
        Directory.Delete(Path, true);
    }
}

[Collection("portal stand-in")]
public class DeviceTests
{
    /// <summary>
    /// Skips reports that start with another letter and sleeps 2 ms only when none was waiting;
    /// returns null after 200 reads.
    /// </summary>
    static byte[] NextReport(HIDPortal portal, char letter)
    {
        for (int i = 0; i < 200; i++)
        {
            portal.Read();
            byte[] report = portal.GetNextRead();
            if (report != null && report[0] == letter)
                return report;
            if (report == null)
                Thread.Sleep(2);
        }
        return null;
    }

    [Fact]
    public void ConnectsToTheStandInAndSeesTheFigure()
    {
        using (FigureFolder folder = new FigureFolder())
        {
            File.WriteAllBytes(folder.Slot(6), Figure.Sample());
            HIDPortal portal = new HIDPortal();
            portal.Connect();
            Assert.True(portal.Connected);

            portal.Write(new byte[] { (byte)'R' }, 1);
            byte[] id = NextReport(portal, 'R');
            // The id is id[1] * 100 + id[2], so bytes 3 and 5 give 305, inside 301..315.
            Assert.InRange(id[1] * 100 + id[2], 301, 315);

            portal.Write(new byte[] { (byte)'A', 1 }, 2);
            Assert.Equal(1, NextReport(portal, 'A')[1]);
            // Slot 6 sits in the two bits at shift 4 of byte 2; they read 3 and then 1 as the
            // figure arrives.
            Assert.Equal(3, NextReport(portal, 'S')[2] >> 4 & 3);
            Assert.Equal(1, NextReport(portal, 'S')[2] >> 4 & 3);

            File.Delete(folder.Slot(6));
            Assert.Equal(2, NextReport(portal, 'S')[2] >> 4 & 3);
            Assert.Equal(0, NextReport(portal, 'S')[2] >> 4 & 3);
            portal.Disconnect();
        }
    }

    [Fact]
    public void NoPortalListedLeavesItUnconnected()
    {
        Environment.SetEnvironmentVariable("PORTAL_FIGURES", Path.Combine(Path.GetTempPath(), "no-such-folder-" + Guid.NewGuid()));
        HIDPortal portal = new HIDPortal();
        portal.Connect();
        Assert.False(portal.Connected);
    }

    [Fact]
    public void PortalGoneMidSessionClearsConnected()
    {
        HIDPortal portal = new HIDPortal();
        using (FigureFolder folder = new FigureFolder())
        {
            portal.Connect();
            Assert.True(portal.Connected);
        }
        // The folder is gone by now, so this read finds no portal and drops the connection.
        portal.Read();
        Assert.False(portal.Connected);
    }

    /// <summary>The managers' path poll, over the HID class that the stand-in lists.</summary>
    class HidPathWatch : FlashPortal.GenericManager
    {
        public int Changes;

        public HidPathWatch() : base(new Guid("4D1E55B2-F16F-11CF-88CB-001111000030"))
        {
            on_devicepaths_changed += unused => Changes++;
        }
    }

    [Fact]
    public void PollRaisesOnlyWhenAPortalComesOrGoes()
    {
        HidPathWatch watch;
        using (FigureFolder folder = new FigureFolder())
        {
            watch = new HidPathWatch();
            // A poll while the portal is present raises nothing; after the folder is deleted, the
            // next poll raises once.
            watch.PollPortalConnection();
            Assert.Equal(0, watch.Changes);
        }
        watch.PollPortalConnection();
        Assert.Equal(1, watch.Changes);
    }
}
