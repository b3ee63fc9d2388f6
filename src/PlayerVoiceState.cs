/*
 * Turns the owner's push-to-talk key into a networked flag. Only the owning client reads the
 * input; presses and releases go to the server by RPC, and the server writes IsPressingPushToTalk,
 * which Netcode replicates to others. Opening chat blocks new presses and, through Update, forces
 * a held key off.
 */
using Unity.Netcode;
using UnityEngine;

public class PlayerVoiceState : NetworkBehaviour
{
    /// <summary>
    /// Only the server writes this, through the RPC below; clients read the replicated value.
    /// </summary>
    public NetworkVariable<bool> IsPressingPushToTalk = new NetworkVariable<bool>(false);
    private bool isPushToTalkHeld = false;
    private PlayerControls playerControls;

    public override void OnNetworkSpawn()
    {
        if (IsOwner)
        {
            playerControls = new PlayerControls();
            playerControls.Lobby.Enable();
            playerControls.Lobby.PushToTalk.started += OnPushToTalkStarted;
            playerControls.Lobby.PushToTalk.canceled += OnPushToTalkCanceled;
        }
    }

    private void Update()
    {
        if (!IsOwner) return;

        // Safety measure: if the chat window opens, force push-to-talk off
        if (UIManager.Instance.IsChatting() && isPushToTalkHeld)
        {
            isPushToTalkHeld = false;
            SetPushToTalk(false);
        }
    }

    private void OnPushToTalkStarted(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        // Don't allow push-to-talk while chatting
        if (UIManager.Instance.IsChatting()) return;
        
        isPushToTalkHeld = true;
        SetPushToTalk(true);
    }

    private void OnPushToTalkCanceled(UnityEngine.InputSystem.InputAction.CallbackContext context)
    {
        isPushToTalkHeld = false;
        SetPushToTalk(false);
    }

    // This is the correct way to request a networked state change
    private void SetPushToTalk(bool value)
    {
        SetPushToTalkServerRpc(value);
    }

    /// <summary>
    /// A ServerRpc requires ownership by default, so only the owning client can set its own flag.
    /// </summary>
    [ServerRpc]
    private void SetPushToTalkServerRpc(bool value)
    {
        IsPressingPushToTalk.Value = value;
    }

    public override void OnNetworkDespawn()
    {
        if (IsOwner && playerControls != null)
        {
            playerControls.Lobby.PushToTalk.started -= OnPushToTalkStarted;
            playerControls.Lobby.PushToTalk.canceled -= OnPushToTalkCanceled;
            playerControls.Lobby.Disable();
            playerControls.Dispose();
        }
    }
}
