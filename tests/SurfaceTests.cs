// The blueprint flatten threshold and the local planet surface repair.
using System;
using System.Linq;
using GalacticScale;
using GalacticScalePatch;
using UnityEngine;
using Xunit;

public class SurfaceTests : IDisposable
{
    /// <summary>
    /// Host.Load returns a log mark, and Repairs and the error check read only lines logged after
    /// it.
    /// </summary>
    private readonly int mark = Host.Load();
    /// <summary>
    /// A one-star galaxy; Planet is that star's first planet.
    /// </summary>
    private readonly StarData star = GS2.ProcessGalaxy(new GameDesc { starCount = 1 }).stars[0];
    private PlanetData Planet => star.planets[0];
    private PlanetSimulator Sim => Planet.gameObject.GetComponent<PlanetSimulator>();

    public void Dispose()
    {
        GameMain.localStar = null;
        GameMain.localPlanet = null;
        // Puts back the settings the tests change: a culling mask of -1 shows every layer, and
        // both editors are closed.
        Camera.main.cullingMask = -1;
        UIRoot.instance.uiGame.starmap.active = UIRoot.instance.uiGame.dysonEditor.active = false;
    }

    /// <summary>The game's arrival up to the factory load: the star is made local before its planet is modelled.</summary>
    private void ArriveAndModel()
    {
        GameMain.data.ArriveStar(star);
        GameMain.data.ArrivePlanet(Planet);
        PlanetModelingManager.ModelPlanet(Planet);
    }

    private void Arrive()
    {
        ArriveAndModel();
        // The factory-loaded event is what starts the surface repair.
        GameMain.data.OnActivePlanetFactoryLoaded(Planet);
    }

    private string[] Repairs() => Host.LoggedSince(mark).Where(l => l.StartsWith("[Warning:GalacticScaleFixes] Repaired")).ToArray();

    [Fact]
    public void ABlueprintFlattensMoreOnASmallPlanet()
    {
        // Builds a paste tool on a planet of the given radius with 40 previews offset by 1 mm
        // steps, and requires all three flatten paths to return the same count.
        int Flattened(float radius)
        {
            var tool = new BuildTool_BlueprintPaste { planet = new PlanetData { realRadius = radius }, castGroundPos = new Vector3(0, 100, 0) };
            for (int i = 1; i <= 40; i++) tool.bpPool.Add(new BuildPreview { lpos = new Vector3(i * 0.001f, 1, 0), lpos2 = new Vector3(0, 1, i * 0.001f) });
            Assert.True(tool.TryComputeFlattenTerrainReformOnOrigin(out int onOrigin));
            Assert.True(tool.TryComputeFlattenTerrainReform(tool.castGroundPos, out int reform));
            Assert.Equal(onOrigin, reform);
            Assert.Equal(reform, tool.ComputeFlattenTerrainReform(tool.castGroundPos));
            return reform;
        }
        // Each doubling of the radius halves the count: 100 gives 56, 200 gives 28 and 400 gives
        // 14.
        Assert.Equal(56, Flattened(100));
        Assert.Equal(28, Flattened(200));
        Assert.Equal(14, Flattened(400));
    }

    [Fact]
    public void CoreAndLayerRulesOnTheirEdges()
    {
        // Zero, negative, NaN and infinite radii all fall back to 0.0002, while radius 100 gives
        // 0.0008.
        foreach (float radius in new[] { 0, -5, float.NaN, float.PositiveInfinity })
            Assert.Equal(0.0002f, GalacticScaleFixes.CoreSquared(radius));
        Assert.Equal(0.0008f, GalacticScaleFixes.CoreSquared(100));
        // Layers outside 0 to 31, and layers 30 and 31, count as hidden even under the all-layers
        // mask -1.
        foreach (int layer in new[] { -1, 32, 30, 31 })
            Assert.True(GalacticScaleFixes.IsLayerHidden(layer, -1));
        // A zero mask does not hide layer 12, and neither does -1. A mask with only bit 12 cleared
        // does hide it.
        Assert.False(GalacticScaleFixes.IsLayerHidden(12, 0));
        Assert.False(GalacticScaleFixes.IsLayerHidden(12, -1));
        Assert.True(GalacticScaleFixes.IsLayerHidden(12, ~(1 << 12)));
    }

    [Fact]
    public void TheLocalPlanetSurfaceIsRepairedAfterItsFactoryLoads()
    {
        ArriveAndModel();
        Assert.Same(Sim, GameMain.universeSimulator.planetSimulators[0]);
        // Breaks four things at once: the simulator slot is emptied, a renderer is moved to layer
        // 12 while the camera hides that layer, the reform renderer is disabled and the pose is
        // offset.
        GameMain.universeSimulator.planetSimulators[0] = null;
        Camera.main.cullingMask = ~(1 << 12);
        Planet.meshRenderers[2].gameObject.layer = 12;
        Sim.reformRenderer.enabled = false;
        Planet.gameObject.transform.localPosition = new Vector3(5, 0, 0);
        GameMain.data.OnActivePlanetFactoryLoaded(Planet);
        Assert.Same(Sim, GameMain.universeSimulator.planetSimulators[0]);
        // The factory load undoes all four, moving the renderer back to layer 9, and logs exactly
        // one warning with every flag true.
        Assert.Equal(9, Planet.meshRenderers[2].gameObject.layer);
        Assert.True(Sim.reformRenderer.enabled);
        Assert.Equal(Vector3.zero, Planet.gameObject.transform.localPosition);
        Assert.Equal($"[Warning:GalacticScaleFixes] Repaired local planet surface on {Planet.name} (reattached=True, layers=True, reform=True, pose=True)",
                     Assert.Single(Repairs()));
    }

    [Fact]
    public void AnEmptySlotIsRefilledFromThePlanetBeingModelled()
    {
        var root = new GameObject("modelling");
        PlanetSimulator sim = root.AddComponent<PlanetSimulator>();
        (PlanetModelingManager.currentModelingPlanet, PlanetModelingManager.tmpPlanetGameObject) = (Planet, root);
        GameMain.data.ArriveStar(star);
        (PlanetModelingManager.currentModelingPlanet, PlanetModelingManager.tmpPlanetGameObject) = (null, null);
        Assert.Same(sim, GameMain.universeSimulator.planetSimulators[0]);
        Assert.Null(GameMain.universeSimulator.planetSimulators[1]);
    }

    [Fact]
    public void NothingIsRepairedWhileAnEditorIsOpenOrTheFactoryLoads()
    {
        Arrive();
        Sim.reformRenderer.enabled = false;
        // An open starmap and an open Dyson editor each block the repair.
        UIRoot.instance.uiGame.starmap.active = true;
        GameMain.data.OnActivePlanetFactoryLoaded(Planet);
        UIRoot.instance.uiGame.starmap.active = false;
        UIRoot.instance.uiGame.dysonEditor.active = true;
        GameMain.data.OnActivePlanetFactoryLoaded(Planet);
        UIRoot.instance.uiGame.dysonEditor.active = false;
        // OnActivePlanetLoaded also skips the repair while factoryLoading is set. Only the last
        // call, made with it cleared, re-enables the renderer.
        Planet.factoryLoading = true;
        GameMain.data.OnActivePlanetLoaded(Planet);
        Assert.False(Sim.reformRenderer.enabled);
        Planet.factoryLoading = false;
        GameMain.data.OnActivePlanetLoaded(Planet);
        Assert.True(Sim.reformRenderer.enabled);
    }

    [Fact]
    public void TheCheckRunsOnEvery120thMainPlayerTickAndLogsOneErrorAtMost()
    {
        Arrive();
        Sim.reformRenderer.enabled = false;
        // Ticks the main player until a check has repaired once, so the counting below starts
        // right after a check.
        for (int i = 0; i < 120 && !Sim.reformRenderer.enabled; i++) GameMain.mainPlayer.GameTick(i);
        Sim.reformRenderer.enabled = false;
        var other = new Player();
        // Ticks from a player other than the main one do not advance the check.
        for (int i = 0; i < 240; i++) other.GameTick(i);
        for (int i = 0; i < 119; i++) GameMain.mainPlayer.GameTick(i);
        Assert.False(Sim.reformRenderer.enabled);
        // 119 ticks are not enough, and the 120th tick runs the check.
        GameMain.mainPlayer.GameTick(119);
        Assert.True(Sim.reformRenderer.enabled);

        // With planetData null the check throws. Over 240 ticks, which is two checks, only one
        // error line is logged.
        Planet.bodyObject.layer = 3;
        Sim.planetData = null;
        for (int i = 0; i < 240; i++) GameMain.mainPlayer.GameTick(i);
        Assert.Single(Host.LoggedSince(mark), l => l.StartsWith("[Error:GalacticScaleFixes] Surface check: System.NullReferenceException"));
    }
}
