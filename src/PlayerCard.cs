/*
 * Shows one lobby player as a UI card: name, Steam avatar, host star and a mute button.
 * UpdateDisplay fills the fields and starts an async avatar fetch that swaps in a new texture when
 * it arrives. The card owns that texture and destroys it when it is replaced or when the card is
 * destroyed.
 */
using System;
using Steamworks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class PlayerCard : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI nameText;
    [SerializeField] private RawImage avatarImage;
    [SerializeField] private GameObject hostStarIcon;
    [SerializeField] private Button muteButton;

    private ulong representedSteamId;
    // Made at run time, so it is not freed with the card: destroyed when replaced or with the card
    private Texture2D avatarTexture;

    public void UpdateDisplay(LobbyPlayerData data, bool isHost)
    {
        // With FixedString64Bytes, we need to convert to string
        nameText.text = data.SteamName.ToString();
        GetSteamAvatar(data.SteamId);
        
        hostStarIcon.SetActive(isHost);

        representedSteamId = data.SteamId;

        // Listeners are cleared first so that a reused card doesn't run mute actions for earlier
        // players.
        muteButton.onClick.RemoveAllListeners();
        
        if (data.SteamId == SteamClient.SteamId)
        {
            muteButton.onClick.AddListener(() => VoiceManager.Instance.ToggleSelfMute());
        }
        else
        {
            // The lambda reads the field at click time, so it follows the latest
            // representedSteamId.
            muteButton.onClick.AddListener(() => VoiceManager.Instance.ToggleMutePlayer(representedSteamId));
        }
    }
    
    private async void GetSteamAvatar(ulong steamId)
    {
        try
        {
            Steamworks.Data.Image? steamAvatar = await SteamFriends.GetLargeAvatarAsync(steamId);
            if (steamAvatar != null)
            {
                if (avatarTexture != null) Destroy(avatarTexture);
                // Steam's image data is raw RGBA at the avatar's own width and height, so it loads
                // straight into an RGBA32 texture without mipmaps.
                avatarTexture = new Texture2D((int)steamAvatar.Value.Width, (int)steamAvatar.Value.Height, TextureFormat.RGBA32, false);
                avatarTexture.LoadRawTextureData(steamAvatar.Value.Data);
                avatarTexture.Apply();
                avatarImage.texture = avatarTexture;
                avatarImage.uvRect = new Rect(0, 1, 1, -1); // Flips texture vertically
            }
            else
            {
                // Handle cases where avatar is not available
                Debug.LogWarning($"Could not get avatar for SteamID: {steamId}");
            }
        }
        catch (Exception e)
        {
            Debug.LogError("Error getting Steam avatar: " + e.Message);
        }
    }

    private void OnDestroy()
    {
        if (avatarTexture != null) Destroy(avatarTexture);
    }
}
