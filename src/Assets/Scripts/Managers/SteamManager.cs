/*
 * Persistent singleton that pumps Steam callbacks every frame so Steam results are delivered, and
 * that shuts the Steam client down when the application quits.
 */
using Steamworks;
using UnityEngine;

public class SteamManager : MonoBehaviour
{
    public static SteamManager Instance { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);
    }

    private void Update()
    {
        SteamClient.RunCallbacks();    
    }

    private void OnApplicationQuit()
    {
        SteamClient.Shutdown();    
    }
}
