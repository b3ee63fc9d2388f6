/*
 * Holds the Steam lobby that a UI button stands for, set through Initialize.
 */
using Steamworks.Data;
using UnityEngine;

public class LobbyButton : MonoBehaviour
{
    public Lobby AssociatedLobby { get; private set; }

    public void Initialize(Lobby lobby)
    {
        AssociatedLobby = lobby;
    }
}
