/*
 * Stand-in for the game's resource generators and what they make: the structure, cave and camp
 * spawners, mob and pickup zones, chunked resources (DrawChunks with its ResourceGenerator), the
 * nav mesh build, mobs, the player and the camera. A stand-in only: each spawner places its count
 * on land when its object first becomes active (GameScene.Place), keeping what it placed.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;

/// <summary>Places nShrines boxes: shrines when named ShrineGenerator, buildings otherwise.</summary>
public class StructureSpawner : MonoBehaviour
{
    public int nShrines;
    private List<GameObject> structures;

    internal List<GameObject> Placed { get { return structures; } }

    private void Awake()
    {
        bool shrines = name == "ShrineGenerator";
        structures = GameScene.Place(shrines ? "Shrine" : "Building", shrines ? 1 : 2, nShrines, nShrines,
            shrines ? new Vector3(4f, 6f, 4f) : new Vector3(10f, 8f, 10f));
    }
}

public class CaveSpawner : MonoBehaviour
{
    public int minCaves = 3, maxCaves = 6;
    private List<GameObject> structures;

    internal List<GameObject> Placed { get { return structures; } }

    private void Awake() { structures = GameScene.Place("Cave", 3, minCaves, maxCaves, new Vector3(12f, 8f, 12f)); }
}

/// <summary>Camps, counted in fields named as the caves'.</summary>
public class CampSpawner : MonoBehaviour
{
    public int minCaves = 2, maxCaves = 4;
    private List<GameObject> structures;

    internal List<GameObject> Placed { get { return structures; } }

    private void Awake() { structures = GameScene.Place("Camp", 4, minCaves, maxCaves, new Vector3(8f, 4f, 8f)); }
}

/// <summary>Zones of one mob each: of every six, the second flies and the third is Bob.</summary>
public class MobZoneGenerator : MonoBehaviour
{
    public int nZones = 12;
    internal List<GameObject> zones;

    private void Awake()
    {
        zones = GameScene.Place("Mob zone", 5, nZones, nZones, Vector3.zero);
        for (int i = 0; i < zones.Count; i++)
        {
            var kind = i % 6 == 1 ? typeof(MobFlying) : i % 6 == 2 ? typeof(BobMob) : typeof(Mob);
            GameScene.Spawn(kind, zones[i].transform.position, kind == typeof(MobFlying) ? 6f : 0.5f);
        }
    }
}

public class PickupZoneGenerator : MonoBehaviour
{
    public int nZones = 40;
    internal List<GameObject> zones;

    private void Awake() { zones = GameScene.Place("Pickup zone", 6, nZones, nZones, Vector3.zero); }
}

/// <summary>Draws chunked resources near the player.</summary>
public class DrawChunks : MonoBehaviour
{
    public int nChunks = 256;
    public float minRenderDistance = 400f, drawDistance = 600f;
    public ResourceGenerator resourceGen;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { resourceGen = GetComponent<ResourceGenerator>(); }
}

public class ResourceGenerator : MonoBehaviour
{
    public ResourcePrefab[] resourcePrefabs;
}

public class ResourcePrefab
{
    public GameObject prefab;
}

public class PickupInteract : MonoBehaviour
{
}

public class GenerateNavmesh : MonoBehaviour
{
    /// <summary>The nav mesh covers the whole map.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateNavMesh()
    {
        float width = (MapGenerator.mapChunkSize - 1) * 12f;
        NavMesh.area = new Bounds(Vector3.zero, new Vector3(width, 10000f, width));
        NavMesh.built = true;
    }
}

/// <summary>A walking mob; its NavMeshAgent is added before it. Awake is where the plugin hooks in.</summary>
public class Mob : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class MobFlying : Mob
{
}

public class BobMob : Mob
{
}

public class PlayerMovement : MonoBehaviour
{
    public static PlayerMovement Instance;

    private void Awake() { Instance = this; }
}

public class MoveCamera : MonoBehaviour
{
    public static MoveCamera Instance;

    private void Awake() { Instance = this; }
}
