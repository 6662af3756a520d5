/*
 * Drives the Module1 portal driver through TestPortal, which records every command sent (the first
 * byte is the command letter) and answers from its Slots on each Tick. Native reaches the tag
 * memory behind the API, so the tests can call Module1 directly on a slot. The tests cover the
 * handshake, two-tick presence changes, colour, antenna, battery, block reads with their failures
 * and the timeout when the portal goes silent.
 */
using System.Linq;
using SpyroPortal;
using Xunit;

public unsafe class DriverTests
{
    [Fact]
    public void HandshakePresenceColourAndDecryptedBlocks()
    {
        TestPortal portal = new TestPortal();
        Assert.False(portal.Api.GetConnectionState());
        portal.Connect();
        Assert.Equal((byte)'R', portal.Commands[0][0]);
        Assert.True(portal.Api.GetConnectionState());

        byte[] image = Figure.Sample();
        portal.Slots[2] = image;
        // A new figure takes two ticks: JustArrived after the first and Present after the second.
        portal.Tick();
        Assert.Equal(SpyroPresence.kJustArrived, portal.Api.GetPresence(2));
        portal.Tick();
        Assert.Equal(SpyroPresence.kPresent, portal.Api.GetPresence(2));
        Assert.Equal(SpyroPresence.kNotPresent, portal.Api.GetPresence(3));
        Assert.Equal(1u, portal.Api.GetTagCount());

        portal.Api.SetColor(System.Drawing.Color.FromArgb(255, 10, 20));
        portal.Tick();
        // The colour command is 'C' followed by the red, green and blue bytes.
        Assert.Equal(new byte[] { (byte)'C', 255, 10, 20 }, portal.Commands.Last().Take(4));

        ralrerexRfidTag* tag = Native.Slot(portal.Api, 2);
        Assert.True(Module1.BeginRead(tag, 0u, 1024u, 0));
        for (int i = 0; i < 100 && Module1.IsIoActive(tag); i++)
            portal.Tick();
        Assert.False(Module1.IsIoActive(tag));
        // 1024 bytes at 16 per block make 64 blocks, with one 'Q' query each.
        Assert.Equal(64, portal.Commands.Count(c => c[0] == 'Q'));
        byte[] plain = (byte[])image.Clone();
        // The cache at +44 holds the image decrypted, so it is compared with a decrypted copy.
        Figure.Crypt(plain, false);
        for (int i = 0; i < 1024; i++)
            Assert.Equal(plain[i], ((byte*)tag + 44)[i]);
    }

    [Fact]
    public void LiftedFigureIsRemovePendingOnceThenNotPresent()
    {
        TestPortal portal = new TestPortal().Connect();
        portal.Slots[0] = Figure.Sample();
        portal.Tick();
        portal.Tick();
        portal.Slots[0] = null;
        portal.Tick();
        Assert.Equal(SpyroPresence.kJustDeparted, portal.Api.GetPresence(0));
        portal.Tick();
        Assert.Equal(SpyroPresence.kNotPresent, portal.Api.GetPresence(0));
    }

    [Fact]
    public void AntennaCommandFollowsTheWantedState()
    {
        TestPortal portal = new TestPortal().Connect();
        Assert.Equal(new byte[] { (byte)'A', 1 }, portal.Commands.First(c => c[0] == 'A').Take(2));
        portal.Api.OpenAntenna(false);
        portal.Tick();
        Assert.Equal(new byte[] { (byte)'A', 0 }, portal.Commands.Last().Take(2));
        int count = portal.Commands.Count(c => c[0] == 'A');
        // A second tick with the antenna already as wanted sends no further 'A'.
        portal.Tick();
        Assert.Equal(count, portal.Commands.Count(c => c[0] == 'A'));
    }

    [Fact]
    public void PortalThatStartsAgainGetsTheAntennaBackAndItsFigureLoads()
    {
        TestPortal portal = new TestPortal().Connect();
        int count = portal.Commands.Count(c => c[0] == 'A');
        // With the portal's antenna dropped, placing a figure costs exactly one more 'A' command,
        // after which the figure loads as usual.
        portal.Antenna = false;
        portal.Place(0, Figure.Sample());
        Assert.Equal(count + 1, portal.Commands.Count(c => c[0] == 'A'));
        Assert.Equal(SpyroSaveState.SAVESTATE_READY, portal.Load());
        Assert.Equal(1200u, portal.Api.Tag_GetExperience());
    }

    [Fact]
    public void BatteryComesFromTheStatusByteOfAWirelessPortal()
    {
        TestPortal portal = new TestPortal();
        portal.Battery = 255;
        portal.Connect();
        Assert.Equal(1f, portal.Api.GetBattery());
        portal.Battery = 200;
        portal.Tick();
        // The three readings fit a linear scale from 164 to 255: (200 − 164) / (255 − 164) =
        // 36/91, 255 gives 1, and 150 lies below the scale and clamps to 0.
        Assert.Equal(36f / 91f, portal.Api.GetBattery(), 5);
        portal.Battery = 150;
        portal.Tick();
        Assert.Equal(0f, portal.Api.GetBattery());
    }

    [Fact]
    public void FailedQueryCancelsTheRead()
    {
        TestPortal portal = new TestPortal().Connect();
        portal.Slots[1] = Figure.Sample();
        portal.Tick();
        portal.Tick();
        portal.FailReadsOf = 1;
        ralrerexRfidTag* tag = Native.Slot(portal.Api, 1);
        Assert.True(Module1.BeginRead(tag, 0u, 32u, 0));
        // The 32-byte read covers blocks 0 and 1; with block 1 failing it still ends complete,
        // holding only block 0.
        for (int i = 0; i < 10; i++)
            portal.Tick();
        Assert.True(Module1.IsIoComplete(tag));
        Assert.True(Module1.IsBlockCached(tag, 0u));
        Assert.False(Module1.IsBlockCached(tag, 1u));

        // A copy from block 0 that crosses into the block the read never brought fails.
        portal.Api.GetTag(1);
        byte* copy = stackalloc byte[16];
        Assert.True(Module1.CopyFromTag(Native.Field<ralrerexSpyroTag>(portal.Api, "mSpyroTag"), copy, 8u, 8u));
        // The arguments are size then offset: 8 bytes from offset 8 end at byte 15 in block 0, but
        // 16 bytes from offset 8 reach byte 23 in block 1, which was never cached.
        Assert.False(Module1.CopyFromTag(Native.Field<ralrerexSpyroTag>(portal.Api, "mSpyroTag"), copy, 16u, 8u));
    }

    [Fact]
    public void NoSecondQueryWhileOneAwaitsItsAnswer()
    {
        TestPortal portal = new TestPortal().Connect();
        portal.Slots[1] = Figure.Sample();
        portal.Tick();
        portal.Tick();
        Assert.True(Module1.BeginRead(Native.Slot(portal.Api, 1), 0u, 32u, 0));
        portal.Answering = false;
        for (int i = 0; i < 5; i++)
            portal.Tick();
        // With no answer coming, the driver sends no second query over five ticks.
        Assert.Equal(1, portal.Commands.Count(c => c[0] == 'Q'));
    }

    [Fact]
    public void SessionDropsWhenAWirelessPortalStopsAnswering()
    {
        TestPortal portal = new TestPortal().Connect();
        portal.Answering = false;
        portal.Tick(30f);
        Assert.True(portal.Api.GetConnectionState());
        // Silence through a 30 tick keeps the session; 11 more, 41 in all, drops it, and Connect
        // brings it back.
        portal.Tick(11f);
        Assert.False(portal.Api.GetConnectionState());
        portal.Answering = true;
        portal.Connect();
        Assert.True(portal.Api.GetConnectionState());
    }
}
