/*
 * Drives saves through the SpyroAPI on a TestPortal, then inspects the same image array
 * afterwards, since the tests expect the portal's block writes to land in it. Each test loads the
 * sample figure, changes values and runs Tag_Save_Data. It then checks the logged write commands,
 * the raw bytes of each data area, or what a fresh portal loads from the image.
 */
using System.Linq;
using SpyroPortal;
using Xunit;

public unsafe class SaveTests
{
    /// <summary>
    /// Resealing a copy and comparing it with the original shows whether the area's CRCs were
    /// already correct. Cloning first keeps the original unchanged for the comparison.
    /// </summary>
    static byte[] Sealed(byte[] data)
    {
        return Figure.Seal((byte[])data.Clone());
    }

    [Fact]
    public void SavedValuesGoToTheOtherAreaAndLoadAfresh()
    {
        byte[] image = Figure.Sample();
        TestPortal portal = new TestPortal().Connect().Place(4, image);
        Assert.Equal(SpyroSaveState.SAVESTATE_READY, portal.Load());

        portal.Api.Tag_SetHeroPoints(7);
        portal.Api.Tag_SetExperience(40000);
        Assert.Equal(SpyroSaveState.SAVESTATE_READY, portal.Run(portal.Api.Tag_Save_Data));
        // Write commands begin with 'W'. The second save, with nothing changed since the first,
        // must add none.
        int writes = portal.Commands.Count(c => c[0] == 'W');
        Assert.Equal(SpyroSaveState.SAVESTATE_READY, portal.Run(portal.Api.Tag_Save_Data));
        Assert.Equal(writes, portal.Commands.Count(c => c[0] == 'W'));

        // The save goes to area 1 and sets its byte 9 to 2, while area 0 keeps 1, so the previous
        // data stays intact beside the new.
        byte[] written = Figure.ReadArea(image, 1);
        Assert.Equal(2, written[9]);
        Assert.Equal(written, Sealed(written));
        Assert.Equal(1, Figure.ReadArea(image, 0)[9]);

        TestPortal fresh = new TestPortal().Connect().Place(0, image);
        Assert.Equal(SpyroSaveState.SAVESTATE_READY, fresh.Load());
        Assert.Equal(7u, fresh.Api.Tag_GetHeroPoints());
        Assert.Equal(40000u, fresh.Api.Tag_GetExperience());
        Assert.Equal("Ember", fresh.Api.Tag_GetName());
    }

    [Fact]
    public void SaveWithNothingChangedWritesNoBlock()
    {
        TestPortal portal = new TestPortal().Connect().Place(4, Figure.Sample());
        portal.Load();
        Assert.Equal(SpyroSaveState.SAVESTATE_READY, portal.Run(portal.Api.Tag_Save_Data));
        Assert.DoesNotContain(portal.Commands, c => c[0] == 'W');
    }

    [Fact]
    public void RepeatedSaveCallsDoNotDisturbARunningSave()
    {
        byte[] image = Figure.Sample();
        TestPortal portal = new TestPortal().Connect().Place(4, image);
        portal.Load();
        portal.Api.Tag_SetHeroPoints(99);
        portal.Api.Tag_Save_Data();
        // Calling Tag_Save_Data again on every tick while the first save is busy must neither
        // restart it nor spoil it. The raw byte check shows the value 99 still reached area 1.
        portal.TickUntil(() =>
        {
            portal.Api.Tag_Save_Data();
            return portal.Api.Tag_GetState() != SpyroSaveState.SAVESTATE_BUSY;
        });
        Assert.Equal(SpyroSaveState.SAVESTATE_READY, portal.Api.Tag_GetState());
        Assert.Equal(99, Figure.ReadArea(image, 1)[0x4A]);
    }

    [Fact]
    public void FigureLiftedMidSaveFailsAndTheOldAreaStillLoads()
    {
        byte[] image = Figure.Sample();
        TestPortal portal = new TestPortal().Connect().Place(4, image);
        portal.Load();
        portal.Api.Tag_SetHeroPoints(55);
        portal.Api.Tag_Save_Data();
        // Ticks until at least three block writes have gone out, capped at 100 rounds, so the
        // figure is lifted while the new area is only partly written.
        for (int i = 0; portal.Commands.Count(c => c[0] == 'W') < 3 && i < 100; i++)
        {
            portal.Api.Tag_Update();
            portal.Tick();
        }
        portal.Slots[4] = null;
        portal.TickUntil(() => portal.Api.Tag_GetState() != SpyroSaveState.SAVESTATE_BUSY, 20);
        Assert.Equal(SpyroSaveState.kSaveStateLoadError, portal.Api.Tag_GetState());

        TestPortal fresh = new TestPortal().Connect().Place(0, image);
        Assert.Equal(SpyroSaveState.SAVESTATE_READY, fresh.Load());
        // The partly written area must lose to the untouched one, so the sample's original 40 hero
        // points load.
        Assert.Equal(40u, fresh.Api.Tag_GetHeroPoints());
    }
}
