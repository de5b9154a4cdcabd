// The engine's part of the game's scenes: builds "Menu", "Update" and "de_devtest" with their prefabs,
// as the editor would hold them. Sprites are blank placeholders.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Each builder runs inside Engine.Step during a scene load, after the old scene's objects are
/// removed and before Start is sent, so the objects it creates join the new scene and their fields
/// are set before their scripts start.
/// </summary>
public static class Scenes
{
    /// <summary>Registers the scenes; de_devtest's Player sends hits to apiUrl.</summary>
    public static void Register(string apiUrl)
    {
        Engine.RegisterScene("Menu", Menu);
        // The Update scene holds just one root text object, OutOfDate.
        Engine.RegisterScene("Update", () => Text("OutOfDate", null));
        // The lambda captures apiUrl, so each load of de_devtest gets the address given here.
        Engine.RegisterScene("de_devtest", () => DevTest(apiUrl));
    }

    static GameObject Child(string name, Transform parent)
    {
        GameObject child = new GameObject(name);
        // Parent may be null, which leaves a root object.
        child.transform.parent = parent;
        return child;
    }

    static GameObject Text(string name, Transform parent)
    {
        GameObject text = Child(name, parent);
        text.AddComponent<TextMeshProUGUI>();
        return text;
    }

    static void Menu()
    {
        GameObject row = new GameObject("ServerRow");
        Text("ServerName", row.transform);
        Child("Join", row.transform).AddComponent<Button>();
        // MakePrefab takes the row and its children out of the scene, so they never update and
        // Find never sees them; only clones of it appear.
        Engine.MakePrefab(row);
        EventSystem events = new GameObject("EventSystem").AddComponent<EventSystem>();
        events.serverRowPrefab = row;
        events.serverScrollViewContent = new GameObject("ServerList");
        new GameObject("MainMenu").AddComponent<mainMenu>().serverScrollViewContent = new GameObject("MainMenuList");
    }

    static GameObject Prefab(string name, string tag, float radius)
    {
        GameObject prefab = new GameObject(name) { tag = tag };
        prefab.AddComponent<SpriteRenderer>();
        // Contacts need a centre distance under the sum of radii: a bullet (0.1) meets a player
        // (0.5) when closer than 0.6.
        prefab.AddComponent<Collider2D>().radius = radius;
        Engine.MakePrefab(prefab);
        return prefab;
    }

    static GameObject PlayerModel(string name, string team)
    {
        // The team name doubles as the model's tag.
        GameObject model = Prefab(name, team, 0.5f);
        model.AddComponent<PlayerModelController>();
        return model;
    }

    static GameObject BulletModel(string name)
    {
        GameObject bullet = Prefab(name, "Untagged", 0.1f);
        bullet.AddComponent<Bullet>();
        bullet.AddComponent<Rigidbody2D>();
        return bullet;
    }

    public static void DevTest(string apiUrl)
    {
        GameObject body = new GameObject("Player");
        Player player = body.AddComponent<Player>();
        body.AddComponent<Rigidbody2D>().gravityScale = 0;
        GameObject camera = Child("Main Camera", body.transform);
        // The MainCamera tag lets Camera.main find it; as Player's child it moves with Player, at
        // z -10 from it.
        camera.tag = "MainCamera";
        camera.AddComponent<Camera>();
        camera.transform.localPosition = new Vector3(0, 0, -10);
        new GameObject("OtherPlayers");

        player.apiUrl = apiUrl;
        player.redPlayer = PlayerModel("RedPlayer", "red");
        player.bluePlayer = PlayerModel("BluePlayer", "blue");
        player.pistolBullet = BulletModel("PistolBullet");
        player.rifleBullet = BulletModel("RifleBullet");
        // Sprites are plain named Objects, not GameObjects, so they never enter the scene.
        player.redPistol = new Sprite { name = "redPistol" };
        player.bluePistol = new Sprite { name = "bluePistol" };
        player.redRifle = new Sprite { name = "redRifle" };
        player.blueRifle = new Sprite { name = "blueRifle" };
        // Parent null: the HUD texts are root objects.
        player.currentAmmoText = Text("Ammo", null);
        player.cashText = Text("Cash", null);
        player.timeObject = Text("Time", null);
        player.buyMenu = new GameObject("BuyMenu");
        foreach (string gun in new[] { "pistol", "rifle" })
            Child(gun, player.buyMenu.transform).AddComponent<Button>().onClick.AddListener(() => player.BuyGun(gun));
        player.barriers = new List<GameObject> { new GameObject("RedBarrier"), new GameObject("BlueBarrier") };
        player.roundPhasePopup = new GameObject("RoundPhasePopup");
        // Both popups hold a child named Text that carries their TextMeshProUGUI.
        Text("Text", player.roundPhasePopup.transform);
        player.killBannerPopup = new GameObject("KillBannerPopup");
        Text("Text", player.killBannerPopup.transform);
    }
}
