/*
 * Runs the main window of a reading-camera program. A camera thread finds the USB camera, starts
 * it in the chosen format, and about every 50 to 55 ms turns the newest frame into a frozen WPF
 * image for the video view. UI handlers for focus, brightness and contrast only store values and
 * raise flags, and focus_thread_poll and video_thread_poll apply them later on the camera thread.
 * A software focus sweep moves one state per new frame in focus_run and scores each focus step by
 * the edge contrast inside a focus box. Crop mode freezes the last raw frame, maps mouse points
 * through the display rotation into frame pixels, and passes the selection to study, lens lookup,
 * file save or the clipboard. Settings are read from bn.ini in the constructor and written back in
 * Window_Closing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Interop;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Management;
using Valnotor.Properties;
using System.Net.NetworkInformation;
using System.ComponentModel;
using AForge.Imaging.Filters;
using Serilog;
using Serilog.Exceptions;

namespace Valnotor
{
    /// <summary>
    /// MainWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The version string appears in the window title and in the startup trace. It is also
        /// passed to Server.ConnectStart together with the two update callbacks.
        /// </summary>
        public const string VERSION = "3.10";
        /// <summary>
        /// Holds the title that the constructor builds. SetCurrentMenuView puts it back when the
        /// camera or settings view is shown, after the say or memory mask views have replaced it.
        /// </summary>
        private string initialTitle;

        /// <summary>
        /// Background for the menu grid of the active view, while SetCurrentMenuView paints the
        /// others transparent. The field is static and readonly, so every menu switch uses one
        /// brush instance.
        /// </summary>
        private readonly static System.Windows.Media.Brush selectedMenuBrush =
            new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(0xFF, 0x90, 0x4D, 0x30));

        //default focus value. If run focus routine, change this value
        private int TEST_camera_idx = -1;
        /// <summary>
        /// Fallback focus limits. serial_focus_min and serial_focus_max return them when the three
        /// serial characters they read do not parse as a number.
        /// </summary>
        private int FOCUS_MIN_DEFAULT = 70;
        private int FOCUS_MAX_DEFAULT = 400;
        /// <summary>
        /// Size of each software sweep step, in focus units. SetTerminalFocus divides the range by
        /// it, so it must stay above 0. Example: a range of 70..400 with step 5 gives 66 steps.
        /// </summary>
        private int FOCUS_STEP = 5;

        /// <summary>
        /// System-wide named mutex, created when the type is first used. It is created with initial
        /// ownership, so the first instance holds it for its whole run and a second process cannot
        /// acquire it.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "ValnoTor");

        /// <summary>
        /// Loop condition of camera_thread. It is set true before the thread starts and false in
        /// Window_Closing.
        /// </summary>
        private bool main_running;
        /// <summary>
        /// While this is false, camera_thread releases the camera on every pass. OnStateChanged and
        /// the menu handlers set it, so the camera stays open only while the camera view is shown
        /// and the window is not minimised.
        /// </summary>
        private bool isCameraVisible = false;
        /// <summary>
        /// Static, so every method reaches the same settings file. The constructor opens it before
        /// any ini_* load runs.
        /// </summary>
        public static IniFile ini;

        /// <summary>
        /// camera_start creates a new object on each start. camera_stop releases it but keeps the
        /// reference, so isCameraWorking, not a null check, tells whether the device is usable.
        /// </summary>
        private Native.UsbCamera camera;
        /// <summary>
        /// Size of the running format in pixels. All focus and crop coordinates are in these frame
        /// pixels, before any rotation.
        /// </summary>
        private int frame_width;
        private int frame_height;

        #region Focus
        /// <summary>
        /// Focus and exposure property handles of the current camera. camera_start reads both again
        /// after every start, and the focus methods refresh camera_focus_prop before their writes.
        /// </summary>
        private Native.UsbCamera.PropertyItems.Property camera_focus_prop;
        private Native.UsbCamera.PropertyItems.Property camera_exp_prop;

        /// <summary>
        /// Rectangle in frame pixels that GetContrastInFocusArea cuts from each frame.
        /// focus_area_set builds it from the focus box and clips it at the right and bottom edges.
        /// </summary>
        private System.Drawing.Rectangle focus_area;

        // new format vars
        private int focus1_width = 200;
        /// <summary>
        /// These defaults last only until camera_start. It then derives the box size, the pen width
        /// and the corner-line length from the frame height.
        /// </summary>
        private int focus1_height = 200;
        private int focus_pen_size = 4;
        private int focus_ui_line_size = 50;

        /// <summary>
        /// Returned by focus_mode_get. A running software sweep is reported even when the hardware
        /// focus flag is also set.
        /// </summary>
        private enum Focus_mode { idle, software_running, hardware_running };
        private System.Diagnostics.Stopwatch focus_wait_stopwatch = new System.Diagnostics.Stopwatch();

        /// <summary>
        /// The camera's own focus property range and step, read in focus_init. Manual front and
        /// back stepping use these values. The sweep instead uses FOCUS_MIN and FOCUS_MAX, which
        /// come from the device serial.
        /// </summary>
        private int focus_min;
        private int focus_max;
        private int focus_step;

        /// <summary>
        /// Picks the stall limit in camera_event: 50 unchanged polls while true, 20 after the first
        /// new frame clears it. camera_search sets it again before every start.
        /// </summary>
        private bool video_loading_first = true;

        /// <summary>
        /// Window_Closing writes the focus box location to the INI file only while this is true.
        /// </summary>
        private bool is_focus_location_click = false;
        /// <summary>
        /// Focus box position read from the INI file by ini_focus_location_load and kept for a
        /// reset.
        /// </summary>
        private int focus_x_init;       //for reset
        private int focus_y_init;
        /// <summary>
        /// Device index of the camera in use, or -1 before one has been chosen. On a resolution
        /// change camera_search reuses it instead of searching again.
        /// </summary>
        private int cameraIndex = -1;
        /// <summary>
        /// Index into the camera's format list, passed to GetVideoFormat. ini_resolution_load and
        /// ResolutionChange set it through resolutionFormatIndex_from_comboIndex.
        /// </summary>
        private int resolutionFormatIdx = 3;
        /// <summary>
        /// Format index of the last successful start. Its initial -1 makes the first start count as
        /// a format change. So focus_init, the rotation and zoom reset, and the first sweep all run
        /// on that start.
        /// </summary>
        private int lastSeenResolutionFormatIdx = -1;
        /// <summary>
        /// Top-left corner of the focus box in frame pixels. focus_init centres it, and
        /// FocusByDoubleClick moves it under the pointer.
        /// </summary>
        private int focus1_x;
        private int focus1_y;
        /// <summary>
        /// While this is false, focus_run returns at once and draws neither the overlay nor a sweep
        /// step. focus_set_single sets it, and a finished sweep clears it.
        /// </summary>
        private bool focus_mode_manual;

        /// <summary>
        /// Sweep range taken from the device serial by is_BN_camera_select. Both stay 0 until a
        /// matching USB hub entry is found, for example while an INI test camera index is in use.
        /// </summary>
        private int FOCUS_MIN;
        private int FOCUS_MAX;
        /// <summary>
        /// True while the software sweep runs. hardwareFocusStart refuses to start while it is set,
        /// and a failed focus write clears it.
        /// </summary>
        private bool focus_running;
        /// <summary>
        /// Focus value most recently commanded by the sweep, or the start value before the first
        /// step.
        /// </summary>
        private int  focus_current;
        private int  focusAreaX;
        private int  focusAreaY;
        /// <summary>
        /// Highest contrast score found in the current sweep, and the focus value where it was
        /// found. focus_last_best_at keeps the result of the last finished sweep so Window_Closing
        /// can store it.
        /// </summary>
        private double focus_best;
        private int focus_best_at;
        private int focus_last_best_at;

        /// <summary>
        /// Pan offsets used by the Camera_Mouse handlers. moveX and moveY hold the current drag,
        /// lastmoveX and lastmoveY the total at the last release. filter_value_init zeroes all four
        /// on every camera start.
        /// </summary>
        private int moveX;
        private int moveY;
        private int lastmoveX;
        private int lastmoveY;
        #endregion
        #region filter vars
        /// <summary>
        /// Camera_MouseMove updates the pan offsets only while this is nonzero.
        /// </summary>
        private int zoomNum;
        /// <summary>
        /// Display rotation in degrees: 0, 90, 180 or 270. Mouse mapping, the crop rectangle and
        /// the resize cursors all switch on this value.
        /// </summary>
        private int rotateNum;
        /// <summary>
        /// True from the end of a successful camera_start until a failure, a stall, a resolution
        /// change or camera_stop. camera_thread calls camera_event only while it is true, and
        /// camera_set_value_manual writes nothing while it is false.
        /// </summary>
        private bool isCameraWorking = false;
        #endregion

        #region Resolution
        /// <summary>
        /// ResolutionChange sets this and camera_search clears it. camera_search then restarts the
        /// same device in the new format.
        /// </summary>
        private bool isResolutionChange = false;
        private int Lens_image_count = 1;
        #endregion

        #region hardware focus
        /// <summary>
        /// Whether the camera's own autofocus is on. camera_start applies this state again after
        /// every restart, and the worker in hardwareFocusEnd clears it.
        /// </summary>
        private bool hardware_focus_running;
        private System.Diagnostics.Stopwatch hardware_focus_stopwatch = new System.Diagnostics.Stopwatch();
        #endregion

        #region filter
        /// <summary>
        /// Zoom and pan transforms of the video image, created once in InitializeCameraFilter and
        /// reused by the wheel, button and drag handlers.
        /// </summary>
        private System.Windows.Media.ScaleTransform scaleTransform;
        private System.Windows.Media.TranslateTransform translateTransform;
        /// <summary>
        /// start is the pointer position at the last press or move, and origin is the pan offset at
        /// the press. During a drag the image moves by the difference between start and the current
        /// position.
        /// </summary>
        private System.Windows.Point start;
        private System.Windows.Point origin;

        /// <summary>
        /// Hides the filter text three seconds after the last ZoomTextOn, BrightTextOn,
        /// ContrastTextOn or CustomTextOn call.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer filterTextOffTimer;
        #endregion


        #region Thread Management
        /// <summary>
        /// camera_thread paces camera_event with the first stopwatch and the ten-minute focus
        /// refresh with the second.
        /// </summary>
        private System.Diagnostics.Stopwatch camera_thread_stopwatch = new System.Diagnostics.Stopwatch();
        private System.Diagnostics.Stopwatch focus_reset_thread_stopwatch = new System.Diagnostics.Stopwatch();
        private System.Diagnostics.Stopwatch move_thread_stopwatch = new System.Diagnostics.Stopwatch();
        #endregion

        #region Camera Load Memory

        /// <summary>
        /// Counts camera_event passes outside crop mode and is passed to focus_run. Being a ushort,
        /// it wraps to 0 after 65535.
        /// </summary>
        private ushort camera_event_count = 0;
        /// <summary>
        /// The last frame counter seen from the camera and how many polls in a row it has stayed
        /// the same. camera_event treats the camera as lost when the second value reaches its
        /// limit.
        /// </summary>
        private uint update_count_previous = 0;
        private uint update_count_previous_count = 0;

        /// <summary>
        /// Number of failed search passes since the last success. It limits the search log to the
        /// first pass and every 100th pass.
        /// </summary>
        private int camera_search_count = 1;
        /// <summary>
        /// Counts converted frames from 0 to 19, then wraps to 0.
        /// </summary>
        private int camera_filter_count = 0;
        private int camera_start_fail_count = 0;

        /// <summary>
        /// focus_action_start sets this to 0 and FocusFar raises it. Each delayed contrast sample
        /// compares the value it saw when queued with the current one before it records anything.
        /// </summary>
        private int focus_count = 0;
        /// <summary>
        /// Software sweep state, 0 to 4, dispatched in focus_run.
        /// </summary>
        private int focusState = 0;
        /// <summary>
        /// Contrast of the previous frame in the focus area. PollCameraChange uses it to see when
        /// the lens starts to move.
        /// </summary>
        private int currentContrast = 0;
        /// <summary>
        /// Sweep direction. true steps upward from FOCUS_MIN, and false steps downward from
        /// FOCUS_MAX.
        /// </summary>
        private bool focus_updown = true;
        /// <summary>
        /// Camera sample time at the moment FocusFar commanded the far end. PollCameraChange
        /// measures the lens latency from it.
        /// </summary>
        private double initFocusSampleTime = 0;
        private double cameraLatency = 0;
        /// <summary>
        /// Last focus value the sweep samples. Reaching it moves the state machine to 4.
        /// </summary>
        private int terminalFocus = 0;

        #endregion

        #region Crop and Lens
        /// <summary>
        /// Latest raw frame kept by camera_event for crop mode and the crop actions. Readers clone
        /// it while holding crop_bitmap_lock.
        /// </summary>
        private Bitmap crop_bitmap = null;
        private readonly object crop_bitmap_lock = new object();

        /// <summary>
        /// crop_mode shows the frozen frame. crop_select_move is true while a new selection is
        /// dragged. crop_selected marks a finished selection with non-zero width and height.
        /// </summary>
        private bool crop_mode = false;
        private bool crop_select_move = false;
        private bool crop_selected = false;

        /// <summary>
        /// Selection corners in unrotated frame pixels. start is the anchor and end follows the
        /// pointer, so start can be greater than end until crop_xy_sort swaps them.
        /// </summary>
        private int crop_start_x = 0;
        private int crop_start_y = 0;

        private int crop_end_x = 0;
        private int crop_end_y = 0;
        private const int CROP_RECT_SIZE = 10;

        /// <summary>
        /// True from a press on a handle of an existing selection until the button is released.
        /// </summary>
        private bool crop_drag = false;
        /// <summary>
        /// Handle under the pointer. It is set on hover and at the press, and it changes during a
        /// drag when a handle crosses the opposite edge.
        /// </summary>
        private Resize resize_mode = Resize.None;

        /// <summary>
        /// The part of a selection the pointer grabs: the whole box, one of four edges or one of
        /// four corners. None means the pointer is outside the selection, where a press starts a
        /// new one.
        /// </summary>
        private enum Resize
        {
            None,
            Body,
            Top,
            Left,
            Right,
            Bottom,
            Top_Left,
            Top_Right,
            Bottom_Left,
            Bottom_Right
        }

        // Filter
        private readonly RotateNearestNeighbor filter_rotate;
        /// <summary>
        /// Signed rotation angle. Every caller skips the filter when it is 0, and after rotate it
        /// equals rotateNum.
        /// </summary>
        private int filter_rotate_angle;
        private const double image_minus_max = 1d;
        // Crop
        private int crop_last_x;
        private int crop_last_y;
        #endregion

        #region video
        /// <summary>
        /// While false, the next ResolutionChange call only sets it to true and returns.
        /// </summary>
        private bool ComboInit;
        /// <summary>
        /// Index of the shown view: 0 camera, 1 settings, 2 say, 3 memory mask. OnStateChanged and
        /// MemoryMaskTitleChanged read it.
        /// </summary>
        private int currentMenuView;

        /// <summary>
        /// These hold the step from -2 to 2 that is saved in the INI file, the camera value queued
        /// for the camera thread, and the flag that tells video_thread_poll to write that value.
        /// </summary>
        private int video_set_brightness_step;
        private int video_set_brightness_value;
        private bool video_set_brightness_on;

        /// <summary>
        /// The same three parts for contrast, with its own value table.
        /// </summary>
        private int video_set_contrast_step;
        private int video_set_contrast_value;
        private bool video_set_contrast_on;

        /// <summary>
        /// Requests set by UI handlers and consumed by focus_thread_poll on the camera thread. The
        /// two shift flags choose a one-step move over a five-step move.
        /// </summary>
        private bool focus_set_auto_on;
        private bool focus_start_on;
        private bool focus_set_manual_front_on;
        private bool focus_set_manual_front_shift_key;
        private bool focus_set_manual_back_on;
        private bool focus_set_manual_back_shift_key;

        #endregion


        #region Memory Mask
        const int MEMORY_MASK_START_OPTION_MAIN = 1;
        const int MEMORY_MASK_START_OPTION_CROP = 2;
        #endregion
        
        #region camera filter
        /// <summary>
        /// Press point and pressed state used by the Camera_Mouse handlers.
        /// </summary>
        private int cameraStartX, cameraStartY;
        private bool cameraIsDown;
        #endregion

        #region filter execution time log
        /// <summary>
        /// Ring buffer of the last 50 frame conversion times in milliseconds.
        /// filter_time_slots_next is the slot that receives the next time.
        /// </summary>
        const int FILTER_TIME_SLOT_MAX = 50;
        private long[] filter_time_slots = new long[FILTER_TIME_SLOT_MAX];
        private int filter_time_slots_next = 0;
        private System.Diagnostics.Stopwatch filter_time_stopwatch = new System.Diagnostics.Stopwatch();
        #endregion

        #region fps stopwatch
        /// <summary>
        /// Ring of the last 11 frame time stamps from fps_stopwatch. fps_ready becomes 1 once every
        /// slot has been written.
        /// </summary>
        const int FPS_SLOT_MAX = 11;
        private long[] fps_slots = new long[FPS_SLOT_MAX];
        private int fps_slots_next = 0;
        private System.Diagnostics.Stopwatch fps_stopwatch = new System.Diagnostics.Stopwatch();
        private int fps_ready = 0;
        #endregion

        // SayControl
        private Say.SayControl sayControl = null;

        /// <summary>
        /// WPF windows need a single-threaded apartment thread, so the entry point carries
        /// STAThread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The working directory is set to the executable folder, so the relative bn.ini and
            // Exception.txt paths resolve there.
            string startupPath = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            System.IO.Directory.SetCurrentDirectory(startupPath);
            // The application object must exist before the window is constructed, because the
            // constructor uses Application.Current.
            System.Windows.Application app = new System.Windows.Application();
            // Run shows the window and blocks until the application shuts down.
            app.Run(new MainWindow());
        }

        /**
         * BN Main Window
         */
        public MainWindow()
        {
            // The named mutex is system-wide. A zero timeout makes a second instance fail at once
            // and shut down.
            if (!mutex.WaitOne(TimeSpan.Zero, true))
            {
                // A second instance stops here. return skips the rest of the setup, including the
                // INI loads and the camera thread.
                MessageBox.Show("이미 북눈 프로그램이 실행중입니다.");
                System.Windows.Application.Current.Shutdown();
                return;
            }
            // In the first instance the static field already holds the mutex from its creation, so
            // WaitOne added a second, recursive hold. This release removes only that second hold,
            // and the initial ownership keeps other instances out.
            mutex.ReleaseMutex();

            // The path is relative. Main has already made the executable folder the working
            // directory.
            ini = new IniFile("bn.ini");
            InitializeComponent();
            // The battery and resolution handlers are attached before battery.Check and the INI
            // loads run below.
            battery.Tick += BatteryTick;
            controlPanel.ResolutionChange += ResolutionChange;
            Title = "북눈 " + VERSION;
            // initialTitle keeps this title so SetCurrentMenuView can put it back later.
            initialTitle = Title;

            //check battery state and start timer function
            battery.Check();

            // Tracing is set up before the first trace call, and the handler for uncaught
            // exceptions is registered just after it.
            trace_init();
            exception_init();
            trace("");
            trace("");
            trace("-----------------------------------------------------------------");
            trace("[INIT] VALNOTOR "+ VERSION + ") 230719");

            //Resolution < Window + Application + Resolution(high/low) + Crop(30,60)
            trace("[INIT] INI Setting Load...");
            // The loads run after InitializeComponent because they set the window's size, position
            // and state. ini_resolution_load also sets controlPanel.SelectedIndex.
            ini_window_size_load();
            ini_window_location_load();
            ini_window_state_load();
            ini_filter_value_load();
            // A test camera index from the file makes camera_search use that device without
            // checking its format table.
            ini_test_camera_load();
            ini_focus_location_load();
            ini_focus_init_load();
            // The format index must be known before the camera thread starts below, because
            // camera_start reads it.
            ini_resolution_load();
            // Hooks zoom, pan and crop mouse handling to the video image and creates the
            // filter-text timer.
            InitializeCameraFilter(this.videoPlayer);
            //filter time log
            filter_time_init();

            // Initial values
            filter_rotate = new RotateNearestNeighbor(filter_rotate_angle, false);

            // Both flags must be true before the thread starts. Otherwise its loop would end at
            // once or release the camera on its first pass.
            main_running = true;
            isCameraVisible = true;
            // The thread is a foreground thread and runs until main_running turns false.
            // Window_Closing ends the whole process with Environment.Exit.
            new System.Threading.Thread(new System.Threading.ThreadStart(camera_thread)).Start();
            trace("[INIT] Camera Init...");

            // Starts the update check. server_update_cb shows its dialog through the dispatcher,
            // so it does not depend on the thread it is called on.
            Server.ConnectStart("update-server.example", 4278, VERSION, "DEVICE-KEY-PLACEHOLDER", server_connected_cb, server_update_cb);

            // One drop-shadow effect object is shared by the crop and video button panels.
            cropButtons.Effect = VideoButtons.Effect = new System.Windows.Media.Effects.DropShadowEffect();
        }


        /**
         * Window close proc
         * 
         */
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // Settings are written first, then the camera is stopped and the process exits.
            trace("[CLS] Window Closing...");
            
            //battery close
            battery.Dispose();

            //Store App Data in INI----------------------------
            //Resolution(high/low) + Window(Size/Position) + Crop(30,60)
            ini_window_size_write((int)System.Windows.Application.Current.MainWindow.Width, (int)System.Windows.Application.Current.MainWindow.Height);
            // Size, location and state are read from the application's main window, which is this
            // window because it is the first one created.
            ini_window_location_write((int)System.Windows.Application.Current.MainWindow.Top, (int)System.Windows.Application.Current.MainWindow.Left);
            ini_window_state_write(System.Windows.Application.Current.MainWindow.WindowState);
            // The stored values are the steps from -2 to 2, not camera values, which matches what
            // ini_filter_value_load accepts.
            ini_filter_value_write(filter_rotate_angle, video_set_brightness_step, video_set_contrast_step);
            if (is_focus_location_click)
                ini_focus_location_write(focus1_x, focus1_y);
            // 0 means no sweep has finished in this session, so the stored value is left as it is.
            if (focus_last_best_at != 0)
                ini_focus_init_write(focus_last_best_at);
            // The combo index is stored, not the format index. ini_resolution_load maps it back
            // through resolutionFormatIndex_from_comboIndex.
            ini_resolution_write(controlPanel.SelectedIndex);
            //----------------------------

            camera_stop();

            // Stops camera_thread's loop so it does not search for or restart the camera during
            // shutdown.
            main_running = false;

            // The say control exists only while BatteryTick has created it, hence the null check.
            sayControl?.Dispose();
            memoryMaskControl.Dispose();

            // 환경설정 자동저장
            controlPanel.Save();

            // Exit ends the process along with the camera loop and any worker threads.
            System.Environment.Exit(0);
            System.Diagnostics.Process.GetCurrentProcess().Kill();

            Close();
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The window handle needed for device notifications exists once the window has loaded,
            // not yet in the constructor.
            usb_notif_init();
        }
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            // Unregisters the device notifications registered in Window_Loaded.
            usb_notif_shutdown();
        }

        /**
         * Server Connection
         */
        private void server_connected_cb(bool connected, int error_code)
        {
            // Only logs the connection state.
            if (connected)
            {
                trace("server connected");
            }
            else
            {
                trace("server disconnected");
            }
        }

        private void server_update_cb(bool update, string new_ver, string update_URL, string notice)
        {
            // An update answer shows the dialog; any other answer is only logged. The connection
            // is stopped either way below.
            if (update)
            {
                trace("update recommended : new version " + new_ver + " URL " + update_URL);

                // Check For Updates dialog
                this.Dispatcher.Invoke(() =>
                {
                    // Invoke makes the calling thread wait until the user closes the update
                    // dialog.
                    MessageBoxResult result = UpdateBox.Show(new_ver, notice);
                    if (result == MessageBoxResult.Yes)
                    {
                        // navigate to website
                        try
                        {
                            // Yes opens the download page and then shuts the program down. If the
                            // page cannot be opened, the error is logged and the program keeps
                            // running.
                            System.Diagnostics.Process.Start("https://download-site.example/download.html");
                            System.Windows.Application.Current.Shutdown();
                        }
                        catch (Exception e)
                        {
                            trace("download chrome start fail : " + e.Message);
                        }
                    }
                });
                trace("update recommended : new version " + new_ver + " URL " + update_URL);
            }
            else
            {
                trace("no need to update");
            }
            // The server connection is stopped after the first update answer, whichever result it
            // gave.
            Server.ConnectStop();
        }

        private void InitializeCameraFilter(System.Windows.Controls.Image image)
        {
            // Scale comes before translate in the group, so the translation is applied after
            // scaling and is measured in screen units. Example: ScaleX 2 with X at -100 shifts the
            // enlarged image 100 units left.
            var scaleTransform = new System.Windows.Media.ScaleTransform();
            var translateTransform = new System.Windows.Media.TranslateTransform();

            image.RenderTransform = new System.Windows.Media.TransformGroup
            {
                Children = new System.Windows.Media.TransformCollection {
                    scaleTransform,
                    translateTransform,
                }
            };

            // All mouse handling for zoom, pan and crop selection on the video image goes through
            // these five handlers.
            image.MouseWheel += image_MouseWheel;
            image.MouseLeftButtonDown += image_MouseLeftButtonDown;
            image.MouseLeftButtonUp += image_MouseLeftButtonUp;
            image.MouseMove += image_MouseMove;
            image.MouseLeave += image_MouseLeave;

            // The fields keep the same transform objects placed in RenderTransform, so changing
            // them changes the displayed image.
            this.scaleTransform = scaleTransform;
            this.translateTransform = translateTransform;


            // The timer interval is set each time a text is shown, not here.
            this.filterTextOffTimer = new System.Windows.Threading.DispatcherTimer();
            this.filterTextOffTimer.Tick += FilterTextOff;
        }

        /// <summary>
        /// Runs on its own thread for the life of the window. Each pass does one of three things:
        /// it releases the camera, searches for it and starts it, or serves the running camera.
        /// Serving means pending UI requests every 5 ms, a frame once 49 ms or more have passed,
        /// and a focus refresh every 10 minutes.
        /// </summary>
        private void camera_thread()
        {
            // set videoPlayer on
            if (isCameraWorking)
            {
                // isCameraWorking starts out false, so this branch is skipped on the first run and
                // camera_search shows the video view instead.
                this.Dispatcher.Invoke(() =>
                    {
                        this.videoPlayer.Visibility = Visibility.Visible;
                    }
                    );
            }

            // thread time stopwatch start
            camera_thread_stopwatch.Start();
            // Start begins timing here, and later passes use Restart.
            focus_reset_thread_stopwatch.Start();
            move_thread_stopwatch.Start();

            while (main_running)
            {
                // Minimising the window or leaving the camera tab releases the camera. Returning
                // makes isCameraWorking false, so the next loop searches for the camera and starts
                // it again.
                if (!isCameraVisible)
                {
                    camera_stop();
                    Thread.Sleep(500);
                }
                else if (!isCameraWorking)
                {
                    camera_search();
                    // The poll and reset timers restart while no camera works. This way a newly
                    // started camera begins with fresh intervals.
                    camera_thread_stopwatch.Restart();
                    focus_reset_thread_stopwatch.Restart();
                    Thread.Sleep(500);
                }
                else
                {
                    // Requests queued by UI handlers are handled on every 5 ms pass, apart from
                    // the frame timer. That way camera property writes run on this thread.
                    focus_thread_poll();
                    video_thread_poll();

                    // 50ms interval event
                    // after this loop delay 5ms => 55ms interval
                    int polling_time = 49;
                    int focus_reset_time = 600000;  // 600 second == 10 minute

                    // Example: with passes at 0, 5, 10 ms and so on, the first pass at 49 ms or
                    // later restarts the stopwatch and takes a frame.
                    if (camera_thread_stopwatch.ElapsedMilliseconds >= polling_time)
                    {
                        camera_thread_stopwatch.Restart();

                        camera_event();
                    }

                    //Focus Reset
                    if (focus_reset_thread_stopwatch.ElapsedMilliseconds >= focus_reset_time && !hardware_focus_running)
                    {
                        // This is skipped while hardware focus runs, so the camera's autofocus is
                        // not switched to manual. The write goes through camera_set_value_manual,
                        // which restarts the stopwatch when it succeeds.
                        trace("[FCS] 10 Min Set Focus");

                        // MF
                        camera_set_value_manual(camera_focus_prop, camera_focus_prop.GetValue());
                    }

                    //5ms interval
                    Thread.Sleep(5);
                }
            }
        }

        /// <summary>
        /// Called from the camera thread on search, format and stall failures. Invoke makes the
        /// thread wait until the error text has replaced the video view.
        /// </summary>
        private void ShowCameraErrorMessage()
        {
            this.Dispatcher.Invoke(() =>
                {
                    this.videoPlayer.Visibility = Visibility.Hidden;
                    this.cameraErrMsg.Visibility = Visibility.Visible;
                    cameraErrMsg.Text = Valnotor.Properties.Resources.CAMERRMSG;
                    // The fps display is blanked because no frames arrive while the error is
                    // shown.
                    this.fps_value.Text = "---";
                }
            );
        }

        /// <summary>
        /// Opens device camera_index in format resolutionFormatIdx and brings it to a working
        /// state. The order is: format and sizes, Start, property dump, defaults, focus setup, user
        /// filters, isCameraWorking, then the sweep and hardware focus. A failure before the end
        /// returns with isCameraWorking false, so camera_thread searches again.
        /// </summary>
        private void camera_start(int camera_index)
        {
            // A format change invalidates crop coordinates in the old frame size, so crop mode is
            // closed first on the UI thread.
            if (lastSeenResolutionFormatIdx != resolutionFormatIdx && crop_mode)
            {
                this.Dispatcher.Invoke(crop_end);
            }

            // This runs before the format is read, while lastSeenResolutionFormatIdx still holds
            // the old format. It decides from that whether rotation and zoom are reset.
            filter_value_init();

            try
            {
                // An index beyond the end of the device's format list throws and lands in the
                // catch below.
                Native.UsbCamera.VideoFormat format = Native.UsbCamera.GetVideoFormat(camera_index)[resolutionFormatIdx];
                this.frame_width = (int)format.Size.Width;
                this.frame_height = (int)format.Size.Height;

                // The focus box and its drawing sizes scale with frame height. Example: height
                // 1944 gives a 194-pixel box, a 4-pixel pen, and 48-pixel corner lines.
                this.focus1_width = this.frame_height / 10;
                this.focus1_height = this.frame_height / 10;
                this.focus_pen_size = this.frame_height / 400;
                this.focus_ui_line_size = this.focus1_height / 4;

                trace("[CAM] using format " + this.resolutionFormatIdx +
                    " width " + this.frame_width +
                    " height " + this.frame_height);

                // A new camera object is made for each start, at the format chosen above.
                this.camera = new Native.UsbCamera(camera_index, format);
            }
            catch (System.Exception)
            {
                //formatError
                trace("[CAM] camera format error");
                this.isCameraWorking = false;
                //camera error view
                ShowCameraErrorMessage();

                // camera stays unset if the format or constructor failed. The Start call below
                // then throws and is handled by the start-failure branch.
                this.camera_stop();
            }
            try
            {
                this.camera.Start();
            }
            catch (System.Exception e)
            {
                camera_start_fail_count++;
                // Only the first 5 failures and every 100th after them are logged. This keeps the
                // 500 ms retry loop from flooding the log.
                if (camera_start_fail_count <= 5 || camera_start_fail_count % 100 == 0)
                {
                    trace("[CAM] " + camera_start_fail_count + ") camera_start failed() another application is using USB camera : " + e.Message);
                }
                isCameraWorking = false;
                return;
            }
            // The failure counter is reset only after a successful start, so the throttle starts
            // over on the next outage.
            camera_start_fail_count = 0;

            //Camera Porperty Attributes Dump
            this.camera_focus_prop = this.camera.Properties[Native.DirectShow.CameraControlProperty.Focus];

            // Each property's ToString is written to the trace log once per start.
            trace("Focus      " + this.camera_focus_prop.ToString());
            this.camera_exp_prop = this.camera.Properties[Native.DirectShow.CameraControlProperty.Exposure];
            trace("Exposure   " + this.camera_exp_prop.ToString());
            Native.UsbCamera.PropertyItems.Property camera_prop;
            camera_prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.Brightness];
            trace("Brightness " + camera_prop.ToString());
            camera_prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.Contrast];
            trace("Contrast   " + camera_prop.ToString());
            camera_prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.Hue];
            trace("Hue        " + camera_prop.ToString());
            camera_prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.Saturation];
            trace("Saturation " + camera_prop.ToString());
            camera_prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.Sharpness];
            trace("Sharpness  " + camera_prop.ToString());
            camera_prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.Gamma];
            trace("Gamma      " + camera_prop.ToString());
            camera_prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.ColorEnable];
            trace("ColorEnabl " + camera_prop.ToString());
            camera_prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.WhiteBalance];
            trace("WhiteBalan " + camera_prop.ToString());
            camera_prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.BacklightCompensation];
            trace("Backlight  " + camera_prop.ToString());
            camera_prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.Gain];
            trace("Gain       " + camera_prop.ToString());
            try
            {
                // video_init resets brightness and contrast to the camera defaults. brightnessSet
                // and contrastSet below then apply the user's steps, so this order must stay.
                video_init();
            }
            catch (COMException)
            {
                // A COM error while applying video defaults releases and drops this camera. The
                // next loop iteration searches for it again.
                this.camera.Release();
                this.camera = null;
                this.isCameraWorking = false;
                return;
            }

            // Focus limits and the centred focus box are rebuilt only when the format changed. A
            // reconnect with the same format keeps the user's focus box.
            if(this.lastSeenResolutionFormatIdx != this.resolutionFormatIdx)
            {
                focus_init();
            }
            
            {
                // The fps ring restarts, so no rate is computed across the gap before this start.
                fps_init();
                // This applies rotateNum again. filter_value_init reset it to 0 only on a format
                // change.
                filterRotateSet(this.rotateNum);
                brightnessSet(this.video_set_brightness_step);
                contrastSet(this.video_set_contrast_step);
            }

            // Frames are processed from the next camera_thread pass on.
            this.isCameraWorking = true;

            // An automatic focus run starts only after a format change, once isCameraWorking is
            // true. camera_set_value_manual ignores writes while it is false.
            if (this.lastSeenResolutionFormatIdx != this.resolutionFormatIdx)
            {
                this.focus_action_start();
            }
            // This must be updated after both checks above, or the second check would always see
            // equal values.
            this.lastSeenResolutionFormatIdx = this.resolutionFormatIdx;

            // The hardware-focus state the user had before the restart is applied again to the new
            // camera.
            if (hardware_focus_running)
            {
                // hardwareFocusStart returns at once unless isCameraWorking is true, so this call
                // must come after the flag is set.
                this.hardwareFocusStart();
            }
            else
            {
                this.hardwareFocusEnd();
            }
        }


        /// <summary>
        /// Releases the device if one was created and marks the camera as not working. While the
        /// camera is visible, camera_thread searches again on its next pass.
        /// </summary>
        private void camera_stop()
        {
            this.camera?.Release();
            this.isCameraWorking = false;
        }

        /// <summary>
        /// One search attempt from camera_thread. The device index is the previous one after a
        /// resolution change, otherwise the INI test index, otherwise the first device whose format
        /// table matches. It then shows the video view and calls camera_start.
        /// </summary>
        private void camera_search()
        {
            // The device list is read on every pass, so a camera plugged in later is found.
            string[] list = Native.UsbCamera.FindDevices();
            if(camera_search_count == 1 || camera_search_count % 100 == 0)
            {
                trace("[CAM] " + camera_search_count + ") Search Camera ...");                
                for (int i = 0; i < list.Length; i++)
                {
                    trace(i + ". " + list[i]);

                }
            }

            // A resolution change keeps the already chosen camera index and only restarts it with
            // the new format. The old camera is released first, so the restart can open the device.
            if (this.isResolutionChange && this.cameraIndex != -1)
            {
                this.isResolutionChange = false;
                this.camera_stop();
            }
            else
            {
                // A TEST_camera_idx from the INI file that is inside the device list overrides the
                // search for the reading camera.
                if (TEST_camera_idx < 0 || TEST_camera_idx >= list.Length)        // get BN camera
                {
                    cameraIndex = BN_camera_select(list.Length);

                    if (cameraIndex == -1)
                    {
                        // The count grows only on failure. It limits both this log and the device
                        // dump in BN_camera_select.
                        camera_search_count++;
                        ShowCameraErrorMessage();
                        return;
                    }
                    else
                    {
                        trace("[CAM] Start BN Camera : " + cameraIndex);
                    }
                }
                else    // TEST camera
                {
                    cameraIndex = TEST_camera_idx;
                    trace("[CAM] Start Test Camera : " + cameraIndex);
                }
            }

            // A newly started camera gets the longer 50-poll allowance before it is declared not
            // updating.
            this.video_loading_first = true;
            // Reset to 1 so the next outage logs its first search and dumps the device formats
            // again.
            this.camera_search_count = 1;

            trace("[CAM] Camera Index : " + cameraIndex);

            // Invoke waits until the video view is visible before the camera is started.
            this.Dispatcher.Invoke(() =>
                {
                    this.videoPlayer.Visibility = Visibility.Visible;
                    this.cameraErrMsg.Visibility = Visibility.Hidden;
                }
            );
            camera_start(cameraIndex);
        }

        /// <summary>
        /// Handles one poll on the camera thread. Outside crop mode it checks the frame counter,
        /// takes the new frame, keeps a raw copy, runs the focus step, rotates the frame and shows
        /// it. In crop mode it shows the saved frame with the selection shading.
        /// </summary>
        private void camera_event()
        {
            if (crop_mode == false)
            {
                camera_event_count++;

                // Sample time, lock failures and the frame counter are read before the frame
                // itself. The counter decides whether this poll goes on.
                double sample_time = this.camera.GetSampleTime();
                int lock_fail_count = this.camera.GetLockFailCount();
                uint camera_update_count = this.camera.GetUpdateCount();
                
                //Check Camera Update 
                if (camera_update_count == update_count_previous)
                {
                    update_count_previous_count++;
                    // A frame counter that stops changing is treated as a lost camera. The limit
                    // is 50 polls while the first frames are loading and 20 once video has flowed.
                    // At about 55 ms per poll, that is roughly 2.75 s and 1.1 s.
                    if ((this.video_loading_first && update_count_previous_count == 50)
                        || (!this.video_loading_first && update_count_previous_count == 20))
                    {
                        trace("[CAM] Camera is NOT updated - Disconnected / Loading : " + video_loading_first);
                        isCameraWorking = false;
                        ShowCameraErrorMessage();

                        camera_stop();
                    }
                    // No new frame arrived, so this poll does nothing more. The previous image
                    // stays on screen.
                    return;
                }
                else
                {
                    this.video_loading_first = false;
                    update_count_previous = camera_update_count;
                    update_count_previous_count = 0;
                }

                // This method owns the returned bitmap and disposes it on every path below.
                Bitmap bitmap = this.camera.GetBitmap();
                // Frames in 32bpp ARGB are dropped without being shown or used for focus.
                if(bitmap.PixelFormat == System.Drawing.Imaging.PixelFormat.Format32bppArgb)
                {
                    bitmap.Dispose();
                    return;
                }

                // The previous raw copy is disposed before it is replaced.
                if (crop_bitmap != null)
                {
                    crop_bitmap.Dispose();
                }
                // crop_bitmap keeps the latest raw frame, before rotation and without the focus
                // overlay, because it is cloned before focus_run draws. All crop coordinates are
                // therefore in unrotated frame pixels.
                crop_bitmap = (Bitmap)bitmap.Clone();
                // focus_run draws the focus corner marks onto this bitmap. The displayed frame
                // shows them, but crop_bitmap does not.
                focus_run(bitmap, sample_time, lock_fail_count, camera_update_count, camera_event_count);

                // before filter processing //
                filter_time_begin();

                BitmapImage bitmap_image;
                // A second copy is rotated or converted, so bitmap itself is disposed only after
                // the conversion has finished.
                using (Bitmap dup = (Bitmap)bitmap.Clone())
                {
                    if (filter_rotate_angle != 0)
                    {
                        // Apply returns a new bitmap, which the using block releases after
                        // conversion.
                        using (Bitmap afterRotation = filter_rotate.Apply(dup))
                        {
                            // after filter processing //
                            bitmap_image = BitmapToBitmapImage(afterRotation);
                        }
                        filter_time_end();
                        camera_filter_count++;

                        if (camera_filter_count >= 20)
                        {
                            camera_filter_count = 0;
                        }
                    }
                    else
                    {

                        // after filter processing //
                        bitmap_image = BitmapToBitmapImage(dup);
                        filter_time_end();
                        camera_filter_count++;

                        if (camera_filter_count >= 20)
                        {
                            camera_filter_count = 0;
                        }
                    }
                }

                bitmap.Dispose();

                // The image is frozen so it can be handed from the camera thread to the UI thread.
                bitmap_image.Freeze();
                // BeginInvoke queues the display update and returns, so the camera thread does not
                // wait for rendering.
                this.Dispatcher.BeginInvoke(new ParameterizedThreadStart(
                    delegate
                    {
                        this.videoPlayer.Source = bitmap_image;
                    }), new object[] { null });
                // fps

                double fps_tmp = fps_get_periodic();
                // fps_get_periodic returns 0 on every frame except the one that completes a pass
                // over the 11-slot ring.
                if (fps_tmp > 0)
                {
                    // N1 formats one decimal place, for example 18.3 fps.
                    string fps_str = String.Format("{0:N1} fps", fps_tmp);
                    this.Dispatcher.BeginInvoke(new ParameterizedThreadStart(
                        delegate
                        {
                            this.fps_value.Text = fps_str;
                        }), new object[] { null });
                }
                
            }
            else if(crop_mode == true)
            {
                // In crop mode the view is frozen on the last saved frame, redrawn each poll with
                // the selection shading. Live video is not shown.
                Bitmap bitmap;
                // The lock covers only the clone, and crop_run then works on the copy.
                lock(crop_bitmap_lock)
                {
                    bitmap = (Bitmap)crop_bitmap.Clone();
                }
                
                // The shading goes onto the copy, so crop_bitmap stays unshaded and the shading
                // does not build up from one poll to the next.
                crop_run(bitmap);

                // Rotation is applied after crop_run shades the frame, so the shading is drawn in
                // unrotated coordinates like the stored selection.
                if (filter_rotate_angle != 0)
                {
                    Bitmap unrotated = bitmap;
                    bitmap = filter_rotate.Apply(unrotated);
                    unrotated.Dispose();
                }

                BitmapImage bitmap_image;
                // The using disposes the final bitmap, rotated or not, after it has been
                // converted.
                using (bitmap)
                {
                    bitmap_image = BitmapToBitmapImage(bitmap);
                }

                bitmap_image.Freeze();
                this.Dispatcher.BeginInvoke(new Action(() =>
                {
                    this.videoPlayer.Source = bitmap_image;
                }));
            }
        }
        /// <summary>
        /// Writes prop in manual mode, but only while a camera is working. Otherwise the call does
        /// nothing and the ten-minute timer is not restarted.
        /// </summary>
        private void camera_set_value_manual(Native.UsbCamera.PropertyItems.Property prop, int value)
        {
            if (isCameraWorking)
            {
                try
                {
                    prop.SetValue(Native.DirectShow.CameraControlFlags.Manual, value);
                    // The value is read back and the result is discarded.
                    prop.GetValue();
                    focus_reset_thread_stopwatch.Restart();    // reset for 10 minute
                }
                catch (Exception e)
                {
                    // A software focus run stops, as its contrast samples would not match the focus.
                    trace("[FCS] focus write failed : " + e.Message);
                    this.focus_running = false;
                }
            }
        }

        /// <summary>
        /// Minimising always releases the camera. Restoring or maximising reopens it only if the
        /// camera view is the current menu view.
        /// </summary>
        protected override void OnStateChanged(EventArgs e)
        {
            base.OnStateChanged(e);

            if (this.WindowState == System.Windows.WindowState.Minimized)
            {
                this.isCameraVisible = false;
                return;
            }
            else if (this.currentMenuView == 0)
            {
                this.isCameraVisible = true;
            }
            else
            {
                this.isCameraVisible = false;
            }
        }
        #region FOCUS
        /// <summary>
        /// Runs from camera_start on the camera thread after a format change. It reads the camera's
        /// focus range, turns autofocus on, centres the focus box and queues a sweep through
        /// focus_set_single.
        /// </summary>
        private void focus_init()
        {
            Native.UsbCamera.PropertyItems.Property prop = this.camera.Properties[Native.DirectShow.CameraControlProperty.Focus];
            trace(prop.ToString());
            this.focus_min = prop.Min;
            this.focus_max = prop.Max;
            this.focus_step = prop.Step;
            // The sweep's lower bound from the serial becomes the current value.
            this.focus_current = this.FOCUS_MIN;
            // Autofocus is switched on before the box is placed. The queued sweep then switches to
            // manual writes.
            focus_set_auto();
            // The default focus box is centred in the frame. Example: 2592x1944 with a 194 box
            // gives 1199, 875.
            focus1_x = this.frame_width / 2 - this.focus1_width / 2;
            focus1_y = this.frame_height / 2 - this.focus1_height / 2;
            focus_set_single();
        }

        /// <summary>
        /// Called on every camera_thread pass. Each flag is cleared before its action runs, so a
        /// click during the action queues one more run instead of being lost.
        /// </summary>
        private void focus_thread_poll()
        {
            // 앞 뒤 수동 초점 조절
            if (this.focus_set_auto_on)
            {
                this.focus_set_auto_on = false;
                this.focus_set_auto();
            }

            if (this.focus_set_manual_front_on)
            {
                this.focus_set_manual_front_on = false;
                this.focus_set_manual_front(focus_set_manual_front_shift_key);
            }

            if (this.focus_set_manual_back_on)
            {
                this.focus_set_manual_back_on = false;
                this.focus_set_manual_back(focus_set_manual_back_shift_key);
            }

            if (this.focus_start_on)
            {
                this.focus_start_on = false;
                this.focus_action_start();
            }
        }

        /// <summary>
        /// Builds focus_area from a top-left point in frame pixels. Example on a 2592x1944 frame
        /// with a 194 box: a start of (2500, -20) becomes (2500, 0) with width 92 and height 194.
        /// </summary>
        private void focus_area_set(int start_x ,int start_y)
        {
            trace("[FCS] Set Focus Area : " + start_x + "x" + start_y);
            this.focusAreaX = start_x;
            this.focusAreaY = start_y;

            if (this.focusAreaX < 0)
                this.focusAreaX = 0;
            if (this.focusAreaY < 0)
                this.focusAreaY = 0;


            int width = this.focus1_width;
            int height = this.focus1_height;
            // The box is clipped at the right and bottom edges. Negative starts were already moved
            // to 0 above, so the rectangle always starts inside the frame.
            if (this.focusAreaX + this.focus1_width > this.frame_width)
                width = this.frame_width - this.focusAreaX;
            if (this.focusAreaY + this.focus1_height > this.frame_height)
                height = this.frame_height - this.focusAreaY;

            this.focus_area = new System.Drawing.Rectangle(this.focusAreaX, this.focusAreaY, width, height);
        }
        
        /// <summary>
        /// Switches the camera focus to auto with the property's default value and logs the value
        /// the camera reports afterwards.
        /// </summary>
        private void focus_set_auto()
        {
            camera_focus_prop = this.camera.Properties[Native.DirectShow.CameraControlProperty.Focus];
            this.camera_focus_prop.SetValue(Native.DirectShow.CameraControlFlags.Auto, this.camera_focus_prop.Default);
            int value = this.camera_focus_prop.GetValue();
            trace("auto focus running from " + value);
        }

        /// <summary>
        /// Moves the focus value down, toward focus_min. Example with step 1 and a current value of
        /// 100: a plain press sets 95, a Shift press sets 99.
        /// </summary>
        private void focus_set_manual_front(bool shift_key)
        {
            camera_focus_prop = this.camera.Properties[Native.DirectShow.CameraControlProperty.Focus];
            int currentFocus = camera_focus_prop.GetValue();

            // Manual stepping stops at focus_min and focus_max. A plain press moves 5 steps and
            // Shift moves 1 step, so Shift is the fine adjustment.
            if (currentFocus <= this.focus_min)
            {
                return;
            }
            if (shift_key)
            {
                currentFocus -= this.focus_step;
            }
            else
            {
                currentFocus -= (this.focus_step * 5);
            }

            trace("focus to " + currentFocus);
            camera_focus_prop.SetValue(Native.DirectShow.CameraControlFlags.Manual, currentFocus);
        }

        /// <summary>
        /// Mirror of focus_set_manual_front that raises the value and stops at focus_max. Example
        /// with step 1 and a current value of 100: a plain press sets 105, a Shift press sets 101.
        /// </summary>
        private void focus_set_manual_back(bool shift_key)
        {
            camera_focus_prop = this.camera.Properties[Native.DirectShow.CameraControlProperty.Focus];
            int currentFocus = camera_focus_prop.GetValue();

            if (currentFocus >= this.focus_max)
            {
                return;
            }
            if (shift_key)
            {
                currentFocus += this.focus_step;
            }
            else
            {
                currentFocus += (this.focus_step * 5);
            }

            trace("focus to " + currentFocus);
            camera_focus_prop.SetValue(Native.DirectShow.CameraControlFlags.Manual, currentFocus);
        }

        /// <summary>
        /// Applies focus1_x and focus1_y as the focus area and turns on focus_run. It also queues a
        /// sweep, which the camera thread starts on its next pass.
        /// </summary>
        private void focus_set_single()
        {
            focus_area_set(this.focus1_x, this.focus1_y);
            this.focus_mode_manual = true;

            UI_focus_action_start();
        }

        /// <summary>
        /// This goes through camera_set_value_manual, which ignores writes while no camera is
        /// working and restarts the ten-minute focus refresh.
        /// </summary>
        private void SetFocus(int value)
        {            
            camera_set_value_manual(this.camera_focus_prop, value);
        }

        /// <summary>
        /// Reads the focus value straight from the camera property. camera_focus_prop must have
        /// been read from a started camera first.
        /// </summary>
        private int GetFocus()
        {
            return this.camera_focus_prop.GetValue();
        }

        private int GetContrastInFocusArea(Bitmap bitmap)
        {
            // The focus_area rectangle must lie inside the frame, or Bitmap.Clone throws.
            // focus_area_set clips the width and height to the frame edges for that reason.
            using (Bitmap cropped = bitmap.Clone(this.focus_area, bitmap.PixelFormat))
            {
                return contrast_value_calc(cropped);
            }
        }

        /// <summary>
        /// Called once per new frame from camera_event. While a sweep runs it draws the focus box
        /// corners on the frame, then moves the sweep state machine one step. sample_time feeds the
        /// latency measurement in state 1.
        /// </summary>
        private void focus_run(Bitmap bitmap, double sample_time, int lock_fail_count, uint update_count, ushort camera_event_count)
        {
    	    if (!this.focus_mode_manual)
    	    {
    		    return;
            }

            if (this.focus_running == true)
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    Pen pen;
                    pen = new Pen(Color.White, focus_pen_size);
                    // left up corner
                    g.DrawLine(pen, focus1_x, focus1_y, focus1_x, focus1_y + focus_ui_line_size);
                    g.DrawLine(pen, focus1_x, focus1_y, focus1_x + focus_ui_line_size, focus1_y);
                    // right up corner
                    g.DrawLine(pen, focus1_x + focus1_width, focus1_y, focus1_x + focus1_width, focus1_y + focus_ui_line_size);
                    g.DrawLine(pen, focus1_x + focus1_width, focus1_y, focus1_x + focus1_width - focus_ui_line_size, focus1_y);
                    // left down corner
                    g.DrawLine(pen, focus1_x, focus1_y + focus1_height, focus1_x, focus1_y + focus1_height - focus_ui_line_size);
                    g.DrawLine(pen, focus1_x, focus1_y + focus1_height, focus1_x + focus_ui_line_size, focus1_y + focus1_height);
                    // right down corner
                    g.DrawLine(pen, focus1_x + focus1_width, focus1_y + focus1_height, focus1_x + focus1_width, focus1_y + focus1_height - focus_ui_line_size);
                    g.DrawLine(pen, focus1_x + focus1_width, focus1_y + focus1_height, focus1_x + focus1_width - focus_ui_line_size, focus1_y + focus1_height);
                    // The pen is disposed once all eight corner lines are drawn.
                    pen.Dispose();

                }
            }

            if (this.focus_running == true)
            {
                // This is the software focus state machine, one step per frame. 0 jumps to the
                // nearer end of the range. 1 measures the lens latency. 2 steps the focus and
                // queues a delayed contrast sample. 3 means a step fell outside the range and the
                // run stops advancing. 4 applies the best focus found.
                switch(this.focusState)
                {
                    // State 0 runs once per sweep and moves straight on to state 1.
                    case 0:
                        FocusFar(bitmap, sample_time);
                        break;
                    case 1:
                        PollCameraChange(bitmap, sample_time);
                        break;
                    // State 2 steps once per new frame, not once per latency period, so several
                    // delayed samples can be waiting at the same time.
                    case 2:
                        MoveFocusSlowly();
                        break;
                    case 3:
                        break;
                    case 4:
                        // The run is finished. The best position is kept in focus_last_best_at so
                        // Window_Closing can save it to the INI file.
                        this.focus_running = false;
                        this.focus_mode_manual = false;
                        this.focus_last_best_at = this.focus_best_at;
                        SetFocus(this.focus_best_at);
                        break;
                }
            }
        }

        /// <summary>
        /// State 0 of the sweep. It records the current contrast as the baseline, chooses the
        /// direction, commands the far end and moves on to latency measurement.
        /// </summary>
        private void FocusFar(Bitmap bitmap, double sample_time)
        {
            this.focus_count++;
            // The baseline comes from a frame taken before the lens is told to move, so the first
            // change PollCameraChange sees is caused by this command.
            this.currentContrast = this.GetContrastInFocusArea(bitmap);
            this.focus_current = this.GetFocus();
            int dist_from_min = Math.Abs(focus_current - this.FOCUS_MIN);
            int dist_from_max = Math.Abs(focus_current - this.FOCUS_MAX);
            // The sweep starts from whichever end is farther from the current focus. focus_updown
            // true means a start at FOCUS_MIN and a sweep upward. Example: with 70..400 and a
            // current value of 300, dist_from_min is 230 and dist_from_max is 100, so the sweep
            // starts at 70.
            this.focus_updown = dist_from_min >= dist_from_max;
            this.focus_current = this.focus_updown ? this.FOCUS_MIN : this.FOCUS_MAX;
            this.SetFocus(focus_current);

            this.initFocusSampleTime = sample_time;
            // SetTerminalFocus sets focus_current to the same start value again and computes the
            // last step that will be sampled.
            this.SetTerminalFocus();

            this.focusState = 1;
        }

        /// <summary>
        /// State 1. sample_time minus initFocusSampleTime gives the time the lens took to show a
        /// change after the far-end command.
        /// </summary>
        private void PollCameraChange(Bitmap bitmap, double sample_time)
        {
            int contrast = this.GetContrastInFocusArea(bitmap);
            double elapsed = sample_time - this.initFocusSampleTime;
            // This waits for the first frame whose focus-area contrast differs from the previous
            // frame by more than 10 percent. That shows the lens has started moving toward the far
            // end. Example: contrast 1000 then 1150 gives |1.15 - 1| = 0.15, which ends the wait.
            if (Math.Abs((contrast / (double)this.currentContrast) - 1) > 0.1)
            {
                // cameraLatency is the delay, in sample-time seconds, between a focus command and
                // a visible change. MoveFocusSlowly waits this long before measuring each step.
                this.cameraLatency = elapsed;
                this.focusState = 2;
            }
            else if (elapsed > 8.9)
            {
                // After 8.9 with no clear change, the elapsed time is used as the latency anyway,
                // so the sweep goes on without a detected change.
                this.cameraLatency = elapsed;
                this.focusState = 2;
            }
            else
            {
                // The baseline follows each frame, so the 10 percent test compares consecutive
                // frames and a slow drift does not end the wait.
                this.currentContrast = contrast;
            }
        }

        /// <summary>
        /// Computes terminalFocus for the current direction. FOCUS_STEP divides the range here, so
        /// it must not be 0.
        /// </summary>
        private void SetTerminalFocus()
        {
            if (this.focus_updown)
            {
                this.focus_current = this.FOCUS_MIN;
                int range = this.FOCUS_MAX - this.focus_current;
                // terminalFocus is the last value reached by whole FOCUS_STEP steps from the
                // start, so the equality test in CompareCurrentContrastAndBestOne can match
                // exactly. Example: MIN 70, MAX 403, STEP 5 gives range 333, 333 / 5 = 66, and
                // terminal 70 + 330 = 400.
                this.terminalFocus = this.focus_current + ((range / this.FOCUS_STEP) * this.FOCUS_STEP);
            }
            else
            {
                this.focus_current = this.FOCUS_MAX;
                int range = this.focus_current - this.FOCUS_MIN;
                // This mirrors the upward case. Example: MAX 400, MIN 68, STEP 5 gives range 332,
                // 66 whole steps, and terminal 400 - 330 = 70.
                this.terminalFocus = this.focus_current - ((range / this.FOCUS_STEP) * this.FOCUS_STEP);
            }
        }

        /// <summary>
        /// Runs on a sampling thread started by MoveFocusSlowly, once for each step whose sweep is
        /// still current. A new best needs a strictly higher score, so on ties the earlier step
        /// wins. Reaching the terminal step ends the sweep.
        /// </summary>
        private void CompareCurrentContrastAndBestOne(int focusCorrespondingToContrast)
        {
            int contrast;
            // A fresh frame is taken here instead of the frame that triggered the step. By this
            // point the thread has waited cameraLatency, so the lens should have settled at the
            // step's position.
            using (Bitmap bitmap = this.camera.GetBitmap())
            {
                contrast = this.GetContrastInFocusArea(bitmap);
            }

            if (contrast > this.focus_best)
            {
                this.focus_best = contrast;
                // This stores the step the sample belongs to, not focus_current, which may have
                // moved several steps on by now.
                this.focus_best_at = focusCorrespondingToContrast;
            }

            // The run reaches state 4 only when a sampled step equals terminalFocus exactly. That
            // is why SetTerminalFocus rounds the range down to a multiple of FOCUS_STEP.
            if (this.terminalFocus == focusCorrespondingToContrast)
            {
                this.focusState = 4;
            }
        }

        /// <summary>
        /// State 2, one focus step per call. Example for 70..400 upward with step 5: the values 75,
        /// 80 and so on are set. Each is sampled cameraLatency seconds later, and the sample at 400
        /// ends the sweep.
        /// </summary>
        private void MoveFocusSlowly()
        {
            if (this.focus_updown)
            {
                this.focus_current += this.FOCUS_STEP;
            }
            else
            {
                this.focus_current -= this.FOCUS_STEP;
            }
            // Stepping past either bound moves the machine to state 3. That state does nothing, so
            // the run stays there until focus_action_start resets focusState.
            if (this.focus_current < this.FOCUS_MIN || this.focus_current > this.FOCUS_MAX)
            {
                this.focusState = 3;
                return;
            }
            this.SetFocus(this.focus_current);
            // The step value and the run counter are copied before the thread starts. The delayed
            // sample is then credited to the focus that was set, even if focus_current moves on in
            // later frames.
            int staticFocusCurrent = this.focus_current;
            int staticFocusCount = this.focus_count;
            
            // The wait runs on a background thread so the camera loop keeps polling while the lens
            // settles. IsBackground lets process exit proceed without joining it.
            Thread thread = new Thread(() =>
            {
                // A cameraLatency of 0 or below skips the wait and only logs a warning, so the
                // sample is taken at once.
                if(this.cameraLatency > 0)
                    Thread.Sleep((int)(this.cameraLatency * 1000));
                else
                    trace("warning: Current camera latency is " + this.cameraLatency + "!");

                // The contrast is compared only if focus_count has not changed since this step was
                // issued.
                if(staticFocusCount == this.focus_count)
                    this.CompareCurrentContrastAndBestOne(staticFocusCurrent);
            });
            thread.IsBackground = true;
            thread.Start();
        }

        /// <summary>
        /// Starts a sweep, or restarts one that is running. The camera thread calls it through
        /// focus_thread_poll and camera_start. A running sweep is cancelled by resetting its state,
        /// and its progress is logged.
        /// </summary>
        private void focus_action_start()
        {
            if (this.focus_running)
            {
                // Example: with FOCUS_MIN 70, FOCUS_MAX 400 and a current value of 235, the log
                // shows 165/330.
                trace("[FCS] Cancel Focus Action (" + (focus_current - FOCUS_MIN) + "/" + (FOCUS_MAX - FOCUS_MIN) + ")");
            }

            this.focus_running = true;

            // init value and set focus to Far
            this.focus_current = FOCUS_MIN;
            // A best of 0 means any positive score from the first sample replaces it.
            this.focus_best = 0;
            this.focus_best_at = focus_current;

            this.focus_count = 0;
            // FOCUS_MIN is written to the camera before the state machine starts. FocusFar then
            // picks the far end on the next frame.
            camera_set_value_manual(camera_focus_prop, focus_current);

            // Hardware autofocus is switched off first, so the camera's own focus does not fight
            // the manual sweep.
            hardwareFocusEnd();

            focus_wait_stopwatch.Restart();

            // The next new frame runs state 0.
            this.focusState = 0;

            focus_running = true;
        }

        /// <summary>
        /// Software sweep takes precedence over hardware focus when both flags are set.
        /// </summary>
        private Focus_mode focus_mode_get()
        {
            if (focus_running)
            {
                return Focus_mode.software_running;
            }
            else if (hardware_focus_running)
            {
                return Focus_mode.hardware_running;
            }
            else
            {
                return Focus_mode.idle;
            }
        }

        /// <summary>
        /// Button handler that shares the logic of the overload below.
        /// </summary>
        private void hardwareFocusStart(object sender, RoutedEventArgs e)
        {
            hardwareFocusStart();
        }

        /// <summary>
        /// Turns on the camera's autofocus unless no camera works or a software sweep runs. The
        /// property write is queued for focus_thread_poll, while the flag and the button state
        /// change at once.
        /// </summary>
        private void hardwareFocusStart()
        {
            // if camera not working, return
            if (!isCameraWorking)
            {
                return;
            }

            // if manual focus mode is on, cancel
            if (this.focus_running)
            {
                return;
            }

            this.hardware_focus_running = true;

            // set camera property to AUTO
            UI_focus_set_auto();
            hardware_focus_stopwatch.Restart();
            // use flag to change button UI.....
            UI_hardwareFocusStart();

        }

        private void hardwareFocusEnd(object sender, MouseButtonEventArgs e)
        {
            hardwareFocusEnd();
        }

        private void hardwareFocusEnd()
        {
            // The property write and the UI update run on a worker thread, so the caller does not
            // block on the camera or the dispatcher. Writing the current value in manual mode
            // freezes the lens where autofocus left it.
            Thread workerth = new Thread(() =>
            {
                trace("[FCS] turning Hardware Focus off");
                try
                {
                    // Any failure is ignored, for example when no focus property has been read
                    // yet, so the button and the flag are still reset.
                    camera_set_value_manual(camera_focus_prop, camera_focus_prop.GetValue());
                }
                catch
                {
                    
                }

                // Invoke makes the worker wait for the UI update. Only after that is the flag
                // cleared.
                UI_hardwareFocusStop();

                this.hardware_focus_running = false;
            });
            workerth.Start();
        }
        
        /// <summary>
        /// Swaps the focus button for the running indicator, and UI_hardwareFocusStop swaps them
        /// back. Both use Invoke, so they can be called from any thread.
        /// </summary>
        private void UI_hardwareFocusStart()
        {
            this.Dispatcher.Invoke(() =>
            {
                this.focusButton.Visibility = Visibility.Hidden;
                this.focusRunning.Visibility = Visibility.Visible;
            });
        }
        private void UI_hardwareFocusStop()
        {
            this.Dispatcher.Invoke(() =>
            {
                this.focusButton.Visibility = Visibility.Visible;
                this.focusRunning.Visibility = Visibility.Hidden;
            });
        }
        #endregion

        #region CROP
        private void cropStart(object sender, RoutedEventArgs e)
        {
            // Crop mode starts only once a frame has been captured and the video is visible. All
            // coordinates reset to 0, so nothing is selected.
            if(crop_bitmap != null && videoPlayer.IsVisible)
            {
                this.crop_start_x = 0;
                this.crop_start_y = 0;
                this.crop_end_x = 0;
                this.crop_end_y = 0;
                this.crop_mode = true;
                this.crop_selected = false;

                // The video buttons are hidden and the crop action buttons shown for the length of
                // crop mode.
                this.VideoButtons.Visibility = Visibility.Hidden;
                this.cropButtons.Visibility = Visibility.Visible;
                this.cropRectangle.Visibility = Visibility.Hidden;

                // Arrow cursors on the four action buttons show that no selection exists yet. They
                // turn to hands once a selection is made.
                this.cropStudyButton.Cursor = System.Windows.Input.Cursors.Arrow;
                this.lensButton.Cursor = System.Windows.Input.Cursors.Arrow;
                this.saveButton.Cursor = System.Windows.Input.Cursors.Arrow;
                this.clipboardButton.Cursor = System.Windows.Input.Cursors.Arrow;
            }
        }
        private void cropEnd(object sender, RoutedEventArgs e)
        {
            crop_end();
        }
        /// <summary>
        /// Leaves crop mode from the button, from a format change or from crop_study. camera_event
        /// shows live video again from its next poll.
        /// </summary>
        private void crop_end()
        {
            this.crop_mode = false;

            this.VideoButtons.Visibility = Visibility.Visible;
            this.cropButtons.Visibility = Visibility.Hidden;
            this.cropRectangle.Visibility = Visibility.Hidden;

            // other things
            this.MenuGrid.IsEnabled = true;
            // The handle is cleared and the arrow cursor restored, so no resize cursor is left
            // after crop mode.
            this.resize_mode = Resize.None;
            SetMouseCursor();
        }

        /// <summary>
        /// Runs on the camera thread in crop mode and shades the frame copy according to the
        /// selection state.
        /// </summary>
        private void crop_run(Bitmap bitmap)
        {
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                if(crop_selected)
                {
                    // Sorting here updates the shared fields, so the corners are ordered again
                    // after a handle has crossed the opposite edge.
                    crop_xy_sort();
                    crop_draw_Rectangle(bitmap);
                }
                //select_move
                else if (this.crop_select_move == true && crop_start_x != crop_end_x && crop_start_y != crop_end_y)
                {
                    // During a new drag the rectangle is drawn once it has both width and height.
                    // The fields are not sorted, so the anchor stays at the press point.
                    crop_draw_Rectangle(bitmap);
                }
                //init
                else
                { 
                    // With no selection yet, the whole frame gets the lighter alpha 80 shade to
                    // show that crop mode is active.
                    SolidBrush semiTransBrush = new SolidBrush(Color.FromArgb(80, 0, 0, 0));
                    Rectangle semiTransRect = new Rectangle(0, 0, this.frame_width, this.frame_height);
                    g.FillRectangle(semiTransBrush, semiTransRect);

                    // With no selection the on-screen rectangle is hidden, and only the light
                    // shade marks crop mode.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        this.cropRectangle.Visibility = Visibility.Hidden;
                    }));

                }


            }

        }
        /// <summary>
        /// Darkens everything outside the selection on the frame copy and places the on-screen
        /// rectangle to match, taking the display rotation into account.
        /// </summary>
        private void crop_draw_Rectangle(Bitmap bitmap)
        {
            // Ordered copies are kept in locals, so a drag in progress keeps start as its anchor.
            int draw_start_x, draw_end_x, draw_start_y, draw_end_y;

            //start ~ end XY
            if (this.crop_start_x < this.crop_end_x)
            {
                draw_start_x = this.crop_start_x;
                draw_end_x = this.crop_end_x;
            }
            else
            {
                draw_start_x = this.crop_end_x;
                draw_end_x = this.crop_start_x;
            }

            if (this.crop_start_y < this.crop_end_y)
            {
                draw_start_y = this.crop_start_y;
                draw_end_y = this.crop_end_y;
            }
            else
            {
                draw_start_y = this.crop_end_y;
                draw_end_y = this.crop_start_y;
            }
            // Alpha 180 darkens everything outside the selection. Four strips are filled so the
            // selection itself is left undimmed.
            SolidBrush semiTransBrush = new SolidBrush(Color.FromArgb(180, 0, 0, 0));

            using (Graphics g = Graphics.FromImage(bitmap))
            {
                //upper
                Rectangle semiTransRect = new Rectangle(0, 0, this.frame_width, draw_start_y);
                // Example on a 2592x1944 frame with a selection from (100, 200) to (500, 600):
                // upper 0,0,2592,200. Left 0,200,100,400. Right 500,200,2092,400. Lower
                // 0,600,2592,1344.
                g.FillRectangle(semiTransBrush, semiTransRect);
                //left
                semiTransRect = new Rectangle(0, draw_start_y, draw_start_x, draw_end_y - draw_start_y);
                g.FillRectangle(semiTransBrush, semiTransRect);
                //right
                semiTransRect = new Rectangle(draw_end_x, draw_start_y, this.frame_width - draw_end_x, draw_end_y - draw_start_y);
                g.FillRectangle(semiTransBrush, semiTransRect);
                //lower
                semiTransRect = new Rectangle(0, draw_end_y, this.frame_width, this.frame_height - draw_end_y);
                g.FillRectangle(semiTransBrush, semiTransRect);
            }

            // The rectangle's size and place are set on the UI thread. The shading is already
            // drawn in the frame.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                this.cropRectangle.Visibility = Visibility.Visible;

                #region rotate_UI
                // Angles other than the four cases leave the canvas and the rectangle as they
                // were.
                switch (this.rotateNum)
                {
                    case 0:
                        // The canvas is sized in frame pixels, so the selection coordinates can be
                        // used directly as canvas positions.
                        cropCanvas.Width = frame_width;
                        cropCanvas.Height = frame_height;
                        cropRectangle.Width = draw_end_x - draw_start_x;
                        cropRectangle.Height = draw_end_y - draw_start_y;
                        System.Windows.Controls.Canvas.SetLeft(cropRectangle, draw_start_x);
                        System.Windows.Controls.Canvas.SetTop(cropRectangle, draw_start_y);
                        // The stroke is set so it draws about one screen pixel wide. Frame pixels
                        // per screen pixel are divided by the zoom. Example: 2592 frame pixels in
                        // 1296 screen pixels at zoom 2 gives 2592 / 1296 / 2 = 1.
                        cropRectangle.StrokeThickness = frame_width / this.videoPlayer.ActualWidth / this.scaleTransform.ScaleX;
                        break;
                    // At 90 and 270 the canvas takes the frame's height as its width. The
                    // selection's x range becomes its height, and its position is mirrored to
                    // follow the image rotation.
                    case 90:
                        cropCanvas.Width = frame_height;
                        cropCanvas.Height = frame_width;
                        cropRectangle.Height = draw_end_x - draw_start_x;
                        cropRectangle.Width = draw_end_y - draw_start_y;
                        System.Windows.Controls.Canvas.SetLeft(cropRectangle, draw_start_y);
                        // Example at 90 on a 2592-wide frame with x 100..500 and y 200..600: left
                        // 200, top 2592 - 500 = 2092, width 400, height 400.
                        System.Windows.Controls.Canvas.SetTop(cropRectangle, (frame_width - draw_end_x));
                        cropRectangle.StrokeThickness = frame_height / this.videoPlayer.ActualWidth / this.scaleTransform.ScaleX;
                        break;
                    case 180:
                        cropCanvas.Width = frame_width;
                        cropCanvas.Height = frame_height;
                        cropRectangle.Width = draw_end_x - draw_start_x;
                        cropRectangle.Height = draw_end_y - draw_start_y;
                        // At 180 both axes are mirrored. Example with the same selection on
                        // 2592x1944: left 2092, top 1344.
                        System.Windows.Controls.Canvas.SetLeft(cropRectangle, (frame_width - draw_end_x));
                        System.Windows.Controls.Canvas.SetTop(cropRectangle, (frame_height - draw_end_y));
                        cropRectangle.StrokeThickness = frame_width / this.videoPlayer.ActualWidth / this.scaleTransform.ScaleX;
                        break;
                    case 270:
                        cropCanvas.Width = frame_height;
                        cropCanvas.Height = frame_width;
                        cropRectangle.Height = draw_end_x - draw_start_x;
                        cropRectangle.Width = draw_end_y - draw_start_y;
                        // At 270 the y range is mirrored instead of x. Example: left 1944 - 600 =
                        // 1344, top 100.
                        System.Windows.Controls.Canvas.SetLeft(cropRectangle, (frame_height - draw_end_y));
                        System.Windows.Controls.Canvas.SetTop(cropRectangle, draw_start_x);
                        cropRectangle.StrokeThickness = frame_height / this.videoPlayer.ActualWidth / this.scaleTransform.ScaleX;
                        break;
                }
                #endregion
            }));
        }

        /// <summary>
        /// Swaps start and end on each axis, so start is never greater than end afterwards.
        /// Example: x from 500 to 100 becomes 100 to 500.
        /// </summary>
        private void crop_xy_sort()
        {
            //start ~ end XY
            if (this.crop_start_x > this.crop_end_x)
            {
                int tmp = this.crop_start_x;
                this.crop_start_x = this.crop_end_x;
                this.crop_end_x = tmp;
            }
            if (this.crop_start_y > this.crop_end_y)
            {
                int tmp = this.crop_start_y;
                this.crop_start_y = this.crop_end_y;
                this.crop_end_y = tmp;
            }
        }

        private void crop_study(object sender, RoutedEventArgs e)
        {
            // Study also needs a battery value above 0. The cropped, rotated image is passed to
            // the memory mask view, which takes it over.
            if(crop_selected == true && battery.batteryValue > 0)
            {
                crop_xy_sort();

                Bitmap cropped;

                // crop_xy_sort runs first so the width and height are positive. Bitmap.Clone needs
                // a rectangle inside crop_bitmap.
                System.Drawing.Rectangle cropArea = new System.Drawing.Rectangle(this.crop_start_x, this.crop_start_y, this.crop_end_x - this.crop_start_x, this.crop_end_y - this.crop_start_y);
                lock(crop_bitmap_lock)
                {
                    // The clone is taken under the lock so it does not race with readers of
                    // crop_bitmap.
                    cropped = this.crop_bitmap.Clone(cropArea, this.crop_bitmap.PixelFormat);
                }

                Bitmap procBitmap;
                if (filter_rotate_angle != 0)
                {
                    procBitmap = filter_rotate.Apply(cropped);
                    // The unrotated crop is disposed once the rotated copy exists.
                    cropped.Dispose();
                }
                else
                {
                    procBitmap = cropped;
                }

                // Crop mode is closed before the memory mask view is shown.
                this.crop_end();

                this.MenuMemoryMaskView();
                this.memoryMaskControl.called_from_crop_mode(procBitmap);
            }
        }

        /// <summary>
        /// Serialises an image to a byte array with ImageConverter. crop_lens sends these bytes to
        /// the lens lookup.
        /// </summary>
        public static byte[] ImageToByte(System.Drawing.Image img)
        {
            System.Drawing.ImageConverter converter = new System.Drawing.ImageConverter();
            return (byte[])converter.ConvertTo(img, typeof(byte[]));
        }

        /// <summary>
        /// async void button handler. The selection is cut and rotated as in crop_save, turned into
        /// bytes and sent to a lens lookup. Errors are caught here and shown in a message box,
        /// since an async void handler has no caller to receive them.
        /// </summary>
        private async void crop_lens(object sender, RoutedEventArgs e)
        {
            if (crop_selected == true)
            {
                try
                {
                    crop_xy_sort();
                    Rectangle cropArea = new Rectangle(this.crop_start_x, this.crop_start_y, this.crop_end_x - this.crop_start_x, this.crop_end_y - this.crop_start_y);

                    byte[] bytes;
                    // The crop is taken from the stored raw frame and rotated to match what is
                    // shown on screen.
                    Bitmap cropped;
                    lock(crop_bitmap_lock)
                    {
                        cropped = this.crop_bitmap.Clone(cropArea, this.crop_bitmap.PixelFormat);
                    }
                    // The using disposes the unrotated crop once the bytes have been made.
                    using (Bitmap crop = cropped)
                    {
                        if (filter_rotate_angle != 0)
                        {
                            using (Bitmap rotated = filter_rotate.Apply(crop))
                            {
                                bytes = ImageToByte(rotated);
                            }
                        }
                        else
                        {
                            bytes = ImageToByte(crop);
                        }
                    }
                    trace("Crop was converted to bytes for lens.");

                    // The lens button stays disabled while the lookup runs and is re-enabled on
                    // success or failure, so repeated clicks cannot start parallel launches.
                    lensButton.IsEnabled = false;

                    // Task.Run wraps the finished byte array as the task the lookup call takes.
                    var imageByteSource = Task.Run(() => bytes);
                    // The await resumes on the UI thread's context, so the lines after it run on
                    // the UI thread as well.
                    await Windows_Google_Lens.Lens.Worker.LaunchLens(Windows_Google_Lens.Lens.Providers.GoogleLens, imageByteSource);

                    this.Dispatcher.Invoke(() =>
                    {
                        lensButton.IsEnabled = true;
                    });
                }
                catch (Exception ex)
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        System.Windows.MessageBox.Show(ex.ToString(), "crop_lens");
                        lensButton.IsEnabled = true;
                    });
                    trace("Lens start fail: " + ex.Message);
                }

            }
        }

        private void crop_save(object sender, RoutedEventArgs e)
        {
            if (crop_selected == true)
            {
                Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
                // The default name uses the date and time to the second, so successive saves get
                // distinct names.
                saveFileDialog.FileName = "capture_" + System.DateTime.Now.ToString("yyMMdd_HHmmss");
                saveFileDialog.OverwritePrompt = true;
                // The save dialog offers only PNG files.
                saveFileDialog.Filter = "Png Image(.png) | *.png";
                // ShowDialog returns true only when the user confirms a file name.
                if (saveFileDialog.ShowDialog() == true)
                {
                    // Sorting runs after the dialog, so the selection is used as it stands when
                    // the dialog closes.
                    crop_xy_sort();

                    Bitmap cropped;
                    System.Drawing.Rectangle cropArea = new System.Drawing.Rectangle(this.crop_start_x, this.crop_start_y, this.crop_end_x - this.crop_start_x, this.crop_end_y - this.crop_start_y);
                    lock(crop_bitmap_lock)
                    {
                        cropped = this.crop_bitmap.Clone(cropArea, this.crop_bitmap.PixelFormat);
                    }

                    if (filter_rotate_angle != 0)
                    {
                        Bitmap unrotated = cropped;
                        cropped = filter_rotate.Apply(unrotated);
                        unrotated.Dispose();
                    }

                    // The crop is written as PNG to the chosen path.
                    cropped.Save(saveFileDialog.FileName, ImageFormat.Png);
                    cropped.Dispose();
                }
            }
        }

        /// <summary>
        /// Copies the selection, rotated like the display, to the clipboard and shows a short
        /// confirmation.
        /// </summary>
        private void crop_clipboard(object sender, RoutedEventArgs e)
        {
            if (crop_selected == true)
            {
                crop_xy_sort();

                Bitmap cropped;
                System.Drawing.Rectangle cropArea = new System.Drawing.Rectangle(this.crop_start_x, this.crop_start_y, this.crop_end_x - this.crop_start_x, this.crop_end_y - this.crop_start_y);
                lock(crop_bitmap_lock)
                {
                    cropped = this.crop_bitmap.Clone(cropArea, this.crop_bitmap.PixelFormat);
                }

                if (filter_rotate_angle != 0)
                {
                    Bitmap unrotated = cropped;
                    cropped = filter_rotate.Apply(unrotated);
                    unrotated.Dispose();
                }

                MemoryStream ms = new MemoryStream();
                // The crop is encoded as BMP in memory and read back as a WPF image, since
                // Clipboard.SetImage takes a BitmapSource.
                cropped.Save(ms, ImageFormat.Bmp);
                ms.Position = 0;
                BitmapImage bitmap_image = new BitmapImage();
                bitmap_image.BeginInit();
                bitmap_image.StreamSource = ms;
                // OnLoad makes BitmapImage read the stream fully during EndInit.
                bitmap_image.CacheOption = BitmapCacheOption.OnLoad;
                bitmap_image.EndInit();

                // save clipboard
                System.Windows.Clipboard.SetImage(bitmap_image);

                cropped.Dispose();
                // The confirmation uses the same three-second overlay as the zoom and brightness
                // labels.
                CustomTextOn("클립보드에 복사됨");
            }
        }

        /// <summary>
        /// Takes a point in frame pixels. Example for a selection 100..500 by 200..600: (110, 590)
        /// is 10 from the left and bottom edges and gives Bottom_Left. (300, 400) gives Body, and
        /// (50, 400) gives None.
        /// </summary>
        private Resize GetResizeMode(int x, int y)
        {
            // Any point outside the selection returns None. A mouse-down there starts a new
            // selection.
            if (x < this.crop_start_x)
            {
                return Resize.None;
            }
            if (x > this.crop_end_x)
            {
                return Resize.None;
            }
            if (y < this.crop_start_y)
            {
                return Resize.None;
            }
            if (y > this.crop_end_y)
            {
                return Resize.None;
            }

            // Points within 20 frame pixels of an edge grab that edge, and within 20 of two edges
            // they grab the corner. The margin is in frame pixels, so it looks smaller on screen
            // at low zoom or high resolution.
            if (x - this.crop_start_x < 20)
            {
                // In a box narrower or shorter than 40 pixels the left and top tests come first,
                // so those edges win.
                if (y - this.crop_start_y < 20)
                {
                    return Resize.Top_Left;
                }
                if (this.crop_end_y - y < 20)
                {
                    return Resize.Bottom_Left;
                }
                return Resize.Left;
            }
            else if (this.crop_end_x - x < 20)
            {
                if (y - this.crop_start_y < 20)
                {
                    return Resize.Top_Right;
                }
                if (this.crop_end_y - y < 20)
                {
                    return Resize.Bottom_Right;
                }
                return Resize.Right;
            }
            else
            {
                if (y - this.crop_start_y < 20)
                {
                    return Resize.Top;
                }
                if (this.crop_end_y - y < 20)
                {
                    return Resize.Bottom;
                }
                return Resize.Body;
            }
        }

        /// <summary>
        /// Sets the window cursor from resize_mode. At 90 and 270 it swaps the cursor to match the
        /// rotated display.
        /// </summary>
        private void SetMouseCursor()
        {
            
            Cursor cursor = System.Windows.Input.Cursors.Arrow;
            switch (this.resize_mode)
            {
                case Resize.None:
                    cursor = System.Windows.Input.Cursors.Arrow;
                    break;
                case Resize.Body:
                    cursor = System.Windows.Input.Cursors.SizeAll;
                    break;
                case Resize.Top_Left:
                case Resize.Bottom_Right:
                    cursor = System.Windows.Input.Cursors.SizeNWSE;
                    break;
                case Resize.Top_Right:
                case Resize.Bottom_Left:
                    cursor = System.Windows.Input.Cursors.SizeNESW;
                    break;
                case Resize.Top:
                case Resize.Bottom:
                    cursor = System.Windows.Input.Cursors.SizeNS;
                    break;
                case Resize.Left:
                case Resize.Right:
                    cursor = System.Windows.Input.Cursors.SizeWE;
                    break;
            }
            // At 90 and 270 the diagonal and edge cursors are swapped, so they match the rotated
            // handle on screen.
            switch (this.rotateNum)
            {
                case 90:
                case 270:
                {
                    if(cursor == System.Windows.Input.Cursors.SizeNWSE)
                    {
                        cursor = System.Windows.Input.Cursors.SizeNESW;
                    }
                    else if(cursor == System.Windows.Input.Cursors.SizeNESW)
                    {
                        cursor = System.Windows.Input.Cursors.SizeNWSE;
                    }
                    else if (cursor == System.Windows.Input.Cursors.SizeNS)
                    {
                        cursor = System.Windows.Input.Cursors.SizeWE;
                    }
                    else if (cursor == System.Windows.Input.Cursors.SizeWE)
                    {
                        cursor = System.Windows.Input.Cursors.SizeNS;
                    }
                    break;
                }
            }
            
            // The window cursor is assigned only when it differs from the current one.
            if(this.Cursor != cursor)
            {
                this.Cursor = cursor;
            }
        }
        #endregion

        #region VIDEO

        /// <summary>
        /// Called from camera_start on the camera thread. A COMException from any property write
        /// propagates to camera_start, which releases the camera.
        /// </summary>
        private void video_init()
        {
            Native.UsbCamera.PropertyItems.Property prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.Brightness];
            // Brightness and contrast get their defaults here. brightnessSet and contrastSet
            // overwrite them right after this in camera_start.
            prop.SetValue(Native.DirectShow.CameraControlFlags.Manual, prop.Default);
            prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.Contrast];
            prop.SetValue(Native.DirectShow.CameraControlFlags.Manual, prop.Default);
            prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.Hue];
            prop.SetValue(Native.DirectShow.CameraControlFlags.Manual, prop.Default);
            prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.Saturation];
            prop.SetValue(Native.DirectShow.CameraControlFlags.Manual, prop.Default);

            // Sharpness is fixed at 6. White balance is left on auto, and every other property is
            // set to its manual default.
            int sharp_lvl = 6;
            prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.Sharpness];
            prop.SetValue(Native.DirectShow.CameraControlFlags.Manual, sharp_lvl);

            prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.Gamma];
            prop.SetValue(Native.DirectShow.CameraControlFlags.Manual, prop.Default);
            prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.ColorEnable];
            prop.SetValue(Native.DirectShow.CameraControlFlags.Manual, prop.Default);
            prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.WhiteBalance];
            prop.SetValue(Native.DirectShow.CameraControlFlags.Auto, prop.Default);
            prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.BacklightCompensation];
            prop.SetValue(Native.DirectShow.CameraControlFlags.Manual, prop.Default);
            prop = this.camera.Properties[Native.DirectShow.VideoProcAmpProperty.Gain];
            prop.SetValue(Native.DirectShow.CameraControlFlags.Manual, prop.Default);
        }

        /// <summary>
        /// Called on every camera_thread pass. Each flag is cleared before the write, so a click
        /// during the write queues a new one.
        /// </summary>
        private void video_thread_poll()
        {
            // 밝기 조절
            if (this.video_set_brightness_on)
            {
                this.video_set_brightness_on = false;
                this.video_set_brightness(this.video_set_brightness_value);
            }

            // 대비 조절
            if (this.video_set_contrast_on)
            {
                this.video_set_contrast_on = false;
                this.video_set_contrast(this.video_set_contrast_value);
            }
        }

        /// <summary>
        /// Writes straight to the camera property. Both callers run on the camera thread with a
        /// started camera.
        /// </summary>
        private void video_set_brightness(int value)
        {
            camera.Properties[Native.DirectShow.VideoProcAmpProperty.Brightness].SetValue(Native.DirectShow.CameraControlFlags.Manual, value);
            trace("brightness to " + value);
        }

        private void video_set_contrast(int value)
        {
            camera.Properties[Native.DirectShow.VideoProcAmpProperty.Contrast].SetValue(Native.DirectShow.CameraControlFlags.Manual, value);
            trace("Contrast to " + value);
        }

        /// <summary>
        /// Example: -90 sets the filter to 270 and filter_rotate_angle to -90. rotate passes only
        /// 0, 90, 180 and 270, and camera_start passes rotateNum.
        /// </summary>
        private void filterRotateSet(int angle)
        {
            int _rotateAngle;

            // Negative angles are turned into 0..359 for the filter, while the signed angle is
            // kept in filter_rotate_angle.
            if (angle >= 0)
                _rotateAngle = angle;
            else
                _rotateAngle = angle + 360;

            this.filter_rotate_angle = angle;
            this.filter_rotate.Angle = _rotateAngle;
        }


        /// <summary>
        /// Runs at the start of camera_start. Pan offsets are always reset. Rotation and the zoom
        /// transforms are reset only when the format changed.
        /// </summary>
        private void filter_value_init()
        {
            //rotate
            if (this.lastSeenResolutionFormatIdx != this.resolutionFormatIdx)
            {
                this.rotateNum = 0;
                this.filter_rotate_angle = 0;
            }
            //pan
            this.cameraStartX = 0;
            this.cameraStartY = 0;
            this.moveX = 0;
            this.moveY = 0;
            this.lastmoveX = 0;
            this.lastmoveY = 0;
            //transform
            if (this.lastSeenResolutionFormatIdx != this.resolutionFormatIdx)
            {
                // Invoke is used because the transforms are UI objects and this method runs on the
                // camera thread.
                this.Dispatcher.Invoke(() =>
                {
                    this.translateTransform.X = 0;
                    this.translateTransform.Y = 0;
                    this.scaleTransform.ScaleX = 1;
                    this.scaleTransform.ScaleY = 1;
                });
            }
        }
        #region brightness/contrast
        private void brightnessSet(int brightness)
        {
            int set_value;

            // Brightness steps -2..2 map to camera values spaced 27 apart. BrightTextOn recognises
            // these exact values, so both tables must change together.
            switch (brightness)
            {
                case -2:
                    set_value = -54;
                    break;
                case -1:
                    set_value = -27;
                    break;
                case 0:
                    set_value = 10;
                    break;
                case 1:
                    set_value = 37;
                    break;
                case 2:
                    set_value = 64;
                    break;
                default:
                    set_value = 10;
                    break;
            }
            video_set_brightness(set_value);
        }

        private void contrastSet(int contrast)
        {
            int set_value;

            // Contrast steps -2..2 map to camera values spaced 16 apart, from 0 to 64.
            // ContrastTextOn keys its labels on the same values.
            switch (contrast)
            {
                case -2:
                    set_value = 0;
                    break;
                case -1:
                    set_value = 16;
                    break;
                case 0:
                    set_value = 32;
                    break;
                case 1:
                    set_value = 48;
                    break;
                case 2:
                    set_value = 64;
                    break;
                default:
                    set_value = 32;
                    break;
            }
            video_set_contrast(set_value);
        }

        /// <summary>
        /// This returns a sharpness score: the sum of absolute R, G and B differences between
        /// neighbouring pixels. Higher values mean more edges, and the focus search keeps the
        /// position with the highest score.
        /// </summary>
        private unsafe static int contrast_value_calc(System.Drawing.Bitmap bitmap)
        {
            // The score is summed in an int. A flat area adds nothing, and each edge adds the
            // colour step across it.
            int diff = 0;

            int pr, pg, pb, or, og, ob;

            // The whole bitmap is locked, so the loops can read any pixel through Scan0 and
            // Stride.
            Rectangle rect = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
            // Locking as Format24bppRgb makes every pixel 3 bytes in B, G, R order, whatever the
            // source format. The pointer arithmetic below relies on that layout.
            BitmapData imgInData = bitmap.LockBits(rect, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);

            // This loop starts from the top pixel of column i and adds, row by row, the difference
            // to pixels in column i + 1.
            for (int i = 0; i < bitmap.Width - 1; ++i)
            {
                byte* src = (byte*)(imgInData.Scan0) + i * 3;

                pb = src[0];
                pg = src[1];
                pr = src[2];
                // Rows stop one before the last, so the last row is not read in this loop.
                for (int j = 0; j < bitmap.Height - 1; ++j)
                {
                    byte* dst = (byte*)(imgInData.Scan0) + (imgInData.Stride) * j + ((i + 1) * 3);

                    ob = dst[0];
                    og = dst[1];
                    or = dst[2];

                    diff += Math.Abs(pr - or) + Math.Abs(pg - og) + Math.Abs(pb - ob);
                    // After each step the stored pixel becomes the one just read. So after the
                    // first row, this loop compares each pixel of column i + 1 with the one above
                    // it.
                    pr = or;
                    pg = og;
                    pb = ob;
                }

            }

            // This loop walks each row left to right and adds the colour difference between every
            // pixel and the one to its right.
            for (int j = 0; j < bitmap.Height - 1; j++)
            {
                // Rows again stop one before the last.
                byte* src = (byte*)(imgInData.Scan0) + (imgInData.Stride) * j;

                pb = src[0];
                pg = src[1];
                pr = src[2];

                for (int i = 0; i < bitmap.Width - 1; ++i)
                {
                    // Example: a row whose pixels have all channels at 10, 30 and 25 adds 3 × 20 +
                    // 3 × 5 = 75.
                    byte* dst = (byte*)(imgInData.Scan0) + (imgInData.Stride) * j + ((i + 1) * 3);

                    ob = dst[0];
                    og = dst[1];
                    or = dst[2];

                    diff += Math.Abs(pr - or) + Math.Abs(pg - og) + Math.Abs(pb - ob);
                    pr = or;
                    pg = og;
                    pb = ob;
                }

            }

            // The bits must be unlocked before the caller disposes the bitmap.
            bitmap.UnlockBits(imgInData);

            return diff;
        }
        #endregion

        #endregion 전체

        #region filter View
        #region MouseMove
        /// <summary>
        /// Clears the hand cursor that image_MouseMove sets while the image is zoomed.
        /// </summary>
        private static void image_MouseLeave(object sender, MouseEventArgs e)
        {
            Mouse.OverrideCursor = null;
        }

        /// <summary>
        /// Zooms by 0.1 per wheel notch, between 1 and 20. Sizes are ActualWidth or ActualHeight
        /// times the scale, cut to whole units.
        /// </summary>
        private void image_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            double zoom;
            double zoomMax = 20;
            double zoomMin = 1;
            double zoomSpeed = 0.1;

            if (e.Delta > 0)
            {
                if ((scaleTransform.ScaleX) >= zoomMax)
                {
                    return;
                }
                else
                {
                    zoom = zoomSpeed;
                }
            }
            else
            {
                if ((scaleTransform.ScaleX) <= zoomMin)
                {
                    return;
                }
                else
                {
                    zoom = -1 * zoomSpeed;
                }
            }

            System.Windows.Controls.Image image = e.Source as System.Windows.Controls.Image;

            double old_width = (int)(image.ActualWidth * scaleTransform.ScaleX);
            double new_width = (int)(image.ActualWidth * (scaleTransform.ScaleX + zoom));
            double old_height = (int)(image.ActualHeight * scaleTransform.ScaleY);
            double new_height = (int)(image.ActualHeight * (scaleTransform.ScaleY + zoom));

            // The position is in the image's own unscaled coordinates, so p.X / ActualWidth is the
            // fraction across the image.
            System.Windows.Point p = e.GetPosition(image);

            scaleTransform.ScaleX += zoom;
            scaleTransform.ScaleY += zoom;

            // Rounding to one decimal keeps repeated steps of 0.1 from drifting, so the 1 and 20
            // limits are hit exactly.
            scaleTransform.ScaleX = Math.Round(scaleTransform.ScaleX, 1);
            scaleTransform.ScaleY = Math.Round(scaleTransform.ScaleY, 1);

            double diff_x, diff_y;
            // While the zoomed image fits the view, it is kept centred. Once it is larger, the
            // offset keeps the point under the cursor fixed, clamped so no empty border shows.
            if (this.videoArea.ActualWidth > new_width)
            {
                // Example: an ActualWidth of 800 scaled to 880 gives X = -40, half the growth.
                diff_x = -1 * (new_width - image.ActualWidth) / 2;
                translateTransform.X = diff_x;
            }
            else
            {
                // The growth is shared in proportion to the cursor position. Example: the width
                // grows by 100 and the cursor is at 30 percent of the image, so the image shifts
                // left by 30.
                diff_x = -1 * (new_width - old_width) * (p.X / image.ActualWidth);
                double compare_diff = translateTransform.X + diff_x;
                // The left edge may not move right of the view's left edge. The next branch keeps
                // the right edge from moving inside the view's right edge.
                if (compare_diff > (-1 * (this.videoArea.ActualWidth - image.ActualWidth) / 2))
                {
                    compare_diff = -1 * (this.videoArea.ActualWidth - image.ActualWidth) / 2;
                }
                else if ((compare_diff + new_width) < (-1 * (this.videoArea.ActualWidth - image.ActualWidth) / 2 + this.videoArea.ActualWidth))
                {
                    compare_diff = -1 * (this.videoArea.ActualWidth - image.ActualWidth) / 2 + this.videoArea.ActualWidth - new_width;
                }
                translateTransform.X = compare_diff;
            }

            // The vertical axis follows the same rules, using heights.
            if (this.videoArea.ActualHeight > new_height)
            {
                diff_y = -1 * (new_height - image.ActualHeight) / 2;
                translateTransform.Y = diff_y;
            }
            else
            {
                diff_y = -1 * (new_height - old_height) * (p.Y / image.ActualHeight);
                double compare_diff = translateTransform.Y + diff_y;
                if (compare_diff > (-1 * (this.videoArea.ActualHeight - image.ActualHeight) / 2))
                {
                    compare_diff = -1 * (this.videoArea.ActualHeight - image.ActualHeight) / 2;
                }
                else if ((compare_diff + new_height) < (-1 * (this.videoArea.ActualHeight - image.ActualHeight) / 2 + this.videoArea.ActualHeight))
                {
                    compare_diff = -1 * (this.videoArea.ActualHeight - image.ActualHeight) / 2 + this.videoArea.ActualHeight - new_height;
                }
                translateTransform.Y = compare_diff;
            }
            
            // Shows the new zoom as a percentage for three seconds.
            ZoomTextOn(scaleTransform.ScaleX);
        }

        /// <summary>
        /// Outside crop mode it records the press point and the pan offset for dragging. In crop
        /// mode it either grabs a handle of the existing selection or starts a new selection at the
        /// press point.
        /// </summary>
        private void image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Controls.Image image = e.Source as System.Windows.Controls.Image;

            move_thread_stopwatch.Restart();

            // Capturing the mouse keeps move and release events coming while the pointer is
            // outside the image.
            image.CaptureMouse();

            // The pan start is measured relative to border_parent. The crop branches below replace
            // it with a position relative to the image.
            start = e.GetPosition(this.border_parent);
            if (!this.crop_mode)
            {
                origin = new System.Windows.Point(this.translateTransform.X, this.translateTransform.Y);
            }
            else
            {
                // A press inside an existing selection starts a resize or move. A press elsewhere
                // (resize_mode None) starts a new selection below.
                if (this.crop_selected && this.resize_mode != Resize.None)
                {
                    // Crop positions are taken relative to videoPlayer, in unscaled image units,
                    // before the rotation is undone.
                    start = e.GetPosition(videoPlayer);
                    double r_x;
                    double r_y;
                    coordinate_rotate_calculator(start.X, start.Y, image.ActualWidth, image.ActualHeight, out r_x, out r_y);
                    // Example: an image 648 wide that shows a 2592-wide frame maps an unrotated x
                    // of 162 to frame pixel 648.
                    int x = (int)(this.frame_width * r_x / image.ActualWidth);
                    int y = (int)(this.frame_height * r_y / image.ActualHeight);
                    // The handle is computed again at the press point instead of using the last
                    // hover result.
                    this.resize_mode = this.GetResizeMode(x, y);

                    this.SetMouseCursor();
                    if (this.resize_mode == Resize.None)
                    {
                        return;
                    }
                    // The press point starts the relative movement used by Body drags.
                    this.crop_last_x = x;
                    this.crop_last_y = y;

                    this.crop_drag = true;
                }
                else
                {
                    this.crop_select_move = true;
                    this.crop_selected = false;
                    this.cropRectangle.Visibility = Visibility.Hidden;
                    this.cropStudyButton.Cursor = System.Windows.Input.Cursors.Arrow;
                    this.lensButton.Cursor = System.Windows.Input.Cursors.Arrow;
                    this.saveButton.Cursor = System.Windows.Input.Cursors.Arrow;
                    this.clipboardButton.Cursor = System.Windows.Input.Cursors.Arrow;
                    start = e.GetPosition(this.videoPlayer);
                    double r_x;
                    double r_y;
                    coordinate_rotate_calculator(start.X, start.Y, image.ActualWidth, image.ActualHeight, out r_x, out r_y);
                    double x = this.frame_width * r_x / image.ActualWidth;
                    double y = this.frame_height * r_y / image.ActualHeight;
                    // Convert.ToInt32 rounds to the nearest integer, while the move handlers cut
                    // with a cast.
                    this.crop_start_x = System.Convert.ToInt32(x);
                    this.crop_start_y = System.Convert.ToInt32(y);
                    // Start and end begin equal, so a click without movement leaves a zero-size
                    // box that is not accepted on release.
                    this.crop_end_x = System.Convert.ToInt32(x);
                    this.crop_end_y = System.Convert.ToInt32(y);
                }
            }
        }

        private void image_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Controls.Image image = e.Source as System.Windows.Controls.Image;

            if (this.crop_mode)
            {
                if (crop_drag)
                {
                    crop_drag = false;

                    //control - cancel
                    if (this.crop_start_x == this.crop_end_x && this.crop_start_y == this.crop_end_y)
                    {
                        // A handle drag that ends with start equal to end on both axes removes the
                        // selection.
                        this.crop_selected = false;
                        this.cropRectangle.Visibility = Visibility.Hidden;
                        this.cropStudyButton.Cursor = System.Windows.Input.Cursors.Arrow;
                        this.lensButton.Cursor = System.Windows.Input.Cursors.Arrow;
                        this.saveButton.Cursor = System.Windows.Input.Cursors.Arrow;
                        this.clipboardButton.Cursor = System.Windows.Input.Cursors.Arrow;
                    }
                }
                else
                {
                    // The new-selection drag ends here whether or not the box is kept.
                    this.crop_select_move = false;
                    // A release creates a selection only if the box has non-zero width and height.
                    // The action button cursors turn to hands as the enabled cue.
                    if (this.crop_start_x != this.crop_end_x && this.crop_start_y != this.crop_end_y)
                    {
                        this.crop_selected = true;
                        this.cropRectangle.Visibility = Visibility.Visible;
                        this.cropStudyButton.Cursor = System.Windows.Input.Cursors.Hand;
                        this.lensButton.Cursor = System.Windows.Input.Cursors.Hand;
                        this.saveButton.Cursor = System.Windows.Input.Cursors.Hand;
                        this.clipboardButton.Cursor = System.Windows.Input.Cursors.Hand;
                    }
                }
            }
            
            // Releases the capture taken on the press.
            image.ReleaseMouseCapture();
        }

        /// <summary>
        /// This maps a point on the rotated display back to the unrotated image, in the same
        /// display units. Callers then scale the result by frame_width / ActualWidth. Example for
        /// 180: (10, 20) on 640x480 becomes (630, 460).
        /// </summary>
        private void coordinate_rotate_calculator(double x, double y, double width, double height, out double r_x, out double r_y)
        {
            double half_width = width / 2;
            double half_height = height / 2;

            int _ud_flag = 0, _lr_flag = 0;

            // For 90 and 270 the axes swap, and each is rescaled by the aspect ratio, because the
            // rotated image is letterboxed to the same control size. The point is folded into the
            // top-left quadrant first, and the flags restore the side afterwards.
            if (this.rotateNum == 90)
            {
                if (x > half_width)
                {
                    x = width - x;
                    _lr_flag = 1;
                }
                if (y > half_height)
                {
                    y = height - y;
                    _ud_flag = 1;
                }

                // Example at 90 on a 640x480 image: (100, 60) is already in the top-left quadrant.
                // It gives r_x = 60 × 640 / 480 = 80 and r_y = 100 × 480 / 640 = 75, and since
                // _ud_flag is 0, r_x becomes 560.
                r_x = y * width / height;
                r_y = x * height / width;

                if (_ud_flag == 0)
                    r_x = width - r_x;
                if (_lr_flag == 1)
                    r_y = height - r_y;
            }
            else if (this.rotateNum == 180)
            {
                r_x = width - x;
                r_y = height - y;
            }
            else if (this.rotateNum == 270)
            {
                if (x > half_width)
                {
                    x = width - x;
                    _lr_flag = 1;
                }
                if (y > half_height)
                {
                    y = height - y;
                    _ud_flag = 1;
                }

                // Example at 270 with the same (100, 60): r_x = 80 and r_y = 75. Since _lr_flag is
                // 0, r_y becomes 480 - 75 = 405.
                r_x = y * width / height;
                r_y = x * height / width;

                // The 270 case uses the opposite flag tests from the 90 case, because the turn
                // goes the other way.
                if (_ud_flag == 1)
                    r_x = width - r_x;
                if (_lr_flag != 1)
                    r_y = height - r_y;
            }
            else
            {
                // At 0 degrees, or at any angle not handled above, the point passes through
                // unchanged.
                r_x = x;
                r_y = y;
            }
        }

        /// <summary>
        /// Outside crop mode it pans the zoomed image. In crop mode it extends a new selection,
        /// updates the hover cursor, or drags a handle of the existing selection.
        /// </summary>
        private void image_MouseMove(object sender, MouseEventArgs e)
        {
            System.Windows.Controls.Image image = e.Source as System.Windows.Controls.Image;

            if (this.crop_mode == false)
            {
                // Scaled size of the image, used for the pan limits below.
                double width = (int)(image.ActualWidth * scaleTransform.ScaleX);
                double height = (int)(image.ActualHeight * scaleTransform.ScaleY);

                // The hand cursor shows only when zoom is not 1, meaning panning is possible.
                if (scaleTransform.ScaleX != 1)
                {
                    Mouse.OverrideCursor = System.Windows.Input.Cursors.Hand;
                }
                else
                {
                    Mouse.OverrideCursor = null;
                }

                if (image == null)
                    return;

                if (!image.IsMouseCaptured)
                    return;

                //Pan for Zoom
                if (scaleTransform.ScaleX != 1)
                {
                    // Panning is only allowed while zoomed. Each axis is clamped so the image edge
                    // never moves inside the view, and an axis that still fits is left unchanged.
                    Vector v = start - e.GetPosition(this.border_parent);
                    // v is how far the pointer has moved since the press, so the new offset is the
                    // press offset minus v.
                    if (width > videoArea.ActualWidth)
                    {
                        // Example: image 800 wide, view 1000 and scaled width 1600 keep X between
                        // -700 and -100.
                        if ((origin.X - v.X) > (image.ActualWidth - videoArea.ActualWidth) / 2)
                        {
                            translateTransform.X = (image.ActualWidth - videoArea.ActualWidth) / 2;
                        }
                        else if ((origin.X - v.X) < (image.ActualWidth - videoArea.ActualWidth) / 2 + videoArea.ActualWidth - width)
                        {
                            translateTransform.X = (image.ActualWidth - videoArea.ActualWidth) / 2 + videoArea.ActualWidth - width;
                        }
                        else
                        {
                            translateTransform.X = origin.X - v.X;
                        }
                    }

                    // The same limits apply vertically, using heights.
                    if (height > videoArea.ActualHeight)
                    {
                        if ((origin.Y - v.Y) > (image.ActualHeight - videoArea.ActualHeight) / 2)
                        {
                            translateTransform.Y = (image.ActualHeight - videoArea.ActualHeight) / 2;
                        }
                        else if ((origin.Y - v.Y) < (image.ActualHeight - videoArea.ActualHeight) / 2 + videoArea.ActualHeight - height)
                        {
                            translateTransform.Y = (image.ActualHeight - videoArea.ActualHeight) / 2 + videoArea.ActualHeight - height;
                        }
                        else
                        {
                            translateTransform.Y = origin.Y - v.Y;
                        }
                    }
                }
            }
            else
            {
                // While a new selection is dragged, only the end corner follows the pointer, and
                // start stays at the press point.
                if (crop_select_move)
                {
                    start = e.GetPosition(this.videoPlayer);
                    double r_x;
                    double r_y;
                    coordinate_rotate_calculator(start.X, start.Y, image.ActualWidth, image.ActualHeight, out r_x, out r_y);
                    int x = (int)(this.frame_width * r_x / image.ActualWidth);
                    int y = (int)(this.frame_height * r_y / image.ActualHeight);
                    // The dragged end is clamped to the frame, so any later Bitmap.Clone of the
                    // selection stays in bounds.
                    if (x > this.frame_width)
                    {
                        this.crop_end_x = this.frame_width;
                    }
                    else if (x < 0)
                    {
                        this.crop_end_x = 0;
                    }
                    else
                    {
                        this.crop_end_x = x;
                    }
                    if (y > this.frame_height)
                    {
                        this.crop_end_y = this.frame_height;
                    }
                    else if (y < 0)
                    {
                        this.crop_end_y = 0;
                    }
                    else
                    {
                        this.crop_end_y = y;
                    }
                }
                else if (crop_selected)
                {
                    // Without a drag, a move only finds the handle under the pointer and sets the
                    // cursor.
                    if (!this.crop_drag)
                    {
                        start = e.GetPosition(videoPlayer);
                        double r_x;
                        double r_y;
                        coordinate_rotate_calculator(start.X, start.Y, image.ActualWidth, image.ActualHeight, out r_x, out r_y);
                        int x = (int)(this.frame_width * r_x / image.ActualWidth);
                        int y = (int)(this.frame_height * r_y / image.ActualHeight);
                        this.resize_mode = this.GetResizeMode(x, y);
                        this.SetMouseCursor();
                        return;
                    }

                    start = e.GetPosition(this.videoPlayer);
                    double p_x;
                    double p_y;
                    coordinate_rotate_calculator(start.X, start.Y, image.ActualWidth, image.ActualHeight, out p_x, out p_y);
                    int position_x = (int)(this.frame_width * p_x / image.ActualWidth);
                    int position_y = (int)(this.frame_height * p_y / image.ActualHeight);
                    // Movement is measured from the previous mouse position, and crop_last_x/y are
                    // updated after every move. Body drags therefore stay relative.
                    int movement_x = position_x - this.crop_last_x;
                    int movement_y = position_y - this.crop_last_y;

                    switch (resize_mode)
                    {
                        case Resize.Body:
                            {
                                // Example: a box from 100 to 500 moved by -150 would start at -50,
                                // so it is placed at 0 to 400 instead and keeps its width of 400.
                                int start_x_tmp = this.crop_start_x + movement_x;
                                int end_x_tmp = this.crop_end_x + movement_x;
                                // Moving the whole box stops at the frame edges and keeps its
                                // size. The box is pushed flush against the edge instead of being
                                // moved partway.
                                if (start_x_tmp < 0)
                                {
                                    this.crop_end_x = this.crop_end_x - this.crop_start_x;
                                    this.crop_start_x = 0;
                                }
                                else if (end_x_tmp > this.frame_width)
                                {
                                    // Example: on a 2592-wide frame a box from 2000 to 2500 moved
                                    // by +200 becomes 2092 to 2592.
                                    this.crop_start_x = this.crop_start_x + (this.frame_width - this.crop_end_x);
                                    this.crop_end_x = this.frame_width;
                                }
                                else
                                {
                                    this.crop_start_x = this.crop_start_x + movement_x;
                                    this.crop_end_x = this.crop_end_x + movement_x;
                                }
                                int start_y_tmp = this.crop_start_y + movement_y;
                                int end_y_tmp = this.crop_end_y + movement_y;
                                if (start_y_tmp < 0)
                                {
                                    this.crop_end_y = this.crop_end_y - this.crop_start_y;
                                    this.crop_start_y = 0;
                                }
                                else if (end_y_tmp > this.frame_height)
                                {
                                    this.crop_start_y = this.crop_start_y + (this.frame_height - this.crop_end_y);
                                    this.crop_end_y = this.frame_height;
                                }
                                else
                                {
                                    this.crop_start_y = this.crop_start_y + movement_y;
                                    this.crop_end_y = this.crop_end_y + movement_y;
                                }
                                break;
                            }
                        case Resize.Top_Left:
                            {
                                // Each edge this handle owns is clamped to 0..frame size, so a
                                // later Bitmap.Clone stays in bounds.
                                if (position_x > this.frame_width)
                                {
                                    this.crop_start_x = this.frame_width;
                                }
                                else if (position_x < 0)
                                {
                                    this.crop_start_x = 0;
                                }
                                else
                                {
                                    this.crop_start_x = position_x;
                                }
                                if (position_y > this.frame_height)
                                {
                                    this.crop_start_y = this.frame_height;
                                }
                                else if (position_y < 0)
                                {
                                    this.crop_start_y = 0;
                                }
                                else
                                {
                                    this.crop_start_y = position_y;
                                }

                                // When a corner is dragged past the opposite corner, the handle
                                // becomes the mirrored one and the drag continues. crop_xy_sort
                                // swaps start and end on the next frame.
                                if (this.crop_start_x >= this.crop_end_x && this.crop_start_y >= this.crop_end_y) //both axis flip = 180
                                {
                                    resize_mode = Resize.Bottom_Right;
                                }
                                else if (this.crop_start_x >= this.crop_end_x) //x axis flip
                                {
                                    resize_mode = Resize.Top_Right;
                                }
                                else if (this.crop_start_y >= this.crop_end_y) //y axis flip
                                {
                                    resize_mode = Resize.Bottom_Left;
                                }
                                break;
                            }
                        case Resize.Top_Right:
                            {
                                if (position_x > this.frame_width)
                                {
                                    this.crop_end_x = this.frame_width;
                                }
                                else if (position_x < 0)
                                {
                                    this.crop_end_x = 0;
                                }
                                else
                                {
                                    this.crop_end_x = position_x;
                                }
                                if (position_y > this.frame_height)
                                {
                                    this.crop_start_y = this.frame_height;
                                }
                                else if (position_y < 0)
                                {
                                    this.crop_start_y = 0;
                                }
                                else
                                {
                                    this.crop_start_y = position_y;
                                }
                                if (this.crop_start_x >= this.crop_end_x && this.crop_start_y >= this.crop_end_y) //both axis flip = 180
                                {
                                    resize_mode = Resize.Bottom_Left;
                                }
                                else if (this.crop_start_x >= this.crop_end_x) //x axis flip
                                {
                                    resize_mode = Resize.Top_Left;
                                }
                                else if (this.crop_start_y >= this.crop_end_y) //y axis flip
                                {
                                    resize_mode = Resize.Bottom_Right;
                                }
                                break;
                            }
                        case Resize.Bottom_Left:
                            {
                                if (position_x > this.frame_width)
                                {
                                    this.crop_start_x = this.frame_width;
                                }
                                else if (position_x < 0)
                                {
                                    this.crop_start_x = 0;
                                }
                                else
                                {
                                    this.crop_start_x = position_x;
                                }
                                if (position_y > this.frame_height)
                                {
                                    this.crop_end_y = this.frame_height;
                                }
                                else if (position_y < 0)
                                {
                                    this.crop_end_y = 0;
                                }
                                else
                                {
                                    this.crop_end_y = position_y;
                                }
                                if (this.crop_start_x >= this.crop_end_x && this.crop_start_y >= this.crop_end_y) //both axis flip = 180
                                {
                                    resize_mode = Resize.Top_Right;
                                }
                                else if (this.crop_start_x >= this.crop_end_x) //x axis flip
                                {
                                    resize_mode = Resize.Bottom_Right;
                                }
                                else if (this.crop_start_y >= this.crop_end_y) //y axis flip
                                {
                                    resize_mode = Resize.Top_Left;
                                }
                                break;
                            }
                        case Resize.Bottom_Right:
                            {
                                if (position_x > this.frame_width)
                                {
                                    this.crop_end_x = this.frame_width;
                                }
                                else if (position_x < 0)
                                {
                                    this.crop_end_x = 0;
                                }
                                else
                                {
                                    this.crop_end_x = position_x;
                                }
                                if (position_y > frame_height)
                                {
                                    this.crop_end_y = this.frame_height;
                                }
                                else if (position_y < 0)
                                {
                                    this.crop_end_y = 0;
                                }
                                else
                                {
                                    this.crop_end_y = position_y;
                                }
                                if (this.crop_start_x >= this.crop_end_x && this.crop_start_y >= this.crop_end_y) //both axis flip = 180
                                {
                                    resize_mode = Resize.Top_Left;
                                }
                                else if (this.crop_start_x >= this.crop_end_x) //x axis flip
                                {
                                    resize_mode = Resize.Bottom_Left;
                                }
                                else if (this.crop_start_y >= this.crop_end_y) //y axis flip
                                {
                                    resize_mode = Resize.Top_Right;
                                }
                                break;
                            }
                        // Only x changes here. Passing the right edge turns the handle into Right.
                        case Resize.Left:
                            {
                                if (position_x > this.frame_width)
                                {
                                    this.crop_start_x = this.frame_width;
                                }
                                else if (position_x < 0)
                                {
                                    this.crop_start_x = 0;
                                }
                                else
                                {
                                    this.crop_start_x = position_x;
                                }
                                if (this.crop_start_x >= this.crop_end_x) //x axis flip
                                {
                                    resize_mode = Resize.Right;
                                }
                                break;
                            }
                        case Resize.Right:
                            {
                                if (position_x > this.frame_width)
                                {
                                    this.crop_end_x = this.frame_width;
                                }
                                else if (position_x < 0)
                                {
                                    this.crop_end_x = 0;
                                }
                                else
                                {
                                    this.crop_end_x = position_x;
                                }
                                if (this.crop_start_x >= this.crop_end_x) //x axis flip
                                {
                                    resize_mode = Resize.Left;
                                }
                                break;
                            }
                        // Only y changes here. Passing the bottom edge turns the handle into
                        // Bottom.
                        case Resize.Top:
                            {
                                if (position_y > this.frame_height)
                                {
                                    this.crop_start_y = this.frame_height;
                                }
                                else if (position_y < 0)
                                {
                                    this.crop_start_y = 0;
                                }
                                else
                                {
                                    this.crop_start_y = position_y;
                                }
                                if (this.crop_start_y >= this.crop_end_y) //y axis flip
                                {
                                    resize_mode = Resize.Bottom;
                                }
                                break;
                            }
                        case Resize.Bottom:
                            {
                                if (position_y > this.frame_height)
                                {
                                    this.crop_end_y = this.frame_height;
                                }
                                else if (position_y < 0)
                                {
                                    this.crop_end_y = 0;
                                }
                                else
                                {
                                    this.crop_end_y = position_y;
                                }
                                if (this.crop_start_y >= this.crop_end_y) //y axis flip
                                {
                                    resize_mode = Resize.Top;
                                }
                                break;
                            }
                    }
                    // The cursor is set again because a flip may have changed the handle.
                    this.SetMouseCursor();
                    // Stored so the next move's Body movement is measured from here.
                    this.crop_last_x = position_x;
                    this.crop_last_y = position_y;
                }
            }
        }

        #endregion MouseMove
        #region zoomInOut
        #region MouseWheelZoom
        /// <summary>
        /// Zooms by a given amount from the zoom buttons. It works like the wheel handler, but it
        /// keeps the view centre fixed and does not round the scale. zoomin and zoomout already
        /// compute steps that land on the limits.
        /// </summary>
        private void image_MouseZoom(double zoom)
        {
            System.Windows.Controls.Image image = this.videoPlayer;

            double old_width = (int)(image.ActualWidth * scaleTransform.ScaleX);
            double new_width = (int)(image.ActualWidth * (scaleTransform.ScaleX + zoom));
            double old_height = (int)(image.ActualHeight * scaleTransform.ScaleY);
            double new_height = (int)(image.ActualHeight * (scaleTransform.ScaleY + zoom));

            scaleTransform.ScaleX += zoom;
            scaleTransform.ScaleY += zoom;

            double diff_x, diff_y;
            if (this.videoArea.ActualWidth > new_width)
            {
                diff_x = -1 * (new_width - image.ActualWidth) / 2;
                this.translateTransform.X = diff_x;
            }
            else
            {
                // Button zoom keeps the point at the centre of the view fixed, instead of a cursor
                // position.
                diff_x = -1 * (new_width - old_width) * ((image.ActualWidth / 2 - (this.translateTransform.X + ((old_width - image.ActualWidth) / 2)) / scaleTransform.ScaleX) / image.ActualWidth);
                double compare_diff = this.translateTransform.X + diff_x;
                if (compare_diff > (-1 * (this.videoArea.ActualWidth - image.ActualWidth) / 2))
                {
                    compare_diff = -1 * (this.videoArea.ActualWidth - image.ActualWidth) / 2;
                }
                else if ((compare_diff + new_width) < (-1 * (this.videoArea.ActualWidth - image.ActualWidth) / 2 + this.videoArea.ActualWidth))
                {
                    compare_diff = -1 * (this.videoArea.ActualWidth - image.ActualWidth) / 2 + this.videoArea.ActualWidth - new_width;
                }
                this.translateTransform.X = compare_diff;
            }

            if (this.videoArea.ActualHeight > new_height)
            {
                diff_y = -1 * (new_height - image.ActualHeight) / 2;
                this.translateTransform.Y = diff_y;
            }
            else
            {
                // The vertical axis uses the same centre-preserving formula with heights.
                diff_y = -1 * (new_height - old_height) * ((image.ActualHeight / 2 - (this.translateTransform.Y + ((old_height - image.ActualHeight) / 2)) / scaleTransform.ScaleY) / image.ActualHeight);
                double compare_diff = this.translateTransform.Y + diff_y;
                if (compare_diff > (-1 * (this.videoArea.ActualHeight - image.ActualHeight) / 2))
                {
                    compare_diff = -1 * (this.videoArea.ActualHeight - image.ActualHeight) / 2;
                }
                else if ((compare_diff + new_height) < (-1 * (this.videoArea.ActualHeight - image.ActualHeight) / 2 + this.videoArea.ActualHeight))
                {
                    compare_diff = -1 * (this.videoArea.ActualHeight - image.ActualHeight) / 2 + this.videoArea.ActualHeight - new_height;
                }
                this.translateTransform.Y = compare_diff;
            }

            ZoomTextOn(scaleTransform.ScaleX);
        }
        #endregion
        #endregion
        #region ResolutionChange
        /// <summary>
        /// Handler for the control panel's resolution choice.
        /// </summary>
        private void ResolutionChange(int index)
        {
            // The first call is skipped. ini_resolution_load clears ComboInit just before setting
            // SelectedIndex, so the stored choice does not restart the camera.
            if (!this.ComboInit)
            {
                this.ComboInit = true;
                return;
            }

            this.isResolutionChange = true;
            // The combo index is turned into a format index before the camera restarts.
            this.resolutionFormatIdx = this.resolutionFormatIndex_from_comboIndex(index);

            //camera reboot
            this.isCameraWorking = false;
            // Hardware focus is switched off for the restart. camera_start applies whatever
            // hardware_focus_running holds at that point.
            hardwareFocusEnd();
        }

        private int resolutionFormatIndex_from_comboIndex(int combo_idx)
        {
            // Each combo entry maps to an even format index. The reading camera lists its sizes at
            // 0, 2, 4, 6 and 8, and unknown entries fall back to 6.
            switch (combo_idx)
            {
                case 0:     //20M
                    // Example: combo 3 gives format 6, the 2592x1944 entry of the reading camera.
                    return 0;
                case 1:     //10M
                    return 2;
                case 2:     //5M
                    return 4;
                case 3:     //2M
                    return 6;
                case 4:     //QVGA
                    return 8;
                case 5:     //QHD
                    return 10;
                case 6:     //FULL HD
                    return 12;
                case 7:     //TEST
                    return 14;
                default:
                    trace("*** unhandled combo_idx " + combo_idx);
                    return 6;
            }
        }
        #endregion
        #region Menu View
        /// <summary>
        /// Shows one view, highlights its menu entry and sets the title. index must be 0 to 3,
        /// because it indexes arrays of four.
        /// </summary>
        private void SetCurrentMenuView(int index)
        {
            this.currentMenuView = index;

            // The arrays are indexed by view number 0 camera, 1 settings, 2 say, 3 memory mask, so
            // their order must match those numbers. A null title leaves the title to the caller.
            var menuGrids = new[] { MenuVideoGrid, MenuSettingGrid, MenuSayGrid, MenuMemoryMaskGrid };
            var contentGrids = new[] { cameraAreaGrid, controlPanel, sayAreaGrid, memoryMaskAreaGrid };
            var contentTitles = new string[] { initialTitle, initialTitle, "메타인지 영어학습", null };

            // All menus and views are reset first, so exactly one of each is marked afterwards.
            foreach (var grid in menuGrids)
                grid.Background = System.Windows.Media.Brushes.Transparent;
            foreach (var grid in contentGrids)
                grid.Visibility = Visibility.Hidden;

            menuGrids[index].Background = selectedMenuBrush;
            contentGrids[index].Visibility = Visibility.Visible;

            var contentTitle = contentTitles[index];
            if (contentTitle != null)
                Title = contentTitle;
        }
        private void MenuVideoView(object sender, RoutedEventArgs e)
        {
            SetCurrentMenuView(0);
            // Returning to the camera view lets camera_thread search for the camera and start it
            // again.
            isCameraVisible = true;
        }

        private void MenuSettingView(object sender, RoutedEventArgs e)
        {
            SetCurrentMenuView(1);
            // The other views set isCameraVisible false, so camera_thread releases the camera
            // while they are shown.
            isCameraVisible = false;
        }

        private void MenuSayView(object sender, RoutedEventArgs e)
        {
            SetCurrentMenuView(2);
            isCameraVisible = false;
        }

        private void MenuMemoryMaskView(object sender, RoutedEventArgs e)
        {
            MenuMemoryMaskView();
        }

        private void MenuMemoryMaskView()
        {
            SetCurrentMenuView(3);
            isCameraVisible = false;

            // The memory mask view supplies its own title, which its null entry in
            // SetCurrentMenuView left for this line.
            Title = memoryMaskControl.Title;
        }

        /// <summary>
        /// Title changes from the memory mask control take effect only while its view is shown.
        /// </summary>
        private void MemoryMaskTitleChanged(string title)
        {
            if (this.currentMenuView == 3)
            {
                Title = title;
            }
        }
        #endregion
        #region Control Panel UI
        /// <summary>
        /// Runs on the UI thread. It stores the camera value, flags it for video_thread_poll and
        /// shows the label.
        /// </summary>
        private void UI_video_set_brightness(int value)
        {
            this.video_set_brightness_value = value;
            this.video_set_brightness_on = true;
            BrightTextOn(this.video_set_brightness_value);
        }

        private void UI_video_set_contrast(int value)
        {
            this.video_set_contrast_value = value;
            this.video_set_contrast_on = true;
            ContrastTextOn(this.video_set_contrast_value);
        }

        private void UI_focus_set_auto()
        {
            this.focus_set_auto_on = true;
        }

        /// <summary>
        /// Only the left Shift key selects the one-step move.
        /// </summary>
        private void UI_focus_set_manual_front()
        {
            if (Keyboard.IsKeyDown(Key.LeftShift) == true)
            {
                this.focus_set_manual_front_shift_key = true;
            }
            else
            {
                this.focus_set_manual_front_shift_key = false;
            }

            this.focus_set_manual_front_on = true;
        }
        private void UI_focus_set_manual_back()
        {
            if (Keyboard.IsKeyDown(Key.LeftShift) == true)
            {
                this.focus_set_manual_back_shift_key = true;
            }
            else
            {
                this.focus_set_manual_back_shift_key = false;
            }

            this.focus_set_manual_back_on = true;
        }

        private void UI_focus_action_start()
        {
            // The camera thread picks this flag up in focus_thread_poll and calls
            // focus_action_start.
            this.focus_start_on = true;
        }
        #endregion

        private void AutoFocus_clicked(object sender, RoutedEventArgs e)
        {
            UI_focus_set_auto();
        }
        private void ManualFocusBack_clicked(object sender, RoutedEventArgs e)
        {
            UI_focus_set_manual_back();
        }
        private void ManualFocusFront_clicked(object sender, RoutedEventArgs e)
        {
            UI_focus_set_manual_front();
        }

        private void FocusRun_clicked(object sender, RoutedEventArgs e)
        {
            UI_focus_action_start();
        }
        /// <summary>
        /// Example: at 19.7 the step is about 0.3 and lands on 20. At 20 nothing happens.
        /// </summary>
        private void zoomin(object sender, RoutedEventArgs e)
        {
            double zoom;
            double zoomMax = 20;
            double zoomSpeed = 0.5;
            
            if ((scaleTransform.ScaleX) >= zoomMax)
            {
                return;
            }
            else if ((scaleTransform.ScaleX + zoomSpeed) >= zoomMax)
            {
                // The last step is shortened so zoom stops at exactly 20.
                zoom = zoomMax - scaleTransform.ScaleX;
            }
            else
            {
                zoom = zoomSpeed;
            }

            this.image_MouseZoom(zoom);
        }
        /// <summary>
        /// Example: at 1.3 the step is -0.3 and lands on 1. At 1 nothing happens.
        /// </summary>
        private void zoomout(object sender, RoutedEventArgs e)
        {
            double zoom;
            double zoomMin = 1;
            double zoomSpeed = 0.5;


            if ((scaleTransform.ScaleX) <= zoomMin)
            {
                return;
            }
            else if ((scaleTransform.ScaleX - zoomSpeed) <= zoomMin)
            {
                // Zooming out snaps to exactly 1.
                zoom = 1 - scaleTransform.ScaleX;
            }
            else
            {
                zoom = -1 * zoomSpeed;
            }

            this.image_MouseZoom(zoom);
        }
        private void rotate(object sender, RoutedEventArgs e)
        {
            // Rotation cycles through 0, 90, 180 and 270 degrees in that order.
            if (rotateNum == 270)
            {
                rotateNum = 0;
                // Wrapping from 270 back to 0 keeps rotateNum in the four values the mouse mapping
                // handles.
                filterRotateSet(0);
            }
            else
            {
                rotateNum += 90;
                filterRotateSet(rotateNum);
            }
        }

        /// <summary>
        /// Raises the brightness step by one, up to 2, and queues the matching camera value.
        /// Example: step 1 becomes 2 and queues 64. The table must match brightnessSet and
        /// BrightTextOn.
        /// </summary>
        private void brightnessUp(object sender, RoutedEventArgs e)
        {
            this.video_set_brightness_step++;
            // The step is clamped to -2..2. This is the same range ini_filter_value_load accepts
            // from the file.
            if (this.video_set_brightness_step > 2)
            {
                this.video_set_brightness_step = 2;
            }

            int set_value;

            switch (video_set_brightness_step)
            {
                case -2:
                    set_value = -54;
                    break;
                case -1:
                    set_value = -27;
                    break;
                case 0:
                    set_value = 10;
                    break;
                case 1:
                    set_value = 37;
                    break;
                case 2:
                    set_value = 64;
                    break;
                default:
                    set_value = 10;
                    break;
            }

            // The camera value is only queued here. video_thread_poll writes it on the camera
            // thread.
            this.UI_video_set_brightness(set_value);
        }
        /// <summary>
        /// Example: step -1 becomes -2 and queues -54. A further press keeps -2 and queues -54
        /// again.
        /// </summary>
        private void brightnessDown(object sender, RoutedEventArgs e)
        {
            this.video_set_brightness_step--;
            if (this.video_set_brightness_step < -2)
            {
                this.video_set_brightness_step = -2;
            }

            int set_value;

            switch (video_set_brightness_step)
            {
                case -2:
                    set_value = -54;
                    break;
                case -1:
                    set_value = -27;
                    break;
                case 0:
                    set_value = 10;
                    break;
                case 1:
                    set_value = 37;
                    break;
                case 2:
                    set_value = 64;
                    break;
                default:
                    set_value = 10;
                    break;
            }

            this.UI_video_set_brightness(set_value);
        }

        /// <summary>
        /// Example: step 0 becomes 1 and queues 48. The table must match contrastSet and
        /// ContrastTextOn.
        /// </summary>
        private void contrastUp(object sender, RoutedEventArgs e)
        {
            this.video_set_contrast_step++;
            if (this.video_set_contrast_step > 2)
            {
                this.video_set_contrast_step = 2;
            }

            int set_value;

            switch (video_set_contrast_step)
            {
                case -2:
                    set_value = 0;
                    break;
                case -1:
                    set_value = 16;
                    break;
                case 0:
                    set_value = 32;
                    break;
                case 1:
                    set_value = 48;
                    break;
                case 2:
                    set_value = 64;
                    break;
                default:
                    set_value = 32;
                    break;
            }

            this.UI_video_set_contrast(set_value);
        }
        /// <summary>
        /// Example: step -2 stays at -2 and queues 0.
        /// </summary>
        private void contrastDown(object sender, RoutedEventArgs e)
        {
            this.video_set_contrast_step--;
            if (this.video_set_contrast_step < -2)
            {
                this.video_set_contrast_step = -2;
            }

            int set_value;

            switch (video_set_contrast_step)
            {
                case -2:
                    set_value = 0;
                    break;
                case -1:
                    set_value = 16;
                    break;
                case 0:
                    set_value = 32;
                    break;
                case 1:
                    set_value = 48;
                    break;
                case 2:
                    set_value = 64;
                    break;
                default:
                    set_value = 32;
                    break;
            }

            this.UI_video_set_contrast(set_value);
        }

        /// <summary>
        /// Example: a zoom of 1.5 shows 150%.
        /// </summary>
        private void ZoomTextOn(double zoom)
        {
            // Stopping first restarts the three-second count, so the text stays up for three
            // seconds after the latest change.
            this.filterTextOffTimer.Stop();

            int zoom_text = (int)(zoom * 100);

            this.Dispatcher.Invoke(() =>
            {
                this.filterText.Text = zoom_text + "%";
                this.filterText.Visibility = Visibility.Visible;
            });

            this.filterTextOffTimer.Interval = new TimeSpan(0, 0, 3);
            this.filterTextOffTimer.Start();
        }

        /// <summary>
        /// Turns a camera brightness value into a label. Values outside the table show 0.
        /// </summary>
        private void BrightTextOn(int brightness)
        {
            string brightness_text = "";

            switch (brightness)
            {
                case -54:
                    brightness_text = "MIN";
                    break;
                case -27:
                    brightness_text = "-10";
                    break;
                case 10:
                    brightness_text = "0";
                    break;
                case 37:
                    brightness_text = "+10";
                    break;
                case 64:
                    brightness_text = "MAX";
                    break;
                default:
                    brightness_text = "0";
                    break;
            }

            this.filterTextOffTimer.Stop();

            this.Dispatcher.Invoke(() =>
            {
                this.filterText.Text = "밝기 : " + brightness_text;
                this.filterText.Visibility = Visibility.Visible;
            });

            this.filterTextOffTimer.Interval = new TimeSpan(0, 0, 3);
            this.filterTextOffTimer.Start();
        }

        /// <summary>
        /// Turns a camera contrast value into a label. Values outside the table show 0.
        /// </summary>
        private void ContrastTextOn(int contrast)
        {
            string contrast_text = "";

            switch (contrast)
            {
                case 0:
                    contrast_text = "MIN";
                    break;
                case 16:
                    contrast_text = "-10";
                    break;
                case 32:
                    contrast_text = "0";
                    break;
                case 48:
                    contrast_text = "+10";
                    break;
                case 64:
                    contrast_text = "MAX";
                    break;
                default:
                    contrast_text = "0";
                    break;
            }


            this.filterTextOffTimer.Stop();

            this.Dispatcher.Invoke(() =>
            {
                this.filterText.Text = "대비 : " + contrast_text;
                this.filterText.Visibility = Visibility.Visible;
            });

            this.filterTextOffTimer.Interval = new TimeSpan(0, 0, 3);
            this.filterTextOffTimer.Start();
        }

        /// <summary>
        /// Shows any text in the filter overlay for three seconds, as crop_clipboard does for its
        /// confirmation.
        /// </summary>
        private void CustomTextOn(string text)
        {
            this.filterTextOffTimer.Stop();

            this.Dispatcher.Invoke(() =>
            {
                this.filterText.Text = text;
                this.filterText.Visibility = Visibility.Visible;
            });

            this.filterTextOffTimer.Interval = new TimeSpan(0, 0, 3);
            this.filterTextOffTimer.Start();
        }

        /// <summary>
        /// The timer ticks on the UI thread and keeps running. It hides the text again every three
        /// seconds until the next show stops and restarts it.
        /// </summary>
        private void FilterTextOff(object sender, EventArgs e)
        {
            this.Dispatcher.Invoke(() =>
            {
                this.filterText.Visibility = Visibility.Hidden;
            });
        }

        #region camera set mouse process

        /// <summary>
        /// Records the press and, on a double-click outside crop mode, moves the focus box to the
        /// pointer.
        /// </summary>
        private void Camera_MouseDown(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Point p = e.GetPosition((UIElement)sender);

            this.cameraStartX = (int)p.X;
            this.cameraStartY = (int)p.Y;
            this.cameraIsDown = true;

            if (e.ClickCount == 2 && !this.crop_mode)
            {
                this.FocusByDoubleClick(sender, e);
            }
        }

        private void FocusByDoubleClick(object sender, MouseButtonEventArgs e)
        {
            System.Windows.Controls.Image image = e.Source as System.Windows.Controls.Image;

            // A focus point can only be chosen by double-click while hardware focus is off.
            if (focus_mode_get() == Focus_mode.hardware_running)
            {
                MessageBox.Show("수동 초점 지정은 하드웨어 초점 OFF일 때만 가능합니다.");
                e.Handled = true;
                return;
            }

            start = e.GetPosition(videoPlayer);
            double r_x;
            double r_y;
            coordinate_rotate_calculator(start.X, start.Y, image.ActualWidth, image.ActualHeight, out r_x, out r_y);

            // Example: an unrotated x of 324 on a 648-wide image of a 2592-wide frame gives 1296.
            // Subtracting half of a 194 box gives 1199.
            double x = frame_width * r_x / image.ActualWidth;
            double y = frame_height * r_y / image.ActualHeight;

            // make focus area in the center of mouse event.
            x -= (this.focus1_width / 2);
            y -= (this.focus1_height / 2);

            this.focus1_x = System.Convert.ToInt32(x);
            this.focus1_y = System.Convert.ToInt32(y);

            // focus_set_single clips the box again and queues a new sweep at the new place.
            this.focus_set_single();        // double click handler
        }

        /// <summary>
        /// The pan total is kept so the next drag continues from it.
        /// </summary>
        private void Camera_MouseUp(object sender, MouseButtonEventArgs e)
        {
            this.cameraIsDown = false;
            lastmoveX = moveX;
            lastmoveY = moveY;
        }

        /// <summary>
        /// Example: a press at x 100, the pointer at 60 and a previous total of 30 give moveX = 70.
        /// </summary>
        private void Camera_MouseMove(object sender, MouseEventArgs e)
        {
            if (this.cameraIsDown && zoomNum != 0)
            {
                System.Windows.Point p = e.GetPosition((UIElement)sender);
                int endX = (int)p.X;
                int endY = (int)p.Y;

                this.moveX = this.cameraStartX - endX + this.lastmoveX;
                this.moveY = this.cameraStartY - endY + this.lastmoveY;
            }
        }
        #endregion

        /// <summary>
        /// Called on the camera thread for every shown frame. The bitmap is encoded as BMP into a
        /// memory stream that the returned image reads. The caller freezes the image before handing
        /// it to the UI thread.
        /// </summary>
        public BitmapImage BitmapToBitmapImage(Bitmap bitmap)
        {
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            MemoryStream memoryStream = new MemoryStream();
            // BMP keeps the pixels unchanged, and the stream is rewound so BitmapImage reads from
            // its start.
            bitmap.Save(memoryStream, ImageFormat.Bmp);
            memoryStream.Seek(0, System.IO.SeekOrigin.Begin);
            // The stream is left open because BitmapImage reads from StreamSource.
            bitmapImage.StreamSource = memoryStream;
            bitmapImage.EndInit();


            // A full collection runs on every converted frame. This releases the large per-frame
            // bitmaps and streams, which would otherwise pile up between collections.
            System.GC.Collect();
            return bitmapImage;
        }

        /// <summary>
        /// Returns the index of the first device whose format table matches the reading camera, or
        /// -1 if none does.
        /// </summary>
        private int BN_camera_select(int device_count)
        {
            // Called for its side effects: it sets the sweep focus range and the control panel's
            // device ID.
            is_BN_camera_select();

            // The device dump runs only while camera_search_count is 1, which is the first pass
            // after startup or after a successful start.
            if (camera_search_count == 1)
            {
                trace("[CAM] Device info");
                for (int i = 0; i < device_count; i++)
                {
                    try
                    {
                        Native.UsbCamera.VideoFormat[] formats = Native.UsbCamera.GetVideoFormat(i);
                        trace("[" + i + "]");
                        for (int j = 0; j < formats.Length; j++)
                        {
                            trace(j + ". Width : " + formats[j].Size.Width + " / Height : " + formats[j].Size.Height);
                        }
                    }
                    catch (System.Exception)
                    {
                        trace("[CAM] cannot read camera : " + i);
                    }
                }
            }

            // The reading camera is recognised by its format table. The even entries 0 to 8 must
            // have these exact sizes, and the first matching device index is returned.
            for (int i = 0; i < device_count; i++)
            {
                try
                {
                    Native.UsbCamera.VideoFormat[] formats = Native.UsbCamera.GetVideoFormat(i);

                    // Devices with fewer than 6 formats are skipped. A device with 6 to 8 formats
                    // throws on formats[8], and the catch below logs it.
                    if (formats.Length < 6)
                    {
                        continue;
                    }

                    //20MP index=0 width=4656 and height=3496
                    //10MP index=2 width=4208.0 and height=3120.0
                    //5MP index=4 width=3264.0 and height=2448.0
                    //2MP index=6 width=2592.0 and height=1944.0
                    //QVGA index=8 width=2320.0 and height=1304.0

                    if (formats[0].Size.Width == 4656
                    && formats[0].Size.Height == 3496
                    && formats[2].Size.Width == 4208
                    && formats[2].Size.Height == 3120
                    && formats[4].Size.Width == 3264
                    && formats[4].Size.Height == 2448
                    && formats[6].Size.Width == 2592
                    && formats[6].Size.Height == 1944
                    && formats[8].Size.Width == 2320
                    && formats[8].Size.Height == 1304
                    )
                    {
                        return i;
                    }
                }
                catch (System.Exception)
                {
                    trace("[CAM] cannot read camera : " + i);
                }
            }
            return -1;
        }

        /// <summary>
        /// Queries the Win32_USBHub class through WMI and reads the sweep range from the serial of
        /// a matching entry.
        /// </summary>
        private bool is_BN_camera_select()
        {
            //Get All Device
            var searcher = new ManagementObjectSearcher(@"Select * From Win32_USBHub");
            // Any USB hub entry whose DeviceID ends in a segment starting with "BN" sets the focus
            // range and device ID. If several match, the last one wins.
            foreach (ManagementObject usbDevice in searcher.Get())
            {
                // The last backslash-separated part of DeviceID is used. Example: A\B\C gives C.
                var tempName = usbDevice.GetPropertyValue("DeviceID").ToString();
                var groups = tempName.Split('\\');
                var deviceId = groups[groups.Length - 1];

                if (deviceId.StartsWith("BN"))
                {
                    //Set Device ID and Focus
                    this.Dispatcher.Invoke(() =>
                    {
                        // This runs through the dispatcher because controlPanel is a UI element
                        // and this method is called from the camera thread.
                        this.FOCUS_MIN = serial_focus_min(deviceId);
                        this.FOCUS_MAX = serial_focus_max(deviceId);
                        trace("");
                        trace("[FCS] Min : " + FOCUS_MIN + " / Max : " + FOCUS_MAX);
                        trace("");
                        controlPanel.DeviceID = deviceId;
                    });
                }
                // Every hub's name is logged, whether or not it matched.
                trace("Name : " + usbDevice.GetPropertyValue("Name")?.ToString());
            }
            // Always returns true.
            return true;
        }

        #region filter time log
        /// <summary>
        /// Starts the conversion timer. camera_event brackets each conversion with
        /// filter_time_begin and filter_time_end.
        /// </summary>
        private void filter_time_init()
        {
            this.filter_time_slots_next = 0;
            this.filter_time_stopwatch.Start();
        }
        private void filter_time_begin()
        {
            this.filter_time_stopwatch.Restart();
        }
        private void filter_time_end()
        {
            // The time goes into the current slot, and the index then advances around the ring.
            this.filter_time_slots[this.filter_time_slots_next] = this.filter_time_stopwatch.ElapsedMilliseconds;
            this.filter_time_slots_next = filter_time_slots_idx_inc(filter_time_slots_next);
            this.filter_time_stopwatch.Stop();
        }
        /// <summary>
        /// Adds the last count conversion times, walking backward from the slot before
        /// filter_time_slots_next.
        /// </summary>
        private long filter_time_sum_get(int count)
        {
            int idx = filter_time_slots_idx_dec(this.filter_time_slots_next);
            long sum = 0;

            for (int i = 0; i < count; i++)
            {
                sum += this.filter_time_slots[idx];
                idx = filter_time_slots_idx_dec(idx);
            }

            return sum;
        }
        /// <summary>
        /// Example: index 49 wraps to 0.
        /// </summary>
        private int filter_time_slots_idx_inc(int idx)
        {
            idx++;
            if (idx >= FILTER_TIME_SLOT_MAX)
            {
                idx = 0;
            }
            return idx;
        }
        private int filter_time_slots_idx_dec(int idx)
        {
            idx--;
            if (idx <= 0)
            {
                idx = FILTER_TIME_SLOT_MAX - 1;
            }
            return idx;
        }
        #endregion

        #region app file store
        #region window
        private void ini_window_size_load()
        {
            // Missing or malformed entries leave the XAML default size. Only positive sizes are
            // applied.
            if (!ini.KeyExists("window_size", "config")) return;

            // Example: "1280x720" gives a width of 1280 and a height of 720.
            string[] window_size = ini.Read("window_size", "config").Split('x');

            if (window_size.Length != 2) return;

            int width = int.Parse(window_size[0]);
            int height = int.Parse(window_size[1]);

            if (width > 0 && height > 0)
            {
                System.Windows.Application.Current.MainWindow.Width = width;
                System.Windows.Application.Current.MainWindow.Height = height;
            }
            trace("[INI] Window Size = " + System.Windows.Application.Current.MainWindow.Width + " / " + System.Windows.Application.Current.MainWindow.Height);
        }

        /// <summary>
        /// Uses the same WxH form the loader splits on 'x'.
        /// </summary>
        private void ini_window_size_write(int width, int height)
        {
            ini.Write("window_size", width + "x" + height, "config");
        }

        /// <summary>
        /// Writes under its own key in the memorymask section, separate from the main window's
        /// entry.
        /// </summary>
        private void ini_window_size_write_for_MemoryMask(int width, int height)
        {
            ini.Write("memorymask_window_size", width + "x" + height, "memorymask");
        }

        /// <summary>
        /// Reads "top,left", the order ini_window_location_write stores.
        /// </summary>
        private void ini_window_location_load()
        {
            if (!ini.KeyExists("window_location", "config")) return;

            string[] window_location = ini.Read("window_location", "config").Split(',');

            if (window_location.Length != 2) return;

            int top = int.Parse(window_location[0]);
            int left = int.Parse(window_location[1]);

            // If either coordinate is 0 or below, the window keeps its default position.
            if (top > 0 && left > 0)
            {
                System.Windows.Application.Current.MainWindow.Top = top;
                System.Windows.Application.Current.MainWindow.Left = left;
            }

            trace("[INI] Window Location = " + System.Windows.Application.Current.MainWindow.Top + " / " + System.Windows.Application.Current.MainWindow.Left);
        }

        private void ini_window_location_write(int top, int left)
        {
            ini.Write("window_location", top + "," + left, "config");
        }

        private void ini_window_location_write_for_MemoryMask(int top, int left)
        {
            ini.Write("memorymask_window_location", top + "," + left, "memorymask");
        }

        /// <summary>
        /// Only Maximized is restored. Any other stored state leaves the XAML default.
        /// </summary>
        private void ini_window_state_load()
        {
            if (!ini.KeyExists("window_state", "config")) return;

            if (ini.Read("window_state", "config").Equals("Maximized"))
            {
                System.Windows.Application.Current.MainWindow.WindowState = WindowState.Maximized;
            }
            trace("[INI] Window State = " + System.Windows.Application.Current.MainWindow.WindowState);
        }

        private void ini_window_state_write(WindowState state)
        {
            ini.Write("window_state", state.ToString(), "config");
        }

        /// <summary>
        /// Stores the bool as its text form, True or False.
        /// </summary>
        private void ini_auto_focus_write(bool auto_focus)
        {
            ini.Write("auto_focus", auto_focus.ToString(), "config");
        }
        #endregion
        #region filter
        private void ini_filter_value_load()
        {
            if (!ini.KeyExists("brightness_step", "filter")) return;

            string brightness_str = ini.Read("brightness_step", "filter");
            try
            {
                int brightness = int.Parse(brightness_str);
                // A value outside -2..2, or text that is not a number, leaves the step at its
                // current value.
                if (brightness >= -2 && brightness <= 2)
                {
                    this.video_set_brightness_step = brightness;
                }
            }
            catch { }
            trace("[INI] Filter Brightness Step = " + this.video_set_brightness_step);

            // Contrast is read only when a brightness entry exists, because the method returns
            // early without one.
            if (!ini.KeyExists("contrast_step", "filter")) return;

            string contrast_str = ini.Read("contrast_step", "filter");
            try
            {
                int contrast = int.Parse(contrast_str);
                if (contrast >= -2 && contrast <= 2)
                {
                    this.video_set_contrast_step = contrast;
                }
            }
            catch { }
            trace("[INI] Filter Contrast Step = " + this.video_set_contrast_step);
        }

        private void ini_filter_value_write(int rotate, int brightness, int contrast)
        {
            ini.Write("brightness_step", brightness.ToString(), "filter");
            ini.Write("contrast_step", contrast.ToString(), "filter");
        }
        #endregion
        #region test
        private void ini_test_camera_load()
        {
            if (!ini.KeyExists("TEST_camera_idx", "config")) return;

            string TEST_camera_idx_str = ini.Read("TEST_camera_idx", "config");
            try
            {
                // Text that is not a number leaves -1, which means no test camera.
                this.TEST_camera_idx = int.Parse(TEST_camera_idx_str);
            }
            catch { }
            trace("[INI] Test Camera Index = " + this.TEST_camera_idx);
        }
        #endregion focus
        /// <summary>
        /// Reads "XxY", the form ini_focus_location_write stores.
        /// </summary>
        private void ini_focus_location_load()
        {
            if (!ini.KeyExists("location", "focus")) return;

            string[] location = ini.Read("location", "focus").Split('x');

            if (location.Length != 2) return;

            int x = int.Parse(location[0]);
            int y = int.Parse(location[1]);

            // Zero or negative coordinates are ignored, so the focus location stays at its
            // default.
            if (x > 0 && y > 0)
            {
                // Saved as the reset position only. It is not copied to focus1_x or focus1_y here.
                this.focus_x_init = x;
                this.focus_y_init = y;
            }

            trace("[INI] Focus Location = " + this.focus_x_init + " / " + this.focus_y_init);
        }
        private void ini_focus_location_write(int x, int y)
        {
            ini.Write("location", x + "x" + y, "focus");
        }
        private void ini_focus_init_load()
        {
            if (!ini.KeyExists("focus_init", "focus")) return;

            int focus = int.Parse(ini.Read("focus_init", "focus"));

            if (focus > 0)
            {
                // Only a positive value is kept.
                this.focus_best = focus;
            }

            trace("[INI] Focus Init Value = " + this.focus_best);
        }
        private void ini_focus_init_write(int focus)
        {
            ini.Write("focus_init", focus.ToString(), "focus");
        }
        #endregion
        #region Resolution
        private void ini_resolution_load()
        {
            string resolution_str;
            if(ini.KeyExists("resolution", "config"))
            {
                resolution_str = ini.Read("resolution", "config");
            }
            else
            {
                // Without an entry the combo index defaults to 3, which maps to format 6.
                resolution_str = "3";
            }
            
            trace("[INI] Resolution = " + resolution_str);

            //Compatible with version 257 and before
            if (resolution_str.Equals("high"))
            {
                // The older text values "high" and "low" map to combo indices 0 and 3.
                resolution_str = "0";
            }
            if (resolution_str.Equals("low"))
            {
                resolution_str = "3";
            }

            int resolution_int;
            try
            {
                resolution_int = int.Parse(resolution_str);
            }
            catch (Exception)
            {
                // Text that still does not parse falls back to combo index 3.
                resolution_int = 3;
            }

            this.resolutionFormatIdx = resolutionFormatIndex_from_comboIndex(resolution_int);

            // ComboInit is cleared before setting SelectedIndex, so ResolutionChange ignores this
            // selection.
            this.ComboInit = false;
            this.controlPanel.SelectedIndex = resolution_int;

            trace("[INI] Format idx = " + this.resolutionFormatIdx);
        }
        private void ini_resolution_write(int combo_idx)
        {
            // Stores the combo index that ini_resolution_load parses back.
            ini.Write("resolution", combo_idx.ToString(), "config");
        }
        #endregion
        #endregion app file store

        #region Debug

        /// <summary>
        /// Sets up the shared trace log. The constructor calls it before the first trace.
        /// </summary>
        public void trace_init()
        {
            Trace.init();
        }
        /// <summary>
        /// Forwards to the shared Trace class, so every log line in this window goes to one place.
        /// </summary>
        private void trace(string str)
        {
            Trace.trace(str);
        }

        #endregion Debug

        #region Exception
        public void exception_init()
        {
            // Registers exception_handler for exceptions that no code catches, on any thread of
            // this application domain.
            AppDomain.CurrentDomain.UnhandledException += exception_handler;
        }
        /// <summary>
        /// A new file logger is built on every call. The exception is also written to Trace.log.
        /// </summary>
        private void exception_handler(object sender, UnhandledExceptionEventArgs e)
        {
            // Unhandled exceptions are written as JSON to Exception.txt, with files up to 1 GB and
            // at most 31 kept.
            var serilog = new Serilog.LoggerConfiguration().Enrich
                .WithExceptionDetails().WriteTo
                .File(new Serilog.Formatting.Json.JsonFormatter(renderMessage: true), "Exception.txt",
                    fileSizeLimitBytes: 1073741824, retainedFileCountLimit: 31).CreateLogger();

            Trace.log.Error(e.ExceptionObject as Exception, "Exception");
            serilog.Error(e.ExceptionObject as Exception, "Exception");
        }
        #endregion

        #region UsbNotification

        /// <summary>
        /// Hooks the window procedure and registers for device notifications. It needs the window
        /// handle, which exists once Loaded has fired.
        /// </summary>
        private void usb_notif_init()
        {
            HwndSource mainWindowSrc = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            // A null source means neither the hook nor the registration happens.
            if(mainWindowSrc != null)
            {
                IntPtr mainWindowHandle = mainWindowSrc.Handle;
                mainWindowSrc.AddHook(usb_notif_HwndHandler);
                UsbNotification.RegisterUsbDeviceNotification(mainWindowHandle);
            }
        }
        private void usb_notif_shutdown()
        {
            UsbNotification.UnregisterUsbDeviceNotification();
        }
        /// <summary>
        /// Standard Win32 values of WM_DEVICECHANGE and its arrival and remove-complete events.
        /// </summary>
        private const int WM_DEVICECHANGE = 0x0219;
        private const int DBT_DEVICEARRIVAL = 0x8000;
        private const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
        private IntPtr usb_notif_HwndHandler(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam, ref bool handled)
        {
            if (msg == WM_DEVICECHANGE)
            {
                trace("[USB] USB Notification wparam=" + wparam.ToString());
                // wparam carries the device event code, compared with the two DBT_ values below.
                int param = wparam.ToInt32();
                switch (param)
                {
                    case DBT_DEVICEARRIVAL:
                        trace("[USB] DBT_DEVICEARRIVAL");
                        break;
                    case DBT_DEVICEREMOVECOMPLETE:
                        trace("[USB] DBT_DEVICEREMOVECOMPLETE");
                        break;
                }
            }
            // Device-change messages are only logged. Leaving handled false lets WPF keep
            // processing them.
            handled = false;
            return IntPtr.Zero;
        }

        #endregion USB Notification

        #region FPS
        /// <summary>
        /// Start leaves an already running stopwatch going, so time stamps keep rising across
        /// camera restarts. Clearing fps_ready makes the ring fill again before any rate is given.
        /// </summary>
        private void fps_init()
        {
            this.fps_slots_next = 0;
            this.fps_ready = 0;
            this.fps_stopwatch.Start();
        }
        /// <summary>
        /// Stores a stamp for this frame and returns a rate in frames per second, or 0. With idx -1
        /// it returns a rate on every call once the ring is full.
        /// </summary>
        private double fps_get_general(int idx)
        {
            long time_raw = this.fps_stopwatch.ElapsedMilliseconds;

            // store new time stamp of current frame
            this.fps_slots[this.fps_slots_next] = time_raw;

            // calc next slot index and detect wrap around
            this.fps_slots_next = fps_slots_idx_inc(this.fps_slots_next);
            // The next index returns to 0 only after all 11 slots are filled. From then on every
            // slot holds a real time stamp.
            if (this.fps_slots_next == 0)
            {
                this.fps_ready = 1;
            }

            // Until the first wrap, the oldest slot may still be 0. A rate taken from it would be
            // too low, so 0 is returned.
            if (this.fps_ready == 0)  // wrap around happened first time
            {
                return 0;
            }
            else
            {
                if (idx != -1)
                {
                    // With idx 0 (fps_get_periodic), a rate is returned only when the ring has
                    // just wrapped, which is once every 11 frames. camera_event only updates the
                    // fps text when the result is above 0, so the display changes about once per
                    // 11 frames.
                    if (idx != this.fps_slots_next)
                    {
                        // we will return 0 for robustness
                        return 0;
                    }
                }

                // Once all 11 slots hold stamps, the slot at fps_slots_next is the oldest one, 10
                // frame intervals back, so the rate is 10 frames over that span. Example: 10
                // frames in 500 ms gives 10 / 0.5 = 20 fps.
                return 10 / ((time_raw - this.fps_slots[this.fps_slots_next]) / 1000.0);
            }
        }
        /// <summary>
        /// Returns a rate on every call once the ring is full.
        /// </summary>
        private double fps_get()
        {
            return fps_get_general(-1);
        }
        /// <summary>
        /// Returns a rate once every 11 frames, and 0 on the other calls.
        /// </summary>
        private double fps_get_periodic()
        {
            return fps_get_general(0);
        }

        /// <summary>
        /// Example: index 10 wraps to 0, which marks a full pass over the ring.
        /// </summary>
        private int fps_slots_idx_inc(int idx)
        {
            idx++;

            if (idx >= FPS_SLOT_MAX)
            {
                idx = 0;
            }
            return idx;
        }
        #endregion

        #region serial
        private int serial_focus_min(string serial)
        {
            // Characters 8 to 10 of the device serial hold the focus minimum as three digits. If
            // they are not numeric, FOCUS_MIN_DEFAULT is used.
            string search = serial.Substring(8, 3);
            try
            {
                // Example: if characters 8 to 10 are "070", the minimum is 70.
                return int.Parse(search);
            }
            catch (Exception)
            {
                return FOCUS_MIN_DEFAULT;
            }
        }

        private int serial_focus_max(string serial)
        {
            // Characters 11 to 13 hold the focus maximum, with FOCUS_MAX_DEFAULT if they are not
            // numeric.
            string search = serial.Substring(11, 3);
            try
            {
                // Example: if characters 11 to 13 are "400", the maximum is 400.
                return int.Parse(search);
            }
            catch (Exception)
            {
                return FOCUS_MAX_DEFAULT;
            }
        }
        #endregion


        /// <summary>
        /// Handler for battery ticks. obj true shows the memory mask control and creates the say
        /// control. false hides the memory mask control and removes the say control.
        /// </summary>
        private void BatteryTick(bool obj)
        {
            if(obj)
            {
                this.memoryMaskControl.Visibility = Visibility.Visible;
            }
            else
            {
                this.memoryMaskControl.Visibility = Visibility.Hidden;
            }
            
            // The say control is created when obj is true and disposed when it turns false, so at
            // most one exists.
            if(this.sayControl == null && obj == true)
            {
                this.sayControl = new Say.SayControl();
                this.sayAreaGrid.Children.Add(this.sayControl);
            }
            else if(this.sayControl != null && obj == false)
            {
                this.sayAreaGrid.Children.Remove(this.sayControl);
                this.sayControl.Dispose();
                this.sayControl = null;
            }
        }
    }
}
