using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Steamworks;
using System.Threading.Tasks;
using System.Collections.Generic;
using Steamworks.Data;
using Unity.Netcode;
using Color = UnityEngine.Color;

/// <summary>
/// Drives both lobby panels and chat. Only one instance survives Awake, and other scripts reach it
/// through Instance.
/// </summary>
public class UIManager : MonoBehaviour
{
        // --- CÁC PANEL ---
        [Header("PANELS")]
        [SerializeField] private GameObject findLobbyPanel;
        [SerializeField] private GameObject inLobbyPanel;

        // --- CÁC THÀNH PHẦN TRÊN PANEL "TÌM SẢNH" ---
        [Header("FIND LOBBY ELEMENTS")]
        [SerializeField] private Button createLobbyButton;
        [SerializeField] private Button joinLobbyButton; // Nút "Join" duy nhất
        [SerializeField] private TMP_InputField codeInputField; // Ô nhập mã 6 ký tự
        [SerializeField] private Button refreshButton; // Nút "Refresh"
        [SerializeField] private Transform friendsLobbyListContent; // Content Panel để chứa các nút join bạn bè
        [SerializeField] private GameObject lobbyButtonPrefab; // Prefab cho nút join bạn bè
        [SerializeField] private TMP_InputField passwordInputField_Create; // Ô nhập mật khẩu tạo sảnh
        [SerializeField] private TMP_InputField passwordInputField_Join; // Ô nhập mật khẩu join sảnh
        [SerializeField] private Button quitGameButton;

        // --- CÁC THÀNH PHẦN TRÊN PANEL "TRONG SẢNH" ---
        [Header("IN LOBBY ELEMENTS")]
        [SerializeField] private TextMeshProUGUI lobbyInfoText; // Hiển thị "CODE: ... - PASS: ..."
        [SerializeField] private Button switchTeamButton;
        [SerializeField] private Button startGameButton;

        // --- CÁC THÀNH PHẦN DANH SÁCH NGƯỜI CHƠI ---
        [SerializeField] private Transform redTeamPanel;
        [SerializeField] private Transform blueTeamPanel;
        [SerializeField] private GameObject playerCardPrefab;
        [SerializeField] private Button leaveLobbyButton;
        
        private List<GameObject> playerCardInstances = new List<GameObject>();
        private List<GameObject> lobbyButtonInstances = new List<GameObject>();
        private int refreshCount = 0;

        [Header("CHAT ELEMENTS")]
        [SerializeField] private TMP_InputField chatInputField;
        [SerializeField] private Button sendChatButton;
        [SerializeField] private Button chatModeButton;
        [SerializeField] private TextMeshProUGUI chatModeText;
        [SerializeField] private Transform chatContentPanel;
        [SerializeField] private GameObject messagePrefab;

        private const int LOBBY_CODE_LENGTH = 6;
        private const int LOBBY_PASS_LENGTH = 4;
        
        private ChatChannel currentChatChannel = ChatChannel.Lobby;

        public static UIManager Instance { get; private set; }

        private void Awake()
        {
            // A second copy destroys its whole GameObject, so nothing else should live on that
            // object.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
            }
            else
            {
                Instance = this;
            }
        }

        private void Start()
        {
            createLobbyButton.onClick.AddListener(OnCreateLobbyClicked);
            joinLobbyButton.onClick.AddListener(OnJoinLobbyClicked);
            switchTeamButton.onClick.AddListener(OnSwitchTeamClicked);
            refreshButton.onClick.AddListener(OnRefreshClicked);
            leaveLobbyButton.onClick.AddListener(OnLeaveLobbyClicked);
            quitGameButton.onClick.AddListener(OnQuitGameClicked);
            codeInputField.onValueChanged.AddListener(ValidateJoinButton);
            passwordInputField_Join.onValueChanged.AddListener(ValidateJoinButton);
            // The argument is ignored because both validators read the input fields directly, so
            // null only forces the initial button state.
            ValidateJoinButton(null); // Kiểm tra trạng thái nút Join ban đầu

            // Gán sự kiện cho chat
            sendChatButton.onClick.AddListener(OnSendChatClicked);
            chatModeButton.onClick.AddListener(OnChatModeSwitched);
            chatInputField.onValueChanged.AddListener(ValidateSendButton);
            ValidateSendButton(null);
            UpdateChatModeUI();
        }

        /// <summary>
        /// Returns true while the chat field has keyboard focus.
        /// </summary>
        public bool IsChatting()
        {
            // Kiểm tra xem tham chiếu có bị null không để tránh lỗi
            if (chatInputField == null) return false;

            // Trả về true nếu ô nhập chat đang được focus (có con trỏ chuột), ngược lại false
            return chatInputField.isFocused;
        }

        /// <summary>
        /// Lobby messages are white. Team messages are red for a Red sender and cyan for any other
        /// team, e.g. "[Team] Name: hi".
        /// </summary>
        public void DisplayChatMessage(ChatMessageData messageData)
        {
            GameObject messageInstance = Instantiate(messagePrefab, chatContentPanel);
            TextMeshProUGUI messageText = messageInstance.GetComponent<TextMeshProUGUI>();

            string channelPrefix = "";
            if (messageData.Channel == ChatChannel.Lobby)
            {
                channelPrefix = "[Lobby]";
                messageText.color = Color.white;
            }
            else
            {
                channelPrefix = "[Team]";
                messageText.color = (messageData.SenderTeam == Team.Red) ? Color.red : Color.cyan;
            }
            
            messageText.text = $"{channelPrefix} {messageData.SenderName}: {messageData.MessageContent}";
        }
        
        private void ValidateSendButton(string text)
        {
            // Whitespace-only text still enables the button. OnSendChatClicked is what rejects it.
            sendChatButton.interactable = !string.IsNullOrEmpty(chatInputField.text);
        }
        private void OnChatModeSwitched()
        {
            currentChatChannel = (currentChatChannel == ChatChannel.Lobby) ? ChatChannel.Team : ChatChannel.Lobby;
            UpdateChatModeUI();
        }

        private void UpdateChatModeUI()
        {
            if (currentChatChannel == ChatChannel.Lobby)
            {
                chatModeText.text = "All";
                chatModeText.color = Color.white;
            }
            else
            {
                chatModeText.text = "Team";
                chatModeText.color = Color.green;
            }
        }
        
        private void OnSendChatClicked()
        {
            string message = chatInputField.text;
            if (string.IsNullOrWhiteSpace(message)) return;

            ChatManager.Instance.SendChatMessage(message, currentChatChannel);
            
            chatInputField.text = "";
            // Re-focusing the field lets the player type the next message at once, and IsChatting
            // stays true meanwhile.
            chatInputField.ActivateInputField();
        }
        

        /// <summary>
        /// Subscribes only if LobbyManager already exists when this object is enabled. Otherwise
        /// the roster is never redrawn until it is re-enabled.
        /// </summary>
        private void OnEnable()
        {
            // Đăng ký sự kiện khi Panel được bật
            if (LobbyManager.Instance != null)
            {
                LobbyManager.Instance.LobbyPlayers.OnListChanged += OnLobbyPlayersChanged;
            }
        }

        /// <summary>
        /// Unsubscribing stops the network list from calling into a disabled or destroyed UI.
        /// </summary>
        private void OnDisable()
        {
            // Hủy đăng ký sự kiện khi Panel bị tắt
            if (LobbyManager.Instance != null)
            {
                LobbyManager.Instance.LobbyPlayers.OnListChanged -= OnLobbyPlayersChanged;
            }
        }

        private async void OnRefreshClicked()
        {
            Debug.Log("Refreshing friends lobby list...");
            int thisRefresh = ++refreshCount;

            // Xóa các nút sảnh bạn bè cũ
            foreach (var button in lobbyButtonInstances)
            {
                Destroy(button);
            }
            // Old buttons are removed before the await, so the list stays empty while the query
            // runs.
            lobbyButtonInstances.Clear();

            // Tìm kiếm sảnh của bạn bè
            List<Lobby> friendLobbies = await LobbyManager.Instance.GetFriendLobbies();

            if (friendLobbies == null || friendLobbies.Count == 0)
            {
                Debug.Log("No friend lobbies found.");
                return;
            }

            // Tạo các nút join cho mỗi sảnh tìm thấy
            foreach (var lobby in friendLobbies)
            {
                // Each owner name is awaited in turn, so buttons appear one at a time.
                GameObject buttonInstance = Instantiate(lobbyButtonPrefab, friendsLobbyListContent);
            
                // Lấy tên chủ sảnh TỪ STEAM, không để LobbyData để tránh lỗi
                string friendName = await GetFriendName(lobby.Owner.Id);
                // A newer refresh has cleared the list meanwhile, so this one stops
                if (thisRefresh != refreshCount)
                {
                    Destroy(buttonInstance);
                    return;
                }
                buttonInstance.GetComponentInChildren<TextMeshProUGUI>().text = $"{friendName}'s Lobby";

                // Gán dữ liệu sảnh cho nút
                LobbyButton lobbyButton = buttonInstance.GetComponent<LobbyButton>();
                lobbyButton.Initialize(lobby);
                
                // The lobby is read from the LobbyButton when clicked, not captured from the loop
                // variable.
                buttonInstance.GetComponent<Button>().onClick.AddListener(async () => await OnFriendLobbyButtonClicked(lobbyButton.AssociatedLobby));
                lobbyButtonInstances.Add(buttonInstance);
            }
        }

        // Dọn dẹp thẻ người chơi
        public void ClearPlayerCards()
        {
            foreach (var card in playerCardInstances)
            {
                Destroy(card);
            }
            playerCardInstances.Clear();
        }

        private void OnSwitchTeamClicked()
        {
            // Gọi đến LobbyManager để xử lý logic đổi team
            LobbyManager.Instance.RequestTeamSwitch();
        }

        public void ShowFindLobbyPanel()
        {
            inLobbyPanel.SetActive(false);
            findLobbyPanel.SetActive(true);
            UpdateStartButtonState();
        }

        // Phương thức này chỉ được gọi bởi các sự kiện
        private void OnLobbyPlayersChanged(NetworkListEvent<LobbyPlayerData> changeEvent)
        {
            // Dọn dẹp và vẽ lại toàn bộ danh sách một cách an toàn
            ClearPlayerCards();
            
            // Sử dụng foreach để đảm bảo chúng ta đang duyệt trên danh sách mới nhất
            foreach (var playerData in LobbyManager.Instance.LobbyPlayers)
            {
                // Any team other than Red goes to the blue panel.
                Transform parentPanel = (playerData.Team == Team.Red) ? redTeamPanel : blueTeamPanel;
                GameObject cardInstance = Instantiate(playerCardPrefab, parentPanel);
            
                // The host is the client whose ID equals the server's client ID.
                bool isHostPlayer = (playerData.ClientId == NetworkManager.ServerClientId);
                cardInstance.GetComponent<PlayerCard>().UpdateDisplay(playerData, isHostPlayer);
                
                playerCardInstances.Add(cardInstance);
            }
            // Team counts change on every roster update, so the start button is re-evaluated here.
            UpdateStartButtonState();
        }

        private void OnCreateLobbyClicked()
        {
            string password = passwordInputField_Create.text;
            // Only the length is checked, so any 4 characters are accepted.
            if (password.Length != LOBBY_PASS_LENGTH)
            {
                Debug.Log("Password must be 4 digits long!");
            }
            else{
                LobbyManager.Instance.CreateLobby(password); // Truyền mật khẩu vào Manager
            }
        }

        private void OnJoinLobbyClicked()
        {
            // Lấy mã từ ô InputField
            string code = codeInputField.text.ToUpper();
            string password = passwordInputField_Join.text;
            // The code is upper-cased first, so "ab12cd" is sent as "AB12CD". The password is sent
            // exactly as typed.
            LobbyManager.Instance.JoinLobbyByCode(code, password);
        }
        
        private void OnLeaveLobbyClicked()
        {
            LobbyManager.Instance.LeaveLobby();
        }

        private void OnQuitGameClicked()
        {
            Application.Quit();
        }

        // Bật/tắt nút Join dựa trên đầu vào
        private void ValidateJoinButton(string text)
        {
            // Kiểm tra cả hai ô chữ và ô số
            bool isCodeValid = codeInputField.text.Length == LOBBY_CODE_LENGTH;
            // Lengths must match exactly: 6 for the code, 4 for the password. Longer or shorter
            // input leaves Join disabled.
            bool isPasswordValid = passwordInputField_Join.text.Length == LOBBY_PASS_LENGTH;

            // Nút Join chỉ bật khi CẢ HAI đều đúng độ dài
            joinLobbyButton.interactable = isCodeValid && isPasswordValid;
        }

        /// <summary>
        /// Looks up the owner's name only for the log, then waits for the join to finish.
        /// </summary>
        private async Task OnFriendLobbyButtonClicked(Lobby lobby)
        {
            string friendName = await GetFriendName(lobby.Owner.Id);
            Debug.Log($"Attempting to join {friendName}'s lobby ({lobby.Id})...");
            await LobbyManager.Instance.JoinLobby(lobby);
        }

        public void ShowInLobbyPanel()
        {
            findLobbyPanel.SetActive(false);
            inLobbyPanel.SetActive(true);
            UpdateStartButtonState();
        }

        public void UpdateLobbyInfoText(string code, string password)
        {
            lobbyInfoText.text = "CODE: " + code + " | PASS: " + password;
        }

        private async Task<string> GetFriendName(SteamId steamId)
        {
            // Steam info is requested only when the cached name is empty. The fallback text is
            // used only if the name is still null.
            Friend friend = new Friend(steamId);
            
            // Kiểm tra xem tên đã được tải chưa
            if (string.IsNullOrEmpty(friend.Name))
            {
                // Nếu chưa, yêu cầu thông tin từ Steam và chờ kết quả
                await friend.RequestInfoAsync();
            }
            
            // Trả về tên sau khi đã chắc chắn đã được tải, hoặc tên mặc định
            return friend.Name ?? "Friend's";
        }

        /// <summary>
        /// Requires NetworkManager.Singleton to exist. It is also called after leaving, where
        /// IsHost is false and the button gets hidden.
        /// </summary>
        private void UpdateStartButtonState()
        {
            // Nút hiển thị khi là Host. Nút bật/tắt dựa trên số lượng người chơi.
            bool isHost = Unity.Netcode.NetworkManager.Singleton.IsHost;
            startGameButton.gameObject.SetActive(isHost);

            // Clients never see the button, so its interactable state is left untouched for them.
            if (!isHost) return; // Chỉ Host mới có quyền bật nút này

            var allPlayers = LobbyManager.Instance.LobbyPlayers;

            // Yêu cầu mới: Phải có ít nhất 2 người chơi
            if (allPlayers.Count < 2)
            {
                startGameButton.interactable = false;
                return;
            }

            // Anyone not on Red counts as Blue. For example, 3 Red and 0 Blue keeps the button
            // disabled.
            int redPlayers = 0;
            int bluePlayers = 0;
            foreach (var p in allPlayers)
            {
                if (p.Team == Team.Red) redPlayers++;
                else bluePlayers++;
            }

            // Yêu cầu cơ bản: Phải có người ở cả hai team
            startGameButton.interactable = (redPlayers > 0 && bluePlayers > 0);
        }
    }
