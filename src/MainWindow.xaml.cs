using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using PelsaTo.App;
using PelsaTo.App.Helpers;
using PelsaTo.App.Models;
using PelsaTo.App.Services;
using Forms = System.Windows.Forms;
using Cursors = System.Windows.Input.Cursors;
using WMediaColor = System.Windows.Media.Color;

namespace PelsaTo.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The constructor shown leaves this unset, so it must be assigned before Settings is read.
        /// </summary>
        private App _app;
        /// <summary>
        /// Reads through _app on every access instead of caching, so a replaced settings object is
        /// seen at once. It throws NullReferenceException while _app is still null.
        /// </summary>
        private AppSettings Settings { get { return _app.Settings; } }
        // Guard so programmatically populated controls don't write back
        private bool _loading;
        private bool _updateCheckBusy;
        /// <summary>
        /// This is the width the layout is designed at. At the zoom cap it grows to 744 × 1.75 =
        /// 1302 units.
        /// </summary>
        private const double DesignWidth = 744;
        /// <summary>
        /// Upper bound on the scale factor, so the design grows to at most 175% of its base size.
        /// </summary>
        private const double MaxZoom = 1.75;
        /// <summary>
        /// Scaled by the zoom cap, this height becomes 560 × 1.75 = 980 units.
        /// </summary>
        private const double MinDesignHeight = 560;

        private bool _wiringComplete;

        // Original content of every wired UI element.
        private readonly Dictionary<FrameworkElement, string> _uiOrig =
            new Dictionary<FrameworkElement, string>();

        // ---- Controller input polling & XInput virtual pad --------------------
        private DispatcherTimer _inputTimer;
        private AudioMixerView _audioView;   // per-app level sliders (Audio tab)
        // Screen recording: timer + the trim/edit window.
        private DispatcherTimer _recTimer;
        private VideoEditorWindow _videoEditor;

        /// <summary>
        /// Starts as an empty profile, so reading it before any profile is loaded gives an empty
        /// profile rather than null.
        /// </summary>
        private ControllerMappingProfile _profile = new ControllerMappingProfile();    // active mapping profile
        // --- Mapping-target capture --------------
        private string _listenTarget;                  // null = not listening
        private ControllerInputState _listenBaseline;  // state captured when listening began
        private bool _mapLoading;                      // guard while rebuilding map rows
        // OCR language-pack download state
        private System.Threading.CancellationTokenSource _ocrPackCts;
        /// <summary>
        /// Null until a capture path has been stored.
        /// </summary>
        private string _lastCapturePath;
        private CapturePreviewWindow _openPreview;
        private const string AutoAdapterLabel = "(Auto)";
        private DispatcherTimer _saveTimer;

        // ---- Named layout elements ---------------------------------------------
        internal Grid UiHost;
        internal Grid UiRoot;
        internal TabControl MainTabs;
        internal TabItem TabDashboard;
        internal TextBlock NavTxtDashboard;
        internal TextBlock DashOverlayState;
        internal TextBlock DashGameState;
        internal TextBlock DashMetrics;
        internal TabItem TabBasic;
        internal TextBlock NavTxtBasic;
        internal GroupBox GrpBasic;
        internal TextBlock LblLanguage;
        internal ComboBox CmbLanguage;
        internal TextBlock LblUiFont;
        internal ComboBox CmbUiFont;
        internal TextBlock LblTheme;
        internal ComboBox CmbTheme;
        internal CheckBox ChkRunAtStartup;
        internal HintButton StartupNote;
        internal CheckBox ChkResident;
        internal CheckBox ChkNotifications;
        internal TextBlock LblNavOrder;
        internal ListBox LstNavOrder;
        internal Button BtnNavUp;
        internal Button BtnNavDown;
        internal TextBlock StartupStatus;
        internal TextBlock ElevationStatus;
        internal Button BtnRunAsAdmin;
        internal CheckBox ChkAlwaysAdmin;
        internal HintButton AdminNote;
        internal TextBlock LblDataDir;
        internal HintButton DataDirNote;
        internal Button BtnChangeDataDir;
        internal Button BtnOpenDataDir;
        internal TextBox TxtDataDir;
        internal TabItem TabMonitoring;
        internal TextBlock NavTxtMonitoring;
        internal TabControl MonSubTabs;
        internal TabItem SecDisplay;
        internal GroupBox GrpOvDisplay;
        internal CheckBox ChkOverlayEnabled;
        internal CheckBox ChkEditMode;
        internal CheckBox ChkShowBackground;
        internal GroupBox GrpOvAppearance;
        internal Slider SldOpacity;
        internal TextBlock LblBgOpacity;
        internal HintButton LblBgOpacityHint;
        internal Slider SldBgOpacity;
        internal Slider SldFontSize;
        internal ComboBox CmbLayout;
        internal TextBlock LblOverlayFont;
        internal ComboBox CmbOverlayFont;
        internal HintButton OverlayFontNote;
        internal TextBlock LblTextColor;
        internal Border TextColorSwatch;
        internal Button BtnTextColor;
        internal Button BtnResetPos;
        internal Button BtnPreviewOverlay;
        internal HintButton LblPerGamePosHint;
        internal TabItem SecItems;
        internal GroupBox GrpMonItems;
        internal CheckBox ChkFps;
        internal CheckBox ChkCpuUsage;
        internal CheckBox ChkCpuTemp;
        internal CheckBox ChkGpuUsage;
        internal CheckBox ChkGpuTemp;
        internal CheckBox ChkVram;
        internal CheckBox ChkRam;
        internal CheckBox ChkNet;
        internal CheckBox ChkClock;
        internal GroupBox GrpMonSettings;
        internal ComboBox CmbInterval;
        internal ComboBox CmbRamMode;
        internal ComboBox CmbClockFormat;
        internal ComboBox CmbTempUnit;
        internal ComboBox CmbNetUnit;
        internal ComboBox CmbNetAdapter;
        internal TextBlock SensorWarn;
        internal GroupBox GrpOvOrder;
        internal ListBox LstItemOrder;
        internal Button BtnItemUp;
        internal Button BtnItemDown;
        internal TabItem SecDetect;
        internal GroupBox GrpGameMode;
        internal ComboBox CmbGameMode;
        internal TextBlock GameCurrent;
        internal GroupBox GrpRegistered;
        internal TextBlock RegisteredNote;
        internal TextBox TxtRegSearch;
        internal TextBlock LblRegSort;
        internal ComboBox CmbRegSort;
        internal Button BtnRegSortDir;
        internal ListBox LstRegistered;
        internal Button BtnRegAddFromOpen;
        internal Button BtnRegRemove;
        internal GroupBox GrpExcluded;
        internal TextBox TxtExcSearch;
        internal TextBlock LblExcSort;
        internal ComboBox CmbExcSort;
        internal Button BtnExcSortDir;
        internal ListBox LstExcluded;
        internal Button BtnExcAddFromOpen;
        internal Button BtnExcRemove;
        internal TabItem TabCapture;
        internal TextBlock NavTxtCapture;
        internal Button BtnBrowseDir;
        internal Button BtnOpenSaveDir;
        internal TextBox TxtSaveDir;
        internal CheckBox ChkCopyClipboard;
        internal CheckBox ChkShowPreview;
        internal CheckBox ChkDoNotSave;
        internal CheckBox ChkAllowDupPreview;
        internal CheckBox ChkExcludeOverlays;
        internal Button BtnScreenshot;
        internal Button BtnAreaCapture;
        internal TextBlock CaptureResult;
        internal Button BtnCopyLast;
        internal HintButton WindowCaptureNote;
        internal GroupBox GrpRecord;
        internal Button BtnRecBrowse;
        internal Button BtnRecOpenDir;
        internal TextBox TxtRecDir;
        internal ComboBox CmbRecFps;
        internal CheckBox ChkRecAudio;
        internal TextBlock LblRecSound;
        internal ComboBox CmbRecSound;
        internal Button BtnRecSoundPreview;
        internal TextBlock LblRecSoundVol;
        internal Slider SldRecSoundVol;
        internal TextBlock RecSoundVolPct;
        internal CheckBox ChkRecIndicator;
        internal TextBlock LblRecIndColor;
        internal ComboBox CmbRecIndColor;
        internal TextBlock LblRecIndOpacity;
        internal Slider SldRecIndOpacity;
        internal TextBlock LblRecIndSize;
        internal Slider SldRecIndScale;
        internal TextBlock LblRecIndPos;
        internal ComboBox CmbRecIndPos;
        internal CheckBox ChkRecRegionFrame;
        internal Button BtnRecFull;
        internal Button BtnRecRegion;
        internal Button BtnRecStop;
        internal TextBlock RecStatus;
        internal Button BtnEditVideo;
        internal TabItem TabTranslate;
        internal TextBlock NavTxtTranslate;
        internal TabControl TransSubTabs;
        internal TabItem SecTransQuick;
        internal TextBlock QuickNote;
        internal CheckBox ChkQuickRepeat;
        internal HintButton QuickRepeatNote;
        internal CheckBox ChkQuickCopy;
        internal HintButton QuickCopyNote;
        internal CheckBox ChkQuickAutoDismiss;
        internal StackPanel PnlQuickDismiss;
        internal TextBlock LblQuickDismiss;
        internal Slider SldQuickDismiss;
        internal TextBlock LblQuickDismissVal;
        internal HintButton QuickDismissNote;
        internal Button BtnQuickTranslate;
        internal HintButton QuickHotkeyNote;
        internal TabItem SecTransScreen;
        internal TextBlock ScreenNote;
        internal CheckBox ChkTranslateEnabled;
        internal TextBlock LblTopProfile;
        internal ComboBox CmbTopProfile;
        internal Button BtnProfDelete;
        internal TextBlock LblProfName;
        internal TextBox TxtProfName;
        internal Button BtnProfSave;
        internal TextBlock LblTargetExe;
        internal ComboBox CmbTransTargetExe;
        internal Button BtnTargetExeRefresh;
        internal HintButton TargetExeNote;
        internal TextBlock TransStatus;
        internal TextBlock LblTransSource;
        internal ComboBox CmbTransSource;
        internal HintButton TransSourceNote;
        internal GroupBox GrpTransRegions;
        internal TextBlock RegionsNote;
        internal ListBox LstTransRegions;
        internal Button BtnRegionAdd;
        internal Button BtnRegionRemove;
        internal Button BtnRegionClear;
        internal TabItem SecTransChat;
        internal TextBlock ChatNote;
        internal TextBlock LblOutgoingSource;
        internal ComboBox CmbOutgoingSource;
        internal HintButton OutgoingSourceNote;
        internal TextBlock LblOutgoingLang;
        internal ComboBox CmbOutgoingLang;
        internal HintButton OutgoingLangNote;
        internal TextBlock LblOutgoingEngine;
        internal ComboBox CmbOutgoingEngine;
        internal HintButton OutgoingEngineNote;
        internal TextBlock LblChatNoticePos;
        internal ComboBox CmbChatNoticePos;
        internal HintButton ChatNoticePosNote;
        internal TextBlock LblChatNoticeColor;
        internal ComboBox CmbChatNoticeColor;
        internal TextBlock LblChatNoticeOpacity;
        internal Slider SldChatNoticeOpacity;
        internal TextBlock LblChatNoticeOpacityVal;
        internal TextBlock LblChatNoticeFont;
        internal Slider SldChatNoticeFont;
        internal TextBlock LblChatNoticeFontVal;
        internal TextBlock LblChatNoticeDismiss;
        internal Slider SldChatNoticeDismiss;
        internal TextBlock LblChatNoticeDismissVal;
        internal TextBlock LblChatNoticeLines;
        internal ComboBox CmbChatNoticeLines;
        internal HintButton ChatNoticeLookNote;
        internal Border ChatNoticeSample;
        internal TextBlock ChatNoticeSampleMain;
        internal TextBlock ChatNoticeSampleSub;
        internal Button BtnChatNoticePreview;
        internal CheckBox ChkBackTranslation;
        internal HintButton BackTranslationNote;
        internal TextBlock OutgoingAutoNote;
        internal TextBlock ChatPrivacy;
        internal Border BoxChatHotkeys;
        internal TextBlock LblChatHotkeys;
        internal TextBlock ChatHotkeyNote;
        internal TextBlock KeyChatCopy;
        internal TextBlock DescChatCopy;
        internal TextBlock KeyChatPaste;
        internal TextBlock DescChatPaste;
        internal TextBlock ChatHotkeyRebind;
        internal GroupBox GrpTransLook;
        internal TextBlock TransLookNote;
        internal TextBlock LblTransInterval;
        internal Slider SldTransInterval;
        internal TextBlock LblTransIntervalVal;
        internal HintButton TransIntervalNote;
        internal TextBlock LblTransTextColor;
        internal ComboBox CmbTransTextColor;
        internal TextBlock LblTransOpacity;
        internal Slider SldTransOpacity;
        internal TextBlock LblTransFont;
        internal Slider SldTransFont;
        internal TextBlock LblTransFontVal;
        internal TextBlock LblTransMinFont;
        internal Slider SldTransMinFont;
        internal TextBlock LblTransMinFontVal;
        internal HintButton TransMinFontNote;
        internal GroupBox GrpReadTranslate;
        internal TextBlock TransNote;
        internal TextBlock LblOcrLang;
        internal ComboBox CmbOcrLang;
        internal HintButton OcrLangNote;
        internal TextBlock LblTransTarget;
        internal ComboBox CmbTransTarget;
        internal TextBlock LblTransEngine;
        internal ComboBox CmbTransEngine;
        internal HintButton TransEngineNote;
        internal TextBlock LblOcrScale;
        internal ComboBox CmbOcrScale;
        internal HintButton OcrScaleNote;
        internal CheckBox ChkOcrEnhance;
        internal CheckBox ChkOcrAutoLang;
        internal HintButton OcrAutoLangNote;
        internal CheckBox ChkQuickThorough;
        internal HintButton QuickThoroughNote;
        internal Expander ExpOcrPack;
        internal TextBlock LblOcrPack;
        internal ComboBox CmbOcrPack;
        internal Button BtnOcrInstall;
        internal Button BtnOcrRemove;
        internal Button BtnOcrCancel;
        internal ProgressBar PbOcrPack;
        internal TextBlock OcrPackStatus;
        internal TextBlock TransPrivacy;
        internal TabItem TabAudio;
        internal TextBlock NavTxtAudio;
        internal GroupBox GrpAudioMixer;
        internal TextBlock AudioMixerNote;
        internal StackPanel AudioMixerHost;
        internal GroupBox GrpMuteSound;
        internal TextBlock LblMuteSoundTheme;
        internal ComboBox CmbMuteSoundTheme;
        internal Button BtnMuteSoundPreview;
        internal TextBlock LblMuteSoundVolume;
        internal Slider SldMuteSoundVolume;
        internal TextBlock MuteSoundVolumePct;
        internal TabItem TabPcSpec;
        internal TextBlock NavTxtPcSpec;
        internal Button BtnLoadSpec;
        internal Button BtnCopySpec;
        internal TextBox TxtSpec;
        internal TextBlock SpecStatus;
        internal TabItem TabController;
        internal TextBlock NavTxtController;
        internal TabControl CtlSubTabs;
        internal TabItem SecCtlMap;
        internal ComboBox CmbMapDevice;
        internal CheckBox ChkAutoApply;
        internal TextBox TxtProfileName;
        internal Button BtnSaveProfile;
        internal ComboBox CmbLoadProfile;
        internal Button BtnLoadProfile;
        internal TextBlock MapStatus;
        internal StackPanel MapRows;
        internal GroupBox GrpXInput;
        internal CheckBox ChkXInputEnable;
        internal TextBlock XInputStatus;
        internal Button BtnInstallDriver;
        internal Button BtnUninstallDriver;
        internal TextBlock DriverStatus;
        internal TextBlock XInputWarn;
        internal CheckBox ChkInvLX;
        internal CheckBox ChkInvLY;
        internal CheckBox ChkInvRX;
        internal CheckBox ChkInvRY;
        internal Slider SldDzL;
        internal Slider SldDzR;
        internal ComboBox CmbLtMode;
        internal ComboBox CmbRtMode;
        internal TabItem SecCtlTest;
        internal TextBlock LblConnected;
        internal Button BtnRefreshControllers;
        internal TextBlock ControllerStatus;
        internal ListBox LstControllers;
        internal GroupBox GrpInputTest;
        internal TextBlock LblInputTest;
        internal ComboBox CmbInputDevice;
        internal HintButton InputTestHint;
        internal TextBlock InputTestDisplay;
        internal TabItem TabHotkeys;
        internal TextBlock NavTxtHotkeys;
        internal StackPanel HotkeyRows;
        internal CheckBox ChkHotkeyPriority;
        internal HintButton HotkeyPriorityNote;
        internal Button BtnResetHotkeys;
        internal Button BtnClearAllHotkeys;
        internal TextBlock HotkeyInfo;
        internal TabItem TabAbout;
        internal TextBlock NavTxtAbout;
        internal TextBlock AboutVersion;
        internal TextBlock AboutPaths;
        internal Button BtnCheckUpdate;
        internal TextBlock UpdateStatus;
        internal CheckBox ChkCheckUpdates;
        internal HintButton UpdateNote;
        internal TextBlock AboutRights;

        public MainWindow()
        {
            // Assigns the named element fields declared above. They have no initializers and hold
            // null until this call returns, so nothing in the constructor may run before it.
            InitializeComponent();
        }
    }
}
