// The generation lock, the scan loop on its thread and the planet scan.
using System;
using System.Linq;
using System.Threading;
using GalacticScale;
using HarmonyLib;
using Xunit;
using PMM = PlanetModelingManager;

public class ScanTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this runs before every test. The log length it
    /// returns lets a test read only the lines logged after its own setup.
    /// </summary>
    private readonly int mark = Host.Load();
    private readonly StarData star = GS2.ProcessGalaxy(new GameDesc { starCount = 1 }).stars[0];
    private PlanetData Rocky => star.planets[0];
    private PlanetData Gas => star.planets.Last();

    /// <summary>
    /// xUnit calls this after each test. It clears the static state tests share, so one test's
    /// local planet, scan error or Modeler state cannot leak into the next.
    /// </summary>
    public void Dispose()
    {
        GameMain.localPlanet = null;
        PMM.planetScanThreadError = null;
        Modeler.Reset();
    }

    private static void WaitFor(Func<bool> condition)
    {
        // Polls up to 500 times at 10 ms, about five seconds. The final assert makes a timeout
        // fail the test instead of passing silently.
        for (int i = 0; i < 500 && !condition(); i++) Thread.Sleep(10);
        Assert.True(condition());
    }

    private static Thread StartScanThread()
    {
        // A background thread cannot keep the test process alive if a failing test never stops it.
        var thread = new Thread(Modeler.Scan) { IsBackground = true };
        // Registered and flagged Running before Start, since
        // ALoadingPlanetIsDroppedAndAReplacedThreadEnds expects the loop to end once
        // planetScanThread names another thread.
        PMM.planetScanThread = thread;
        PMM.planetScanThreadFlag = PMM.ThreadFlag.Running;
        thread.Start();
        return thread;
    }

    private static void StopScanThread(Thread thread)
    {
        // The loop, not the test, must move the flag from Ending to Ended.
        PMM.planetScanThreadFlag = PMM.ThreadFlag.Ending;
        Assert.True(thread.Join(5000));
        Assert.Equal(PMM.ThreadFlag.Ended, PMM.planetScanThreadFlag);
    }

    private static void Scan(params PlanetData[] planets)
    {
        // Returns once every planet's scanning flag is false. A request that is dropped must
        // therefore clear the flag too, or WaitFor fails.
        foreach (PlanetData planet in planets) PMM.RequestScanPlanet(planet);
        WaitFor(() => planets.All(p => !p.scanning));
    }

    /// <summary>The fault a test asks for: a terrain step that throws on the named planet.</summary>
    private static Exception fault;
    private static string faultyPlanet;
    /// <summary>
    /// Harmony fills a prefix parameter named __instance with the patched object. An exception
    /// thrown here propagates out of GenerateTerrain as if the terrain step had failed.
    /// </summary>
    private static void ThrowOnFaultyPlanet(PlanetAlgorithm __instance)
    {
        if (__instance.planet.name == faultyPlanet) throw fault;
    }

    private static void WithFault(PlanetData planet, Exception e, Action run)
    {
        var harmony = new Harmony("tests.fault");
        // The patch is removed in finally under the same id, so a failing assert cannot leave the
        // fault active for later tests.
        harmony.Patch(AccessTools.Method(typeof(GS2PlanetAlgorithm), nameof(GS2PlanetAlgorithm.GenerateTerrain)),
            prefix: new HarmonyMethod(typeof(ScanTests), nameof(ThrowOnFaultyPlanet)));
        (faultyPlanet, fault) = (planet.name, e);
        try { run(); }
        finally { harmony.UnpatchAll("tests.fault"); }
    }

    [Fact]
    public void GenerationWaitsForTheScanPassAndClearsTheViewState()
    {
        SystemDisplay.viewStar = star;
        SystemDisplay.inSystemDisplay = true;
        Modeler.processing.Add(Rocky);
        var held = new ManualResetEventSlim();
        bool passEnded = false;
        // held.Wait ensures this thread owns planetProcessingLock before ProcessGalaxy starts.
        // passEnded being true afterwards shows generation waited the full 300 ms for the lock.
        new Thread(() => { lock (PMM.planetProcessingLock) { held.Set(); Thread.Sleep(300); passEnded = true; } }).Start();
        held.Wait();
        GS2.ProcessGalaxy(new GameDesc());
        Assert.True(passEnded);
        Assert.Null(SystemDisplay.viewStar);
        Assert.False(SystemDisplay.inSystemDisplay);
        Assert.Empty(Modeler.processing);
    }

    [Fact]
    public void GenerationThatThrowsReleasesTheLock()
    {
        Assert.Throws<NullReferenceException>(() => GS2.ProcessGalaxy(null));
        // Monitor.IsEntered reports only on the calling thread, which is the one that ran
        // ProcessGalaxy.
        Assert.False(Monitor.IsEntered(PMM.planetProcessingLock));
    }

    [Fact]
    public void TheScanThreadScansQueuedPlanetsAndEnds()
    {
        Thread thread = StartScanThread();
        Scan(star.planets);
        Assert.All(star.planets, p => Assert.True(p.scanned));
        Assert.All(star.planets, p => Assert.Equal(1, p.scansEnded));
        StopScanThread(thread);
    }

    [Fact]
    public void ALoadingPlanetIsDroppedAndAReplacedThreadEnds()
    {
        Thread thread = StartScanThread();
        Rocky.loading = true;
        Scan(Rocky);
        Assert.False(Rocky.scanned);
        Assert.Equal(0, Rocky.scansEnded);

        // An unstarted thread takes the scan thread's place. The flag is then set to Ended by
        // hand, since the loop leaves through the mismatch path.
        PMM.planetScanThread = new Thread(() => { });
        Assert.True(thread.Join(5000));
        Assert.Contains("[Info:GalacticScale] End due to planetCalculateThread mismatch", Host.LoggedSince(mark));
        PMM.planetScanThreadFlag = PMM.ThreadFlag.Ended;
    }

    [Fact]
    public void OnlyTheFirstErrorIsKept()
    {
        Thread thread = StartScanThread();
        WithFault(Rocky, new InvalidOperationException("first"), () => Scan(Rocky));
        WithFault(Gas, new InvalidOperationException("second"), () => Scan(Gas));
        // The stored error is the exception's ToString, which begins
        // "System.InvalidOperationException: first". The "second" fault must not replace it.
        Assert.StartsWith("System.InvalidOperationException: first", PMM.planetScanThreadError);
        Assert.False(Rocky.scanned);
        Assert.Null(Rocky.data);
        Assert.Empty(Modeler.processing);
        StopScanThread(thread);
    }

    [Fact]
    public void AfterOutOfMemoryEveryRequestIsDroppedUntilReset()
    {
        Thread thread = StartScanThread();
        WithFault(Rocky, new OutOfMemoryException(), () => Scan(Rocky));
        // The request after OutOfMemoryException is dropped, so scansEnded stays 0. Only after
        // Modeler.Reset does the same request scan.
        Scan(star.planets[1]);
        Assert.Equal(0, star.planets[1].scansEnded);
        Modeler.Reset();
        Scan(star.planets[1]);
        Assert.True(star.planets[1].scanned);
        StopScanThread(thread);
    }

    [Fact]
    public void APlanetScanBuildsTheSurfaceSummarisesAndFreesTheData()
    {
        Assert.True(Modeler.ScanPlanetGS(Rocky));
        Assert.NotEmpty(Rocky.veinGroups);
        Assert.NotEqual(default, Rocky.birthPoint);
        Assert.Null(Rocky.data);
        Assert.Null(Rocky.aux);
        Assert.Equal(1, Rocky.scansEnded);
        Assert.Contains(PMM.planetScanThreadLogs, line => line.EndsWith("Planet: " + Rocky.name) && line.StartsWith("[Terrain]:"));
    }

    [Fact]
    public void NoAlgorithmGivesFalse()
    {
        Rocky.algoId = 0;
        Assert.False(Modeler.ScanPlanetGS(Rocky));
        Assert.Equal(0, Rocky.scansEnded);
    }

    [Fact]
    public void TheLocalGasGiantKeepsItsDataWithNoVegetablesOrVeins()
    {
        GameMain.localPlanet = Gas;
        Assert.True(Modeler.ScanPlanetGS(Gas));
        // A precision of p gives p·p heights. Cursors of 1 mean empty pools, because slot 0 is not
        // used.
        Assert.Equal(Gas.precision * Gas.precision, Gas.data.heightData.Length);
        Assert.Equal(1, Gas.data.vegeCursor);
        Assert.Equal(1, Gas.data.veinCursor);
        Assert.Empty(Gas.veinGroups);
    }

    [Fact]
    public void APlanetWithDataIsNotRegenerated()
    {
        var data = Rocky.data = new PlanetRawData(4);
        data.CalcVerts();
        // The chained assignment sets veinCursor to 1 and writes the vein into slot 1. Raising the
        // cursor to 2 marks that one vein as present.
        data.veinPool[data.veinCursor = 1] = new VeinData { type = 3, amount = 10 };
        data.veinCursor = 2;
        Assert.True(Modeler.ScanPlanetGS(Rocky));
        Assert.Same(data, Rocky.data);
        // All heights stay 0, as in the fresh PlanetRawData, so the given data was summarised
        // without being regenerated.
        Assert.All(data.heightData, h => Assert.Equal(0, h));
        Assert.Equal(3, Assert.Single(Rocky.veinGroups).type);
        Assert.Equal(1, Rocky.scansEnded);
    }
}
