// The host's part of the game's scene: the managers, box-shaped map pieces, players and weapons,
// built on the stand-ins the way the game lays them out. Used by the example and the tests.
using UnityEngine;

public static class World
{
    // The game's managers: settings (with the local player), game, score and pause (kill feed).
    // Settings, with its stat counters, lives across maps as the game's does.
    public static PauseManager Managers()
    {
        if (!Settings.Instance) Object.DontDestroyOnLoad(new GameObject("Settings").AddComponent<Settings>());
        var go = new GameObject("Managers");
        go.AddComponent<GameManager>(); go.AddComponent<ScoreManager>();
        return go.AddComponent<PauseManager>();
    }

    public static GameObject Box(string name, Vector3 center, Vector3 size)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        go.AddComponent<BoxCollider>().size = size;
        return go;
    }

    // A body with camera, controller, pickup, health and values, and its client instance.
    public static FirstPersonController Player(int id, string name, Vector3 feet, float yaw, bool local = false)
    {
        var body = new GameObject("Player");
        body.transform.position = feet;
        var cam = new GameObject("Camera");
        cam.transform.SetParent(body.transform);
        cam.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        body.transform.eulerAngles = new Vector3(0f, yaw, 0f);
        var f = body.AddComponent<FirstPersonController>();
        f.playerCamera = cam.AddComponent<Camera>();
        f.characterController = body.AddComponent<CharacterController>();
        f.characterController.height = 1.8f;
        f.playerPickupScript = body.AddComponent<PlayerPickup>();
        f.isGrounded = true;
        body.AddComponent<PlayerHealth>();
        // A player's client instance lives across maps, as the game's network objects do.
        if (!ClientInstance.playerInstances.TryGetValue(id, out var client) || !client)
        {
            client = new GameObject("ClientInstance").AddComponent<ClientInstance>();
            Object.DontDestroyOnLoad(client);
            client.PlayerSpawner = client.gameObject.AddComponent<PlayerSpawner>();
            ClientInstance.playerInstances[id] = client;
        }
        client.PlayerId = id; client.PlayerName = name;
        client.PlayerSpawner.player = f;
        body.AddComponent<PlayerValues>().playerClient = client;
        if (local) { ClientInstance.Instance = client; Settings.Instance.localPlayer = f; }
        return f;
    }

    public static Weapon Gun(string name, Vector3 pos, int ammo)
    {
        var go = Box(name + "(Clone)", pos, new Vector3(0.2f, 0.2f, 0.6f));
        go.AddComponent<ItemBehaviour>().weaponName = name;
        var w = go.AddComponent<Weapon>();
        w.currentAmmo = ammo;
        return w;
    }

    public static void PickUp(FirstPersonController f, GameObject item)
    {
        item.transform.SetParent(f.playerCamera.transform);
        item.transform.localPosition = new Vector3(0.3f, -0.2f, 0.5f);
        f.playerPickupScript.objInHand = item;
    }

    // Turns the body to look at a point (yaw on the body, pitch on the camera).
    public static void LookAt(FirstPersonController f, Vector3 target)
    {
        var d = target - f.playerCamera.transform.position;
        float yaw = (float)(System.Math.Atan2(d.x, d.z) * 180 / System.Math.PI);
        float pitch = (float)(-System.Math.Atan2(d.y, new Vector2(d.x, d.z).magnitude) * 180 / System.Math.PI);
        f.transform.eulerAngles = new Vector3(0f, yaw, 0f);
        f.playerCamera.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
    }
}
