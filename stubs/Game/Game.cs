// Stand-in for the game's own classes (global namespace): Mainframe, UIMenu, UIGameMenu, Global,
// UISettings, LocalizedKeybindingButton and CustomTMPSlider, with the private fields and methods the
// plug-in reads and patches. Their native objects are built in code by GameScene (no scene files).
using System.Globalization;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Mainframe and Global publish themselves in their static code fields on Awake, and the menus
/// reach each other through those fields. The title menu's Play sets Global.played, which lets
/// Escape toggle the pause menu. Both menus' Settings buttons open UISettings with a flag that says
/// which menu to bring back when it closes. Escape closes an open settings window first, which
/// reopens that menu. UISettings.Update rewrites the sensitivity label each frame with one decimal
/// in invariant culture.
/// </summary>
public class Mainframe : MonoBehaviour
{
    public static Mainframe code;
    public UIMenu UIMenu;
    public UISettings uiSettings;

    private void Awake() => code = this;

    /// <summary>Shows the title menu.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => UIMenu.gameObject.SetActive(true);
}

public class UIMenu : MonoBehaviour
{
    [SerializeField] private Button btnPlay;
    [SerializeField] private Button btnOpenSettings;
    [SerializeField] private Button btnQuit;

    internal void Init(Button play, Button settings, Button quit)
    {
        btnPlay = play;
        btnOpenSettings = settings;
        btnQuit = quit;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        btnPlay.onClick.AddListener(() =>
        {
            Global.code.played = true;
            Close();
        });
        btnOpenSettings.onClick.AddListener(() =>
        {
            Mainframe.code.uiSettings.Open(true);
            Close();
        });
        btnQuit.onClick.AddListener(Application.Quit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close() => gameObject.SetActive(false);
}

public class UIGameMenu : MonoBehaviour
{
    [SerializeField] private Button btnResume;
    [SerializeField] private Button btnSettings;

    internal void Init(Button resume, Button settings)
    {
        btnResume = resume;
        btnSettings = settings;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        btnResume.onClick.AddListener(Close);
        btnSettings.onClick.AddListener(() =>
        {
            Mainframe.code.uiSettings.Open(false);
            Close();
        });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close() => gameObject.SetActive(false);
}

public class Global : MonoBehaviour
{
    public static Global code;
    public UIGameMenu uiGameMenu;
    internal bool played;

    private void Awake() => code = this;

    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) ButtonEscape();
    }

    /// <summary>Closes open settings, else toggles the pause menu once the game was started.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonEscape()
    {
        var settings = Mainframe.code.uiSettings;
        if (settings.gameObject.activeSelf) settings.Close();
        else if (played) uiGameMenu.gameObject.SetActive(!uiGameMenu.gameObject.activeSelf);
    }
}

public class UISettings : MonoBehaviour
{
    [SerializeField] private GameObject panelGeneral;
    [SerializeField] private GameObject panelKeybinding;
    [SerializeField] private GameObject panelGraphics;
    [SerializeField] private GameObject panelAudio;
    [SerializeField] private GameObject panelControllers;
    [SerializeField] private Toggle togglePanelGeneral;
    [SerializeField] private Toggle togglePanelKeybinding;
    [SerializeField] private Toggle togglePanelGraphics;
    [SerializeField] private Toggle togglePanelAudio;
    [SerializeField] private Toggle togglePanelControllers;
    [SerializeField] private Slider sliderMouseSensitivity;
    [SerializeField] private TMP_Text tmpMouseSensitivity;
    [SerializeField] private Toggle toggleCameraShake;
    [SerializeField] private TMP_Dropdown dropdownLanguage;
    [SerializeField] private Button btnResetToDefaultSettings;
    [SerializeField] private Button btnClose;
    private bool inTitleMenu;

    internal void Init(GameObject[] panels, Toggle[] tabs, Slider mouseSensitivity, TMP_Text mouseSensitivityValue, Toggle cameraShake,
        TMP_Dropdown language, Button reset, Button close)
    {
        (panelGeneral, panelKeybinding, panelGraphics, panelAudio, panelControllers) = (panels[0], panels[1], panels[2], panels[3], panels[4]);
        (togglePanelGeneral, togglePanelKeybinding, togglePanelGraphics, togglePanelAudio, togglePanelControllers) = (tabs[0], tabs[1], tabs[2], tabs[3], tabs[4]);
        sliderMouseSensitivity = mouseSensitivity;
        tmpMouseSensitivity = mouseSensitivityValue;
        toggleCameraShake = cameraShake;
        dropdownLanguage = language;
        btnResetToDefaultSettings = reset;
        btnClose = close;
    }

    private void Awake()
    {
        Link(togglePanelGeneral, panelGeneral);
        Link(togglePanelKeybinding, panelKeybinding);
        Link(togglePanelGraphics, panelGraphics);
        Link(togglePanelAudio, panelAudio);
        Link(togglePanelControllers, panelControllers);
        btnClose.onClick.AddListener(Close);
        btnResetToDefaultSettings.onClick.AddListener(() =>
        {
            sliderMouseSensitivity.value = 1f;
            toggleCameraShake.isOn = true;
        });
    }

    private static void Link(Toggle tab, GameObject panel) => tab.onValueChanged.AddListener(panel.SetActive);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Open(bool inTitleMenu)
    {
        this.inTitleMenu = inTitleMenu;
        gameObject.SetActive(true);
    }

    /// <summary>Reopens the menu the settings were opened from.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Close()
    {
        gameObject.SetActive(false);
        (inTitleMenu ? Mainframe.code.UIMenu.gameObject : Global.code.uiGameMenu.gameObject).SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => tmpMouseSensitivity.text = sliderMouseSensitivity.value.ToString("0.0", CultureInfo.InvariantCulture);
}

public class LocalizedKeybindingButton : MonoBehaviour { }

public class CustomTMPSlider : MonoBehaviour { }
