/*
 * Tests how shots land on players in the shared match data. A shared helper seeds the blue enemy's
 * health, joins, aims and fires one pistol shot. Each test then steps frames and checks the enemy
 * record under servers/0, the bullet list and the kill banner. Every test restarts the game first,
 * so no state carries over between them.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class HitTests
{
    /// <summary>
    /// Record path of the seeded blue enemy; the last segment is also the name of its scene object.
    /// </summary>
    const string bob = "servers/0/players/blue/-Blue000000000000001";

    static Player JoinAndFireUp(string health, string secondEnemy = null)
    {
        Game.Start();
        Game.Set(bob + "/health", health);
        // Copies the enemy's whole record to a second path, so a second enemy stands at the same
        // spot with the same health.
        if (secondEnemy != null) Game.Set(secondEnemy, Game.Json(bob));
        Player player = Game.Join();
        Engine.SetMouse(960, 900);
        // One frame is stepped between aiming and the one-frame trigger press.
        Game.Frames(1);
        Game.Hold(KeyCode.Mouse0, 1);
        return player;
    }

    [Fact]
    public void KillingAnEnemyShowsTheBannerAndHidesIt()
    {
        Player player = JoinAndFireUp("10");
        GameObject enemy = GameObject.Find("-Blue000000000000001"), bullet = Game.Named("PistolBullet(Clone)").Single();
        Game.FramesUntil(() => player.killBannerPopup.activeSelf);
        Assert.Equal("Killed Bob", Game.Text("KillBannerPopup"));
        Assert.False(enemy.activeSelf);
        Assert.Equal("true", Game.Json(bob + "/dead"));
        Assert.True(float.Parse(Game.Json(bob + "/health")) <= 0);
        Assert.Null(Game.Json("servers/0/bullets"));
        // Unity's overloaded == reports a destroyed object as null, which Assert.Null would not
        // see because the C# reference itself is still set.
        Assert.True(bullet == null);
        Game.Frames(5 * 60);
        Assert.False(player.killBannerPopup.activeSelf);
    }

    [Fact]
    public void AHitThatLeavesHealthShowsNoBanner()
    {
        Player player = JoinAndFireUp("100");
        // Here a hit costs 10 health, so 100 becomes 90.
        Game.FramesUntil(() => Game.Json(bob + "/health") == "90");
        Game.Frames(30);
        Assert.Equal(("90", "false"), (Game.Json(bob + "/health"), Game.Json(bob + "/dead")));
        Assert.False(player.killBannerPopup.activeSelf);
        Assert.True(GameObject.Find("-Blue000000000000001").activeSelf);
    }

    [Fact]
    public void TouchingTheOwnTeamDoesNoDamage()
    {
        Game.Start();
        Game.Join();
        Engine.SetMouse(1500, 540);
        Game.Frames(1);
        Game.Hold(KeyCode.Mouse0, 1);
        GameObject bullet = Game.Named("PistolBullet(Clone)").Single();
        Game.Frames(60);
        Assert.True(bullet == null);
        Assert.Null(Game.Json("servers/0/bullets"));
        Assert.Equal("100", Game.Json("servers/0/players/red/-Red0000000000000001/health"));
    }

    [Fact]
    public void OneBulletTouchingTwoEnemiesDamagesOnce()
    {
        const string carl = "servers/0/players/blue/-Blue2";
        JoinAndFireUp("100", carl);
        Game.FramesUntil(() => Game.Json(bob + "/health") != "100" || Game.Json(carl + "/health") != "100");
        Game.Frames(30);
        // Healths are strings, so ordering puts "100" before "90". The pair shows that exactly one
        // of the two enemies took the 10 damage.
        Assert.Equal(new[] { "100", "90" }, new[] { bob, carl }.Select(p => Game.Json(p + "/health")).OrderBy(h => h));
    }
}
