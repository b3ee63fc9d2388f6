using UnityEngine.InputSystem;

/// <summary>
/// Written by hand in place of the class that Unity's Input System generates from an actions asset:
/// one "Lobby" map with a PushToTalk action bound to the V key.
/// </summary>
public class PlayerControls : System.IDisposable
{
    public LobbyActions Lobby { get; } = new LobbyActions();

    public void Dispose() => Lobby.PushToTalk.Dispose();

    public class LobbyActions
    {
        public InputAction PushToTalk { get; } = new InputAction("PushToTalk", binding: "<Keyboard>/v");

        public void Enable() => PushToTalk.Enable();
        public void Disable() => PushToTalk.Disable();
    }
}
