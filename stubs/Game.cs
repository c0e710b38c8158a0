// Stand-in for the game (its classes live in the global namespace): the galaxy and planet data, the
// planet scan and modelling, the universe and planet simulators, the player, the blueprint paste tool
// and the UI that the plug-in and GalacticScale touch. DSPGame.LoadScene builds the scene of objects.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using GalacticScale;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public enum EPlanetType { None, Ocean, Desert, Ice, Gas }

public struct VectorLF3
{
    public double x, y, z;
    public VectorLF3(double x, double y, double z) { this.x = x; this.y = y; this.z = z; }
    public static VectorLF3 operator +(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static VectorLF3 operator -(VectorLF3 a, VectorLF3 b) => new VectorLF3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static VectorLF3 operator *(VectorLF3 a, double d) => new VectorLF3(a.x * d, a.y * d, a.z * d);
    public static explicit operator Vector3(VectorLF3 v) => new Vector3((float)v.x, (float)v.y, (float)v.z);
}

public class GameDesc
{
    public int galaxySeed = 1;
    public int starCount = 8;
}

public class GalaxyData
{
    public StarData[] stars;
}

public class StarData
{
    public int index;
    public string name;
    /// <summary>Where the galaxy-select star map draws the star, in screen pixels.</summary>
    public Vector3 position;
    public PlanetData[] planets;
    public int planetCount => planets.Length;
}

public struct VeinData
{
    public int type, amount, vertex;
}

public class PlanetData
{
    public struct VeinGroup { public int type, count; public long amount; }

    public StarData star;
    public int index, precision, seed, algoId;
    public string name;
    public string displayName => name;
    public EPlanetType type;
    public float realRadius, waterPercent;
    public double mod_x, mod_y;
    public VectorLF3 uPosition;
    public PlanetRawData data;
    public PlanetAuxData aux;
    public byte[] modData;
    public VeinGroup[] veinGroups;
    public Vector3 birthPoint;
    public int scansEnded;
    public volatile bool scanning, scanned, loading, loaded, factoryLoading;
    public GameObject gameObject, bodyObject;
    public MeshRenderer[] meshRenderers;

    /// <summary>Counts the veins of the raw data by type.</summary>
    public void SummarizeVeinGroups()
    {
        veinGroups = data.veinPool.Take(data.veinCursor).Skip(1).GroupBy(v => v.type).OrderBy(g => g.Key)
            .Select(g => new VeinGroup { type = g.Key, count = g.Count(), amount = g.Sum(v => (long)v.amount) }).ToArray();
    }

    /// <summary>The player is born on the highest point of the surface.</summary>
    public void GenBirthPoints()
    {
        int top = Array.IndexOf(data.heightData, data.heightData.Max());
        birthPoint = data.vertices[top] * (data.heightData[top] / 100f);
    }

    public void NotifyScanEnded() => scansEnded++;

    public void NotifyLoaded()
    {
        loaded = true;
        loading = false;
        if (this == GameMain.localPlanet) GameMain.data.OnActivePlanetLoaded(this);
    }
}

/// <summary>The surface: vertices on the unit sphere, their heights in centimetres, vegetables and veins.</summary>
public class PlanetRawData
{
    public readonly int precision;
    public Vector3[] vertices;
    public ushort[] heightData;
    public int[] vegePool;
    public VeinData[] veinPool;
    public int vegeCursor, veinCursor;

    public PlanetRawData(int precision) { this.precision = precision; }

    public byte[] InitModData(byte[] refModData) => refModData ?? new byte[precision * precision / 2];

    /// <summary>Spreads precision² vertices evenly over the sphere (a Fibonacci lattice).</summary>
    public void CalcVerts()
    {
        int n = precision * precision;
        vertices = new Vector3[n];
        heightData = new ushort[n];
        vegePool = new int[n + 1];
        veinPool = new VeinData[n + 1];
        for (int i = 0; i < n; i++)
        {
            float y = 1 - 2f * (i + 0.5f) / n, r = (float)Math.Sqrt(1 - y * y), phi = i * 2.3999632f;
            vertices[i] = new Vector3((float)Math.Cos(phi) * r, y, (float)Math.Sin(phi) * r);
        }
    }

    public void Free() { vertices = null; heightData = null; vegePool = null; veinPool = null; }
}

public class PlanetAuxData
{
    public PlanetData planet;
    public PlanetAuxData(PlanetData planet) { this.planet = planet; }
    public void Free() => planet = null;
}

/// <summary>The steps that build a planet's surface; this base builds nothing.</summary>
public class PlanetAlgorithm
{
    public readonly PlanetData planet;
    public PlanetAlgorithm(PlanetData planet) { this.planet = planet; }
    public virtual void GenerateTerrain(double modX, double modY) { }
    public virtual void CalcWaterPercent() { }
    public virtual void GenerateVegetables() { }
    public virtual void GenerateVeins() { }
}

public class HighStopwatch
{
    private readonly Stopwatch watch = new Stopwatch();
    public void Begin() => watch.Restart();
    public double duration => watch.Elapsed.TotalSeconds;
}

public static class PlanetModelingManager
{
    public enum ThreadFlag { Ended, Running, Ending }

    public static readonly object planetProcessingLock = new object(), planetScanThreadFlagLock = new object();
    public static Thread planetScanThread;
    public static ThreadFlag planetScanThreadFlag;
    public static readonly Queue<PlanetData> scnPlanetReqList = new Queue<PlanetData>();
    public static string planetScanThreadError;
    public static List<string> planetScanThreadLogs = new List<string>();
    public static PlanetData currentModelingPlanet;
    public static GameObject tmpPlanetGameObject;

    /// <summary>As GalacticScale patches it: its own algorithm for its planets, none for the others.</summary>
    public static PlanetAlgorithm Algorithm(PlanetData planet) =>
        planet.algoId == 0 ? new NullAlgorithm(planet) : (PlanetAlgorithm)new GS2PlanetAlgorithm(planet);

    public static void RequestScanPlanet(PlanetData planet)
    {
        lock (scnPlanetReqList)
        {
            planet.scanning = true;
            scnPlanetReqList.Enqueue(planet);
        }
    }

    /// <summary>
    /// Builds the planet's objects in the modeler's temporary object: the root with its simulator and
    /// collider, the body (the visible surface) with its chunk renderers, and the reform renderer; then
    /// hands them to the planet, which has loaded.
    /// </summary>
    public static void ModelPlanet(PlanetData planet)
    {
        currentModelingPlanet = planet;
        GameObject root = tmpPlanetGameObject = new GameObject(planet.name);
        var sim = root.AddComponent<PlanetSimulator>();
        sim.planetData = planet;
        sim.sphereCollider = root.AddComponent<SphereCollider>();
        GameObject body = Child(root, "Body");
        planet.meshRenderers = Enumerable.Range(0, 4).Select(i => Child(body, "Chunk " + i).AddComponent<MeshRenderer>()).ToArray();
        sim.reformRenderer = Child(body, "Reform").AddComponent<MeshRenderer>();
        foreach (MeshRenderer r in planet.meshRenderers.Append(sim.reformRenderer)) r.gameObject.layer = 9;
        planet.gameObject = root;
        planet.bodyObject = body;
        sim.SetLayers();
        currentModelingPlanet = null;
        tmpPlanetGameObject = null;
        planet.NotifyLoaded();
    }

    private static GameObject Child(GameObject parent, string name)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        return child;
    }
}

public class AmbientDesc : MonoBehaviour
{
    public Cubemap reflectionMap;
}

public class PlanetSimulator : MonoBehaviour
{
    public PlanetData planetData;
    public MeshRenderer reformRenderer;
    public SphereCollider sphereCollider;
    private bool layerSet;

    /// <summary>Puts the root on layer 0 and the body on layer 9, once.</summary>
    public void SetLayers()
    {
        if (layerSet) return;
        gameObject.layer = 0;
        planetData.bodyObject.layer = 9;
        layerSet = true;
    }

    /// <summary>The local planet is the scene's origin; any other planet sits where it is from the player.</summary>
    public void UpdateUniversalPosition(VectorLF3 playerUPos, Vector3 cameraPos)
    {
        transform.localPosition = planetData == GameMain.localPlanet ? Vector3.zero : (Vector3)(planetData.uPosition - playerUPos);
        transform.localScale = Vector3.one;
        transform.localRotation = Quaternion.identity;
    }
}

public class UniverseSimulator : MonoBehaviour
{
    public PlanetSimulator[] planetSimulators;

    /// <summary>One slot a planet of the star, holding the simulator of its loaded object, if it has one yet.</summary>
    public void SetLocalStar(StarData star)
    {
        planetSimulators = star.planets.Select(p => p.gameObject == null ? null : p.gameObject.GetComponent<PlanetSimulator>()).ToArray();
    }
}

public class Player
{
    public VectorLF3 uPosition, uVelocity;
    public void GameTick(long time) => uPosition += uVelocity * (1 / 60.0);
}

public class GameData
{
    public void ArriveStar(StarData star)
    {
        GameMain.localStar = star;
        GameMain.universeSimulator.SetLocalStar(star);
    }

    public void ArrivePlanet(PlanetData planet)
    {
        GameMain.localPlanet = planet;
        planet.loading = true;
        planet.factoryLoading = true;
    }

    /// <summary>GalacticScale's postfix restores the surface of the planet that has loaded.</summary>
    public void OnActivePlanetLoaded(PlanetData planet) => PatchOnGameData.RestoreLocalPlanetSurface(planet);

    public void OnActivePlanetFactoryLoaded(PlanetData planet) => planet.factoryLoading = false;
}

public static class GameMain
{
    public static bool isRunning, isLoading;
    public static GameData data;
    public static Player mainPlayer;
    public static StarData localStar;
    public static PlanetData localPlanet;
    public static UniverseSimulator universeSimulator;
}

public static class DSPGame
{
    public static bool IsMenuDemo;

    /// <summary>Builds the scene once: camera, event system, universe, player and the UI.</summary>
    public static void LoadScene()
    {
        if (UIRoot.instance != null) return;
        new GameObject("Main Camera") { tag = "MainCamera" }.AddComponent<Camera>();
        new GameObject("EventSystem").AddComponent<EventSystem>();
        GameMain.universeSimulator = new GameObject("Universe").AddComponent<UniverseSimulator>();
        GameMain.data = new GameData();
        GameMain.mainPlayer = new Player();
        UIRoot root = new GameObject("UI Root").AddComponent<UIRoot>();
        root.uiGame = Child<UIGame>(root, "Game");
        root.uiGame.starmap = Child<UIStarmap>(root.uiGame, "Starmap");
        root.uiGame.dysonEditor = Child<UIDysonEditor>(root.uiGame, "Dyson Editor");
        UIGalaxySelect select = root.galaxySelect = Child<UIGalaxySelect>(root, "Galaxy Select");
        select.starmap = Child<UIVirtualStarmap>(select, "Virtual Starmap");
        select.starCountSlider = Child<Slider>(select, "Star Count");
        select.starCountSlider.value = select.gameDesc.starCount;
        select.starCountSlider.onValueChanged += select.OnStarCountSliderValueChange;
        Child<Graphic>(select.starCountSlider, "Handle").rect = new Rect(20, 20, 200, 30);
    }

    private static T Child<T>(Component parent, string name) where T : Component
    {
        var go = new GameObject(name);
        go.transform.parent = parent.transform;
        return go.AddComponent<T>();
    }
}

public class ManualBehaviour : MonoBehaviour
{
    public bool active;
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public bool backToMainMenu;
    public UIGame uiGame;
    public UIGalaxySelect galaxySelect;
    private void Awake() => instance = this;
}

public class UIGame : ManualBehaviour
{
    public UIStarmap starmap;
    public UIDysonEditor dysonEditor;
}

public class UIStarmap : ManualBehaviour { }

public class UIDysonEditor : ManualBehaviour { }

public class UIGalaxySelect : ManualBehaviour
{
    public GameDesc gameDesc = new GameDesc();
    public UIVirtualStarmap starmap;
    public Slider starCountSlider;

    /// <summary>GalacticScale's postfix marks that galaxy select is open.</summary>
    public void _OnOpen()
    {
        active = true;
        SystemDisplay.inGalaxySelect = true;
        SetStarmapGalaxy();
    }

    public void OnStarCountSliderValueChange(float value)
    {
        gameDesc.starCount = (int)value;
        SetStarmapGalaxy();
    }

    /// <summary>GalacticScale's prefix replaces the game's own rebuild.</summary>
    public void SetStarmapGalaxy() => PatchOnUIGalaxySelect.SetStarmapGalaxy(this);
}

public class UIVirtualStarmap : MonoBehaviour
{
    public GalaxyData galaxyData;

    /// <summary>GalacticScale's patch of the star map's update: a held left button clicks, a right press right-clicks.</summary>
    private void Update()
    {
        if (Input.GetMouseButton(0)) SystemDisplay.OnStarMapClick();
        if (Input.GetMouseButtonDown(1)) SystemDisplay.OnStarMapRightClick();
    }
}

public static class VFInput
{
    public struct InputValue { public bool pressing; }
    public static InputValue rtsConfirm => new InputValue { pressing = Input.GetMouseButton(0) };
}

public class BuildPreview
{
    public Vector3 lpos, lpos2;
}

/// <summary>
/// The flatten steps count the preview ends inside the flatten core around a point: the squared
/// distance between unit directions below 0.0002, for the start and for the end of each preview.
/// </summary>
public class BuildTool_BlueprintPaste
{
    public PlanetData planet;
    public Vector3 castGroundPos;
    public readonly List<BuildPreview> bpPool = new List<BuildPreview>();

    public bool TryComputeFlattenTerrainReformOnOrigin(out int count)
    {
        count = CountInCore(castGroundPos, 0.0002f, 0.0002f);
        return count > 0;
    }

    public bool TryComputeFlattenTerrainReform(Vector3 center, out int count)
    {
        count = CountInCore(center, 0.0002f, 0.0002f);
        return count > 0;
    }

    public int ComputeFlattenTerrainReform(Vector3 center) => CountInCore(center, 0.0002f, 0.0002f);

    private int CountInCore(Vector3 center, float startCore, float endCore)
    {
        Vector3 c = center.normalized;
        return bpPool.Count(bp => (bp.lpos.normalized - c).sqrMagnitude < startCore) +
               bpPool.Count(bp => (bp.lpos2.normalized - c).sqrMagnitude < endCore);
    }
}
