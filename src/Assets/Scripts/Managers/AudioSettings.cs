/*
 * Keeps four volume levels (master, music, SFX and voice) on a ScriptableObject asset, saves each
 * in PlayerPrefs and pushes them into one AudioMixer. Initialize loads the saved values, falling
 * back to the inspector defaults, then applies them. Each setter stores its value, saves it and
 * reapplies all four. Volumes stay linear 0–1 and are converted to decibels only when written to
 * the mixer.
 */
using UnityEngine;
using UnityEngine.Audio;

[CreateAssetMenu(fileName = "AudioSettings", menuName = "Settings/Audio Settings")]
public class AudioSettings : ScriptableObject
{
    [Header("Mixer")]
    public AudioMixer mainMixer;

    [Header("Mixer Parameter Names")]
    public string masterVolumeParam = "MasterVolume";
    public string musicVolumeParam = "MusicVolume";
    public string sfxVolumeParam = "SFXVolume";
    public string voiceVolumeParam = "VoiceVolume";

    [Header("Default Values")]
    [Range(0.0001f, 1f)] public float defaultMaster = 1f;
    [Range(0.0001f, 1f)] public float defaultMusic = 1f;
    [Range(0.0001f, 1f)] public float defaultSfx = 1f;
    [Range(0.0001f, 1f)] public float defaultVoice = 1f;

    /// <summary>
    /// These are the current linear volumes, hidden in the inspector because Initialize and the
    /// setters overwrite them at runtime.
    /// </summary>
    [HideInInspector] public float masterVolume;
    [HideInInspector] public float musicVolume;
    [HideInInspector] public float sfxVolume;
    [HideInInspector] public float voiceVolume;

    public void Initialize()
    {
        masterVolume = PlayerPrefs.GetFloat(masterVolumeParam, defaultMaster);
        musicVolume = PlayerPrefs.GetFloat(musicVolumeParam, defaultMusic);
        sfxVolume = PlayerPrefs.GetFloat(sfxVolumeParam, defaultSfx);
        voiceVolume = PlayerPrefs.GetFloat(voiceVolumeParam, defaultVoice);
        ApplyToMixer();
    }

    public void SetMasterVolume(float value)
    {
        masterVolume = value;
        PlayerPrefs.SetFloat(masterVolumeParam, value);
        ApplyToMixer();
    }

    public void SetMusicVolume(float value)
    {
        musicVolume = value;
        PlayerPrefs.SetFloat(musicVolumeParam, value);
        ApplyToMixer();
    }

    public void SetSfxVolume(float value)
    {
        sfxVolume = value;
        PlayerPrefs.SetFloat(sfxVolumeParam, value);
        ApplyToMixer();
    }

    public void SetVoiceVolume(float value)
    {
        voiceVolume = value;
        PlayerPrefs.SetFloat(voiceVolumeParam, value);
        ApplyToMixer();
    }

    public void ApplyToMixer()
    {
        // All four parameters are rewritten even when only one setter changed a value.
        mainMixer.SetFloat(masterVolumeParam, ConvertToDecibels(masterVolume));
        mainMixer.SetFloat(musicVolumeParam, ConvertToDecibels(musicVolume));
        mainMixer.SetFloat(sfxVolumeParam, ConvertToDecibels(sfxVolume));
        mainMixer.SetFloat(voiceVolumeParam, ConvertToDecibels(voiceVolume));
    }

    /// <summary>
    /// Maps linear gain to decibels as 20·log10(x): 1 gives 0 dB and 0.5 gives about -6 dB. A value
    /// of 0 is clamped to 0.0001, which gives -80 dB instead of negative infinity.
    /// </summary>
    private float ConvertToDecibels(float linearValue)
    {
        return Mathf.Log10(Mathf.Max(linearValue, 0.0001f)) * 20f;
    }
}
