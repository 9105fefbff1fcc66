/*
 * Binds four volume sliders and their percentage labels to an AudioSettings asset. Each time the
 * panel is enabled, the sliders are set from the stored volumes with their handlers detached, so
 * loading does not write back into the asset. A slider change sends its value through the matching
 * setter and then refreshes all four labels from the asset. Start attaches the handlers, and
 * LoadSliderValues detaches and reattaches them around each assignment.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class AudioSettingsUI : MonoBehaviour
{
    [Header("Data")]
    [SerializeField] private AudioSettings audioSettings;

    [Header("UI Components")]
    [SerializeField] private Slider masterSlider;
    [SerializeField] private Slider musicSlider;
    [SerializeField] private Slider sfxSlider;
    [SerializeField] private Slider voiceSlider;

    [SerializeField] private TextMeshProUGUI masterValueText;
    [SerializeField] private TextMeshProUGUI musicValueText;
    [SerializeField] private TextMeshProUGUI sfxValueText;
    [SerializeField] private TextMeshProUGUI voiceValueText;

    /// <summary>
    /// Runs on every enable, so reopening the panel shows the current stored volumes.
    /// </summary>
    void OnEnable()
    {
        // Load the values from the audio settings into the sliders
        LoadSliderValues();
        UpdateValueTexts();
    }

    void Start()
    {
        // Add listeners to the sliders
        masterSlider.onValueChanged.AddListener(OnMasterSliderChanged);
        musicSlider.onValueChanged.AddListener(OnMusicSliderChanged);
        sfxSlider.onValueChanged.AddListener(OnSfxSliderChanged);
        voiceSlider.onValueChanged.AddListener(OnVoiceSliderChanged);
    }

    private void OnMasterSliderChanged(float value)
    {
        audioSettings.SetMasterVolume(value);
        // Labels are read back from the settings after the setter, so they show the value the
        // asset stored rather than the raw slider value.
        UpdateValueTexts();
    }

    private void OnMusicSliderChanged(float value)
    {
        audioSettings.SetMusicVolume(value);
        UpdateValueTexts();
    }

    private void OnSfxSliderChanged(float value)
    {
        audioSettings.SetSfxVolume(value);
        UpdateValueTexts();
    }

    private void OnVoiceSliderChanged(float value)
    {
        audioSettings.SetVoiceVolume(value);
        UpdateValueTexts();
    }

    private void LoadSliderValues()
    {
        // Temporarily remove listeners to prevent them from firing when we set the initial values
        masterSlider.onValueChanged.RemoveAllListeners();
        masterSlider.value = audioSettings.masterVolume;
        masterSlider.onValueChanged.AddListener(OnMasterSliderChanged);

        musicSlider.onValueChanged.RemoveAllListeners();
        musicSlider.value = audioSettings.musicVolume;
        musicSlider.onValueChanged.AddListener(OnMusicSliderChanged);

        sfxSlider.onValueChanged.RemoveAllListeners();
        sfxSlider.value = audioSettings.sfxVolume;
        sfxSlider.onValueChanged.AddListener(OnSfxSliderChanged);

        voiceSlider.onValueChanged.RemoveAllListeners();
        voiceSlider.value = audioSettings.voiceVolume;
        voiceSlider.onValueChanged.AddListener(OnVoiceSliderChanged);
    }

    private void UpdateValueTexts()
    {
        // Example: a stored 0.756 becomes RoundToInt(75.6) = 76, shown as 76%.
        masterValueText.text = Mathf.RoundToInt(audioSettings.masterVolume * 100) + "%";
        musicValueText.text = Mathf.RoundToInt(audioSettings.musicVolume * 100) + "%";
        sfxValueText.text = Mathf.RoundToInt(audioSettings.sfxVolume * 100) + "%";
        voiceValueText.text = Mathf.RoundToInt(audioSettings.voiceVolume * 100) + "%";
    }
}
