using UnityEngine;

/// <summary>
/// Sits on a player model; Player marks its own model as the main player's.
/// </summary>
public class PlayerModelController : MonoBehaviour
{
    public bool isMainPlayer;
}
