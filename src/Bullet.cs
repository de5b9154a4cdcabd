/*
 * Turns off gravity on its Rigidbody2D, reports its position and rotation to the owning Player
 * each frame while it has a key, and on a trigger contact damages an object tagged with the
 * opposing team before removing itself.
 */
using System;
using UnityEngine;

public class Bullet : MonoBehaviour
{

    // Start is called before the first frame update
    public string team;
    public Player player;
    public bool hasAttacked = false;
    public string key;
    public string gun;
    public float damage;
    void Start()
    {
        this.GetComponent<Rigidbody2D>().gravityScale = 0;
    }

    // Update is called once per frame
    void Update()
    {
        if (key != null) {
            Vector3 position = this.gameObject.transform.position;
            Vector3 rotation = this.gameObject.transform.rotation.eulerAngles;
            try {
                // If reporting throws, the bullet destroys itself.
                player.SetBulletPosition(key, position, rotation, gun);
            } catch (Exception) {
                Destroy(this.gameObject);
            }
        }
    }

    void OnTriggerEnter2D(Collider2D col)
    {
        string otherTeam;
        // Any team other than "blue" counts as red, so its target tag is blue.
        if (team == "blue") {
            otherTeam = "red";
        } else {
            otherTeam = "blue";
        }
        if (col.gameObject.tag == otherTeam && hasAttacked == false) {
            hasAttacked = true;
            Debug.Log("Doing Damage");
            player.doDamage(col.gameObject.name, otherTeam, damage, col.gameObject);
            
        }
        player.removeBullet(key);
        Destroy(this.gameObject);
    }
}
