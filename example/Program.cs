/*
 * Drives the game headlessly from text commands. Start signs in to the Steam stub, registers asset
 * and prefab factories and scene builders, and opens the main menu. Main then feeds each input
 * line to Run. Build turns an indented spec into GameObject trees, adding the components the spec
 * names or that the object's name implies. Wire fills each component's [SerializeField] fields
 * from the assets table or from an object of the same name in that tree. Run acts as the local
 * user or as another Steam user, then advances a frame, and the show command prints the screen,
 * mixer, network, lobby and traffic.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Netcode.Transports.Facepunch;
using Steamworks;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

// The engine's part of the game: builds the scenes and prefabs that the scripts expect, wires their
// [SerializeField] fields by name, and runs one frame per command read from standard input.
public static class Example
{
    // One object a line, indented under its parent: name[:Components] [(hidden)]. Without components
    // listed, a name's ending says them (Button, Slider, InputField, Text, ScrollRect).
    private const string MainMenuScene = @"
SteamManager:SteamManager
SettingsManager:SettingsManager
Canvas:MainMenuManager
 playButton
 settingsButton
 creditsButton
 quitButton
 creditsPanel
  creditsScrollRect
  creditsBackButton
  settingsBackButton";

    /// <summary>
    /// inLobbyPanel starts inactive, so nothing under it can be found by Find or printed by show
    /// until code activates it.
    /// </summary>
    private const string LobbyScene = @"
LobbyManager:LobbyManager
ChatManager:ChatManager
VoiceController:VoiceController
VoiceManager:VoiceManager
Canvas:UIManager
 findLobbyPanel
  passwordInputField_Create
   creatInputPlaceHolder
  createLobbyButton
  codeInputField
  passwordInputField_Join
  joinLobbyButton
  refreshButton
  friendsLobbyListContent
 inLobbyPanel (hidden)
  lobbyInfoText
  redTeamPanel
  blueTeamPanel
  switchTeamButton
  startGameButton
  leaveLobbyButton
  chatContentPanel
  chatInputField
  chatModeButton
   chatModeText
  sendChatButton
 backToMenuButton";

    /// <summary>
    /// Both components on the root are wired from this tree, so each serialized field name of
    /// either must match one of these objects or an asset key.
    /// </summary>
    private const string SettingsPanelPrefab = @"
settingsPanel:SettingsPanelController,AudioSettingsUI
 masterSlider
 masterValueText
 musicSlider
 musicValueText
 sfxSlider
 sfxValueText
 voiceSlider
 voiceValueText
 backButton";

    /// <summary>
    /// avatarImage names RawImage explicitly because no ending that ComponentsFor knows matches its
    /// name.
    /// </summary>
    private const string PlayerCardPrefab = @"
playerCard:PlayerCard
 nameText
 avatarImage:RawImage
 hostStarIcon
 muteButton";

    /// <summary>
    /// Keyed by field name: Wire gives any [SerializeField] with one of these names the stored
    /// object before it looks for a GameObject of that name.
    /// </summary>
    private static readonly Dictionary<string, object> assets = new Dictionary<string, object>();
    /// <summary>
    /// Maps display names to the ids the Steam stub gave them, so commands naming the same user act
    /// as the same account.
    /// </summary>
    private static readonly Dictionary<string, SteamId> users = new Dictionary<string, SteamId>();
    /// <summary>
    /// ShowTree prints text and image colours through this table, so any colour shown on screen
    /// needs an entry here.
    /// </summary>
    private static readonly Dictionary<Color, string> colorNames = new Dictionary<Color, string>
    {
        [Color.white] = "white", [Color.red] = "red", [Color.green] = "green", [Color.cyan] = "cyan"
    };

    public static AudioSettings Audio { get; private set; }

    public static void Main(string[] args)
    {
        // "--name NAME" sets the local Steam name; a flag with nothing after it falls back to
        // Player.
        int nameAt = Array.IndexOf(args, "--name");
        Start(nameAt >= 0 && nameAt + 1 < args.Length ? args[nameAt + 1] : "Player", Path.Combine(AppContext.BaseDirectory, "PlayerPrefs.txt"));
        string line;
        // Stops at end of input or once the game has quit, whichever comes first.
        while (Application.isPlaying && (line = Console.ReadLine()) != null)
        {
            // Echoing piped commands makes the output read as a transcript of each command and its
            // effects.
            if (Console.IsInputRedirected) Console.WriteLine("> " + line);
            Run(line);
        }
        if (!Application.isPlaying) Console.WriteLine($"The game has quit; Steam is {(SteamClient.IsValid ? "still running" : "shut down")}.");
    }

    // A fresh game at MainMenuScene, signed in to Steam as userName, keeping PlayerPrefs in prefsPath.
    public static void Start(string userName, string prefsPath)
    {
        // Order matters: SignIn resets the whole Steam backend, so it comes before anything that
        // creates users, and every asset is registered before the first scene is built because
        // Wire reads the assets while building.
        PlayerPrefs.path = prefsPath;
        SteamClient.SignIn(userName);
        // Old names would otherwise point at ids from the backend that SignIn just cleared.
        users.Clear();
        Audio = new AudioSettings { mainMixer = new AudioMixer("Master", "Master/Music", "Master/SFX", "Master/Voice") };
        assets["audioSettings"] = Audio;
        // Each prefab is a factory, so its tree is built and wired only when the engine asks for
        // it.
        assets["settingsPanelPrefab"] = Engine.Prefab(() => Build(SettingsPanelPrefab));
        assets["playerCardPrefab"] = Engine.Prefab(() => Build(PlayerCardPrefab));
        assets["lobbyButtonPrefab"] = Engine.Prefab(() => Build("lobbyButton:LobbyButton,Button"));
        assets["messagePrefab"] = Engine.Prefab(() => Build("chatMessage:TextMeshProUGUI"));
        assets["networkManagerPrefab"] = Engine.Prefab(() => Build("NetworkManager:NetworkManager,FacepunchTransport"));
        Engine.scenes["MainMenuScene"] = () => Build(MainMenuScene);
        Engine.scenes["LobbyScene"] = () => Build(LobbyScene);
        Engine.Start("MainMenuScene");
    }

    // One command: what the user (or the outside world) does, then a frame.
    public static void Run(string line)
    {
        // Runs of spaces collapse: "type chatInputField  hi  there" types "hi there". A blank line
        // does nothing and runs no frame.
        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return;
        string Rest(int from) => string.Join(" ", words.Skip(from));
        // Read before the command runs. Commands that use it throw NullReferenceException when no
        // NetworkManager exists, and the catch below reports that.
        var network = NetworkManager.Singleton;
        try
        {
            switch (words[0])
            {
                case "click":
                    // An optional third word picks among objects of the same name on screen,
                    // counting from 1, as in "click muteButton 2" for the second such button.
                    var button = Find(words[1], words.Length > 2 ? int.Parse(words[2]) : 1)?.GetComponent<Button>();
                    if (button == null) break;
                    // A button that is not interactable is reported instead of clicked, and the
                    // frame still runs.
                    if (button.interactable) button.onClick.Invoke();
                    else Console.WriteLine($"{words[1]} is not interactable.");
                    break;
                case "type":
                    var typed = Find(words[1])?.GetComponent<TMP_InputField>();
                    // Replaces the field's text with every word after the object's name.
                    if (typed != null) typed.text = Rest(2);
                    break;
                case "submit":
                    var submitted = Find(words[1])?.GetComponent<TMP_InputField>();
                    if (submitted == null) break;
                    // Enter is held while onSubmit runs, so handlers that check the keyboard see
                    // the key down. It is released before the frame runs.
                    Keyboard.current.Press("enter");
                    submitted.onSubmit.Invoke(submitted.text);
                    Keyboard.current.Release("enter");
                    break;
                case "press": Keyboard.current.Press(words[1]); break;
                case "release": Keyboard.current.Release(words[1]); break;
                case "set":
                    var target = Find(words[1]);
                    // The invariant culture makes 0.5 parse the same on every locale. A Slider
                    // takes the value as is, and a ScrollRect takes it as a vertical position
                    // where 1 is the top.
                    float value = float.Parse(words[2], System.Globalization.CultureInfo.InvariantCulture);
                    if (target?.GetComponent<Slider>() is Slider slider) slider.value = value;
                    else if (target?.GetComponent<ScrollRect>() is ScrollRect scroll) scroll.verticalNormalizedPosition = value;
                    break;
                case "frame":
                    // Runs one frame fewer than asked because Run always ends with a frame. "frame
                    // 3" runs two frames here and one below, "frame" and "frame 1" run only the
                    // trailing one, and "frame 0" still runs one.
                    for (int i = 1; i < (words.Length > 1 ? int.Parse(words[1]) : 1); i++) Engine.Frame();
                    break;
                // Nothing to do before the frame; the state is printed after it.
                case "show": break;
                case "join":
                    // Simulates a remote machine connecting to the local host. With a name, the
                    // connection payload is that user's id and a fresh ticket; without one, there
                    // is no payload.
                    if (network == null || !network.IsServer) { Console.WriteLine("Nobody hosts here."); break; }
                    var response = network.ConnectClient(words.Length > 1 ? Payload(User(words[1])) : null);
                    if (!response.Approved) Console.WriteLine($"Connection refused. {response.Reason}".Trim());
                    break;
                // ClientOf throws KeyNotFoundException for a name not in the lobby, and that is
                // reported as a failed command.
                case "leave": network.DisconnectClient(ClientOf(words[1])); break;
                // Calls the server RPC as if that player's client had sent it, so the RPC sees
                // their client id as the sender.
                case "switch": network.InvokeServerRpc(LobbyManager.Instance, "SwitchTeamServerRpc", ClientOf(words[1])); break;
                case "say":
                    // Any word other than team means lobby chat. The message is every word from
                    // the fourth on.
                    var channel = words[2] == "team" ? ChatChannel.Team : ChatChannel.Lobby;
                    network.InvokeServerRpc(ChatManager.Instance, "SendMessageServerRpc", ClientOf(words[1]), Rest(3), channel);
                    break;
                // Queues 20 ms of tone as a P2P packet from that user, for VoiceManager to read in
                // its next Update.
                case "talk": SteamNetworking.Deliver(User(words[1]), Tone()); break;
                // The sound is kept only while SteamUser.VoiceRecord is on.
                case "mic": SteamUser.Hear(Tone()); break;
                case "lobby":
                    // The owner becomes a friend on first mention, but a name already used as a
                    // non-friend stays a non-friend.
                    var owner = User(words[1], true);
                    // Allows eight members, the owner included. HostAddress holds the owner's
                    // numeric id, and LobbyCode and LobbyPassword come from the next two words.
                    var lobby = SteamMatchmaking.CreateLobbyFor(owner, 8);
                    lobby.SetData("HostAddress", owner.ToString());
                    lobby.SetData("LobbyCode", words[2]);
                    lobby.SetData("LobbyPassword", words[3]);
                    // A LobbyList query returns only public lobbies.
                    lobby.SetPublic();
                    Console.WriteLine($"{words[1]} hosts lobby {words[2]}.");
                    break;
                case "invite":
                    // The join request is queued as a Steam callback, so it fires only when
                    // SteamClient.RunCallbacks next runs.
                    if (!SteamFriends.Invite(User(words[1], true))) Console.WriteLine($"{words[1]} is in no lobby.");
                    break;
                // Disconnects the local client, as if its own connection had dropped.
                case "drop": network.DisconnectClient(network.LocalClientId); break;
                default:
                    Console.WriteLine($"Unknown command: {words[0]}");
                    // Returns before the frame, so an unknown command changes nothing.
                    return;
            }
        }
        catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is KeyNotFoundException || e is NullReferenceException)
        {
            Console.WriteLine($"Can't {line}: {e.Message}");
        }
        Engine.Frame();
        // Printed after the frame, so the output includes what that frame changed.
        if (words[0] == "show") Show();
    }

    // The N-th object of that name on screen (active in the hierarchy), as a user would pick it.
    public static GameObject Find(string name, int n = 1)
    {
        // n counts from 1 in the order Tree walks the objects. ElementAtOrDefault gives null when
        // fewer than n objects match.
        var go = OnScreen().Where(g => g.name == name).ElementAtOrDefault(n - 1);
        if (go == null) Console.WriteLine($"{name} is not on screen.");
        return go;
    }

    /// <summary>
    /// Depth-first, parent before children: A with children B (which has child C) and D yields A,
    /// B, C, D.
    /// </summary>
    private static IEnumerable<GameObject> Tree(GameObject go) =>
        new[] { go }.Concat(Enumerable.Range(0, go.transform.childCount).SelectMany(i => Tree(go.transform.GetChild(i).gameObject)));

    /// <summary>
    /// activeInHierarchy leaves out the children of a hidden panel even when they are active
    /// themselves.
    /// </summary>
    private static IEnumerable<GameObject> OnScreen() =>
        SceneManager.GetActiveScene().GetRootGameObjects().SelectMany(Tree).Where(g => g.activeInHierarchy);

    /// <summary>
    /// Returns the object on the first line of the spec. In a scene spec, every other unindented
    /// line also becomes a root.
    /// </summary>
    private static GameObject Build(string spec)
    {
        var built = new List<GameObject>();
        var components = new List<Component>();
        var parents = new List<GameObject>();
        foreach (string line in spec.Split('\n').Where(l => l.Trim() != ""))
        {
            // Depth is the count of leading spaces, one per level.
            int depth = line.Length - line.TrimStart().Length;
            string[] parts = line.Trim().Replace(" (hidden)", "").Split(':');
            var go = new GameObject(parts[0]);
            // parents holds the current chain of ancestors, indexed by depth. After "
            // creditsPanel" it is [Canvas, creditsPanel], so "  creditsScrollRect" at depth 2 gets
            // parents[1], creditsPanel. A line may go at most one level deeper than the one before
            // it.
            if (depth > 0) go.transform.SetParent(parents[depth - 1].transform);
            // Drops the entries at this depth and deeper, so a sibling replaces the previous one
            // in the chain.
            parents.RemoveRange(depth, parents.Count - depth);
            parents.Add(go);
            foreach (string type in parts.Length > 1 ? parts[1].Split(',') : ComponentsFor(parts[0]))
            {
                // Looks up the type by its simple name in the game's assembly, then in
                // UnityEngine's. A name with no match makes First throw.
                components.Add(go.AddComponent(typeof(UIManager).Assembly.GetTypes().Concat(typeof(GameObject).Assembly.GetTypes())
                    .First(t => t.Name == type && typeof(Component).IsAssignableFrom(t))));
            }
            if (line.EndsWith(" (hidden)")) go.SetActive(false);
            built.Add(go);
        }
        // Wiring waits until the whole spec is built, so a component can refer to objects listed
        // after it, as the Canvas managers do with their child buttons.
        foreach (var component in components) Wire(component, built);
        return built[0];
    }

    /// <summary>
    /// The order of tests matters. chatModeButton gets Button and Image although it has a Text
    /// child, and passwordInputField_Create counts as an input field because the name only has to
    /// contain InputField. Names that match nothing, such as panels, get no components.
    /// </summary>
    private static string[] ComponentsFor(string name) =>
        name.EndsWith("Button") ? new[] { "Button", "Image" } :
        name.EndsWith("Slider") ? new[] { "Slider" } :
        name.Contains("InputField") ? new[] { "TMP_InputField" } :
        name.EndsWith("Text") || name.EndsWith("PlaceHolder") ? new[] { "TextMeshProUGUI" } :
        name.EndsWith("ScrollRect") ? new[] { "ScrollRect" } : new string[0];

    // What the scene file would hold: each [SerializeField] gets the asset or the object of its name.
    private static void Wire(Component component, List<GameObject> scope)
    {
        // Only non-public instance fields are considered; public fields are never wired.
        foreach (var field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
        {
            if (field.GetCustomAttribute<SerializeField>() == null) continue;
            // An asset key wins over an object of the same name.
            if (assets.TryGetValue(field.Name, out object asset)) { field.SetValue(component, asset); continue; }
            // A field with no asset and no object of its name in this tree stops the build with an
            // error.
            var go = scope.FirstOrDefault(g => g.name == field.Name)
                ?? throw new InvalidOperationException($"Nothing named {field.Name} for {component.GetType().Name}");
            // A GameObject field gets the object itself. Any other field gets that object's
            // component of the field's type.
            field.SetValue(component, field.FieldType == typeof(GameObject) ? go : go.GetComponent(field.FieldType));
        }
    }

    /// <summary>
    /// Creates the user on first mention and reuses it afterwards, so the friend flag counts only
    /// on that first call.
    /// </summary>
    private static SteamId User(string name, bool friend = false)
    {
        if (!users.TryGetValue(name, out var id)) users[name] = id = SteamFriends.AddUser(name, friend);
        return id;
    }

    /// <summary>
    /// Maps a name to the netcode client id of the lobby player who has that Steam id.
    /// </summary>
    private static ulong ClientOf(string name)
    {
        ulong steamId = User(name);
        foreach (var player in LobbyManager.Instance.LobbyPlayers) if (player.SteamId == steamId) return player.ClientId;
        throw new KeyNotFoundException($"{name} is not in the lobby.");
    }

    /// <summary>
    /// Falls back to the numeric id when the backend has no name for it.
    /// </summary>
    private static string Who(SteamId id) => new Friend(id).Name ?? id.ToString();

    // What a client sends: its Steam id, then its auth ticket.
    private static byte[] Payload(SteamId user) => BitConverter.GetBytes(user.Value).Concat(SteamUser.TicketFor(user).Data).ToArray();

    // 20 ms of a 440 Hz tone, 16-bit mono PCM at 24 kHz.
    private static byte[] Tone() =>
        Enumerable.Range(0, 480).SelectMany(i => BitConverter.GetBytes((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 24000)))).ToArray();

    private static void Show()
    {
        Console.WriteLine($"== {SceneManager.GetActiveScene().name} ==");
        foreach (var root in SceneManager.GetActiveScene().GetRootGameObjects()) ShowTree(root, 0);

        var mixer = Audio.mainMixer;
        // Prints each of the four exposed mixer parameters in decibels with two decimals, or
        // "unset" when the mixer holds no value for it.
        Console.WriteLine("mixer: " + string.Join(", ", new[] { Audio.masterVolumeParam, Audio.musicVolumeParam, Audio.sfxVolumeParam, Audio.voiceVolumeParam }
            .Select(p => mixer.GetFloat(p, out float db) ? $"{p} {db:0.00} dB" : $"{p} unset")));

        var network = NetworkManager.Singleton;
        // A host lists its connected client ids; a client names the Steam user its transport
        // targets.
        Console.WriteLine("network: " + (network == null || !network.IsListening ? "off"
            : network.IsHost ? "host, clients " + string.Join(", ", network.ConnectedClientsIds)
            : "client, connecting to " + Who(network.GetComponent<FacepunchTransport>().targetSteamId)));

        // A default Lobby has id 0, which is not valid, so with no LobbyManager this prints
        // "none".
        var lobby = LobbyManager.Instance == null ? default : LobbyManager.Instance.CurrentLobby;
        Console.WriteLine(!lobby.Id.IsValid ? "steam lobby: none"
            : $"steam lobby {lobby.Id}: owner {Who(lobby.Owner.Id)}, members {string.Join(", ", lobby.Members.Select(m => Who(m.Id)))}; "
              + string.Join(", ", lobby.Data.Select(d => $"{d.Key}={d.Value}")));

        foreach (var packet in SteamNetworking.Sent) Console.WriteLine($"sent {packet.Data.Length} bytes to {Who(packet.SteamId)}");
        // Sent packets and played clips are cleared after printing, so each show lists only what
        // happened since the previous one.
        SteamNetworking.Sent.Clear();
        foreach (var (clip, group, samples) in AudioSource.played) Console.WriteLine($"played {clip.name}, {samples} samples, on {group.name}");
        AudioSource.played.Clear();
    }

    private static void ShowTree(GameObject go, int depth)
    {
        // An inactive object and everything under it are skipped, which matches what Find can
        // reach.
        if (!go.activeSelf) return;
        var states = new List<string>();
        if (go.GetComponent<TextMeshProUGUI>() is TextMeshProUGUI text) states.Add($"\"{text.text}\" {colorNames[text.color]}");
        if (go.GetComponent<TMP_InputField>() is TMP_InputField field) states.Add($"field \"{field.text}\"");
        if (go.GetComponent<Button>() is Button button) states.Add(button.interactable ? "button" : "button, not interactable");
        if (go.GetComponent<Image>() is Image image) states.Add(colorNames[image.color]);
        if (go.GetComponent<Slider>() is Slider slider) states.Add($"slider {slider.value:0.##}");
        if (go.GetComponent<ScrollRect>() is ScrollRect scroll) states.Add($"scrolled to {scroll.verticalNormalizedPosition:0.##}");
        if (go.GetComponent<RawImage>() is RawImage raw && raw.texture != null) states.Add($"image {raw.texture.width}x{raw.texture.height}");
        Console.WriteLine(new string(' ', depth * 2) + go.name + (states.Count > 0 ? ": " + string.Join(", ", states) : ""));
        for (int i = 0; i < go.transform.childCount; i++) ShowTree(go.transform.GetChild(i).gameObject, depth + 1);
    }
}
