// Stand-in for GalacticScale, the galaxy-generation mod that the plug-in corrects (namespace
// GalacticScale, and NebulaCompatibility for its multiplayer check): generation, planet scan, themes,
// settings, logging and its galaxy-select hooks, each in the plain form that the plug-in's patches expect.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = System.Random;

namespace NebulaCompatibility
{
    public static class NebulaCompat
    {
        public static bool IsMultiplayerActive;
    }
}

namespace GalacticScale
{
    public static class GS2
    {
        private static readonly ManualLogSource logger = BepInEx.Logging.Logger.CreateLogSource("GalacticScale");
        public static ThemeLibrary externalThemes = new ThemeLibrary();

        public static void Log(string text) => logger.LogInfo(text);
        public static void Warn(string text) => logger.LogWarning(text);
        public static void Error(string text) => logger.LogError(text);

        /// <summary>
        /// Clears the settings, then builds the galaxy from the seed: stars placed on the galaxy-select
        /// map, two to four planets each, the outermost a gas giant.
        /// </summary>
        public static GalaxyData ProcessGalaxy(GameDesc desc)
        {
            GSSettings.Reset();
            var random = new Random(desc.galaxySeed);
            var galaxy = new GalaxyData { stars = new StarData[desc.starCount] };
            for (int i = 0; i < galaxy.stars.Length; i++)
            {
                var star = galaxy.stars[i] = new StarData
                {
                    index = i, name = "Star " + (i + 1), planets = new PlanetData[2 + random.Next(3)],
                    position = new Vector3(300 + random.Next(700), 100 + random.Next(600), 0),
                };
                for (int j = 0; j < star.planets.Length; j++)
                {
                    bool gas = j == star.planets.Length - 1;
                    star.planets[j] = new PlanetData
                    {
                        star = star, index = j, name = star.name + " " + (char)('a' + j), algoId = 1, seed = random.Next(),
                        type = gas ? EPlanetType.Gas : (EPlanetType)random.Next(1, 4), realRadius = gas ? 600 : random.Next(100, 301),
                        precision = gas ? 16 : 24, mod_x = random.NextDouble() * 2, mod_y = random.NextDouble() * 2,
                        uPosition = new VectorLF3(star.position.x, star.position.y, j) * 40000,
                    };
                }
            }
            Log($"Generated {galaxy.stars.Length} stars with {galaxy.stars.Sum(s => s.planetCount)} planets");
            return galaxy;
        }

        public static bool LoadSettingsFromJson(string path)
        {
            if (!File.Exists(path))
            {
                Warn("Settings file not found: " + path);
                return false;
            }
            GSSettings.json = File.ReadAllText(path);
            return GSSettings.json.Length > 0;
        }

        public static void DumpException(Exception e) => Error($"{e.GetType().Name}: {e.Message}\n{e.StackTrace}");
    }

    public static class GSSettings
    {
        public static ThemeLibrary ThemeLibrary = new ThemeLibrary();
        public static string json;

        /// <summary>Clears the galaxy settings: the loaded text and the themes made for the galaxy.</summary>
        public static void Reset()
        {
            ThemeLibrary = new ThemeLibrary();
            json = null;
        }
    }

    public class ThemeLibrary : Dictionary<string, GSTheme>
    {
        private static ThemeLibrary vanilla;

        /// <summary>The game's own themes, made once.</summary>
        public static ThemeLibrary Vanilla()
        {
            if (vanilla != null) return vanilla;
            vanilla = new ThemeLibrary();
            foreach (string name in new[] { "Mediterranean", "GasGiant" })
            {
                Material Part(string part) => new Material { name = name + " " + part };
                AmbientDesc ambient = new GameObject(name + " ambient").AddComponent<AmbientDesc>();
                ambient.reflectionMap = new Cubemap(4) { name = name + " reflection" };
                vanilla[name] = new GSTheme(name)
                {
                    terrainMat = Part("terrain"), oceanMat = Part("ocean"), atmosMat = Part("atmosphere"),
                    nephogramMat = Part("nephogram"), cloudMat = Part("clouds"), thumbMat = Part("thumb"),
                    minimapMat = Part("minimap"), ambientDesc = ambient, ambientSfx = new AudioClip { name = name + " sound" },
                    AmbientSettings = new GSAmbientSettings { ReflectionMap = ambient.reflectionMap },
                };
            }
            return vanilla;
        }
    }

    public class GSTheme
    {
        public string Name;
        public Material terrainMat, oceanMat, atmosMat, nephogramMat, cloudMat, thumbMat, minimapMat;
        public AmbientDesc ambientDesc;
        public AudioClip ambientSfx;
        public GSAmbientSettings AmbientSettings;
        public Color terrainTint = Color.white, oceanTint = Color.white;

        public GSTheme(string name) { Name = name; }

        /// <summary>Copies the source's materials, ambient description, sound and ambient settings.</summary>
        public void CopyFrom(GSTheme source)
        {
            terrainMat = Object.Instantiate(source.terrainMat);
            oceanMat = Object.Instantiate(source.oceanMat);
            atmosMat = Object.Instantiate(source.atmosMat);
            nephogramMat = Object.Instantiate(source.nephogramMat);
            cloudMat = Object.Instantiate(source.cloudMat);
            thumbMat = Object.Instantiate(source.thumbMat);
            minimapMat = Object.Instantiate(source.minimapMat);
            ambientDesc = Object.Instantiate(source.ambientDesc);
            ambientSfx = Object.Instantiate(source.ambientSfx);
            AmbientSettings = source.AmbientSettings?.Clone();
            terrainTint = source.terrainTint;
            oceanTint = source.oceanTint;
        }

        /// <summary>A copy of the template with its main and normal textures read from files.</summary>
        public Material CreateMaterial(Material template, string texturePath, string normalPath)
        {
            Material material = Object.Instantiate(template);
            material.SetTexture("_MainTex", Utils.GetTextureFromFile(texturePath));
            material.SetTexture("_NormalTex", Utils.GetTextureFromFile(normalPath));
            return material;
        }

        public void ProcessTints()
        {
            terrainMat = TintMaterial(terrainMat, terrainTint);
            oceanMat = TintMaterial(oceanMat, oceanTint);
        }

        public static Material TintMaterial(Material material, Color tint)
        {
            Material tinted = Object.Instantiate(material);
            tinted.color = material.color * tint;
            return tinted;
        }
    }

    public class GSAmbientSettings
    {
        public Cubemap ReflectionMap;
        public Color Color = Color.white;

        /// <summary>The theme's ambient description reflects this settings' cubemap in its tint.</summary>
        public void ToTheme(GSTheme theme)
        {
            theme.AmbientSettings = this;
            theme.ambientDesc.reflectionMap = Utils.TintCubeMap(ReflectionMap, Color);
        }

        public GSAmbientSettings Clone()
        {
            var copy = (GSAmbientSettings)MemberwiseClone();
            copy.ReflectionMap = Object.Instantiate(ReflectionMap);
            return copy;
        }
    }

    public static class Utils
    {
        public static Texture GetTextureFromFile(string path)
        {
            if (!File.Exists(path)) return null;
            var texture = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(path) };
            texture.LoadImage(File.ReadAllBytes(path));
            return texture;
        }

        public static Cubemap TintCubeMap(Cubemap map, Color tint)
        {
            var tinted = new Cubemap(map.width) { name = map.name + " tinted" };
            tinted.SetPixels(map.GetPixels().Select(c => c * tint).ToArray());
            return tinted;
        }
    }

    public class NullAlgorithm : PlanetAlgorithm
    {
        public NullAlgorithm(PlanetData planet) : base(planet) { }
    }

    /// <summary>Builds the surface from the planet's radius, seed and terrain modifiers.</summary>
    public class GS2PlanetAlgorithm : PlanetAlgorithm
    {
        public GS2PlanetAlgorithm(PlanetData planet) : base(planet) { }

        private bool AboveSea(int vertex) => planet.data.heightData[vertex] >= planet.realRadius * 100;

        public override void GenerateTerrain(double modX, double modY)
        {
            PlanetRawData data = planet.data;
            for (int i = 0; i < data.vertices.Length; i++)
            {
                Vector3 v = data.vertices[i];
                double h = Math.Sin(v.x * 7 * modX + v.z * 5) * Math.Cos(v.y * 5 * modY);
                data.heightData[i] = (ushort)((planet.realRadius + h * 4) * 100);
            }
        }

        public override void CalcWaterPercent() =>
            planet.waterPercent = planet.data.heightData.Count(h => h < planet.realRadius * 100) / (float)planet.data.heightData.Length;

        public override void GenerateVegetables()
        {
            for (int i = 0; i < planet.data.vertices.Length; i += 3)
                if (AboveSea(i)) planet.data.vegePool[planet.data.vegeCursor++] = i;
        }

        public override void GenerateVeins()
        {
            var random = new Random(planet.seed);
            for (int k = 0; k < planet.data.vertices.Length / 20; k++)
            {
                int vertex = random.Next(planet.data.vertices.Length);
                if (AboveSea(vertex))
                    planet.data.veinPool[planet.data.veinCursor++] = new VeinData { type = random.Next(1, 7), amount = random.Next(1000, 5000), vertex = vertex };
            }
        }
    }

    public static class Modeler
    {
        /// <summary>The planets being scanned.</summary>
        public static readonly List<PlanetData> processing = new List<PlanetData>();

        public static void Reset() => processing.Clear();

        /// <summary>The scan thread: scans each requested planet while the flag is Running.</summary>
        public static void Scan()
        {
            while (PlanetModelingManager.planetScanThreadFlag == PlanetModelingManager.ThreadFlag.Running)
            {
                PlanetData planet = null;
                lock (PlanetModelingManager.scnPlanetReqList)
                    if (PlanetModelingManager.scnPlanetReqList.Count > 0) planet = PlanetModelingManager.scnPlanetReqList.Dequeue();
                if (planet == null) { Thread.Sleep(50); continue; }
                planet.scanned = ScanPlanetGS(planet);
                planet.scanning = false;
            }
            PlanetModelingManager.planetScanThreadFlag = PlanetModelingManager.ThreadFlag.Ended;
        }

        /// <summary>Generates the planet's surface and summarises its veins.</summary>
        public static bool ScanPlanetGS(PlanetData calcPlanet)
        {
            PlanetAlgorithm algorithm = PlanetModelingManager.Algorithm(calcPlanet);
            calcPlanet.data = new PlanetRawData(calcPlanet.precision);
            calcPlanet.data.CalcVerts();
            algorithm.GenerateTerrain(calcPlanet.mod_x, calcPlanet.mod_y);
            algorithm.GenerateVeins();
            calcPlanet.SummarizeVeinGroups();
            calcPlanet.NotifyScanEnded();
            return true;
        }

        public static void FreeScanData(PlanetData planet)
        {
            planet.data?.Free();
            planet.data = null;
            planet.aux?.Free();
            planet.aux = null;
        }

        public static void LogTerrainGenerationFailure(PlanetData planet, PlanetAlgorithm algorithm, Exception e) =>
            GS2.Error($"Terrain generation failed on {planet.name} ({algorithm.GetType().Name}): {e.Message}");
    }

    public static class SystemDisplay
    {
        public static bool inSystemDisplay, inGalaxySelect, systemLabelsHidden, altWasDown;
        public static StarData viewStar;

        /// <summary>Shows the system of the star under the pointer on the galaxy-select map.</summary>
        public static void OnStarMapClick()
        {
            StarData star = UIRoot.instance.galaxySelect.starmap.galaxyData?.stars
                .FirstOrDefault(s => (s.position - Input.mousePosition).sqrMagnitude < 100);
            if (star == null) return;
            viewStar = star;
            inSystemDisplay = true;
        }

        public static void OnStarMapRightClick()
        {
            inSystemDisplay = false;
            viewStar = null;
        }
    }

    public static class PatchOnUIGalaxySelect
    {
        public static Delayer delayer;
        public static int rebuilds;

        /// <summary>Rebuilds the star map's galaxy from the current settings, in place of the game's rebuild.</summary>
        public static bool SetStarmapGalaxy(UIGalaxySelect __instance)
        {
            __instance.starmap.galaxyData = GS2.ProcessGalaxy(__instance.gameDesc);
            rebuilds++;
            return false;
        }

        /// <summary>Puts the rebuild off until the settings have not changed for half a second of frames.</summary>
        public class Delayer : MonoBehaviour
        {
            public bool active;

            public void Wait()
            {
                StopAllCoroutines();
                active = true;
                StartCoroutine(Commit(Time.frameCount + 30));
            }

            private IEnumerator Commit(int frame)
            {
                yield return new WaitUntil(() => Time.frameCount >= frame);
                active = false;
                UIRoot.instance.galaxySelect.SetStarmapGalaxy();
            }
        }
    }

    public static class PatchOnGameData
    {
        /// <summary>Shows the local planet's objects again.</summary>
        internal static void RestoreLocalPlanetSurface(PlanetData planet)
        {
            if (planet.gameObject == null) return;
            planet.gameObject.SetActive(true);
            planet.bodyObject.SetActive(true);
        }
    }
}
