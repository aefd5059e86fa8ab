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
        /// The constructor leaves this unset, so it must be assigned before Settings is read.
        /// </summary>
        private App _app;
        /// <summary>
        /// Reads through _app on every access instead of caching, so a replaced settings object is
        /// seen at once. It throws NullReferenceException while _app is still null.
        /// </summary>
        private AppSettings Settings { get { return _app.Settings; } }
        // Guard so programmatically populated controls don't write back
        private bool _loading;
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

        public MainWindow()
        {
            // Assigns the named element fields that the XAML compiler generates from MainWindow.xaml.
            // They hold null until this call returns, so nothing in the constructor may run before it.
            InitializeComponent();
        }
    }
}
