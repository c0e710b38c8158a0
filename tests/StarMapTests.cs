// In galaxy select, the star-map rebuild waits for the release, and clicks on controls are ignored.
using System;
using GalacticScale;
using NebulaCompatibility;
using UnityEngine;
using Xunit;

public class StarMapTests : IDisposable
{
    /// <summary>
    /// The tests treat handle as a pointer position over a control and map as a position on the
    /// star map away from any control.
    /// </summary>
    private static readonly Vector3 handle = new Vector3(100, 35, 0), map = new Vector3(5, 500, 0);
    private readonly UIGalaxySelect select;
    /// <summary>
    /// Read after the constructor's first frame, so Rebuilt counts only the rebuilds a test itself
    /// causes.
    /// </summary>
    private readonly int rebuilds;

    public StarMapTests()
    {
        Host.Load();
        select = UIRoot.instance.galaxySelect;
        select._OnOpen();
        // A frame with no button down, so no press is held when a test starts.
        Frame(map, false);
        rebuilds = PatchOnUIGalaxySelect.rebuilds;
    }

    public void Dispose()
    {
        NebulaCompat.IsMultiplayerActive = false;
        // Releases both buttons for one frame so the next test does not begin inside a held press.
        Frame(map, false);
    }

    /// <summary>
    /// Sets the pointer and both buttons, with 0 as left and 1 as right, and then steps exactly one
    /// engine frame.
    /// </summary>
    private static void Frame(Vector3 pointer, bool left, bool right = false)
    {
        Input.mousePosition = pointer;
        Input.SetMouseButton(0, left);
        Input.SetMouseButton(1, right);
        Engine.Frame();
    }

    private int Rebuilt => PatchOnUIGalaxySelect.rebuilds - rebuilds;

    [Fact]
    public void ASliderDragRebuildsOnceOnRelease()
    {
        Frame(handle, true);
        for (int count = 10; count < 15; count++)
        {
            select.starCountSlider.value = count;
            Frame(handle, true);
        }
        // Five value changes (10 to 14) made while the press is held cause no rebuild at all.
        Assert.Equal(0, Rebuilt);
        Frame(handle, false);
        Frame(handle, false);
        // After the release frames there is exactly one rebuild, and it uses the last value,
        // giving 14 stars.
        Assert.Equal(1, Rebuilt);
        Assert.Equal(14, select.starmap.galaxyData.stars.Length);
    }

    [Fact]
    public void AClickOnAControlSelectsNoStar()
    {
        StarData[] stars = select.starmap.galaxyData.stars;
        // Puts star 0 under the handle, so a press there lands on both a control and a star, and
        // no star may be chosen.
        stars[0].position = handle;
        SystemDisplay.viewStar = null;
        Frame(handle, true);
        Assert.Null(SystemDisplay.viewStar);
        // A frame with the button up is needed first, so the next press starts fresh on the map.
        Frame(stars[1].position, false);
        Frame(stars[1].position, true);
        Assert.Same(stars[1], SystemDisplay.viewStar);
    }

    [Fact]
    public void ADragFromAControlBlocksTheMapUntilRelease()
    {
        StarData star = select.starmap.galaxyData.stars[1];
        SystemDisplay.viewStar = null;
        Frame(handle, true);
        // The press began on the control, so moving onto a star while still holding it selects
        // nothing.
        Frame(star.position, true);
        Frame(star.position, true);
        Assert.Null(SystemDisplay.viewStar);
        Frame(star.position, false);
        Frame(star.position, true);
        Assert.Same(star, SystemDisplay.viewStar);
    }

    [Fact]
    public void WithoutAHeldPressMultiplayerOrGalaxyDataTheRebuildIsAtOnce()
    {
        // With no button held the rebuild happens at once.
        select.starCountSlider.value = 5;
        Assert.Equal(1, Rebuilt);
        // A held press on the map still gives an immediate rebuild while multiplayer is active
        // (count 2).
        Frame(map, true);
        NebulaCompat.IsMultiplayerActive = true;
        select.starCountSlider.value = 6;
        Assert.Equal(2, Rebuilt);
        NebulaCompat.IsMultiplayerActive = false;
        // With galaxyData null the rebuild is also immediate and makes a new galaxy of 7 stars.
        select.starmap.galaxyData = null;
        select.starCountSlider.value = 7;
        Assert.Equal(3, Rebuilt);
        Assert.Equal(7, select.starmap.galaxyData.stars.Length);
    }

    [Fact]
    public void ARightClickOverAControlIsBlocked()
    {
        SystemDisplay.inSystemDisplay = true;
        // A right click over a control leaves the system display open. After a release frame, a
        // right click on the map closes it.
        Frame(handle, false, true);
        Assert.True(SystemDisplay.inSystemDisplay);
        Frame(map, false);
        Frame(map, false, true);
        Assert.False(SystemDisplay.inSystemDisplay);
    }
}
