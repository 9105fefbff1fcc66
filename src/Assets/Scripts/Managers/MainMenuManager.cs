/*
 * Drives the main menu. Start wires the four menu buttons and both back buttons, hides the credits
 * panel, and spawns a closed settings panel as a child of this object. Play loads the lobby scene
 * by name, Quit exits the application, and credits open scrolled back to the top.
 */
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public class MainMenuManager : MonoBehaviour
{
    [Header("Buttons")]
    [SerializeField] private Button playButton;
    [SerializeField] private Button settingsButton;
    [SerializeField] private Button creditsButton;
    [SerializeField] private Button quitButton;

    [Header("Panels")]
    [SerializeField] private GameObject creditsPanel;
    [SerializeField] private GameObject settingsPanelPrefab;

    [Header("Credits Panel")]
    [SerializeField] private Button settingsBackButton;
    [SerializeField] private Button creditsBackButton;
    [SerializeField] private ScrollRect creditsScrollRect;

    /// <summary>
    /// Created from settingsPanelPrefab in Start. It stays null when no prefab is assigned, and
    /// then the Settings button does nothing.
    /// </summary>
    private SettingsPanelController settingsPanelInstance;

    private void Start()
    {
        playButton.onClick.AddListener(OnPlayClicked);
        settingsButton.onClick.AddListener(OnSettingsClicked);
        creditsButton.onClick.AddListener(OnCreditsClicked);
        quitButton.onClick.AddListener(OnQuitClicked);

        settingsBackButton.onClick.AddListener(ClosePanels);
        creditsBackButton.onClick.AddListener(ClosePanels);

        // Close all panels on start
        ClosePanels();

        // Instantiate and set up the settings panel
        if (settingsPanelPrefab != null)
        {
            GameObject panelObj = Instantiate(settingsPanelPrefab, transform);
            settingsPanelInstance = panelObj.GetComponent<SettingsPanelController>();
            settingsPanelInstance.ClosePanel();
        }
    }

    private void OnPlayClicked()
    {
        SceneManager.LoadScene("LobbyScene");
    }

    private void OnSettingsClicked()
    {
        if (settingsPanelInstance != null)
        {
            settingsPanelInstance.OpenPanel();
        }
    }

    private void OnCreditsClicked()
    {
        creditsPanel.SetActive(true);
        // The scroll reset runs as a coroutine so it can wait for the end of the frame in which
        // the panel was activated.
        StartCoroutine(ResetCreditsScroll());

    }

    private System.Collections.IEnumerator ResetCreditsScroll()
    {
        yield return new WaitForEndOfFrame();
        // 1 is the top of a vertical ScrollRect, so the credits always start from their first
        // line.
        creditsScrollRect.verticalNormalizedPosition = 1f;
    }

    private void OnQuitClicked()
    {
        Application.Quit();
    }

    private void ClosePanels()
    {
        creditsPanel.SetActive(false);
        // This also cancels a pending scroll reset if the panel is closed in the same frame it was
        // opened.
        StopAllCoroutines();
    }

}
