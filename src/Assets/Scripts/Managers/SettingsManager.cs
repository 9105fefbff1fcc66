/*
 * Persistent singleton that loads and applies the saved audio settings once in Awake. It also
 * caches the Music, SFX and Voice mixer groups so other objects can route audio through them.
 */
using UnityEngine;
using UnityEngine.Audio;

public class SettingsManager : MonoBehaviour
{
    [SerializeField] private AudioSettings audioSettings;

    public static SettingsManager Instance { get; private set; }
    public AudioMixerGroup MusicMixerGroup { get; private set; }
    public AudioMixerGroup SfxMixerGroup { get; private set; }
    public AudioMixerGroup VoiceMixerGroup { get; private set; }

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }
        Instance = this;
        DontDestroyOnLoad(gameObject);

        audioSettings.Initialize();

        // Each path must exist under Master in mainMixer, and [0] takes the first matching group.
        MusicMixerGroup = audioSettings.mainMixer.FindMatchingGroups("Master/Music")[0];
        SfxMixerGroup = audioSettings.mainMixer.FindMatchingGroups("Master/SFX")[0];
        VoiceMixerGroup = audioSettings.mainMixer.FindMatchingGroups("Master/Voice")[0];
    }
}
