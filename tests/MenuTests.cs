/*
 * Checks the main menu against the seeded database: the version gate, the server list rows,
 * joining a match and quitting. Joins are checked both on screen and in the records under
 * servers/0/players, where a red player is already present.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class MenuTests
{
    [Fact]
    public void VersionCheckKeepsTheMenuOrSendsToUpdate()
    {
        Game.Start();
        Game.Frames(5);
        Assert.NotNull(GameObject.Find("ServerList"));
        Assert.Null(GameObject.Find("OutOfDate"));

        // A second start with a newer version in the data replaces the list with the update
        // notice, showing the local 0.02 beside the stored 0.03.
        Game.Start();
        Game.Set("applicationInformation/version", "0.03");
        Game.Frames(5);
        Assert.Null(GameObject.Find("ServerList"));
        Assert.Equal("Your version: 0.02\nLatest version: 0.03", Game.Text("OutOfDate"));
    }

    [Fact]
    public void MatchListShowsOneRowPerServer()
    {
        Game.Start();
        Game.Frames(3);
        GameObject[] names = Game.Named("ServerName");
        Assert.Equal(new[] { "Dev Test 1", "Dev Test 2" }, names.Select(n => n.GetComponent<TMPro.TextMeshProUGUI>().text));
        // There is one row per server, stacked 75 units apart.
        Assert.Equal(new[] { 550f, 625f }, names.Select(n => n.transform.position.y));
    }

    [Fact]
    public void JoinWritesTheRecordAndHandsThePlayerItsMatch()
    {
        Game.Start();
        Game.Frames(3);
        Engine.Click("Join", 0);
        Game.Frames(2);
        // The new key is the only red child other than the seeded red player.
        string key = Game.Root.Child("servers/0/players/red").GetValueAsync().Result.Children.Single(c => c.Key != "-Red0000000000000001").Key;
        // The record is written with defaults: zero position and rotation, 100 health, the pistol,
        // alive.
        Assert.Equal("{\"name\":\"Player\",\"position\":{\"x\":0,\"y\":0},\"health\":100,\"rotation\":{\"x\":0,\"y\":0,\"z\":0},\"currentGun\":\"pistol\",\"dead\":false}",
            Game.Json("servers/0/players/red/" + key));
        Game.Frames(2);
        Player player = GameObject.Find("Player").GetComponent<Player>();
        // The player receives the map, team, key, spawn index 1, and database refs that point at
        // its server and record.
        Assert.Equal(("de_devtest", "red", key, 1), (player.map, player.team, player.key, player.spawnIndex));
        Assert.EndsWith("/servers/0/players/red/" + key, player.playerRef.ToString());
        Assert.EndsWith("/servers/0", player.serverRef.ToString());
        Assert.EndsWith("/servers/0/players/blue", player.bluePlayersRef.ToString());
        Assert.EndsWith("/servers/0/players/red", player.redPlayersRef.ToString());
    }

    [Fact]
    public void JoinGoesBlueWhenRedHasMorePlayers()
    {
        Game.Start();
        // A second red player makes red outnumber blue, so the join goes to blue.
        Game.Set("servers/0/players/red/-Red2", "{\"name\":\"Carol\",\"health\":100}");
        Player player = Game.Join();
        Assert.Equal(("blue", 1), (player.team, player.spawnIndex));
        Assert.Contains("\"name\":\"Player\"", Game.Json("servers/0/players/blue/" + player.key));
    }

    [Fact]
    public void JoinToAMapTheBuildLacksRemovesTheRecordAndReloadsTheList()
    {
        Game.Start();
        // The server points at a scene the build does not have.
        Game.Set("servers/0/map", "\"de_missing\"");
        Game.Frames(3);
        Engine.Click("Join", 0);
        Game.Frames(4);
        // Only the seeded red player remains, so the joining record was removed, and the list is
        // rebuilt with both rows.
        Assert.Single(Game.Root.Child("servers/0/players/red").GetValueAsync().Result.Children);
        Assert.Equal(2, Game.Named("ServerName").Length);
        Assert.NotNull(GameObject.Find("ServerList"));
    }

    [Fact]
    public void QuitRemovesTheRecordOnlyAfterAJoin()
    {
        Game.Start();
        Game.Frames(3);
        // An empty path reads the whole database, and quitting before a join must leave it
        // unchanged.
        string before = Game.Json("");
        Engine.Quit();
        Assert.Equal(before, Game.Json(""));

        Player player = Game.Join();
        Assert.NotNull(Game.Json("servers/0/players/red/" + player.key));
        Engine.Quit();
        Assert.Null(Game.Json("servers/0/players/red/" + player.key));
    }

    [Fact]
    public void MainMenuLogsTheServersItRead()
    {
        var log = Game.Start();
        Game.Frames(3);
        // The read snapshot is logged as text, starting with the servers key and the first
        // server's name.
        Assert.Contains("DataSnapshot { key = servers, value = {\"0\":{\"name\":\"Dev Test 1\"", log.ToString());
    }
}
