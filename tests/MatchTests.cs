/*
 * Drives a joined player through a match and checks what the player, its model child and the HUD
 * show, and what is mirrored into servers/0. It covers spawning, movement and aim, shooting and
 * reloading, buying and swapping guns, the round clock, other players' and bullets' records, and
 * death. Each test starts fresh with Game.Start, feeds input through Engine.SetMouse and
 * Game.Hold, and steps frames. It then compares object state with the stored JSON text.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class MatchTests
{
    /// <summary>
    /// The player's second child is the model, which carries the team tag and the gun sprite.
    /// </summary>
    static GameObject Model(Player player) => player.transform.GetChild(1).gameObject;
    /// <summary>
    /// Yields null when the renderer has no sprite, which is how a dead player's model is checked.
    /// </summary>
    static string Sprite(GameObject o) => o.GetComponent<SpriteRenderer>().sprite?.name;

    [Fact]
    public void SpawnPlacesTheTeamModelAtTheMapSpawn()
    {
        Game.Start();
        Player player = Game.Join();
        Game.Frames(10);
        Assert.Equal(new Vector3(13, 9.9f, 0), player.transform.position);
        Assert.True(Model(player).GetComponent<PlayerModelController>().isMainPlayer);
        Assert.Equal("red", Model(player).tag);
        Assert.Equal("redPistol", Sprite(Model(player)));
        // Ammo reads clip|reserve, so a fresh pistol has 7 rounds loaded and 30 in reserve.
        Assert.Equal("7|30", Game.Text("Ammo"));
        Assert.Equal("$8000", Game.Text("Cash"));
    }

    [Fact]
    public void KeysMoveAndTheMouseAims()
    {
        Game.Start();
        Player player = Game.Join();
        Engine.SetMouse(960, 900);
        Game.Hold(KeyCode.W, 60);
        Game.Hold(KeyCode.D, 60);
        // Holding W for 60 frames and then D for 60 frames moves the player exactly one speed
        // along each axis from the spawn at (13, 9.9).
        Assert.Equal(13 + player.speed, player.transform.position.x, 3);
        Assert.Equal(9.9f + player.speed, player.transform.position.y, 3);
        // With the mouse at (960, 900) the model faces 90 degrees.
        Assert.Equal(90, Model(player).transform.eulerAngles.z, 3);
        // The record is read a few frames later. Since both the spawn and the stored (13.5, 10.4)
        // are asserted, speed works out to 0.5.
        Game.Frames(3);
        Vector2 stored = JsonUtility.FromJson<Vector2>(Game.Json("servers/0/players/red/" + player.key + "/position"));
        Assert.Equal((13.5f, 10.4f), (MathF.Round(stored.x, 3), MathF.Round(stored.y, 3)));
        // The stored rotation mirrors the model's facing.
        Assert.Equal(90, float.Parse(Game.Json("servers/0/players/red/" + player.key + "/rotation/z")), 3);
    }

    [Fact]
    public void RelativeMovementFollowsTheFacing()
    {
        Game.Start();
        Player player = Game.Join();
        // In relative mode W moves along the facing, which at 90 degrees still raises y, and D
        // raises x.
        player.movementSystem = "relative";
        Engine.SetMouse(960, 900);
        Game.Frames(1);
        Game.Hold(KeyCode.W, 60);
        Assert.Equal(9.9f + player.speed, player.transform.position.y, 3);
        Game.Hold(KeyCode.D, 60);
        Assert.Equal(13 + player.speed, player.transform.position.x, 3);
        // Once the keys are released, the body keeps no leftover velocity.
        Assert.Equal(Vector2.zero, player.GetComponent<Rigidbody2D>().velocity);
    }

    [Fact]
    public void ShootingFiresABulletAlongTheFacingAndMirrorsIt()
    {
        Game.Start();
        Player player = Game.Join();
        Engine.SetMouse(960, 900);
        Game.Hold(KeyCode.Mouse0, 20);
        // Holding the trigger for 20 frames spends one round, not one per frame.
        Assert.Equal("6|30", Game.Text("Ammo"));
        GameObject bullet = Assert.Single(Game.Named("PistolBullet(Clone)"));
        Assert.Equal(10, bullet.GetComponent<Rigidbody2D>().velocity.y, 3);
        // The bullet starts at the player's x and flies up at speed 10, matching the 90-degree
        // facing.
        Assert.Equal(13.5f, bullet.transform.position.x, 3);
        string key = bullet.GetComponent<Bullet>().key;
        Game.Frames(1);
        // One frame later, the bullet's record under servers/0/bullets holds its current position.
        Assert.Equal(bullet.transform.position, JsonUtility.FromJson<Vector3>(Game.Json("servers/0/bullets/" + key + "/position")));
        // Game.Json returns raw JSON, so string values keep their quotes.
        Assert.Equal("\"pistol\"", Game.Json("servers/0/bullets/" + key + "/gun"));
        Game.Hold(KeyCode.Mouse0, 20);
        Assert.Equal("5|30", Game.Text("Ammo"));
    }

    [Fact]
    public void ReloadRefillsTheClipFromTheReserve()
    {
        Game.Start();
        Game.Join();
        Game.Hold(KeyCode.Mouse0, 1);
        Game.Hold(KeyCode.R, 1);
        Assert.Equal("Reloading", Game.Text("Ammo"));
        Game.Frames(120);
        // One shot left 6|30. Reloading moved one round from the reserve, giving 7|29 after 120
        // frames.
        Assert.Equal("7|29", Game.Text("Ammo"));
    }

    /// <summary>
    /// An empty clip with a reserve of 3 loads only those 3 (3|0). A clip of 2 with no reserve
    /// stays 2|0. Firing an empty clip starts a reload by itself, taking 7 of 30 (7|23). No case
    /// spawns a bullet.
    /// </summary>
    [Theory]
    [InlineData(0, 3, true, "3|0")]
    [InlineData(2, 0, true, "2|0")]
    [InlineData(0, 30, false, "7|23")]
    public void GunReloadHandlesShortAndEmptyReserves(int clip, int reserve, bool pressR, string after)
    {
        Game.Start();
        Player player = Game.Join();
        player.Guns["pistol"].currentAmmo = clip;
        player.Guns["pistol"].currentReserveAmmo = reserve;
        Game.Hold(pressR ? KeyCode.R : KeyCode.Mouse0, 1);
        Game.Frames(125);
        Assert.Equal(after, Game.Text("Ammo"));
        Assert.Empty(Game.Named("PistolBullet(Clone)"));
    }

    [Fact]
    public void BuyMenuSellsTheRifleOnlyWithEnoughCash()
    {
        Game.Start();
        Player player = Game.Join();
        Game.Hold(KeyCode.B, 20);
        Assert.True(player.buyMenu.activeSelf);
        // A click while the menu is open does not fire, so ammo stays 7|30.
        Game.Hold(KeyCode.Mouse0, 1);
        Assert.Equal("7|30", Game.Text("Ammo"));
        player.cash = 2000;
        // The click finds the rifle button, but with 2000 cash the purchase is refused and gun and
        // cash stay unchanged.
        Assert.True(Engine.Click("rifle"));
        Assert.Equal(("pistol", 2000), (player.currentGun, player.cash));
        player.cash = 8000;
        Engine.Click("rifle");
        Game.Frames(10);
        Assert.Equal(("rifle", "rifle"), (player.primaryGun, player.currentGun));
        // Going from 8000 to $5300 means the rifle costs 2700, and it comes with 30 loaded and 90
        // in reserve.
        Assert.Equal(("$5300", "30|90"), (Game.Text("Cash"), Game.Text("Ammo")));
        Game.Frames(20);
        // After 20 more frames, a single B press closes the menu again.
        Game.Hold(KeyCode.B, 1);
        Assert.False(player.buyMenu.activeSelf);
    }

    [Fact]
    public void SwapTakesPrimaryOrSecondaryWithDrawTime()
    {
        Game.Start();
        Player player = Game.Join();
        player.cash = 8000;
        player.BuyGun("rifle");
        Game.Hold(KeyCode.Alpha2, 1);
        Assert.Equal("pistol", player.currentGun);
        Assert.Equal("redPistol", Sprite(Model(player)));
        // Swapping starts a draw time of at most 30 frames, during which the player can't shoot.
        Assert.False(player.canShoot);
        Game.Frames(30);
        Assert.True(player.canShoot);
        Assert.Equal("\"pistol\"", Game.Json("servers/0/players/red/" + player.key + "/currentGun"));
        Game.Hold(KeyCode.Alpha1, 1);
        Assert.Equal(("rifle", "redRifle"), (player.currentGun, Sprite(Model(player))));
    }

    [Fact]
    public void HostCountsTheRoundPhases()
    {
        Game.Start();
        Player player = Game.Join();
        Game.Hold(KeyCode.B, 1);
        Game.Frames(60);
        // The host starts in the buy phase with barriers up and writes the phase to servers/0.
        Assert.Equal("Buy Phase", Game.Text("RoundPhasePopup"));
        Assert.True(player.barriers.All(b => b.activeSelf));
        Assert.Equal("\"buy\"", Game.Json("servers/0/phase"));
        // After 1200 more frames the fight phase has begun. Barriers drop, the buy menu opened
        // earlier is closed and the stored time reads 39.
        Game.Frames(60 * 20);
        Assert.Equal("Fight Phase", Game.Text("RoundPhasePopup"));
        Assert.True(player.barriers.All(b => !b.activeSelf));
        Assert.False(player.buyMenu.activeSelf);
        Assert.Equal(("\"fight\"", "39"), (Game.Json("servers/0/phase"), Game.Json("servers/0/time")));
        Game.Frames(60 * 40);
        // 2400 frames later the round is in its end phase, where buying is allowed again while
        // barriers stay down.
        Assert.Equal(("end", true), (player.phase, player.canBuy));
        Assert.True(player.barriers.All(b => !b.activeSelf));
        // 300 frames into the end phase, a new buy phase starts with the clock above 15 and
        // barriers back up.
        Game.Frames(60 * 5);
        Assert.Equal("buy", player.phase);
        Assert.True(player.time > 15);
        Assert.True(player.barriers.All(b => b.activeSelf));
    }

    [Fact]
    public void MapWithAModelChildStartsBeforeTheJoin()
    {
        StringWriter log = Game.Start();
        // The registered scene adds an extra child named Model under Player before the join. The
        // test checks only that loading it logs no exception.
        Engine.RegisterScene("de_devtest", () =>
        {
            Scenes.DevTest(Game.api);
            new GameObject("Model").transform.parent = GameObject.Find("Player").transform;
        });
        SceneManager.LoadSceneAsync("de_devtest");
        Game.Frames(10);
        Assert.DoesNotContain("Exception", log.ToString());
    }

    [Fact]
    public void NonHostFollowsTheServerClock()
    {
        Game.Start();
        Engine.RegisterScene("de_devtest", () =>
        {
            Scenes.DevTest(Game.api);
            // The player is made a non-host inside the scene setup, so it reads the clock from the
            // record seeded below instead of counting it.
            GameObject.Find("Player").GetComponent<Player>().host = false;
        });
        Game.Set("servers/0/time", "33");
        Game.Set("servers/0/phase", "\"fight\"");
        Player player = Game.Join();
        Game.Frames(20);
        // Buying is closed during the fight phase.
        Assert.Equal(("fight", 33, false), (player.phase, player.time, player.canBuy));
        Assert.Equal("Fight Phase", Game.Text("RoundPhasePopup"));
        Assert.True(player.barriers.All(b => !b.activeSelf));
        Game.Set("servers/0/phase", "\"buy\"");
        Game.Frames(20);
        Assert.Equal(("Buy Phase", true), (Game.Text("RoundPhasePopup"), player.canBuy));
        // The non-host leaves the stored time untouched.
        Assert.Equal("33", Game.Json("servers/0/time"));
    }

    [Fact]
    public void OtherPlayersFollowTheirRecords()
    {
        Game.Start();
        Game.Join();
        Game.Frames(10);
        GameObject bob = GameObject.Find("-Blue000000000000001"), alice = GameObject.Find("-Red0000000000000001");
        // Seeded players appear under OtherPlayers with their team tag and the sprite for their
        // team and gun.
        Assert.Equal(("OtherPlayers", "blue", "blueRifle"), (bob.transform.parent.name, bob.tag, Sprite(bob)));
        Assert.Equal(("OtherPlayers", "red", "redPistol"), (alice.transform.parent.name, alice.tag, Sprite(alice)));
        Assert.Equal(new Vector3(13, 20, 0), bob.transform.position);
        Assert.Equal(270, bob.transform.eulerAngles.z, 3);
        Game.Set("servers/0/players/red/-Red0000000000000001/position", "{\"x\":17,\"y\":12}");
        Game.Frames(10);
        // A changed record moves the existing object instead of replacing it.
        Assert.Same(alice, GameObject.Find("-Red0000000000000001"));
        Assert.Equal(new Vector3(17, 12, 0), alice.transform.position);
        // Writing null deletes the record, which removes only that player's object.
        Game.Set("servers/0/players/blue/-Blue000000000000001", "null");
        Game.Frames(10);
        Assert.Null(GameObject.Find("-Blue000000000000001"));
        Assert.Same(alice, GameObject.Find("-Red0000000000000001"));
    }

    [Fact]
    public void OthersBulletsAreDrawn()
    {
        Game.Start();
        Game.Join();
        // A bullet record from someone else with gun rifle is drawn as a RifleBullet at its stored
        // position and rotation.
        Game.Set("servers/0/bullets/-Other1", "{\"position\":{\"x\":13,\"y\":15,\"z\":0},\"rotation\":{\"x\":0,\"y\":0,\"z\":90},\"gun\":\"rifle\"}");
        Game.Frames(10);
        GameObject bullet = Assert.Single(Game.Named("RifleBullet(Clone)"));
        Assert.Equal(new Vector3(13, 15, 0), bullet.transform.position);
        Assert.Equal(90, bullet.transform.eulerAngles.z, 3);
    }

    [Fact]
    public void OwnDeathStopsTheBodyUntilRevived()
    {
        Game.Start();
        Player player = Game.Join();
        player.movementSystem = "relative";
        Engine.SetMouse(960, 900);
        Game.Set("servers/0/players/red/" + player.key + "/dead", "true");
        Game.Frames(10);
        // When dead, the model loses its sprite and the body leaves the physics simulation.
        Assert.Null(Sprite(Model(player)));
        Assert.False(player.GetComponent<Rigidbody2D>().simulated);
        Game.Hold(KeyCode.Mouse0, 1);
        Game.Hold(KeyCode.W, 30);
        // While dead, a shot spends no ammo and W leaves y exactly at the spawn height.
        Assert.Equal(("7|30", 9.9f), (Game.Text("Ammo"), player.transform.position.y));
        Game.Set("servers/0/players/red/" + player.key + "/dead", "false");
        Game.Frames(10);
        // Clearing the flag restores the sprite and movement.
        Assert.Equal("redPistol", Sprite(Model(player)));
        Game.Hold(KeyCode.W, 30);
        Assert.True(player.transform.position.y > 10);
    }
}
