// Stand-in for the host game's own classes (global namespace, as the plug-in names them), which
// do not run here. PlainLevel, marked below, builds the one plain level that the example and the
// tests play on, as the game builds its levels.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

public static class SemiFunc
{
    public static bool RunIsLevel() => RunManager.instance != null && RunManager.instance.levelIsPlayable;
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    // The force that turns velocity toward the target at maxSpeed.
    public static Vector3 PhysFollowPosition(Vector3 position, Vector3 target, Vector3 velocity, float maxSpeed) =>
        (target - position).normalized * maxSpeed - velocity;
}

public class RunManager : MonoBehaviour
{
    public static RunManager instance;
    public int levelsCompleted;
    public bool levelIsPlayable = true;

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }

    // A new moon every fifth level.
    public int CalculateMoonLevel(int levelsCompleted) => levelsCompleted / 5;
}

public class GameDirector : MonoBehaviour
{
    public enum gameState { Load, Start, Main, Outro, End }

    public static GameDirector instance;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new();

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }
}

public class AudioManager : MonoBehaviour
{
    public static AudioManager instance;
    public AudioMixerGroup SoundMasterGroup;

    private void Awake()
    {
        instance = this;
        DontDestroyOnLoad(gameObject);
    }
}

public class Level
{
    public float FogStartDistance;
    public float FogEndDistance;
    public Color AmbientColor;
}

public class LevelPoint : MonoBehaviour
{
    public bool inStartRoom;
    public bool Truck;
    public List<LevelPoint> ConnectedPoints = new();
}

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public Level Level;
    public List<LevelPoint> LevelPathPoints = new();

    private void Awake() => Instance = this;
}

public class EnvironmentDirector : MonoBehaviour
{
    public bool SetupDone;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup() => SetupDone = true;

    // The level's lighting, written every frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (LevelGenerator.Instance != null && LevelGenerator.Instance.Level != null)
        {
            RenderSettings.ambientLight = LevelGenerator.Instance.Level.AmbientColor;
        }
    }

    public void OverrideFogDistance(Vector2 distance, float time)
    {
        RenderSettings.fogStartDistance = distance.x;
        RenderSettings.fogEndDistance = distance.y;
    }

    public void OverrideFogColor(Color color, float time) => RenderSettings.fogColor = color;
}

public class EnemyDirector : MonoBehaviour
{
    // The enemies the host gives this level.
    public List<string> enemyList = new();
    public List<string> enemyListCurrent = new();
    public int totalAmount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AmountSetup()
    {
        enemyListCurrent = new List<string>(enemyList);
        totalAmount = enemyListCurrent.Count;
    }
}

public class FlashlightController : MonoBehaviour
{
    public bool LightActive;
    public Light spotlight;
}

public class PlayerAvatar : MonoBehaviour
{
    public string playerName;
    public bool isDisabled;
    public bool deadSet;
    public bool isSprinting;
    public PlayerTumble tumble;
    public FlashlightController flashlightController;
    public float fallDamageResetTimer;

    public PhotonView photonView => GetComponent<PhotonView>();

    public void FallDamageResetSet(float time) => fallDamageResetTimer = time;
}

// The player's own body: it tumbles where the player stands, and the player follows it.
public class PlayerTumble : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public bool isTumbling;
    private float overrideTime;

    public void TumbleRequest(bool isTumbling, bool playerInput)
    {
        if (isTumbling && !this.isTumbling)
        {
            transform.position = playerAvatar.transform.position;
            rb.velocity = Vector3.zero;
        }
        this.isTumbling = isTumbling;
    }

    public void TumbleOverrideTime(float time) => overrideTime = time;

    private void Update()
    {
        if (!isTumbling)
        {
            return;
        }
        playerAvatar.transform.position = transform.position;
        overrideTime -= Time.deltaTime;
        if (overrideTime <= 0f)
        {
            isTumbling = false;
            rb.velocity = Vector3.zero;
        }
    }
}

public class PhysGrabObject : MonoBehaviour
{
    public bool isPlayer;
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    // The players holding it, added by the host.
    public List<PlayerAvatar> playerGrabbing = new();

    public Vector3 rbVelocity => rb.velocity;

    public void OverrideMass(float value, float time) => rb.mass = value;
    public void OverrideDrag(float value, float time) => rb.drag = value;
    public void OverrideAngularDrag(float value, float time) => rb.angularDrag = value;
}

public class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public float value;

    public void BreakHeavy(Vector3 contactPoint, bool forceBreak, float minimumValue) => value -= value * 0.3f;
    public void BreakMedium(Vector3 contactPoint, bool forceBreak) => value -= value * 0.1f;
}

public class PhysGrabHinge : MonoBehaviour
{
    public bool broken;
    public bool dead;
    public HingeJoint joint;
    public PhysGrabObject physGrabObject;

    public void HingeBreakImpulse() => physGrabObject.rb.AddForce(transform.forward * 2f, ForceMode.Impulse);
}

// For the host (the example and the tests): one plain level, a corridor of waypoints 5 m apart
// running 70 m along z from the truck, 6 m wide (the first two after it in the start room), a side branch
// of two points at its middle, walls along it, a door across it at z 50 and a prop at z 42.5.
public sealed class PlainLevel
{
    private static int nextViewID = 1;

    public EnvironmentDirector Environment;
    public EnemyDirector Enemies;
    public PhysGrabHinge Door;
    public PhysGrabObject Prop;

    public static PlainLevel Build()
    {
        GameObject root = new("Level");
        LevelGenerator generator = root.AddComponent<LevelGenerator>();
        generator.Level = new Level { FogStartDistance = 5f, FogEndDistance = 15f, AmbientColor = new Color(0.6f, 0.6f, 0.65f, 1f) };
        for (int i = 0; i <= 16; i++)
        {
            Vector3 position = i <= 14 ? new Vector3(0f, 0f, 5f * i) : new Vector3(5f * (i - 14), 0f, 35f);
            LevelPoint point = new GameObject("Point " + i) { transform = { position = position } }.AddComponent<LevelPoint>();
            point.Truck = i == 0;
            point.inStartRoom = i is 1 or 2;
            generator.LevelPathPoints.Add(point);
            if (i > 0)
            {
                LevelPoint previous = generator.LevelPathPoints[i == 15 ? 7 : i - 1];
                previous.ConnectedPoints.Add(point);
                point.ConnectedPoints.Add(previous);
            }
        }
        Box("Wall", "Default", new Vector3(-3.25f, 1.5f, 35f), new Vector3(0.5f, 3f, 80f));
        Box("Wall", "Default", new Vector3(3.25f, 1.5f, 14f), new Vector3(0.5f, 3f, 38f));
        Box("Wall", "Default", new Vector3(3.25f, 1.5f, 56f), new Vector3(0.5f, 3f, 38f));
        Box("Wall", "Default", new Vector3(8.25f, 1.5f, 32.75f), new Vector3(10f, 3f, 0.5f));
        Box("Wall", "Default", new Vector3(8.25f, 1.5f, 37.25f), new Vector3(10f, 3f, 0.5f));

        GameObject door = Box("Door", "PhysGrabObjectHinge", new Vector3(0f, 1.5f, 50f), new Vector3(6f, 3f, 0.2f));
        PhysGrabHinge hinge = door.AddComponent<PhysGrabHinge>();
        hinge.joint = door.AddComponent<HingeJoint>();
        hinge.physGrabObject = Body(door);

        GameObject prop = Box("Prop", "PhysGrabObject", new Vector3(0f, 0.8f, 42.5f), new Vector3(0.6f, 0.6f, 0.6f));
        PhysGrabObject valuable = Body(prop);
        valuable.impactDetector = prop.AddComponent<PhysGrabObjectImpactDetector>();
        valuable.impactDetector.value = 1000f;

        GameDirector.instance.PlayerList.Clear();
        return new PlainLevel { Environment = root.AddComponent<EnvironmentDirector>(), Enemies = root.AddComponent<EnemyDirector>(), Door = hinge, Prop = valuable };
    }

    // A player standing at position, with a flashlight (off) and a body to tumble with.
    public static PlayerAvatar AddPlayer(string name, Vector3 position)
    {
        GameObject gameObject = new(name) { transform = { position = position } };
        gameObject.AddComponent<PhotonView>().ViewID = nextViewID++;
        PlayerAvatar player = gameObject.AddComponent<PlayerAvatar>();
        player.playerName = name;
        player.flashlightController = gameObject.AddComponent<FlashlightController>();
        GameObject light = new("Flashlight") { transform = { position = Vector3.up * 1.5f } };
        light.transform.SetParent(gameObject.transform, false);
        player.flashlightController.spotlight = light.AddComponent<Light>();

        GameObject body = new(name + " Tumble");
        player.tumble = body.AddComponent<PlayerTumble>();
        player.tumble.playerAvatar = player;
        player.tumble.physGrabObject = Body(body);
        player.tumble.physGrabObject.isPlayer = true;
        player.tumble.rb = player.tumble.physGrabObject.rb;
        GameDirector.instance.PlayerList.Add(player);
        return player;
    }

    private static GameObject Box(string name, string layer, Vector3 position, Vector3 size)
    {
        GameObject box = new(name) { layer = LayerMask.NameToLayer(layer), transform = { position = position } };
        box.AddComponent<BoxCollider>().size = size;
        return box;
    }

    private static PhysGrabObject Body(GameObject gameObject)
    {
        PhysGrabObject body = gameObject.AddComponent<PhysGrabObject>();
        body.rb = gameObject.AddComponent<Rigidbody>();
        body.rb.drag = 1f;
        return body;
    }
}
