/*
 * Drives the server browser and joining through a Firebase Realtime Database. On start it compares
 * the stored application version with the local constant, fills the scroll view with one row per
 * entry under servers, and survives scene loads. Each row's Join button reads the red and blue
 * player lists of that server, writes a new player record to blue when red has more players and to
 * red otherwise, then loads the server's map. Once the map has loaded, the scene's Player object
 * is handed the team, key, spawn slot and database references it needs. Quitting while in a game
 * deletes the record written on join.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Firebase;
using Firebase.Database;
using Firebase.Extensions;
using TMPro;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class EventSystem : MonoBehaviour
{
    /// <summary>
    /// Root of the server entries; LoadServers lists its children and Join addresses one of them by
    /// the row index turned into a string.
    /// </summary>
    DatabaseReference servers;
    DatabaseReference playerRef;
    DatabaseReference applicationInfoRef;
    public class Position {
        public float x;
        public float y;
    }

    /// <summary>
    /// Shape of one player record, read from and written as JSON in Join; JsonUtility maps fields
    /// by name, so they must match the stored keys.
    /// </summary>
    [System.Serializable]
    public class Player {
        public string name;
        public Vector2 position;
        public int health;
        public Vector3 rotation;
        public string currentGun;
        public bool dead;
    }

    public class Players {
        public List<Player> red;
        public List<Player> blue;

    }

    public class Server {
        public string name;
        public string map;
        public Players players;
    }

    public class ApplicationInformation {
        public float version;
    }


    public GameObject serverRowPrefab;
    public GameObject serverScrollViewContent;
    public bool inGame = false;
    /// <summary>
    /// Compared for exact equality with the stored version, so any difference, older or newer,
    /// sends the player to the Update scene.
    /// </summary>
    const float version = 0.02f;
    public string team;
    /// <summary>
    /// Team sizes read at join time, before this player is added; they decide the team and become
    /// the spawnIndex.
    /// </summary>
    public int redTeamPlayers = 0;
    public int blueTeamPlayers = 0;
    public string key;
    GameObject player;

    /// <summary>
    /// If the read fails, nothing happens and the menu stays usable. The OutOfDate text is looked
    /// up only after the Update scene finishes loading, since it is searched for in that scene.
    /// </summary>
    void CheckForUpdates() {
        applicationInfoRef.GetValueAsync().ContinueWithOnMainThread(task => {
            if (task.IsCompletedSuccessfully) {
                DataSnapshot dataSnapshot = task.Result;
                ApplicationInformation applicationInformation = JsonUtility.FromJson<ApplicationInformation>(dataSnapshot.GetRawJsonValue());
                if (applicationInformation.version != version) {
                    SceneManager.LoadSceneAsync("Update").completed += operation => {
                        GameObject.Find("OutOfDate").GetComponent<TextMeshProUGUI>().text = "Your version: " + version.ToString() + "\nLatest version: " + applicationInformation.version.ToString();
                    };
                }
            }
        });

    }

    // Start is called before the first frame update
    void Start()
    {
        servers = FirebaseDatabase.DefaultInstance.RootReference.Child("servers");
        applicationInfoRef = FirebaseDatabase.DefaultInstance.RootReference.Child("applicationInformation");
        CheckForUpdates();
        LoadServers();
        // Keeps this object alive across the map load, so the Join callback and OnApplicationQuit
        // still run afterwards.
        DontDestroyOnLoad(this.gameObject);
    }

    /// <summary>
    /// The two team lists are read one after the other, the blue read starting only inside the red
    /// read's success callback; if either read fails, nothing is written and no scene loads.
    /// </summary>
    void Join(Server _server, int pos) {
        Debug.Log(pos);
        servers.Child(pos.ToString()).Child("players").Child("red").GetValueAsync().ContinueWithOnMainThread(task => {
            if (task.IsCompletedSuccessfully) {
                DataSnapshot redDataSnapshot = task.Result;
                Debug.Log(redDataSnapshot.GetRawJsonValue());
                List<Player> redPlayers = new List<Player>();
                // Each child is one player record; only the size of the list is used afterwards.
                foreach (DataSnapshot playerDataSnapshot in redDataSnapshot.Children) {
                    Debug.Log(playerDataSnapshot.GetRawJsonValue());
                    redPlayers.Add(JsonUtility.FromJson<Player>(playerDataSnapshot.GetRawJsonValue()));
                }
                servers.Child(pos.ToString()).Child("players").Child("blue").GetValueAsync().ContinueWithOnMainThread(task2 => {
                    if (task2.IsCompletedSuccessfully) {
                        DataSnapshot blueDataSnapshot = task2.Result;
                        Debug.Log(blueDataSnapshot.GetRawJsonValue());
                        List<Player> bluePlayers = new List<Player>();
                        foreach (DataSnapshot playerDataSnapshot in blueDataSnapshot.Children) {
                            Debug.Log(playerDataSnapshot.GetRawJsonValue());
                            bluePlayers.Add(JsonUtility.FromJson<Player>(playerDataSnapshot.GetRawJsonValue()));
                        }
                        this.redTeamPlayers = redPlayers.Count;
                        this.blueTeamPlayers = bluePlayers.Count;
                        // Push only generates a fresh unique key here; the record itself is
                        // written below under players, then the team, then this key.
                        key = servers.Child(pos.ToString()).Push().Key;
                        inGame = true;
                        // Example: red 3 and blue 2 put this player on blue with spawnIndex 2;
                        // equal counts such as 2 and 2 put them on red with spawnIndex 2.
                        if (this.redTeamPlayers > this.blueTeamPlayers) {
                            Debug.Log(JsonUtility.ToJson(new Player{name = "Player", position=new Vector2(0, 0)}));
                            // The record starts at 100 health with the pistol at the origin; the
                            // write is started but not awaited.
                            servers.Child(pos.ToString()).Child("players").Child("blue").Child(key).SetRawJsonValueAsync(JsonUtility.ToJson(new Player{name="Player", position=new Vector2(0, 0), health=100, currentGun="pistol", rotation = new Vector3(0, 0, 0), dead = false}));
                            team = "blue";
                        } else {
                            Debug.Log(JsonUtility.ToJson(new Player{name = "Player", position=new Vector2(0, 0)}));
                            servers.Child(pos.ToString()).Child("players").Child("red").Child(key).SetRawJsonValueAsync(JsonUtility.ToJson(new Player{name="Player", position=new Vector2(0, 0), health=100, currentGun="pistol", rotation = new Vector3(0, 0, 0), dead = false}));
                            team = "red";
                        }
                        // Kept so OnApplicationQuit can remove this player's record, even before the map has loaded.
                        playerRef = servers.Child(pos.ToString()).Child("players").Child(this.team).Child(key);
                        // Looked up again after the map loads, which replaces this result.
                        player = GameObject.Find("Player");
                        try {
                            // The try covers only starting the load; anything thrown later inside
                            // the completed callback is not caught here.
                            SceneManager.LoadSceneAsync(_server.map).completed += operation => {
                            if (operation.isDone) {
                                Debug.Log("Loading");
                                player = GameObject.Find("Player");
                                Debug.Log("Loading Done");
                                if (this.team == "red") {
                                    // spawnIndex is the team's size before joining, so the first
                                    // player on a team gets 0.
                                    player.GetComponent<global::Player>().spawnIndex = this.redTeamPlayers;
                                } else if (this.team == "blue") {
                                    player.GetComponent<global::Player>().spawnIndex = this.blueTeamPlayers;
                                }
                                Debug.Log(this.team);
                                player.GetComponent<global::Player>().map = _server.map;
                                player.GetComponent<global::Player>().team = team;
                                player.GetComponent<global::Player>().key = key;
                                // All of these references are built from the same pos index, so
                                // they point at the server that was clicked.
                                player.GetComponent<global::Player>().serverRef = servers.Child(pos.ToString());
                                player.GetComponent<global::Player>().playerRef = servers.Child(pos.ToString()).Child("players").Child(this.team).Child(key);
                                player.GetComponent<global::Player>().bluePlayersRef = servers.Child(pos.ToString()).Child("players").Child("blue");
                                player.GetComponent<global::Player>().redPlayersRef = servers.Child(pos.ToString()).Child("players").Child("red");
                        }};
                        } catch (System.Exception) {

                            // If starting the load throws, this player's record is overwritten
                            // with an empty object and the server list is rebuilt; inGame stays
                            // true.
                            if (this.team == "blue") {
                                servers.Child(pos.ToString()).Child("players").Child("blue").Child(key).SetRawJsonValueAsync("{}");
                            } if (this.team == "red") {
                                servers.Child(pos.ToString()).Child("players").Child("red").Child(key).SetRawJsonValueAsync("{}");
                            }
                            this.LoadServers();
                        }
                    }
                });
                
            }});

        

    }

    void LoadServers() {
        // Old rows are destroyed first so a reload does not stack new rows on top of them.
        foreach(Transform child in serverScrollViewContent.transform) {
            Destroy(child.gameObject);
        }
        servers.GetValueAsync().ContinueWithOnMainThread(task => {
        Debug.Log("Getting servers");
        // A faulted read only logs an error; the list stays empty.
        if (task.IsFaulted) {
            Debug.LogError("Error getting servers");
        }
        else if (task.IsCompleted) {
            DataSnapshot serverData = task.Result;
            
            
            int count = 0;
            foreach (var server in serverData.Children) {
                // Each server's JSON is parsed into Server; the row uses its name and Join uses
                // its map.
                Server serverInfo = JsonUtility.FromJson<Server>(server.GetRawJsonValue());
                GameObject serverRow = Instantiate(serverRowPrefab, new Vector3(0, 0, 0), Quaternion.identity);
                serverRow.transform.parent = serverScrollViewContent.transform;
                
                // Rows are placed by index 75 units apart: the first at y 550, the next at 625,
                // then 700.
                serverRow.transform.position = new Vector3(580, 550 + count * 75, 0);
                // The search includes the row itself and nested children, matching by object name.
                foreach(Transform child in serverRow.GetComponentsInChildren<Transform>()) {
                    if (child.name == "ServerName") {
                        child.GetComponent<TextMeshProUGUI>().text = serverInfo.name;
                    }
                    if (child.name == "Join") {
                        // pos is declared inside the loop so each button's lambda captures its own
                        // index; capturing count directly would give every button the final count.
                        int pos = count;
                        child.GetComponent<Button>().onClick.AddListener(() => {
                            this.Join(serverInfo, pos);
                        });
                    }
                }

                count++;
                Debug.Log("Done getting servers");
            }
        }
        });
        
    }

    // Update is called once per frame
    void FixedUpdate()
    {
        
    }

    /// <summary>
    /// Removes the record only once a join has set inGame; the removal is started but not awaited
    /// during shutdown.
    /// </summary>
    void OnApplicationQuit() {
        if (inGame) {
            playerRef.RemoveValueAsync();
        }
    }
}
