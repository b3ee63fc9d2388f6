/*
 * Builds in memory the objects of the first scene and of "LobbyScene", fills their components'
 * serialized fields by name, then drives the UI with text commands. Each object that Node makes
 * goes into the named table, which Wire reads, so an object must exist before the component that
 * refers to it is wired. Start builds everything and runs a frame. Do clicks or types into
 * something found among the active objects under the canvas, then runs a frame. Screen prints
 * those objects, indented by depth.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using Netcode.Transports.Facepunch;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// What Unity and the player do: builds the first scene and "LobbyScene" in code, as the engine
/// loads them, runs frames, and acts on the screen as the event system does.
/// </summary>
public class Game
{
    /// <summary>
    /// Keyed by name. A later object with the same name replaces the entry, so Wire sees only the
    /// newest.
    /// </summary>
    private readonly Dictionary<string, GameObject> named = new Dictionary<string, GameObject>();
    private GameObject canvas;

    public static Game Start()
    {
        var game = new Game();
        game.Build();
        Application.RunFrame();
        return game;
    }

    private void Build()
    {
        // The first scene.
        Node("SteamManager", null).AddComponent<SteamManager>();
        GameObject playerPrefab = GameObject.Prefab("Player");
        playerPrefab.AddComponent<NetworkObject>();
        playerPrefab.AddComponent<PlayerVoiceState>();
        GameObject networkManagerPrefab = named["networkManagerPrefab"] = GameObject.Prefab("NetworkManager");
        // Netcode spawns a copy of playerPrefab for each approved client that gets a player
        // object.
        networkManagerPrefab.AddComponent<NetworkManager>().NetworkConfig.PlayerPrefab = playerPrefab;
        networkManagerPrefab.AddComponent<FacepunchTransport>();
        GameObject lobbyManager = Node("LobbyManager", null);
        // Kept inactive while Wire runs, so Awake and OnEnable see the fields set;
        // networkManagerPrefab is already in named.
        lobbyManager.SetActive(false);
        Wire(lobbyManager.AddComponent<LobbyManager>());
        lobbyManager.SetActive(true);

        // The prefabs of "LobbyScene".
        GameObject card = named["playerCardPrefab"] = GameObject.Prefab("playerCard");
        // Made before PlayerCard is wired, since Wire finds each field's object by name.
        Node<TextMeshProUGUI>("nameText", card);
        Node<RawImage>("avatarImage", card);
        Node("hostStarIcon", card);
        Node<Button>("muteButton", card);
        Wire(card.AddComponent<PlayerCard>());
        GameObject lobbyButton = named["lobbyButtonPrefab"] = GameObject.Prefab("lobbyButton");
        lobbyButton.AddComponent<LobbyButton>();
        lobbyButton.AddComponent<Button>();
        Node<TextMeshProUGUI>("label", lobbyButton);
        named["messagePrefab"] = GameObject.Prefab("message");
        named["messagePrefab"].AddComponent<TextMeshProUGUI>();

        // "LobbyScene", built inactive, its fields set, then switched on.
        GameObject scene = new GameObject("LobbyScene");
        // Inactive until all fields are wired, so nothing in the scene wakes early.
        scene.SetActive(false);
        canvas = Node("Canvas", scene);
        GameObject find = Node("findLobbyPanel", canvas);
        Node<TMP_InputField>("passwordInputField_Create", find);
        Node<Button>("createLobbyButton", find);
        Node<TMP_InputField>("codeInputField", find);
        Node<TMP_InputField>("passwordInputField_Join", find);
        Node<Button>("joinLobbyButton", find);
        Node<Button>("refreshButton", find);
        Node("friendsLobbyListContent", find);
        Node<Button>("quitGameButton", find);
        GameObject inLobby = Node("inLobbyPanel", canvas);
        // Hidden at first: Shown skips an inactive object and all below it.
        inLobby.SetActive(false);
        Node<TextMeshProUGUI>("lobbyInfoText", inLobby);
        Node("redTeamPanel", inLobby);
        Node("blueTeamPanel", inLobby);
        Node<Button>("switchTeamButton", inLobby);
        Node<Button>("startGameButton", inLobby);
        Node<Button>("leaveLobbyButton", inLobby);
        Node("chatContentPanel", inLobby);
        Node<TMP_InputField>("chatInputField", inLobby);
        Node<Button>("sendChatButton", inLobby);
        Node<TextMeshProUGUI>("chatModeText", Node<Button>("chatModeButton", inLobby));
        Wire(Node("UIManager", scene).AddComponent<UIManager>());
        Node("ChatManager", scene).AddComponent<ChatManager>();
        GameObject voice = Node("VoiceManager", scene);
        voice.AddComponent<AudioSource>();
        voice.AddComponent<VoiceManager>();
        scene.SetActive(true);
        SceneManager.LoadScene("LobbyScene");
    }

    private GameObject Node(string name, GameObject parent)
    {
        var go = named[name] = new GameObject(name);
        go.transform.SetParent(parent?.transform);
        return go;
    }

    private GameObject Node<T>(string name, GameObject parent) where T : Component, new()
    {
        GameObject go = Node(name, parent);
        go.AddComponent<T>();
        return go;
    }

    // Sets each [SerializeField] field from the object named after it, as the inspector does.
    private void Wire(Component target)
    {
        foreach (FieldInfo f in target.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            // Only non-public instance fields marked [SerializeField] whose name is a key of
            // named; private fields of base classes are not visited.
            if (!f.IsDefined(typeof(SerializeField)) || !named.TryGetValue(f.Name, out GameObject go)) continue;
            // A GameObject field gets the object; any other gets its first component of that type,
            // or null.
            f.SetValue(target, f.FieldType == typeof(GameObject) ? go : go.GetComponent(f.FieldType));
        }
    }

    /// <summary>The active objects on the screen, in hierarchy order.</summary>
    public IEnumerable<GameObject> Shown() => Shown(canvas);

    /// <summary>
    /// Pre-order: the object, then each child's subtree; an inactive object hides itself and its
    /// subtree.
    /// </summary>
    private static IEnumerable<GameObject> Shown(GameObject go) =>
        go.activeSelf ? new[] { go }.Concat(go.transform.Cast<Transform>().SelectMany(c => Shown(c.gameObject))) : Enumerable.Empty<GameObject>();

    /// <summary>
    /// The first shown object that NAME names: its name, its text or a child's; "Owner/child" also asks for an
    /// ancestor with that name or text, such as "Alice/muteButton" on Alice's card.
    /// </summary>
    public GameObject Find(string name)
    {
        string[] path = name.Split('/');
        // For "Alice/muteButton" the object must name muteButton and some ancestor, at any depth,
        // must name Alice; a plain name has no earlier parts.
        return Shown().FirstOrDefault(go => Names(go, path[^1])
            && path.SkipLast(1).All(p => Ancestors(go).Any(a => Names(a, p))));
    }

    /// <summary>
    /// Matches the name, or the text of a TextMeshProUGUI on the object or a direct child, so a
    /// card answers to its nameText.
    /// </summary>
    private static bool Names(GameObject go, string name) => go.name == name
        || new[] { go.transform }.Concat(go.transform.Cast<Transform>()).Any(t => t.GetComponent<TextMeshProUGUI>()?.text == name);

    private static IEnumerable<GameObject> Ancestors(GameObject go)
    {
        for (Transform t = go.transform.parent; t != null; t = t.parent) yield return t.gameObject;
    }

    public void Click(string name)
    {
        Button button = Find(name)?.GetComponent<Button>();
        // No object, no Button or a non-interactable button makes the click do nothing.
        if (button == null || !button.interactable) return;
        // Shown input fields lose focus first, as when a click lands elsewhere.
        foreach (GameObject go in Shown()) go.GetComponent<TMP_InputField>()?.DeactivateInputField();
        button.onClick.Invoke();
    }

    public void Type(string name, string text)
    {
        TMP_InputField field = Find(name)?.GetComponent<TMP_InputField>();
        if (field == null) return;
        foreach (GameObject go in Shown()) go.GetComponent<TMP_InputField>()?.DeactivateInputField();
        // Other fields are already deactivated, so only this one is focused when its text is set.
        field.ActivateInputField();
        field.text = text;
    }

    /// <summary>One line of the player's: click NAME, type NAME TEXT, press KEY or release KEY; then a frame.</summary>
    public void Do(string line)
    {
        string[] words = line.Trim().Split(' ', 2);
        string rest = words.Length > 1 ? words[1] : "";
        switch (words[0])
        {
            case "click": Click(rest); break;
            // "chatInputField hello there" types "hello there" into chatInputField; with no space
            // the text is empty.
            case "type": Type(rest.Split(' ')[0], rest.Contains(' ') ? rest.Substring(rest.IndexOf(' ') + 1) : ""); break;
            case "press": InputAction.Press(rest); break;
            case "release": InputAction.Release(rest); break;
            default: Console.WriteLine($"? {line}"); break;
        }
        Application.RunFrame();
    }

    public string Screen()
    {
        var sb = new StringBuilder("----\n");
        foreach (GameObject go in Shown().Skip(1))
        {
            // Canvas and LobbyScene count as ancestors, so a child of Canvas is not indented; a
            // card's nameText in redTeamPanel gets six spaces.
            sb.Append(' ', 2 * (Ancestors(go).Count() - 2)).Append(go.name);
            // The first kind that matches wins, so a button is listed as a button even if it also
            // holds text.
            if (go.GetComponent<Button>() is Button b) sb.Append(b.interactable ? " [button]" : " [button, disabled]");
            else if (go.GetComponent<TMP_InputField>() is TMP_InputField f) sb.Append($" [{f.text}]");
            else if (go.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI t) sb.Append(": " + t.text);
            else if (go.GetComponent<RawImage>() is RawImage r) sb.Append(r.texture == null ? " (no avatar)" : $" ({r.texture.width}x{r.texture.height})");
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
