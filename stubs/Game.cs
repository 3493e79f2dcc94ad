// Stand-ins for the game's own classes that the plugin reads: plain data holders with the fields,
// properties and sync___get_value_* accessors it reads, including the private fields it reads by
// name. The host (a test or the example) sets them; none of the game's logic is here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class FirstPersonController : MonoBehaviour
{
    public PlayerPickup playerPickupScript;
    public CharacterController characterController;
    public Camera playerCamera;
    public SlopeSlide slopeSlideScript;
    public bool isGrounded, isSprinting, isCrouching, isAiming;
    public bool IsSliding { get; set; }
    public bool CanWallJump { get; set; }
    public int wallJumpsCount, maxWallJumps = 3;
    public float forceFactor = 1f;
    public InputAction move = new InputAction(), jump = new InputAction(), run = new InputAction(), crouch = new InputAction(),
        leanLeft = new InputAction(), leanRight = new InputAction(), fire1 = new InputAction(), fire2 = new InputAction(),
        zoom = new InputAction(), reload = new InputAction();
    private Vector3 wallPointNormal;
    private bool onLadder, funcSprint;
    private float slideTimer, slideResetTimer;
}

public class SlopeSlide : MonoBehaviour
{
    public bool isCrouchSlopeSliding, isSteepSlopeSliding, onIce, onSuperIce;
}

public class PlayerPickup : MonoBehaviour
{
    public GameObject objInHand, objInLeftHand;
    private InputAction interact = new InputAction(), drop = new InputAction(), change = new InputAction();
    public GameObject sync___get_value_objInHand() => objInHand;
    public GameObject sync___get_value_objInLeftHand() => objInLeftHand;
}

public class PlayerHealth : MonoBehaviour
{
    public float health = 100f;
    public float sync___get_value_health() => health;
}

public class PlayerValues : MonoBehaviour
{
    public ClientInstance playerClient;
    public ClientInstance sync___get_value_playerClient() => playerClient;
}

public class PlayerSpawner : MonoBehaviour
{
    public FirstPersonController player;
}

public class ClientInstance : MonoBehaviour
{
    public static ClientInstance Instance;
    public static Dictionary<int, ClientInstance> playerInstances = new Dictionary<int, ClientInstance>();
    public int PlayerId;
    public string PlayerName;
    public PlayerSpawner PlayerSpawner;
}

public class Settings : MonoBehaviour
{
    public static Settings Instance;
    public FirstPersonController localPlayer;
    public int headshotsAmount, bodyshotsAmount, killsAmount, deathsAmount, suicidesAmount, noscope, rocketJumps, taserShots,
        propKills, windowsBroken, potsBroken, ragdollsThrownAway, tauntsAmount, roundsWon, roundsLost, gamesWon, gamesLost;
    public float timeSpentInAir, timeSpentOnGround, timeSpentInGame;
    void Awake() => Instance = this;
}

public class GameManager : MonoBehaviour
{
    public static GameManager Instance;
    public bool playingTeams;
    void Awake() => Instance = this;
}

public class ScoreManager : MonoBehaviour
{
    public static ScoreManager Instance;
    public Dictionary<int, int> teamIds = new Dictionary<int, int>();
    void Awake() => Instance = this;
    public int GetTeamId(int playerId) => teamIds.TryGetValue(playerId, out var t) ? t : -1;
}

public class PauseManager : MonoBehaviour
{
    public readonly List<string> log = new List<string>();

    // Not inlined, so a patch on it runs.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WriteLog(string text) => log.Add(text);
}

public class ItemBehaviour : MonoBehaviour
{
    public string weaponName;
}

public class Weapon : MonoBehaviour
{
    public int currentAmmo, maxWallJumps = 3;
    public float movementFactor = 1f, jumpFactor = 1f, wallJumpFactor = 1f;
    public int sync___get_value_currentAmmo() => currentAmmo;
}

// Map features, counted by type.
public class GravityZone : MonoBehaviour { }
public class ForceZone : MonoBehaviour { }
public class ImpulseZone : MonoBehaviour { }
public class WallJumpZone : MonoBehaviour { }
public class FlingTrigger : MonoBehaviour { }
public class Teleporter : MonoBehaviour { }
public class MovingPlatform : MonoBehaviour { }
public class ShatterableGlass : MonoBehaviour { }
public class PhysicsProp : MonoBehaviour { }
public class ItemSpawner : MonoBehaviour { }
public class ItemDispenser : MonoBehaviour { }
public class DamageZone : MonoBehaviour { }
public class Door : MonoBehaviour { }
