/*
 * Runs the local player of a networked two-team 2D shooter in Unity and keeps its state in a
 * Firebase Realtime Database. Start builds the two guns and launches loadGame. loadGame waits
 * until map, team and spawnIndex are set from outside, then spawns the player model, places it and
 * starts the polling coroutines. Those loops write this player's position, rotation, gun and the
 * round clock every updateDelay seconds. They also read other players, bullets, death state and,
 * for non-hosts, the clock, and mirror them as scene objects. Update turns keyboard and mouse
 * input into movement, aiming, shooting, reloading, gun swaps and buy-menu toggles, while damage
 * is sent to a web API by HTTP POST.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using Firebase;
using Firebase.Database;
using Firebase.Extensions;
using System.Data.Common;
using System.Linq;
using TMPro;
using System;
using UnityEngine.UI;

public class Player : MonoBehaviour
{
    /// <summary>
    /// Team prefabs, used both for this player's own model in loadGame and for every remote player
    /// of that team in the render loops.
    /// </summary>
    public GameObject redPlayer;
    public GameObject bluePlayer;
    /// <summary>
    /// Instance of the team prefab made in loadGame and parented under this object; its
    /// SpriteRenderer is swapped to show the held gun.
    /// </summary>
    GameObject _player;
    /// <summary>
    /// map, team and spawnIndex are set from outside; loadGame polls until map is non-null, team is
    /// non-empty and spawnIndex is not -1. team must be "red" or "blue" because it indexes spawns
    /// and forms gunModels keys.
    /// </summary>
    public string map;
    public string team;
    /// <summary>
    /// This player's database key, compared against snapshot child keys so the render loops skip
    /// this player's own entry.
    /// </summary>
    public string key;
    public int timeLeft = -1;
    public int spawnIndex = -1;

    [Range(0, 100)] public float speed = 0.5f;
    [Range(0, 100)] public float max_speed = 1f;
    /// <summary>
    /// Seconds between passes of every sync loop; 0.033 gives roughly 30 reads or writes per second
    /// per loop.
    /// </summary>
    public float updateDelay = 0.033f;
    /// <summary>
    /// currentGun is a key into Guns and the first half of a gunModels key such as "pistol/red".
    /// primaryGun stays empty until a primary is bought, so pressing 1 before then reaches
    /// SwapGun's early return.
    /// </summary>
    public string currentGun = "pistol";
    public string primaryGun = "";
    public string secondaryGun = "pistol";

    /// <summary>
    /// Scene objects for remote players, keyed by their database key and shared by both team render
    /// loops, which add, move and prune entries.
    /// </summary>
    public Dictionary<string, GameObject> otherPlayers = new Dictionary<string, GameObject>();
    /// <summary>
    /// Keys of bullets already spawned here, either fired locally in Shoot or mirrored by
    /// renderBullets, so no bullet is instantiated twice.
    /// </summary>
    public List<string> bulletKeys = new List<string>();

    public DatabaseReference playerRef;
    public DatabaseReference serverRef;
    public DatabaseReference redPlayersRef;
    public DatabaseReference bluePlayersRef;
    public PlayerModelController PlayerModelController;


    /// <summary>
    /// Keys seen in the latest completed poll of each team. Each render loop prunes otherPlayers
    /// against both lists, so a player stays only while it appears in at least one.
    /// </summary>
    List<string> _bluePlayers = new List<string>();
    List<string> _redPlayers = new List<string>();

    // Material

    public Sprite bluePistol;
    public Sprite redPistol;
    public Sprite blueRifle;
    public Sprite redRifle;

    /// <summary>
    /// Spawn points per team name, filled in loadGame and indexed by spawnIndex in Respawn.
    /// </summary>
    Dictionary<string, List<Position>> spawns = new Dictionary<string, List<Position>>();
    /// <summary>
    /// Gun sprites keyed "gun/team", for example "rifle/blue".
    /// </summary>
    Dictionary<string, Sprite> gunModels = new Dictionary<string, Sprite>();

    /// <summary>
    /// Guns by name, filled through addGun; Dictionary.Add throws if two guns share a name.
    /// </summary>
    public Dictionary<string, Gun> Guns = new Dictionary<string, Gun>();


    // Movement

    public bool canShoot = true;
    /// <summary>
    /// canBuy follows the round phase, and canInteractWithBuy is a 0.5 second cooldown so holding B
    /// does not toggle the menu every frame.
    /// </summary>
    public bool canBuy = true;
    public bool canInteractWithBuy = true;
    /// <summary>
    /// "absolute" moves the transform directly and "relative" sets Rigidbody2D velocity along the
    /// aimed model; any other value disables keyboard movement.
    /// </summary>
    public string movementSystem = "absolute";
    Quaternion rotation;
    /// <summary>
    /// Child object that is rotated to face the mouse; its position and rotation are the muzzle for
    /// Shoot and the rotation written by updatePos.
    /// </summary>
    GameObject model;
    Camera cam;

    // Weapons

    public int currentAmmo;

    // System

    public bool host = true;
    /// <summary>
    /// Only the host counts the round clock down and writes it; other clients read time and phase
    /// from the server node. hidden is true while dead and blocks shooting, reloading and swapping.
    /// </summary>
    public int time;
    public string phase;
    public bool hidden;

    [System.Serializable]
    public class Gun
    {
        public string name;
        public float damage;
        public float fireRate;
        public float reloadTime;
        public float bulletSpeed;
        public float bulletSpread;
        public int clipSize;
        public int maxAmmo;
        public GameObject bulletPrefab;
        public float drawTime;
        public int cost;
        public string slot;
        public int currentAmmo;
        public int currentReserveAmmo;

        static MyStaticMB myStaticMB;

        public bool reloading;
        /// <summary>
        /// A new gun starts with a full clip and full reserve; Init makes sure the shared coroutine
        /// host exists before Reload can be called.
        /// </summary>
        public Gun(string name, string slot, int cost, float damage, float fireRate, float reloadTime, float bulletSpeed, float bulletSpread, int clipSize, int maxAmmo, float drawTime, GameObject bulletPrefab)
        {
            this.name = name;
            this.damage = damage;
            this.fireRate = fireRate;
            this.reloadTime = reloadTime;
            this.bulletSpeed = bulletSpeed;
            this.bulletSpread = bulletSpread;
            this.clipSize = clipSize;
            this.maxAmmo = maxAmmo;
            this.bulletPrefab = bulletPrefab;
            this.drawTime = drawTime;
            this.cost = cost;
            this.slot = slot;

            currentAmmo = this.clipSize;
            currentReserveAmmo = this.maxAmmo;

            Init();
        }
        /// <summary>
        /// Creates one "MyStatic" GameObject shared by every Gun, because Gun is a plain class and
        /// needs a MonoBehaviour to run its reload coroutine. Unity's null check on a destroyed
        /// object is true, so the host is recreated if it was destroyed.
        /// </summary>
        static void Init()
        {
            if (myStaticMB == null)
            {
                myStaticMB = new GameObject("MyStatic").AddComponent<MyStaticMB>();
            }
        }

        /// <summary>
        /// Waits reloadTime seconds, then moves rounds from reserve into the clip. The reloading
        /// flag is read by Reload, Shoot and updateAmmoText.
        /// </summary>
        public IEnumerator reload()
        {

            if (currentReserveAmmo != 0)
            {
                if (currentReserveAmmo < clipSize && currentAmmo < clipSize - maxAmmo)
                {
                    reloading = true;

                    yield return new WaitForSeconds(reloadTime);
                    currentReserveAmmo -= clipSize - currentAmmo;
                }
                else
                {
                    // Example with clip 7, 2 rounds left and 3 in reserve: reserve becomes 3 - 5 =
                    // -2 and the clip is set to 7, then the clamp below turns that into 5 rounds
                    // and 0 reserve.
                    reloading = true;
                    yield return new WaitForSeconds(reloadTime);
                    currentReserveAmmo -= clipSize - currentAmmo;
                    currentAmmo = clipSize;

                    reloading = false;

                }
            }
            // A negative reserve means the clip was filled past what the reserve held, so the
            // shortfall is taken back from the clip and the reserve is set to zero.
            if (currentReserveAmmo < 0)
            {
                currentAmmo += currentReserveAmmo;
                currentReserveAmmo = 0;
            }
        }

        /// <summary>
        /// The reloading check stops the reload key or an empty trigger, which call this every
        /// frame, from stacking reload coroutines.
        /// </summary>
        public void Reload()
        {
            if (!reloading)
            {
                myStaticMB.StartCoroutine(this.reload());
            }
        }
        public class MyStaticMB : MonoBehaviour { }
    }

    /// <summary>
    /// Payload written by SetBulletPosition for one bullet: its position, its Euler rotation and
    /// the gun name.
    /// </summary>
    public class bulletPosition
    {
        public Vector3 position;
        public Vector3 rotation;
        public string gun;

        public bulletPosition(Vector3 position, Vector3 rotation, string gun)
        {
            this.position = position;
            this.rotation = rotation;
            this.gun = gun;
        }
    }

    class Position
    {
        public float x;
        public float y;

        public Position(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    /// <summary>
    /// Setup runs only after the outside values arrive, polling every 0.1 seconds. The order
    /// matters: sprites and _player must exist before SwapGun and setDead use them, and the popup
    /// texts must be fetched before roundTimer writes to them.
    /// </summary>
    IEnumerator loadGame()
    {
        while (this.map == null || this.team == null || this.team == "" || this.spawnIndex == -1)
        {
            yield return new WaitForSeconds(0.1f);
        }

        // spawn positions
        spawns["blue"] = new List<Position>();
        spawns["red"] = new List<Position>();


        // Load sprites
        gunModels["pistol/blue"] = bluePistol;
        gunModels["pistol/red"] = redPistol;
        gunModels["rifle/blue"] = blueRifle;
        gunModels["rifle/red"] = redRifle;

        //player model
        if (team == "blue")
        {
            // Any team other than "blue" gets the red prefab, but spawns and gunModels only have
            // "red" and "blue" entries.
            _player = Instantiate(bluePlayer, new Vector3(0, 0, 0), Quaternion.identity);
        }
        else
        {
            _player = Instantiate(redPlayer, new Vector3(0, 0, 0), Quaternion.identity);
        }
        // Marking this model as the main player separates it from the remote instances built from
        // the same prefabs.
        this.PlayerModelController = _player.GetComponent<PlayerModelController>();
        this.PlayerModelController.isMainPlayer = true;
        _player.transform.parent = this.gameObject.transform;

        // Maps 16,9.9 / 16,55.8 / 13,9.9 / 13,55.8 / 10,9.9 / 10,55.8 / 19,9.9 / 19,55.8 / 21.9,9.9 / 21.9,55.8

        if (this.map == "de_devtest")
        {
            spawns["red"].Add(new Position(16, 9.9f));
            spawns["red"].Add(new Position(13, 9.9f));
            spawns["red"].Add(new Position(10, 9.9f));
            spawns["red"].Add(new Position(19, 9.9f));
            spawns["red"].Add(new Position(21.9f, 9.9f));

            spawns["blue"].Add(new Position(16, 55.8f));
            spawns["blue"].Add(new Position(13, 55.8f));
            spawns["blue"].Add(new Position(10, 55.8f));
            spawns["blue"].Add(new Position(19, 55.8f));
            spawns["blue"].Add(new Position(21.9f, 55.8f));
        }
        // Only "de_devtest" fills the spawn lists, so Respawn needs that map and a spawnIndex from
        // 0 to 4; for example red with index 0 lands at (16, 9.9).
        Respawn();

        // The popup texts are fetched here because UpdateGamePhase and setKillBanner write to them
        // once the loops below start.
        roundPhaseText = roundPhasePopup.GetComponentInChildren<TextMeshProUGUI>();
        killBannerText = killBannerPopup.GetComponentInChildren<TextMeshProUGUI>();

        killBannerPopup.SetActive(false);

        // Each loop runs for the life of this component at its own interval. The write loops push
        // local state and the read loops mirror remote state.
        StartCoroutine(updatePos());
        StartCoroutine(renderBluePlayers());
        StartCoroutine(renderRedPlayers());
        StartCoroutine(updateGun());
        StartCoroutine(roundTimer());

        // gameStart is true so the first gun is shown without a draw delay and even though
        // currentGun already equals it.
        SwapGun(currentGun, true);
        updateAmmoText();

        StartCoroutine(_updateAmmoText());
        StartCoroutine(setCashText());
        StartCoroutine(getDead());
        StartCoroutine(setDead());
        StartCoroutine(renderBullets());
    }

    void Respawn()
    {
        // z is fixed at 0 to keep the player on the 2D plane.
        this.gameObject.transform.position = new Vector3(spawns[this.team][this.spawnIndex].x, spawns[this.team][this.spawnIndex].y, 0);
    }

    IEnumerator updateGun()
    {
        while (true)
        {
            // The gun name is rewritten every pass, even when unchanged, so remote clients pick
            // the matching sprite.
            playerRef.Child("currentGun").SetValueAsync(currentGun);
            yield return new WaitForSeconds(this.updateDelay);
        }
    }

    /// <summary>
    /// Refreshes the ammo label every 0.01 seconds so the "Reloading" label appears and disappears
    /// without other code having to call updateAmmoText.
    /// </summary>
    IEnumerator _updateAmmoText()
    {
        while (true)
        {

            updateAmmoText();
            yield return new WaitForSeconds(0.01f);
        }
    }


    IEnumerator updatePos()
    {
        while (true)
        {
            // Only x and y are sent, as JSON of a Vector2; the render loops read it back with
            // JsonUtility.FromJson<Vector2>.
            playerRef.Child("position").SetRawJsonValueAsync(JsonUtility.ToJson(new Vector2(this.gameObject.transform.position.x, this.gameObject.transform.position.y)));
            if (this.model != null)
            {
                // Rotation is skipped until Start or Update has picked a model child.
                playerRef.Child("rotation").SetRawJsonValueAsync(JsonUtility.ToJson(this.model.transform.eulerAngles));
            }

            yield return new WaitForSeconds(this.updateDelay);
        }

    }

    /// <summary>
    /// Polls the whole bullets node and spawns a local copy of every bullet not yet seen; spawned
    /// copies are never updated afterwards from this loop.
    /// </summary>
    IEnumerator renderBullets()
    {
        while (true)
        {
            if (this.serverRef.Child("bullets") != null)
            {
                this.serverRef.Child("bullets").GetValueAsync().ContinueWithOnMainThread(task =>
                {
                    if (task.IsCompletedSuccessfully)
                    {
                        DataSnapshot snapshot = task.Result;
                        foreach (DataSnapshot bullet in snapshot.Children)
                        {
                            // Bullets fired here are already in bulletKeys from Shoot, so only
                            // other clients' bullets pass this test.
                            if (bullet.Key != this.key && !this.bulletKeys.Contains(bullet.Key))
                            {
                                Vector3 pos = JsonUtility.FromJson<Vector3>(bullet.Child("position").GetRawJsonValue());
                                Vector3 rot = JsonUtility.FromJson<Vector3>(bullet.Child("rotation").GetRawJsonValue());
                                // GetRawJsonValue returns a JSON string with its quotes, so
                                // "pistol" arrives as "\"pistol\"" and becomes "|pistol|" after
                                // the replace; any other gun name spawns nothing but is still
                                // recorded.
                                string gun = bullet.Child("gun").GetRawJsonValue().Replace('"', '|');

                                // create bullets here.
                                if (gun == "|pistol|")
                                {
                                    Instantiate(pistolBullet, pos, Quaternion.Euler(rot));
                                }
                                else if (gun == "|rifle|")
                                {
                                    Instantiate(rifleBullet, pos, Quaternion.Euler(rot));
                                }
                                // Recording the key keeps the next poll from spawning the same
                                // bullet again.
                                this.bulletKeys.Add(bullet.Key);
                            }
                        }
                    }
                });
            }
            yield return new WaitForSeconds(this.updateDelay);
        }
    }

    /// <summary>
    /// Mirrors blue players: moves and rotates known ones, instantiates new ones under the
    /// "OtherPlayers" object, then destroys any object whose key is in neither team list. The
    /// continuation runs on the main thread through ContinueWithOnMainThread, so touching scene
    /// objects there is allowed.
    /// </summary>
    IEnumerator renderBluePlayers()
    {

        while (true)
        {
            this.bluePlayersRef.GetValueAsync().ContinueWithOnMainThread(task =>
            {
                if (task.IsCompletedSuccessfully)
                {
                    DataSnapshot snapshot = task.Result;
                    // The list is rebuilt from scratch each poll, so a player missing from the
                    // snapshot drops out and is pruned below unless it appears in the red list.
                    this._bluePlayers = new List<string>();
                    foreach (DataSnapshot player in snapshot.Children)
                    {
                        if (player.Key != this.key)
                        {
                            // get player position
                            Vector2 pos = JsonUtility.FromJson<Vector2>(player.Child("position").GetRawJsonValue());
                            Quaternion rot = Quaternion.Euler(JsonUtility.FromJson<Vector3>(player.Child("rotation").GetRawJsonValue()));
                            // Same quoted JSON form as the bullet gun field, so the comparisons
                            // below look for "|pistol|" and "|rifle|".
                            string gun = player.Child("currentGun").GetRawJsonValue().Replace('"', '|');

                            this._bluePlayers.Add(player.Key);

                            // Known players get position, rotation and gun sprite; a new instance
                            // is placed with identity rotation and default sprite and gets those
                            // on the next poll.
                            if (this.otherPlayers.ContainsKey(player.Key))
                            {
                                this.otherPlayers[player.Key].transform.position = new Vector3(pos.x, pos.y, 0);
                                this.otherPlayers[player.Key].transform.rotation = rot;
                                if (gun == "|pistol|")
                                {
                                    this.otherPlayers[player.Key].GetComponent<SpriteRenderer>().sprite = this.gunModels["pistol/blue"];
                                }
                                if (gun == "|rifle|")
                                {
                                    this.otherPlayers[player.Key].GetComponent<SpriteRenderer>().sprite = this.gunModels["rifle/blue"];
                                }
                            }
                            else
                            {
                                GameObject instance = Instantiate(bluePlayer, new Vector3(pos.x, pos.y, 0), Quaternion.identity);
                                instance.transform.parent = GameObject.Find("OtherPlayers").transform;
                                instance.name = player.Key;
                                instance.tag = "blue";
                                this.otherPlayers[player.Key] = instance;
                            }
                        }
                    }
                    // Keys are copied with ToList because entries are removed from the dictionary
                    // while looping.
                    foreach (string key in this.otherPlayers.Keys.ToList())
                    {
                        if (!this._bluePlayers.Contains(key) && !this._redPlayers.Contains(key))
                        {
                            Destroy(this.otherPlayers[key]);
                            this.otherPlayers.Remove(key);
                        }
                    }
                }

            });
            yield return new WaitForSeconds(this.updateDelay);
        }
    }

    /// <summary>
    /// Same steps as renderBluePlayers against the red node, with red sprites, the red prefab and
    /// the "red" tag; both loops share otherPlayers and prune against both lists.
    /// </summary>
    IEnumerator renderRedPlayers()
    {

        while (true)
        {
            this.redPlayersRef.GetValueAsync().ContinueWithOnMainThread(task =>
            {
                if (task.IsCompletedSuccessfully)
                {
                    DataSnapshot snapshot = task.Result;
                    this._redPlayers = new List<string>();
                    foreach (DataSnapshot player in snapshot.Children)
                    {
                        if (player.Key != this.key)
                        {
                            // get player position
                            Vector2 pos = JsonUtility.FromJson<Vector2>(player.Child("position").GetRawJsonValue());
                            Quaternion rot = Quaternion.Euler(JsonUtility.FromJson<Vector3>(player.Child("rotation").GetRawJsonValue()));
                            string gun = player.Child("currentGun").GetRawJsonValue().Replace('"', '|');

                            this._redPlayers.Add(player.Key);

                            if (this.otherPlayers.ContainsKey(player.Key))
                            {
                                this.otherPlayers[player.Key].transform.position = new Vector3(pos.x, pos.y, 0);
                                this.otherPlayers[player.Key].transform.rotation = rot;
                                if (gun == "|pistol|")
                                {
                                    this.otherPlayers[player.Key].GetComponent<SpriteRenderer>().sprite = this.gunModels["pistol/red"];
                                }
                                if (gun == "|rifle|")
                                {
                                    this.otherPlayers[player.Key].GetComponent<SpriteRenderer>().sprite = this.gunModels["rifle/red"];
                                }
                            }
                            else
                            {
                                GameObject instance = Instantiate(redPlayer, new Vector3(pos.x, pos.y, 0), Quaternion.identity);
                                instance.transform.parent = GameObject.Find("OtherPlayers").transform;
                                instance.name = player.Key;
                                instance.tag = "red";
                                this.otherPlayers[player.Key] = instance;
                            }
                        }
                    }
                    foreach (string key in this.otherPlayers.Keys.ToList())
                    {
                        if (!this._bluePlayers.Contains(key) && !this._redPlayers.Contains(key))
                        {
                            Destroy(this.otherPlayers[key]);
                            this.otherPlayers.Remove(key);
                        }
                    }
                }

            });
            yield return new WaitForSeconds(this.updateDelay);
        }
    }

    /// <summary>
    /// Non-host clients read the clock from the server node; the time and phase reads complete
    /// independently, so the two values can come from different moments.
    /// </summary>
    IEnumerator getTimer()
    {
        while (true)
        {
            this.serverRef.Child("time").GetValueAsync().ContinueWithOnMainThread(task =>
            {
                if (task.IsCompletedSuccessfully)
                {
                    DataSnapshot snapshot = task.Result;
                    // int.Parse needs the stored value to be plain integer text.
                    this.time = int.Parse(snapshot.Value.ToString());
                }

            });
            this.serverRef.Child("phase").GetValueAsync().ContinueWithOnMainThread(task =>
            {
                if (task.IsCompletedSuccessfully)
                {
                    DataSnapshot snapshot = task.Result;
                    this.phase = snapshot.Value.ToString();
                }

            });

            yield return new WaitForSeconds(this.updateDelay);
        }
    }

    /// <summary>
    /// Host only: writes the local clock to the server every updateDelay seconds, started from
    /// roundTimer.
    /// </summary>
    IEnumerator setTimer()
    {
        while (true)
        {
            this.serverRef.Child("time").SetValueAsync(this.time);
            this.serverRef.Child("phase").SetValueAsync(this.phase);

            yield return new WaitForSeconds(this.updateDelay);
        }
    }

    /// <summary>
    /// Polls this player's dead flag every 0.1 seconds; the flag is written elsewhere, and
    /// bool.Parse needs "True" or "False" text in any case.
    /// </summary>
    IEnumerator getDead()
    {
        while (true)
        {

            this.playerRef.Child("dead").GetValueAsync().ContinueWithOnMainThread(task =>
            {
                if (task.IsCompletedSuccessfully)
                {
                    DataSnapshot snapshot = task.Result;
                    this.dead = bool.Parse(snapshot.Value.ToString());
                }

            });

            yield return new WaitForSeconds(0.1f);
        }
    }
    public bool dead;
    /// <summary>
    /// Applies the dead flag every pass. Dead clears the model sprite, stops physics and sets
    /// hidden; alive turns physics back on and restores the gun sprite for currentGun and team.
    /// </summary>
    IEnumerator setDead()
    {
        while (true)
        {
            if (this.dead)
            {
                this.model.GetComponent<SpriteRenderer>().sprite = null;
                this.gameObject.GetComponent<Rigidbody2D>().simulated = false;
                this.hidden = true;
            }
            else
            {
                this.gameObject.GetComponent<Rigidbody2D>().simulated = true;
                this._player.GetComponent<SpriteRenderer>().sprite = this.gunModels[this.currentGun + "/" + this.team];
                this.hidden = false;
            }

            yield return new WaitForSeconds(this.updateDelay);
        }
    }


    /// <summary>
    /// Shows "Killed name" for time seconds and then hides the popup. If the popup is already up,
    /// the text is replaced and a new timer is started alongside the running one.
    /// </summary>
    IEnumerator setKillBanner(string name, float time)
    {
        this.killBannerText.text = "Killed " + name;
        if (!this.killBannerPopup.activeSelf)
        {
            this.killBannerPopup.SetActive(true);
            yield return new WaitForSeconds(time);
            this.killBannerPopup.SetActive(false);
        }
        else
        {
            yield return new WaitForSeconds(time);
            this.killBannerPopup.SetActive(false);
        }


    }

    /// <summary>
    /// Sends a DAMAGE command by POST with an empty body and all arguments in request headers. The
    /// response header "dead" decides whether the hit object is hidden and the kill banner shown.
    /// </summary>
    public IEnumerator _doDamage(string key, string team, float damage, GameObject otherPlayer)
    {
        using UnityWebRequest www = UnityWebRequest.Post(this.apiUrl, "");
        www.SetRequestHeader("command", "DAMAGE");
        www.SetRequestHeader("key", key);
        www.SetRequestHeader("team", team);
        www.SetRequestHeader("damage", damage.ToString());
        // The server id is the last "/" segment of the reference's string form, which is the key
        // of this server's node.
        www.SetRequestHeader("server", this.serverRef.ToString().Split("/")[this.serverRef.ToString().Split("/").Length - 1]);
        yield return www.SendWebRequest();

        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.Log(www.error);
        }
        else
        {
            string _dead = www.GetResponseHeader("dead");
            string name = www.GetResponseHeader("playerName");
            Debug.Log(_dead);
            bool dead;
            // Only the exact text "true" counts as a kill; a missing header or any other value
            // leaves the target visible.
            if (_dead == "true")
            {
                dead = true;
            }
            else
            {
                dead = false;
            }

            if (dead)
            {
                otherPlayer.SetActive(false);

                StartCoroutine(setKillBanner(name, 5));
            }
        }
    }

    /// <summary>
    /// Public entry point so other components can start the damage request, since the coroutine has
    /// to run on this MonoBehaviour.
    /// </summary>
    public void doDamage(string key, string team, float damage, GameObject otherPlayer)
    {
        StartCoroutine(_doDamage(key, team, damage, otherPlayer));
    }

    void UpdateGamePhaseText(string text)
    {
        this.roundPhaseText.text = text;
    }

    public GameObject roundPhasePopup;
    TextMeshProUGUI roundPhaseText;

    public GameObject killBannerPopup;
    TextMeshProUGUI killBannerText;

    // Address of the game API's send_command.
    public string apiUrl = "https://gameapi.example/send_command";

    /// <summary>
    /// Shows the phase popup with the given text; the popup stays visible afterwards.
    /// </summary>
    IEnumerator _UpdateGamePhase(string phase, float time = 10)
    {
        roundPhasePopup.SetActive(true);
        UpdateGamePhaseText(phase);
        yield return new WaitForSeconds(0);
    }
    void UpdateGamePhase(string phase, float time = 10)
    {
        StartCoroutine(_UpdateGamePhase(phase, time));
    }

    /// <summary>
    /// Drives the round cycle. The host counts down roughly once a second and advances buy 20 to
    /// fight 40 to end 5 and back to buy 20, while clients follow the phase they read. Every pass
    /// also updates the clock label and barriers.
    /// </summary>
    IEnumerator roundTimer()
    {
        if (this.host)
        {
            this.time = 20;
            this.phase = "buy";
            StartCoroutine(setTimer());
        }
        else
        {
            StartCoroutine(getTimer());
        }

        // Runs once before the loop; for a non-host the first getTimer read may not have finished
        // yet, so phase can still be unset here.
        if (phase == "buy")
        {
            Debug.Log("buy");
            this.canBuy = true;
        }
        while (true)
        {
            timeObject.GetComponent<TextMeshProUGUI>().text = this.time.ToString();
            if (host)
            {
                // The 0.9 second wait plus the 0.1 second wait at the end of the loop makes about
                // one second per countdown step.
                yield return new WaitForSeconds(0.9f);
                this.time--;
                // These checks are sequential ifs, so a phase change also runs the next block in
                // the same pass. Example: buy reaches 0, time becomes 40 and phase "fight", then
                // the fight block shows "Fight Phase" and sees 40, which is above 0.
                if (this.phase == "buy")
                {
                    this.UpdateGamePhase("Buy Phase", 1);
                    if (this.time <= 0)
                    {
                        canBuy = false;
                        this.buyMenu.SetActive(false);
                        this.time = 40;
                        this.phase = "fight";

                    }

                }

                if (this.phase == "fight")
                {
                    this.UpdateGamePhase("Fight Phase", 1);
                    if (this.time <= 0)
                    {
                        this.time = 5;
                        this.phase = "end";
                        this.canBuy = true;

                    }

                }

                if (this.phase == "end")
                {
                    if (this.time <= 0)
                    {
                        this.time = 20;
                        this.phase = "buy";
                    }
                }
            }
            else
            {
                // Clients close the buy menu and block buying in any phase but "buy", including
                // while phase is still unset.
                if (this.phase != "buy")
                {
                    buyMenu.SetActive(false);

                    canBuy = false;
                }

                if (this.phase == "fight")
                {
                    this.UpdateGamePhase("Fight Phase", 1);

                }
                if (this.phase == "buy")
                {
                    this.UpdateGamePhase("Buy Phase", 1);
                    canBuy = true;
                }
            }

            // Barriers

            if (this.phase == "buy")
            {
                // Barriers are up only during the buy phase and down during fight and end.
                foreach (GameObject barrier in this.barriers)
                {
                    barrier.SetActive(true);
                }
            }
            else if (this.phase == "fight")
            {

                foreach (GameObject barrier in this.barriers)
                {
                    barrier.SetActive(false);
                }

            }
            else if (this.phase == "end")
            {
                foreach (GameObject barrier in this.barriers)
                {
                    barrier.SetActive(false);
                }


            }

            yield return new WaitForSeconds(0.1f);
        }
    }

    /// <summary>
    /// Blocks buy-menu toggling for 0.5 seconds after each toggle; B is read with GetKey every
    /// frame, so this sets how fast the menu can flip.
    /// </summary>
    IEnumerator setInteractWithBuy()
    {
        this.canInteractWithBuy = false;
        yield return new WaitForSeconds(0.5f);
        this.canInteractWithBuy = true;
    }

    /// <summary>
    /// Refreshes the cash label, for example "$8000", every 0.1 seconds.
    /// </summary>
    IEnumerator setCashText()
    {
        while (true)
        {
            this.cashText.GetComponent<TextMeshProUGUI>().text = "$" + this.cash.ToString();
            yield return new WaitForSeconds(0.1f);
        }
    }

    /// <summary>
    /// Toggles the buy menu when the phase allows buying and the cooldown has passed, disabling
    /// shooting while it is open.
    /// </summary>
    void BuyMenu()
    {
        if (canBuy && canInteractWithBuy)
        {
            if (buyMenu.activeSelf)
            {
                buyMenu.SetActive(false);

                canShoot = true;
            }
            else
            {
                canShoot = false;
                buyMenu.SetActive(true);

            }
            StartCoroutine(setInteractWithBuy());
        }
    }



    /// <summary>
    /// Aims the first non-camera child once so model is set before updatePos or Shoot use it, then
    /// creates and registers the guns. loadGame must come after addGun because its SwapGun and
    /// updateAmmoText read Guns.
    /// </summary>
    void Start()
    {
        cam = Camera.main;
        // Same aiming steps as in Update, but model is taken only from the first non-camera child.
        for (int i = 0; i < this.transform.childCount; i++)
        {
            GameObject child = this.transform.GetChild(i).gameObject;
            if (child.GetComponent<Camera>() == null)
            {

                Vector3 mousePos = Input.mousePosition;

                mousePos.z = 10f;

                Vector3 objectPos = Camera.main.WorldToScreenPoint(child.transform.position);
                mousePos.x = mousePos.x - objectPos.x;
                mousePos.y = mousePos.y - objectPos.y;

                float angle = Mathf.Atan2(mousePos.y, mousePos.x) * Mathf.Rad2Deg;
                this.rotation = Quaternion.Euler(new Vector3(0, 0, angle));
                child.transform.rotation = Quaternion.Euler(new Vector3(0, 0, angle));
                Vector3 localPos = this.cam.transform.localPosition;
                localPos.x = 0;
                localPos.y = 0;
                this.cam.transform.localPosition = localPos;
                child.transform.localPosition = Vector3.zero;

                if (this.model == null)
                {
                    model = child;
                }
            }
        }


        // Arguments in order: name, slot, cost, damage, fireRate, reloadTime, bulletSpeed,
        // bulletSpread, clipSize, maxAmmo, drawTime, prefab. With these values the pistol waits
        // 1/2 = 0.5 seconds between shots and the rifle waits 1/7, about 0.14 seconds.
        this.Pistol = new Gun("pistol", "secondary", 0, 10, 2, 2, 10, 10, 7, 30, 0.5f, pistolBullet);
        this.Rifle = new Gun("rifle", "primary", 2700, 20, 7, 4, 20, 10, 30, 90, 1f, rifleBullet);
        this.addGun(Pistol);
        this.addGun(Rifle);
        StartCoroutine(loadGame());
        buyMenu.SetActive(false);
        this.cash = 8000;
        // _player is already set here only when loadGame found its inputs ready and ran straight
        // through inside StartCoroutine.
        if (this._player != null)
        {
            this._player.GetComponent<SpriteRenderer>().sprite = this.gunModels["pistol/" + this.team];
        }
    }
    public Gun Pistol;
    public Gun Rifle;
    public Gun currentGunStats;
    public GameObject pistolBullet;
    public GameObject rifleBullet;
    public GameObject currentAmmoText;
    public GameObject buyMenu;
    public GameObject cashText;
    public int cash;
    public GameObject timeObject;
    public List<GameObject> barriers;

    /// <summary>
    /// Charges cost when cash covers it, for example 8000 - 2700 leaves 5300 after a rifle. The gun
    /// goes into its slot, gets full ammo and is equipped without a draw delay. An unknown name
    /// throws KeyNotFoundException.
    /// </summary>
    public void BuyGun(string gun)
    {
        if (this.Guns[gun].cost <= this.cash)
        {
            this.cash -= this.Guns[gun].cost;
            if (this.Guns[gun].slot == "primary")
            {
                primaryGun = gun;
            }
            else
            {
                secondaryGun = gun;
            }
            this.Guns[gun].currentAmmo = this.Guns[gun].clipSize;
            this.Guns[gun].currentReserveAmmo = this.Guns[gun].maxAmmo;
            this.SwapGun(gun, true);
            this.updateAmmoText();
        }
    }

    /// <summary>
    /// Shows clip and reserve as "clip|reserve", for example "7|30" for a fresh pistol, or
    /// "Reloading" while the current gun reloads.
    /// </summary>
    void updateAmmoText()
    {
        if (this.Guns[currentGun].reloading == false)
        {
            this.currentAmmoText.GetComponent<TextMeshProUGUI>().text = this.Guns[currentGun].currentAmmo.ToString() + "|" + this.Guns[currentGun].currentReserveAmmo.ToString();
        }
        else
        {
            this.currentAmmoText.GetComponent<TextMeshProUGUI>().text = "Reloading";
        }
    }

    /// <summary>
    /// Fires one bullet if the clip has rounds and no reload is running; otherwise it starts a
    /// reload. canShoot is cleared before the first yield, so Update cannot start a second shot in
    /// the same frame.
    /// </summary>
    IEnumerator Shoot()
    {

        if (this.Guns[this.currentGun].currentAmmo != 0 && this.Guns[this.currentGun].reloading == false)
        {
            this.canShoot = false;
            this.Guns[this.currentGun].currentAmmo -= 1;
            updateAmmoText();
            // Push().Key reserves a new child key under bullets; it tags the local bullet and goes
            // into bulletKeys so renderBullets skips it.
            string bulletKey = this.serverRef.Child("bullets").Push().Key;
            yield return new WaitUntil(() => bulletKey != null);
            GameObject instance = Instantiate(this.Guns[this.currentGun].bulletPrefab, this.model.transform.position, this.model.transform.rotation);

            instance.GetComponent<Bullet>().player = this.gameObject.GetComponent<Player>();
            instance.GetComponent<Bullet>().team = this.team;
            instance.GetComponent<Bullet>().key = bulletKey;
            instance.GetComponent<Bullet>().gun = currentGun;
            instance.GetComponent<Bullet>().damage = this.Guns[this.currentGun].damage;
            bulletKeys.Add(instance.GetComponent<Bullet>().key);
            // Velocity follows the model's facing (its right axis) at the gun's bulletSpeed.
            instance.GetComponent<Rigidbody2D>().velocity = this.model.transform.right * this.Guns[this.currentGun].bulletSpeed;

            // Moves the spawn 2 units ahead along the bullet's right axis and 0.5 units down its
            // up axis, away from the player's centre.
            instance.transform.position += instance.transform.right * 2;
            instance.transform.position += instance.transform.up * -0.5f;

            // canShoot stays false for 1/fireRate seconds, which sets the rate of fire.
            yield return new WaitForSeconds(1 / this.Guns[this.currentGun].fireRate);
            this.canShoot = true;
        }
        else
        {
            // An empty clip triggers a reload instead of a shot; Reload ignores the call while one
            // is already running.
            this.Guns[this.currentGun].Reload();
        }
    }

    /// <summary>
    /// Writes a bullet's state under its key; renderBullets on other clients reads the children
    /// position, rotation and gun from this node.
    /// </summary>
    public void SetBulletPosition(string _key, Vector3 pos, Vector3 rot, string gun)
    {
        this.serverRef.Child("bullets").Child(_key).SetRawJsonValueAsync(JsonUtility.ToJson(new bulletPosition(pos, rot, gun)));
    }

    /// <summary>
    /// Removes only bullets recorded in bulletKeys, deleting the database entry and the local
    /// record together.
    /// </summary>
    IEnumerator _removeBullet(string _key)
    {
        if (bulletKeys.Contains(_key))
        {
            this.serverRef.Child("bullets").Child(_key).RemoveValueAsync();
            bulletKeys.Remove(_key);
            yield return new WaitForSeconds(0);
        }
    }

    public void removeBullet(string key)
    {
        StartCoroutine(_removeBullet(key));
    }

    /// <summary>
    /// Registers a gun by name; Add throws on a duplicate name, so each gun can be added only once.
    /// </summary>
    void addGun(Gun new_gun)
    {
        Guns.Add(new_gun.name, new_gun);
    }

    void removeGun(Gun old_gun)
    {
        Guns.Remove(old_gun.name);
    }

    /// <summary>
    /// Blocks shooting for s seconds and then re-enables it; used for the draw delay after a swap.
    /// </summary>
    IEnumerator _shootDelay(float s)
    {
        this.canShoot = false;
        yield return new WaitForSeconds(s);
        this.canShoot = true;
    }

    void shootDelay(float s)
    {
        StartCoroutine(_shootDelay(s));
    }

    /// <summary>
    /// Equips a gun only if it is registered and differs from the current one, unless gameStart
    /// forces it. It updates the sprite for pistol and rifle and applies drawTime as a shooting
    /// delay on normal swaps.
    /// </summary>
    void SwapGun(string new_gun, bool gameStart = false)
    {
        if (new_gun == "")
        {
            Debug.Log("no gun");
            return;
        }

        // gameStart lets the opening call in loadGame re-equip the default pistol even though
        // currentGun already names it.
        if (this.Guns.Keys.ToArray().Contains(new_gun) && (currentGun != new_gun || gameStart == true))
        {
            this.currentGun = new_gun;

            if (new_gun == "pistol")
            {
                this._player.GetComponent<SpriteRenderer>().sprite = this.gunModels["pistol/" + this.team];

            }
            else if (new_gun == "rifle")
            {
                this._player.GetComponent<SpriteRenderer>().sprite = this.gunModels["rifle/" + this.team];
            }

            // Example: swapping to the rifle blocks shooting for its 1 second drawTime, and the
            // pistol for 0.5 seconds.
            if (!gameStart) { this.shootDelay(this.Guns[this.currentGun].drawTime); }

        }

    }

    /// <summary>
    /// Runs every frame: movement, actions when not hidden, the buy toggle, then re-aiming every
    /// non-camera child at the mouse.
    /// </summary>
    void Update()
    {
        if (movementSystem == "relative")
        {
            // Keys are exclusive in relative mode, checked in the order W, S, A, D; with none held
            // the velocity is set to zero.
            if (Input.GetKey(KeyCode.W))
            {
                GetComponent<Rigidbody2D>().velocity = model.transform.right * speed;
            }
            else
            if (Input.GetKey(KeyCode.S))
            {
                GetComponent<Rigidbody2D>().velocity = -model.transform.right * speed;
            }
            else
            if (Input.GetKey(KeyCode.A))
            {
                // A moves along the model's up axis when its z angle is below 180 degrees and
                // against it otherwise; D does the reverse.
                if (model.transform.rotation.eulerAngles.z < 180)
                {
                    GetComponent<Rigidbody2D>().velocity = model.transform.up * speed;
                }
                else
                {
                    GetComponent<Rigidbody2D>().velocity = -model.transform.up * speed;
                }
            }
            else
            if (Input.GetKey(KeyCode.D))
            {
                if (model.transform.rotation.eulerAngles.z < 180)
                {
                    GetComponent<Rigidbody2D>().velocity = -model.transform.up * speed;
                }
                else
                {
                    GetComponent<Rigidbody2D>().velocity = model.transform.up * speed;
                }
            }
            else
            {
                GetComponent<Rigidbody2D>().velocity = Vector2.zero;
            }
        }
        else if (movementSystem == "absolute")
        {
            // In absolute mode keys add up within a frame, each moving up to speed * deltaTime
            // along this object's axes. For example, at speed 0.5 and 60 frames per second that is
            // about 0.0083 units per key per frame.
            if (Input.GetKey(KeyCode.W))
            {
                transform.position = Vector2.MoveTowards(transform.position, transform.position + transform.up, speed * Time.deltaTime);

            }
            if (Input.GetKey(KeyCode.S))
            {
                transform.position = Vector2.MoveTowards(transform.position, transform.position - transform.up, speed * Time.deltaTime);
            }
            if (Input.GetKey(KeyCode.A))
            {
                transform.position = Vector2.MoveTowards(transform.position, transform.position - transform.right, speed * Time.deltaTime);
            }
            if (Input.GetKey(KeyCode.D))
            {
                transform.position = Vector2.MoveTowards(transform.position, transform.position + transform.right, speed * Time.deltaTime);
            }
        }

        // While dead, the action keys are ignored and the Rigidbody2D is put to sleep every frame.
        if (!hidden)
        {

            if (Input.GetMouseButton(0) && this.canShoot)
            {
                StartCoroutine(Shoot());
            }
            if (Input.GetKey(KeyCode.R))
            {
                Guns[this.currentGun].Reload();
            }

            if (Input.GetKey(KeyCode.Alpha1))
            {
                this.SwapGun(this.primaryGun);
            }
            if (Input.GetKey(KeyCode.Alpha2))
            {
                this.SwapGun(this.secondaryGun);
            }

        }
        else
        {
            this.GetComponent<Rigidbody2D>().Sleep();
        }

        // B is checked even while dead; BuyMenu's phase and cooldown checks decide whether it
        // toggles.
        if (Input.GetKey(KeyCode.B))
        {
            BuyMenu();
        }
        // Rotates each non-camera child to face the mouse and keeps the camera centred on the
        // player by zeroing its local x and y.
        for (int i = 0; i < this.transform.childCount; i++)
        {
            GameObject child = this.transform.GetChild(i).gameObject;
            if (child.GetComponent<Camera>() == null)
            {

                Vector3 mousePos = Input.mousePosition;

                mousePos.z = 10f;

                Vector3 objectPos = Camera.main.WorldToScreenPoint(child.transform.position);
                mousePos.x = mousePos.x - objectPos.x;
                mousePos.y = mousePos.y - objectPos.y;

                // Atan2 of the screen-space offset gives the aim angle around z; for example, a
                // mouse straight right of the child gives 0 degrees and straight above gives 90.
                float angle = Mathf.Atan2(mousePos.y, mousePos.x) * Mathf.Rad2Deg;
                this.rotation = Quaternion.Euler(new Vector3(0, 0, angle));
                child.transform.rotation = Quaternion.Euler(new Vector3(0, 0, angle));
                Vector3 localPos = this.cam.transform.localPosition;
                localPos.x = 0;
                localPos.y = 0;
                this.cam.transform.localPosition = localPos;
                child.transform.localPosition = Vector3.zero;
                // model ends up as the last non-camera child, which Shoot and updatePos use as the
                // muzzle and facing.
                model = child;
            }

        }
    }
}
