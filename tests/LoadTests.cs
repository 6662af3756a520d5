/*
 * Builds figure images with the Figure helpers, places each one in a TestPortal slot and drives
 * the SpyroAPI load through it, then checks what the API reports. Each test connects a fresh
 * portal and places one image. It then calls Load for the whole sequence, or Run for a single
 * step, and ticks by hand where it must act in the middle of an operation. Together the tests
 * cover decoded values, the choice between the two data areas, a header CRC failure and a figure
 * lifted during loading.
 */
using SpyroPortal;
using Xunit;

public unsafe class LoadTests
{
    [Fact]
    public void PlacedFigureLoadsEveryValue()
    {
        // The API splits the 64-bit trading card value into two 32-bit halves: 0x0000000700000042
        // gives low 0x42 and high 7, as checked below. The second data area is passed as null, so
        // the image must load from the first area alone.
        byte[] image = Figure.Image(Figure.Header(0xCAFE0001, 0x1A3, 0x0000000700000042UL, 0x3205),
            Figure.Area(40000, 1234, 0x21, 9, "Spark", 345, 4), null);
        TestPortal portal = new TestPortal().Connect().Place(5, image);
        // Placing the figure is enough for the API to report ready before any load is asked for.
        Assert.Equal(SpyroSaveState.SAVESTATE_READY, portal.Api.Tag_GetState());
        Assert.Equal(SpyroSaveState.SAVESTATE_READY, portal.Load());

        SpyroAPI api = portal.Api;
        Assert.Equal(0xCAFE0001u, api.Tag_GetSerial());
        Assert.Equal(0x1A3u, api.Tag_GetToyType());
        Assert.Equal(SpyroToyType.kRalrerexSpyroTag_ToyType_LEGENDARY, api.Tag_GetToyClass());
        uint low, high;
        api.Tag_GetTradingCardID(&low, &high);
        Assert.Equal(0x42u, low);
        Assert.Equal(7u, high);
        Assert.Equal(0x3205u, api.Tag_GetSubType());
        // Class, year code and light-core flag are not passed in anywhere, so the test expects
        // them to be derived from the toy type and subtype in the header.
        Assert.Equal(3u, api.GetYearItemCode());
        Assert.True(api.IsLightCore());
        Assert.Equal(40000u, api.Tag_GetExperience());
        Assert.Equal(1234u, api.Tag_GetMoney());
        Assert.Equal(0x21u, api.Tag_GetPlatform());
        Assert.Equal(9u, api.Tag_GetHat());
        Assert.Equal("Spark", api.Tag_GetName());
        Assert.Equal(345u, api.Tag_GetHeroPoints());
    }

    [Fact]
    public void NewerIntactAreaWinsAndABrokenOneFallsBack()
    {
        // The two areas differ only in their values and in their last argument, 3 for the older
        // and 4 for the newer.
        byte[] header = Figure.Header(1, 0x1C, 1, 0);
        byte[] older = Figure.Area(100, 1, 0, 0, "Old", 10, 3);
        byte[] newer = Figure.Area(200, 2, 0, 0, "New", 20, 4);

        // The newer area comes first here and second in the next image, and both loads give 200,
        // so position in the image does not decide which area wins.
        TestPortal portal = new TestPortal().Connect().Place(0, Figure.Image(header, newer, older));
        Assert.Equal(SpyroSaveState.SAVESTATE_READY, portal.Load());
        Assert.Equal(200u, portal.Api.Tag_GetExperience());

        portal = new TestPortal().Connect().Place(0, Figure.Image(header, older, newer));
        Assert.Equal(SpyroSaveState.SAVESTATE_READY, portal.Load());
        Assert.Equal(200u, portal.Api.Tag_GetExperience());
        Assert.Equal(20u, portal.Api.Tag_GetHeroPoints());

        // Data that no longer matches its CRC, and a bad area header CRC, each lose to the other area.
        byte[] brokenData = (byte[])newer.Clone();
        brokenData[0x20] ^= 1;
        byte[] brokenHeader = (byte[])newer.Clone();
        brokenHeader[0x0E] ^= 1;
        foreach (byte[] broken in new[] { brokenData, brokenHeader })
        {
            portal = new TestPortal().Connect().Place(0, Figure.Image(header, older, broken));
            Assert.Equal(SpyroSaveState.SAVESTATE_READY, portal.Load());
            Assert.Equal(100u, portal.Api.Tag_GetExperience());
        }

        // With the older area spoiled as well, neither area passes its checks, and Load must
        // report a load error because no area is left to fall back to.
        byte[] brokenOlder = (byte[])older.Clone();
        brokenOlder[0x0A] ^= 1;
        portal = new TestPortal().Connect().Place(0, Figure.Image(header, brokenOlder, brokenData));
        Assert.Equal(SpyroSaveState.kSaveStateLoadError, portal.Load());
    }

    [Fact]
    public void BadHeaderCrcFailsTheHeaderLoad()
    {
        byte[] header = Figure.Header(1, 0x1C, 1, 0);
        // The byte is flipped after Header has built the bytes, so the stored header CRC no longer
        // matches. Only the header step is run, and that step alone must fail.
        header[4] ^= 1;
        TestPortal portal = new TestPortal().Connect().Place(0, Figure.Image(header, Figure.Area(1, 1, 0, 0, "A", 1, 1), null));
        Assert.Equal(SpyroSaveState.kSaveStateLoadError, portal.Run(portal.Api.Tag_Load_Header));
    }

    [Fact]
    public void LiftingTheFigureMidLoadFails()
    {
        TestPortal portal = new TestPortal().Connect().Place(3, Figure.Sample());
        Assert.Equal(SpyroSaveState.SAVESTATE_READY, portal.Run(portal.Api.Tag_Load_Header));
        portal.Api.Tag_Load_MagicMoment();
        // Six update-and-tick rounds leave the magic-moment load still in progress, which the next
        // assertion confirms before the figure is taken away.
        for (int i = 0; i < 6; i++)
        {
            portal.Api.Tag_Update();
            portal.Tick();
        }
        Assert.Equal(SpyroSaveState.SAVESTATE_BUSY, portal.Api.Tag_GetState());
        // Clearing the slot lifts the figure. Within 20 ticks the load must stop being busy, and
        // it must end in a load error rather than ready.
        portal.Slots[3] = null;
        portal.TickUntil(() => portal.Api.Tag_GetState() != SpyroSaveState.SAVESTATE_BUSY, 20);
        Assert.Equal(SpyroSaveState.kSaveStateLoadError, portal.Api.Tag_GetState());
    }
}
