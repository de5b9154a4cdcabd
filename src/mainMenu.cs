/*
 * On start, clears the children of the server list content and reads the servers node from
 * Firebase, logging the snapshot when the read succeeds; no rows are built from it.
 */
using UnityEngine;
using Firebase;
using Firebase.Database;
using Firebase.Extensions;
using TMPro;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public class mainMenu : MonoBehaviour
{

    DatabaseReference servers;
    public GameObject serverScrollViewContent;
    // Start is called before the first frame update
    void Start()
    {
        servers = FirebaseDatabase.DefaultInstance.RootReference.Child("servers");
        LoadServers();
    }

    void LoadServers() {
        foreach(Transform child in serverScrollViewContent.transform) {
            Destroy(child.gameObject);
        }
        servers.GetValueAsync().ContinueWithOnMainThread(task => {
            // A faulted read logs nothing.
            if (!task.IsFaulted && task.IsCompleted) {
                Debug.Log(task.Result);
            }
        });
        
    }

    // Update is called once per frame
    void FixedUpdate()
    {
        
    }
}
