using UnityEngine.InputSystem;

// The class the Input System generates from the PlayerControls actions asset: the InLobby map with LobbyVoice on <Keyboard>/v.
public class PlayerControls
{
    public InLobbyActions InLobby { get; } = new InLobbyActions();

    public void Enable()
    {
        InLobby.LobbyVoice.Enable();
    }

    public void Disable()
    {
        InLobby.LobbyVoice.Disable();
    }

    public class InLobbyActions
    {
        public InputAction LobbyVoice { get; } = new InputAction("LobbyVoice", binding: "<Keyboard>/v");
    }
}
