/*
 * Runs a block-building game window in WPF. A Viewport3D holds the world group, which contains the
 * light rig, the scenery of bricks and the avatar, and a per-frame CompositionTarget.Rendering
 * handler drives walking, jumping, landing, debris physics, a smoothed follow camera and a
 * software shadow map drawn into an image laid over the viewport. Bricks and avatar parts are
 * tracked in lists plus lookups from every GeometryModel3D they own, so hit tests map clicks back
 * to them, and knocking a part off turns it into a falling brick. Shadow triangles for still
 * bricks are cached and regathered only after a change marks them dirty, and the map's resolution
 * follows its measured cost. Places are read and written as text through PlaceFormat; loading
 * replaces all unlocked bricks and respawns the character.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using VerticalAlignment = System.Windows.VerticalAlignment;

namespace RublocksClient
{
    /// <summary>
    /// Input handlers and the Rendering handler both run on the UI thread. Handlers change keys,
    /// tools and camera angles, and OnRendering reads them every frame, so the shared fields need
    /// no locking.
    /// </summary>
    public sealed class MainWindow : Window
    {
        // The shadow map is rendered at a lower resolution when building it
        // takes too much of a frame.
        private static readonly double[] ShadowScaleLadder = { 1.0, 0.75, 2.0 / 3.0, 0.5 };

        /// <summary>
        /// Upper bound in milliseconds for the smoothed cost of gathering triangles plus rendering
        /// the map. AdjustShadowScale steps down the ladder above it and back up below 60 percent
        /// of it, which is 3 ms.
        /// </summary>
        private const double ShadowBudgetMs = 5.0;

        private readonly Viewport3D viewport;
        private readonly PerspectiveCamera camera;
        private readonly Model3DGroup world;
        private readonly Model3DGroup scenery;
        private readonly Model3DGroup avatar;
        private readonly List<Brick> bricks = new List<Brick>();
        /// <summary>
        /// Maps the box, stud and inlet models of each brick to that brick, so a hit on any of its
        /// surfaces resolves to it. AddBrick, RemoveBrick and DetachAvatarPartCore keep it in step
        /// with scenery.
        /// </summary>
        private readonly Dictionary<GeometryModel3D, Brick> brickLookup = new Dictionary<GeometryModel3D, Brick>();
        private readonly List<AvatarPart> avatarParts = new List<AvatarPart>();
        /// <summary>
        /// Same mapping for avatar parts that are still attached. Entries are dropped when a part
        /// is detached or hidden, so clicks on the figure only ever find attached parts.
        /// </summary>
        private readonly Dictionary<GeometryModel3D, AvatarPart> avatarPartLookup = new Dictionary<GeometryModel3D, AvatarPart>();
        /// <summary>
        /// Bricks made from knocked-off avatar parts. They are also in bricks, only these are
        /// stepped by UpdateDynamicParts, and ResetCharacter clears them.
        /// </summary>
        private readonly List<Brick> characterDebris = new List<Brick>();
        /// <summary>
        /// A rotation about +Y followed by a translation to playerPosition. The rotation angle is
        /// the figure's facing in degrees, and the footprint, debris and shadow code read it too.
        /// </summary>
        private readonly Transform3DGroup avatarTransform;
        private readonly AxisAngleRotation3D avatarRotation;
        private readonly TranslateTransform3D avatarTranslation;
        /// <summary>
        /// Keys currently held. PreviewKeyDown fills the set; key up, window deactivation and death
        /// empty it. The frame loop polls it for movement.
        /// </summary>
        private readonly HashSet<Key> keys = new HashSet<Key>();
        private readonly TextBlock status;
        private readonly TextBlock modeLabel;
        private readonly Border toolboxPanel;
        private readonly Border playerPanel;
        private readonly TextBox chatInput;
        private readonly StackPanel hotbar;
        private readonly Dictionary<string, Button> toolButtons = new Dictionary<string, Button>();
        private readonly Color[] paintColors = {
            Color.FromRgb(196,40,28), Color.FromRgb(13,105,172), Color.FromRgb(245,205,48),
            Color.FromRgb(75,151,75), Color.FromRgb(163,162,165), Color.FromRgb(151,105,91),
            Color.FromRgb(123,47,123)
        };
        /// <summary>
        /// The vector BrickVisual exposes, handed to the shadow renderer every frame.
        /// </summary>
        private static readonly Vector3D SunDirection = BrickVisual.SunDirection;
        private readonly ShadowMapRenderer shadowMapRenderer;
        private readonly Image shadowOverlay;
        /// <summary>
        /// Overlay pixels. Recreated whenever the viewport size times shadowScale rounds to a
        /// different pixel size.
        /// </summary>
        private WriteableBitmap shadowBitmap;
        private double shadowScale = 1.0;
        /// <summary>
        /// Moving average of the per-frame shadow cost in milliseconds. Zero means there is no
        /// sample yet at the current scale.
        /// </summary>
        private double shadowCostMs;
        private readonly Stopwatch shadowClock = new Stopwatch();
        /// <summary>
        /// Triangles handed to the renderer each frame: the cached static set plus freshly gathered
        /// moving debris and attached avatar parts.
        /// </summary>
        private readonly List<ShadowTriangle> shadowTriangles = new List<ShadowTriangle>();
        private Border healthMeter;
        private TextBlock placeholderNotice;
        private Grid gameSurface;
        private Brick selected;
        private string activeTool = "Select";
        private bool editMode = true;
        private bool rightDragging;
        private bool fullscreen;
        private Point lastMouse;
        private WindowStyle oldWindowStyle;
        private WindowState oldWindowState;
        private ResizeMode oldResizeMode;
        private Rect oldWindowBounds;
        private bool oldTopmost;
        private DateTime lastFrame;
        private PlaceData currentPlace;
        /// <summary>
        /// Feet point of the character in world units. The avatar's parts are laid out from local Y
        /// 0 at the feet, and the camera aims 3 above this point.
        /// </summary>
        private Point3D playerPosition = new Point3D(0,0,0);
        /// <summary>
        /// Vertical speed in units per second, positive upward. Falling is capped at -55.
        /// </summary>
        private double verticalVelocity;
        /// <summary>
        /// Planar velocity. Its Y stays zero because it is built only from the forward and right
        /// vectors, which have no Y part.
        /// </summary>
        private Vector3D horizontalVelocity;
        /// <summary>
        /// Set only by a landing that does not bounce. Jumping requires it.
        /// </summary>
        private bool grounded = true;
        /// <summary>
        /// Camera orbit angles in degrees and distance in world units. Pitch is kept within
        /// -89..89. Distance is kept at 9 or more, with an upper limit of 42 from the buttons or 80
        /// from the wheel.
        /// </summary>
        private double cameraYaw = 0;
        private double cameraPitch = 18;
        private double cameraDistance = 23;
        /// <summary>
        /// Eased camera position and look-at point. While cameraReady is false, the next
        /// UpdateCamera snaps both to their exact desired values instead of easing.
        /// </summary>
        private Point3D smoothedCameraPosition;
        private Point3D smoothedCameraTarget;
        private bool cameraReady;
        /// <summary>
        /// Facing derived from the direction of travel. The rendered angle, avatarRotation.Angle,
        /// is eased toward it.
        /// </summary>
        private double targetAvatarYaw = 180;
        private int brickCounter;
        private bool dead;
        /// <summary>
        /// Seconds left before respawn while dead. KillCharacter starts it at 1.
        /// </summary>
        private double respawnTimer;
        /// <summary>
        /// Set when a still brick is added, removed or moved. BuildShadowTriangles then regathers
        /// shadowStatic once and clears the flag.
        /// </summary>
        private bool shadowStaticDirty = true;
        private readonly List<ShadowTriangle> shadowStatic = new List<ShadowTriangle>();
        /// <summary>
        /// Index into ShadowScaleLadder from which shadowScale was read.
        /// </summary>
        private int shadowScaleStep;

        /// <summary>
        /// Builds everything in a fixed order: the world group and camera, then the avatar, then
        /// the UI pieces that BuildInterface lays out, then the default baseplate and any startup
        /// place. Only after that does it hook input and the per-frame handler.
        /// </summary>
        public MainWindow(string startupPlaceText, string startupPlaceLabel)
        {
            Title = "Rublocks - [Baseplate.rbl]";
            Width = 1024;
            Height = 768;
            MinWidth = 640;
            MinHeight = 480;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            WindowStyle = WindowStyle.SingleBorderWindow;
            ResizeMode = ResizeMode.CanResize;
            WindowState = WindowState.Maximized;
            Background = new SolidColorBrush(Color.FromRgb(198,198,198));
            FontFamily = new FontFamily("Tahoma");
            FontSize = 11;

            // scenery holds every brick model. BuildDefaultPlace later clears world and re-adds
            // scenery together with the light rig and the avatar.
            world = new Model3DGroup();
            scenery = new Model3DGroup();
            world.Children.Add(scenery);
            camera = new PerspectiveCamera();
            camera.FieldOfView = 58;
            viewport = new Viewport3D();
            viewport.Camera = camera;
            viewport.ClipToBounds = true;
            // Focusable, so that clicks and buttons can return keyboard focus to the 3D view.
            viewport.Focusable = true;
            var visual = new ModelVisual3D();
            visual.Content = world;
            viewport.Children.Add(visual);

            // The shadow map is drawn as an image laid over the 3D world.
            shadowMapRenderer = new ShadowMapRenderer();
            // The overlay is not hit-testable, so clicks pass through it to the viewport below.
            // Nearest-neighbor scaling keeps a reduced-resolution map blocky rather than blurred
            // when Fill stretches it over the view.
            shadowOverlay = new Image { IsHitTestVisible = false, Stretch = Stretch.Fill,
                SnapsToDevicePixels = true };
            RenderOptions.SetBitmapScalingMode(shadowOverlay,
                BitmapScalingMode.NearestNeighbor);

            // The figure starts facing 180 degrees, and ResetCharacter restores the same angle.
            avatarRotation = new AxisAngleRotation3D(new Vector3D(0, 1, 0), 180);
            avatarTranslation = new TranslateTransform3D();
            avatarTransform = new Transform3DGroup();
            avatarTransform.Children.Add(new RotateTransform3D(avatarRotation));
            avatarTransform.Children.Add(avatarTranslation);
            // One transform is shared by the whole avatar group. The shadow code reuses it as the
            // parent transform for attached parts.
            avatar = BuildAvatar();
            avatar.Transform = avatarTransform;
            world.Children.Add(avatar);

            status = new TextBlock();
            status.Text = "Ready";
            status.VerticalAlignment = VerticalAlignment.Center;
            status.Margin = new Thickness(6,0,0,0);
            modeLabel = new TextBlock();
            modeLabel.Text = "EDIT MODE";
            modeLabel.Foreground = Brushes.DarkGreen;
            modeLabel.FontWeight = FontWeights.Bold;
            modeLabel.VerticalAlignment = VerticalAlignment.Center;
            // These pieces are created before BuildInterface, which places playerPanel into the
            // game grid.
            toolboxPanel = BuildToolbox();
            toolboxPanel.Visibility = Visibility.Collapsed;
            playerPanel = BuildPlayerPanel();
            chatInput = BuildChatInput();
            chatInput.Visibility = Visibility.Collapsed;
            hotbar = BuildHotbar();
            // BuildInterface also assigns gameSurface and placeholderNotice, which the mouse hooks
            // and UpdatePlaceholderNotice below depend on.
            Content = BuildInterface();
            // Clears world, rebuilds it with the light rig, scenery and avatar, and adds the
            // locked baseplate.
            BuildDefaultPlace();
            // With no startup text, currentPlace stays null and the placeholder notice stays
            // visible.
            if (!string.IsNullOrEmpty(startupPlaceText))
            {
                LoadPlaceFromText(startupPlaceText, startupPlaceLabel);
            }
            UpdatePlaceholderNotice();
            UpdateAvatarTransform();
            UpdateCamera();

            PreviewKeyDown += OnKeyDown;
            PreviewKeyUp += OnKeyUp;
            // Key-up events are not delivered once the window loses focus. Held keys are therefore
            // dropped so the figure does not keep walking by itself.
            Deactivated += delegate { keys.Clear(); };
            // Orbit and zoom use preview events on the whole game grid, so they also work over the
            // overlaid panels. Left clicks go to the viewport only.
            gameSurface.PreviewMouseRightButtonDown += OnRightMouseDown;
            gameSurface.PreviewMouseRightButtonUp += OnRightMouseUp;
            gameSurface.PreviewMouseMove += OnMouseMove;
            gameSurface.PreviewMouseWheel += OnMouseWheel;
            viewport.MouseLeftButtonDown += OnLeftMouseDown;
            // CompositionTarget.Rendering is a static event, so the handler is removed on close.
            // Otherwise it would keep firing and keep the window referenced.
            Closed += delegate { CompositionTarget.Rendering -= OnRendering; };
            CompositionTarget.Rendering += OnRendering;
            // Set last, so the first frame's dt is measured from the end of setup.
            lastFrame = DateTime.UtcNow;
        }

        /// <summary>
        /// Docks the menu at the top and the status bar at the bottom, and the game grid fills the
        /// rest. The grid layers back to front in child order: viewport, shadow overlay, toolbar,
        /// player list, health, camera buttons, toolbox, hotbar, chat box, then the notice. All of
        /// them share one cell and are placed by alignment and margins.
        /// </summary>
        private UIElement BuildInterface()
        {
            var root = new DockPanel { LastChildFill = true };
            var menu = new Menu { Items = {
                new MenuItem { Header = "_File", Items = { MenuEntry("_New", NewPlace), MenuEntry("_Open...", OpenPlace),
                    MenuEntry("_Save...", SavePlace), MenuEntry("E_xit", () => Close()) } },
                new MenuItem { Header = "_View", Items = { MenuEntry("_Toolbox", ToggleToolbox), MenuEntry("_Player List", TogglePlayers),
                    MenuEntry("_Reset Camera", ResetCamera), MenuEntry("_Fullscreen", ToggleFullscreen) } },
                new MenuItem { Header = "_Game", Items = { MenuEntry("_Reset Character", () => KillCharacter(true)) } }
            }};
            DockPanel.SetDock(menu, Dock.Top);
            root.Children.Add(menu);
            var statusBar = new StatusBar { Items = { modeLabel, new Separator(), status } };
            DockPanel.SetDock(statusBar, Dock.Bottom);
            root.Children.Add(statusBar);
            var game = new Grid { Background = CreateSkyBrush() };
            gameSurface = game;
            game.Children.Add(viewport);
            game.Children.Add(shadowOverlay);
            var toolbar = new Border { Width = 370, Height = 23, HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top, Background = new SolidColorBrush(Color.FromArgb(145,198,198,198)),
                Child = BuildTopToolbar() };
            game.Children.Add(toolbar);
            playerPanel.HorizontalAlignment = HorizontalAlignment.Right;
            playerPanel.VerticalAlignment = VerticalAlignment.Top;
            playerPanel.Margin = new Thickness(0, 8, 9, 0);
            game.Children.Add(playerPanel);
            FrameworkElement health = BuildHealthPanel();
            health.HorizontalAlignment = HorizontalAlignment.Right;
            health.VerticalAlignment = VerticalAlignment.Top;
            // The top margin of 178 places the meter well below the 58-high player panel, which
            // starts 8 from the top.
            health.Margin = new Thickness(0, 178, 15, 0);
            game.Children.Add(health);
            FrameworkElement cameraControls = BuildCameraControls();
            cameraControls.HorizontalAlignment = HorizontalAlignment.Right;
            cameraControls.VerticalAlignment = VerticalAlignment.Bottom;
            cameraControls.Margin = new Thickness(0, 0, 9, 9);
            game.Children.Add(cameraControls);
            // The toolbox sits below the 23-high toolbar, and the chat box above the hotbar's
            // 49-high row.
            toolboxPanel.HorizontalAlignment = HorizontalAlignment.Left;
            toolboxPanel.VerticalAlignment = VerticalAlignment.Top;
            toolboxPanel.Margin = new Thickness(8, 31, 0, 0);
            game.Children.Add(toolboxPanel);
            hotbar.HorizontalAlignment = HorizontalAlignment.Center;
            hotbar.VerticalAlignment = VerticalAlignment.Bottom;
            game.Children.Add(hotbar);
            chatInput.HorizontalAlignment = HorizontalAlignment.Left;
            chatInput.VerticalAlignment = VerticalAlignment.Bottom;
            chatInput.Margin = new Thickness(8, 0, 0, 57);
            game.Children.Add(chatInput);
            placeholderNotice = BuildPlaceholderNotice();
            game.Children.Add(placeholderNotice);
            root.Children.Add(game);
            return root;
        }

        private TextBlock BuildPlaceholderNotice()
        {
            return new TextBlock
            {
                Text = "This is not a real place",
                Foreground = Brushes.White,
                FontSize = 13,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 34, 0, 0),
                IsHitTestVisible = false
            };
        }

        /// <summary>
        /// The null check covers calls made before BuildInterface creates the notice. The notice
        /// shows while no place has been loaded or saved.
        /// </summary>
        private void UpdatePlaceholderNotice()
        {
            if (placeholderNotice == null) return;
            placeholderNotice.Visibility = currentPlace == null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Frozen because it never changes after creation.
        /// </summary>
        private Brush CreateSkyBrush()
        {
            var brush = new LinearGradientBrush();
            brush.StartPoint = new Point(0.5, 0);
            brush.EndPoint = new Point(0.5, 1);
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(58,122,196), 0));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(112,172,224), .55));
            brush.GradientStops.Add(new GradientStop(Color.FromRgb(178,214,240), 1));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Only the meter's background changes later: red on death, back to green on respawn.
        /// </summary>
        private FrameworkElement BuildHealthPanel()
        {
            var panel = new StackPanel { Width = 72 };
            healthMeter = new Border { Width = 9, Height = 96, HorizontalAlignment = HorizontalAlignment.Center,
                Background = new SolidColorBrush(Color.FromArgb(215,53,218,12)) };
            panel.Children.Add(healthMeter);
            var label = new TextBlock { Text = "Health", Foreground = new SolidColorBrush(Color.FromRgb(14,20,206)),
                FontFamily = new FontFamily("Comic Sans MS"), FontStyle = FontStyles.Italic,
                FontWeight = FontWeights.Bold, FontSize = 16, TextAlignment = TextAlignment.Center,
                Margin = new Thickness(0,1,0,0) };
            panel.Children.Add(label);
            return panel;
        }

        /// <summary>
        /// A two-by-two grid with tilt up and zoom in on top, and tilt down and zoom out below.
        /// Each button changes one camera value by a fixed step within its clamp, redraws the
        /// camera at once and hands keyboard focus back to the 3D view.
        /// </summary>
        private FrameworkElement BuildCameraControls()
        {
            var grid = new Grid { Width = 50, Height = 50 };
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            grid.RowDefinitions.Add(new RowDefinition());
            // Pitch stays inside -89..89 so the look direction never lines up with the up vector.
            Button tiltUp = CameraButton("↑", () => { cameraPitch = Math.Min(89, cameraPitch + 4); UpdateCamera(); });
            Button zoomIn = CameraButton("+", () => { cameraDistance = Math.Max(9, cameraDistance - 2); UpdateCamera(); });
            Button tiltDown = CameraButton("↓", () => { cameraPitch = Math.Max(-89, cameraPitch - 4); UpdateCamera(); });
            // The zoom buttons stop at 42 while the wheel allows up to 80. Both stop at 9 at the
            // near end.
            Button zoomOut = CameraButton("−", () => { cameraDistance = Math.Min(42, cameraDistance + 2); UpdateCamera(); });
            Grid.SetColumn(zoomIn, 1);
            Grid.SetRow(tiltDown, 1);
            Grid.SetColumn(zoomOut, 1); Grid.SetRow(zoomOut, 1);
            grid.Children.Add(tiltUp); grid.Children.Add(zoomIn); grid.Children.Add(tiltDown); grid.Children.Add(zoomOut);
            return grid;
        }

        private Button CameraButton(string text, Action action)
        {
            // The ellipse clip, centered at 10.5 with radius 10.5, matches the 21 by 21 button and
            // makes it round.
            var button = new Button { Width = 21, Height = 21, Margin = new Thickness(2), Padding = new Thickness(0),
                Content = text, FontFamily = new FontFamily("Arial"), FontWeight = FontWeights.Bold,
                FontSize = 15, Background = new SolidColorBrush(Color.FromArgb(185,255,255,255)),
                BorderBrush = Brushes.DimGray, BorderThickness = new Thickness(1),
                Clip = new EllipseGeometry(new Point(10.5,10.5),10.5,10.5) };
            button.Click += delegate { action(); viewport.Focus(); };
            return button;
        }

        private StackPanel BuildTopToolbar()
        {
            return new StackPanel { Orientation = Orientation.Horizontal, Height = 23,
                Children = {
                    TopButton("Toolbox", () => { ToggleToolbox(); viewport.Focus(); }),
                    TopButton("Edit Mode", ToggleEditMode),
                    TopButton("Fullscreen", ToggleFullscreen),
                    TopButton("Exit", () => Close())
                }};
        }

        private Button TopButton(string title, Action action)
        {
            // Exit is narrower so the four buttons fill the 370-pixel toolbar exactly: 3 × 100 +
            // 70.
            var button = new Button { Content = title, Width = title == "Exit" ? 70 : 100, Height = 23,
                Margin = new Thickness(0), Padding = new Thickness(4,0,4,0), Background = Brushes.Transparent,
                BorderThickness = new Thickness(0), Foreground = new SolidColorBrush(Color.FromRgb(72,72,72)),
                FontFamily = new FontFamily("Arial"), FontWeight = FontWeights.Bold,
                FontStyle = FontStyles.Italic, FontSize = 12 };
            button.Click += delegate { action(); };
            return button;
        }

        /// <summary>
        /// A menu item that runs the action when clicked.
        /// </summary>
        private MenuItem MenuEntry(string title, Action action)
        {
            var item = new MenuItem { Header = title };
            item.Click += delegate { action(); };
            return item;
        }

        /// <summary>
        /// The toolbox labels differ from the internal tool names: Grab picks Select, Clone picks
        /// Copy and Hammer picks Delete. The rest match.
        /// </summary>
        private Border BuildToolbox()
        {
            var border = new Border { Width = 124, Padding = new Thickness(4), Background = new SolidColorBrush(Color.FromArgb(195,212,208,200)),
                BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1) };
            var stack = new StackPanel();
            var label = new TextBlock { Text = "Toolbox", FontWeight = FontWeights.Bold, Margin = new Thickness(2,0,0,3) };
            stack.Children.Add(label);
            string[] titles = { "Grab", "Clone", "Hammer", "Brick", "Paint", "Move" };
            string[] names = { "Select", "Copy", "Delete", "Brick", "Paint", "Move" };
            for (int i = 0; i < titles.Length; i++)
            {
                // Copied into a local on every pass, so each click handler keeps its own name
                // rather than reading the loop index after the loop has moved on.
                string captured = names[i];
                var button = new Button { Content = (i + 1).ToString(CultureInfo.InvariantCulture) + "  " + titles[i],
                    HorizontalContentAlignment = HorizontalAlignment.Left, Margin = new Thickness(0,1,0,1),
                    Height = 23 };
                button.Click += delegate { SetTool(captured); };
                stack.Children.Add(button);
            }
            border.Child = stack;
            return border;
        }

        private Border BuildPlayerPanel()
        {
            var border = new Border { Width = 200, Height = 58, Padding = new Thickness(5,1,5,2),
                Background = new SolidColorBrush(Color.FromArgb(135,188,188,188)), BorderThickness = new Thickness(0) };
            var stack = new StackPanel();
            var title = new TextBlock { Text = "Player List", FontFamily = new FontFamily("Comic Sans MS"),
                FontSize = 17, FontStyle = FontStyles.Italic, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
                TextAlignment = TextAlignment.Left };
            stack.Children.Add(title);
            var player = new TextBlock { Text = "Player", Foreground = new SolidColorBrush(Color.FromRgb(32,37,203)),
                FontFamily = new FontFamily("Comic Sans MS"), FontSize = 16, FontStyle = FontStyles.Italic,
                FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Left };
            stack.Children.Add(player);
            border.Child = stack;
            return border;
        }

        /// <summary>
        /// Enter posts the trimmed text to the status line only when it is not blank, and Escape
        /// discards it. Both clear the box, hide it and hand focus back to the viewport. Losing
        /// focus hides the box only when it holds no text.
        /// </summary>
        private TextBox BuildChatInput()
        {
            var box = new TextBox { Width = 265, Height = 23, Padding = new Thickness(4,2,4,2) };
            box.LostKeyboardFocus += delegate { if (string.IsNullOrWhiteSpace(box.Text)) box.Visibility = Visibility.Collapsed; };
            box.PreviewKeyDown += delegate(object sender, KeyEventArgs e) {
                if (e.Key == Key.Return)
                {
                    string message = box.Text.Trim();
                    if (message.Length > 0) SetStatus("[Player]: " + message);
                    box.Text = ""; box.Visibility = Visibility.Collapsed; viewport.Focus(); e.Handled = true;
                }
                else if (e.Key == Key.Escape)
                {
                    box.Text = ""; box.Visibility = Visibility.Collapsed; viewport.Focus(); e.Handled = true;
                }
            };
            return box;
        }

        /// <summary>
        /// Each button is stored under its tool name so HighlightToolButton can recolour it. The
        /// final call marks the initial tool, Select.
        /// </summary>
        private StackPanel BuildHotbar()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            string[] tools = { "Select", "Copy", "Delete", "Brick", "Paint", "Move" };
            for (int i = 0; i < tools.Length; i++)
            {
                // A local copy, so each click handler sees its own tool.
                string tool = tools[i];
                var button = new Button { Width = 47, Height = 47, Margin = new Thickness(1),
                    Padding = new Thickness(0), Content = BuildToolIcon(tool, i + 1),
                    Background = new SolidColorBrush(Color.FromArgb(195,212,208,200)), BorderBrush = Brushes.Gray };
                button.Click += delegate { SetTool(tool); };
                toolButtons[tool] = button;
                panel.Children.Add(button);
            }
            HighlightToolButton();
            return panel;
        }

        /// <summary>
        /// The small digit in the corner is the button's 1-based position. The glyph and colour are
        /// picked by tool name, and an unknown name leaves the icon blank.
        /// </summary>
        private UIElement BuildToolIcon(string tool, int number)
        {
            var grid = new Grid();
            var order = new TextBlock { Text = number.ToString(CultureInfo.InvariantCulture), FontSize = 9,
                Margin = new Thickness(3,1,0,0), HorizontalAlignment = HorizontalAlignment.Left,
                VerticalAlignment = VerticalAlignment.Top };
            grid.Children.Add(order);
            var icon = new TextBlock { FontFamily = new FontFamily("Arial"), FontWeight = FontWeights.Bold, FontSize = 22,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0,7,0,0) };
            if (tool == "Select") { icon.Text = "↖"; icon.Foreground = Brushes.Black; }
            if (tool == "Copy") { icon.Text = "▣"; icon.Foreground = Brushes.Navy; }
            if (tool == "Delete") { icon.Text = "X"; icon.Foreground = Brushes.DarkRed; }
            if (tool == "Brick") { icon.Text = "▬"; icon.Foreground = new SolidColorBrush(Color.FromRgb(196,40,28)); }
            if (tool == "Paint") { icon.Text = "●"; icon.Foreground = new SolidColorBrush(Color.FromRgb(123,47,123)); }
            if (tool == "Move") { icon.Text = "↑"; icon.Foreground = Brushes.DarkGreen; }
            grid.Children.Add(icon);
            return grid;
        }

        private Model3DGroup BuildAvatar()
        {
            var group = new Model3DGroup();
            PopulateAvatar(group);
            return group;
        }

        /// <summary>
        /// Lays the figure out with its feet at local Y 0: the legs span 0 to 2, the torso and arms
        /// span 2 to 4, and the head is centered at 4.65. The arms take the head colour. Every part
        /// is registered so it can be hit, detached and shadowed, and ResetCharacter calls this
        /// again to rebuild the figure.
        /// </summary>
        private void PopulateAvatar(Model3DGroup group)
        {
            Color headColor = Color.FromRgb(245,205,48);
            Color bodyColor = Color.FromRgb(166,166,166);
            Color legColor = Color.FromRgb(129,142,49);
            GeometryModel3D headModel = new GeometryModel3D();
            headModel.Geometry = Geometry.ClassicHeadMesh();
            headModel.Material = HeadMaterial(headColor);
            headModel.BackMaterial = headModel.Material;
            headModel.Transform = new TranslateTransform3D(0,4.65,0);
            group.Children.Add(headModel);
            // The head uses its own mesh, so the size registered here is what debris physics and
            // collision use for the head once it is detached.
            RegisterAvatarPart(group, "Head", headModel, null, null, new Point3D(0,4.65,0), new Vector3D(1.72,1.55,1.3), headColor);
            AddAvatarBoxPart(group,"Torso",new Point3D(0,3,0),new Vector3D(2,2,1),bodyColor);
            AddAvatarBoxPart(group,"Left Arm",new Point3D(-1.5,3,0),new Vector3D(1,2,1),headColor);
            AddAvatarBoxPart(group,"Right Arm",new Point3D(1.5,3,0),new Vector3D(1,2,1),headColor);
            AddAvatarBoxPart(group,"Left Leg",new Point3D(-.5,1,0),new Vector3D(1,2,1),legColor);
            AddAvatarBoxPart(group,"Right Leg",new Point3D(.5,1,0),new Vector3D(1,2,1),legColor);
        }

        /// <summary>
        /// Builds one box part plus optional stud and inlet quads. The quads sit 0.006 beyond the
        /// top and bottom faces so they do not share the faces' depth. A null material from
        /// BrickVisual means that quad is not added.
        /// </summary>
        private void AddAvatarBoxPart(Model3DGroup group, string name, Point3D position, Vector3D size, Color color)
        {
            GeometryModel3D model = Part(position,size,color);
            group.Children.Add(model);
            GeometryModel3D studModel = null;
            Material studMaterial = StudSurfaceMaterial(color, size);
            if (studMaterial != null)
            {
                studModel = new GeometryModel3D();
                studModel.Geometry = Geometry.HorizontalQuad(size.X, size.Z);
                studModel.Material = studMaterial;
                studModel.BackMaterial = studMaterial;
                studModel.Transform = new TranslateTransform3D(position.X, position.Y + size.Y / 2 + .006, position.Z);
                group.Children.Add(studModel);
            }
            GeometryModel3D inletModel = null;
            Material inletMaterial = InletSurfaceMaterial(color, size);
            if (inletMaterial != null)
            {
                inletModel = new GeometryModel3D();
                inletModel.Geometry = Geometry.HorizontalQuad(size.X, size.Z);
                inletModel.Material = inletMaterial;
                inletModel.BackMaterial = inletMaterial;
                inletModel.Transform = new TranslateTransform3D(position.X, position.Y - size.Y / 2 - .006, position.Z);
                group.Children.Add(inletModel);
            }
            RegisterAvatarPart(group, name, model, studModel, inletModel, position, size, color);
        }

        /// <summary>
        /// Every model of the part points back to it, so a click on the studs or inlets detaches
        /// the same part as a click on the box.
        /// </summary>
        private void RegisterAvatarPart(Model3DGroup group, string name, GeometryModel3D model, GeometryModel3D studs, GeometryModel3D inlets, Point3D position, Vector3D size, Color color)
        {
            AvatarPart part = new AvatarPart(); part.Name = name; part.Model = model; part.StudModel = studs; part.InletModel = inlets;
            part.LocalPosition = position; part.Size = size; part.Color = color; part.Attached = true;
            avatarParts.Add(part); avatarPartLookup[model] = part;
            if (studs != null) avatarPartLookup[studs] = part;
            if (inlets != null) avatarPartLookup[inlets] = part;
        }

        /// <summary>
        /// Decodes the embedded PNG on each call. OnLoad caching reads the whole stream during
        /// EndInit, so the stream can be disposed right after. The viewbox crops the image to the
        /// band from 0.2 to 0.84 of its height. The drawing paints that band into a narrow centre
        /// strip over a skin-coloured square, and Fill stretches the result across the head mesh's
        /// texture coordinates.
        /// </summary>
        private Material HeadMaterial(Color color)
        {
            byte[] png = Convert.FromBase64String(
                "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAAAAXNSR0IArs4c6QAAAARnQU1BAACxjwv8YQUAAAAJcEhZcwAADsMAAA7DAcdvqGQAAADcSURBVHhe7dcLCsMgEEXRrKD731mX02ZKBZFnq4kZP7kHHpSgzowQSDcAAAAAAACgyGPP8xv77a1rfSv4SuLZRO/6n1tPG7BnXnrX5wJu/woYK2i3bnEvvutdHwAAAMsJ39a3FP+5WPES/s4WL8gumlQ6m5yvaNGkimcrXjiR6pmqNwxMzWL5SW2wzET1H1JEbbTMQPUdUuX0AY5Ur2kOUQdZRqL6i3OaOjSkB9VHLs2ow1VaUufXpDlVpDY5au2RXE4VHSWuVAPeGY5qskWWoYZLAwAAAAC43ra9AffMSiNIRUGQAAAAAElFTkSuQmCC");
            var image = new BitmapImage();
            using (var stream = new MemoryStream(png))
            {
                image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.EndInit();
            }
            image.Freeze();
            var decal = new ImageBrush(image);
            decal.Stretch = Stretch.Fill;
            decal.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;
            decal.Viewbox = new Rect(0,0.2,1,0.64);
            decal.Freeze();
            SolidColorBrush skin = new SolidColorBrush(color);
            skin.Freeze();

            var drawingGroup = new DrawingGroup();
            drawingGroup.Children.Add(new GeometryDrawing(skin, null,
                new RectangleGeometry(new Rect(0,0,1,1))));
            drawingGroup.Children.Add(new GeometryDrawing(decal, null,
                new RectangleGeometry(new Rect(0.41,0.04,0.18,0.92))));
            drawingGroup.Freeze();

            var brush = new DrawingBrush(drawingGroup);
            brush.Stretch = Stretch.Fill;
            brush.Freeze();
            var material = new DiffuseMaterial(brush);
            material.Freeze();
            return material;
        }

        /// <summary>
        /// A plain box used for avatar parts. It takes the plastic material rather than
        /// BrickMaterial.
        /// </summary>
        private GeometryModel3D Part(Point3D position, Vector3D size, Color color)
        {
            var model = new GeometryModel3D(Geometry.Box(size.X,size.Y,size.Z), MaterialFor(color));
            model.BackMaterial = model.Material;
            model.Transform = new TranslateTransform3D(position.X,position.Y,position.Z);
            return model;
        }

        private Material MaterialFor(Color color)
        {
            return BrickVisual.Plastic(color);
        }

        private Material MaterialFor(Color color, byte specularLevel, double specularPower)
        {
            return BrickVisual.Plastic(color, specularLevel, specularPower);
        }

        private Material BrickMaterial(Color color, Vector3D size, bool locked)
        {
            return BrickVisual.BrickMaterial(color, size, locked);
        }

        private Material StudSurfaceMaterial(Color color, Vector3D size)
        {
            return BrickVisual.StudSurface(color, size);
        }

        private Material InletSurfaceMaterial(Color color, Vector3D size)
        {
            return BrickVisual.InletSurface(color, size);
        }

        /// <summary>
        /// Keeps the base colour and adds a semi-transparent yellow emissive glow. SelectBrick
        /// swaps this in and restores BrickMaterial on deselect.
        /// </summary>
        private Material SelectedMaterial(Color baseColor)
        {
            var group = new MaterialGroup();
            group.Children.Add(new DiffuseMaterial(new SolidColorBrush(baseColor)));
            group.Children.Add(new EmissiveMaterial(new SolidColorBrush(Color.FromArgb(95,255,231,62))));
            return group;
        }

        /// <summary>
        /// Resets the world to a lone baseplate, re-adding the lights, scenery and avatar to the
        /// cleared world group. The 96 by 96 plate is 1.2 thick and centered at -0.6, so its top is
        /// at Y 0, where the character spawns by default. The plate is locked, so deletion and wall
        /// collision skip it, and it casts no shadow.
        /// </summary>
        private void BuildDefaultPlace()
        {
            world.Children.Clear();
            world.Children.Add(BrickVisual.BuildLightRig());
            world.Children.Add(scenery);
            world.Children.Add(avatar);
            scenery.Children.Clear();
            bricks.Clear();
            brickLookup.Clear();
            characterDebris.Clear();
            selected = null;
            brickCounter = 0;
            var baseplate = AddBrick("Baseplate", new Point3D(0,-.6,0), new Vector3D(96,1.2,96),
                Color.FromRgb(91,154,76), true);
            baseplate.CastsShadow = false;
            SetStatus("Baseplate loaded");
        }

        /// <summary>
        /// Registers the box and its optional stud and inlet quads in scenery and brickLookup
        /// together, and RemoveBrick undoes exactly this. Each new brick marks the static shadow
        /// cache dirty.
        /// </summary>
        private Brick AddBrick(string name, Point3D position, Vector3D size, Color color, bool locked)
        {
            var brick = new Brick();
            brick.Name = name;
            brick.Position = position;
            brick.Size = size;
            brick.Color = color;
            brick.Locked = locked;
            var model = new GeometryModel3D();
            model.Geometry = Geometry.Box(size.X,size.Y,size.Z);
            model.Material = BrickMaterial(color,size,locked);
            model.BackMaterial = model.Material;
            model.Transform = new TranslateTransform3D(position.X,position.Y,position.Z);
            brick.Model = model;
            bricks.Add(brick);
            brickLookup[model] = brick;
            scenery.Children.Add(model);
            Material studMaterial = StudSurfaceMaterial(color,size);
            if (studMaterial != null)
            {
                GeometryModel3D studModel = new GeometryModel3D();
                studModel.Geometry = Geometry.HorizontalQuad(size.X,size.Z);
                studModel.Material = studMaterial;
                studModel.BackMaterial = studMaterial;
                // The 0.006 lift keeps the stud quad just above the top face. Example: a brick at
                // Y 1 with height 1.2 gets its quad at 1.606.
                studModel.Transform = new TranslateTransform3D(position.X,position.Y + size.Y / 2 + .006,position.Z);
                brick.StudModel = studModel;
                brickLookup[studModel] = brick;
                scenery.Children.Add(studModel);
            }
            Material inletMaterial = InletSurfaceMaterial(color,size);
            if (inletMaterial != null)
            {
                GeometryModel3D inletModel = new GeometryModel3D();
                inletModel.Geometry = Geometry.HorizontalQuad(size.X,size.Z);
                inletModel.Material = inletMaterial;
                inletModel.BackMaterial = inletMaterial;
                inletModel.Transform = new TranslateTransform3D(position.X,position.Y - size.Y / 2 - .006,position.Z);
                brick.InletModel = inletModel;
                brickLookup[inletModel] = brick;
                scenery.Children.Add(inletModel);
            }
            brickCounter++;
            InvalidateShadowStatic();
            return brick;
        }

        /// <summary>
        /// Rebuilds the first locked brick with a new X and Z size and a new colour, keeping its
        /// old position and height. RemoveBrick refuses locked bricks, so the flag is cleared
        /// first. The rebuilt plate is locked again and set to cast no shadow. Without any locked
        /// brick nothing changes.
        /// </summary>
        private void ReplaceGround(Vector3D size, Color color)
        {
            Brick baseplate = null;
            foreach (Brick brick in bricks)
            {
                if (brick.Locked) { baseplate = brick; break; }
            }
            if (baseplate == null) return;
            double height = baseplate.Size.Y;
            Point3D at = baseplate.Position;
            baseplate.Locked = false;
            RemoveBrick(baseplate);
            Brick rebuilt = AddBrick("Baseplate",at,new Vector3D(size.X,height,size.Z),color,true);
            rebuilt.CastsShadow = false;
        }

        /// <summary>
        /// Undoes AddBrick or DetachAvatarPartCore: it removes all of the brick's models from
        /// scenery and brickLookup and drops the brick from bricks and characterDebris. Null and
        /// locked bricks are ignored. A removed selection is cleared so SelectBrick never restores
        /// a material on a brick that is gone.
        /// </summary>
        private void RemoveBrick(Brick brick)
        {
            if (brick == null || brick.Locked) return;
            if (selected == brick) selected = null;
            InvalidateShadowStatic();
            scenery.Children.Remove(brick.Model);
            bricks.Remove(brick);
            brickLookup.Remove(brick.Model);
            characterDebris.Remove(brick);
            if (brick.StudModel != null)
            {
                scenery.Children.Remove(brick.StudModel);
                brickLookup.Remove(brick.StudModel);
            }
            if (brick.InletModel != null)
            {
                scenery.Children.Remove(brick.InletModel);
                brickLookup.Remove(brick.InletModel);
            }
        }

        /// <summary>
        /// Knocking off the torso breaks every joint, so all still-attached parts, the torso
        /// included, become debris. Any other part is detached alone. The character stays alive
        /// either way.
        /// </summary>
        private void DetachAvatarPart(AvatarPart part)
        {
            if (part == null || !part.Attached) return;
            if (part.Name == "Torso")
            {
                // The attached parts are collected first and then detached in a separate loop.
                List<AvatarPart> attached = new List<AvatarPart>();
                foreach (AvatarPart candidate in avatarParts) if (candidate.Attached) attached.Add(candidate);
                foreach (AvatarPart candidate in attached) DetachAvatarPartCore(candidate);
                SetStatus("Character joints broken");
                return;
            }
            DetachAvatarPartCore(part);
            SetStatus(part.Name + " detached");
        }

        /// <summary>
        /// Turns an attached part into a falling brick by moving its very same models from the
        /// avatar group into scenery, and from avatarPartLookup into brickLookup. The part keeps
        /// its place in the world through AvatarLocalToWorld and the avatar's current facing. It
        /// joins characterDebris, so UpdateDynamicParts moves it and ResetCharacter clears it.
        /// </summary>
        private void DetachAvatarPartCore(AvatarPart part)
        {
            if (part == null || !part.Attached) return;
            part.Attached = false;
            avatar.Children.Remove(part.Model);
            avatarPartLookup.Remove(part.Model);
            if (part.StudModel != null)
            {
                avatar.Children.Remove(part.StudModel);
                avatarPartLookup.Remove(part.StudModel);
            }
            if (part.InletModel != null)
            {
                avatar.Children.Remove(part.InletModel);
                avatarPartLookup.Remove(part.InletModel);
            }

            Brick debris = new Brick();
            debris.Name = "Player " + part.Name;
            debris.Model = part.Model;
            debris.StudModel = part.StudModel;
            debris.InletModel = part.InletModel;
            debris.Position = AvatarLocalToWorld(part.LocalPosition);
            debris.Size = part.Size;
            debris.Color = part.Color;
            debris.Locked = false;
            debris.Dynamic = true;
            debris.RotationY = avatarRotation.Angle;
            // Launch velocity in world axes, built from the part's local X turned by the avatar's
            // facing so side parts fly outward and higher. Example: at the default 180 degrees
            // the Left Arm at local X -1.5 gets (1.125, 2.775, 0.35), and the torso at X 0 gets
            // (0, 2.4, 0.35).
            Vector3D outward = AvatarLocalToWorld(new Point3D(part.LocalPosition.X, 0, 0)) - playerPosition;
            debris.Velocity = new Vector3D(outward.X * 0.75, 2.4 + Math.Abs(part.LocalPosition.X) * 0.25, 0.35 + outward.Z * 0.75);
            // Replaces the avatar-local translation with a world rotate-then-translate transform
            // before the model joins scenery.
            ApplyBrickTransform(debris);
            bricks.Add(debris);
            characterDebris.Add(debris);
            brickLookup[debris.Model] = debris;
            scenery.Children.Add(debris.Model);
            if (debris.StudModel != null)
            {
                brickLookup[debris.StudModel] = debris;
                scenery.Children.Add(debris.StudModel);
            }
            if (debris.InletModel != null)
            {
                brickLookup[debris.InletModel] = debris;
                scenery.Children.Add(debris.InletModel);
            }
        }

        /// <summary>
        /// Rotates the local point about +Y by the avatar's angle, the same way AxisAngleRotation3D
        /// does, then adds playerPosition. Example: at 180 degrees the Left Arm at local (-1.5, 3,
        /// 0) lands at playerPosition plus (1.5, 3, 0).
        /// </summary>
        private Point3D AvatarLocalToWorld(Point3D local)
        {
            double radians = avatarRotation.Angle * Math.PI / 180;
            double cos = Math.Cos(radians), sin = Math.Sin(radians);
            return new Point3D(playerPosition.X + local.X * cos + local.Z * sin, playerPosition.Y + local.Y,
                playerPosition.Z - local.X * sin + local.Z * cos);
        }

        /// <summary>
        /// Rotation is applied first so a brick turns about its own centre, and the translation
        /// then places it. The stud and inlet quads get the same rotation and sit 0.006 beyond the
        /// top and bottom faces.
        /// </summary>
        private void ApplyBrickTransform(Brick brick)
        {
            // Moving debris is gathered for the shadow map every frame, so
            // only a brick that is not moving invalidates the static set.
            if (!brick.Dynamic) InvalidateShadowStatic();
            Transform3DGroup transforms = new Transform3DGroup();
            transforms.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0,1,0),brick.RotationY)));
            transforms.Children.Add(new TranslateTransform3D(brick.Position.X,brick.Position.Y,brick.Position.Z));
            brick.Model.Transform = transforms;
            if (brick.StudModel != null)
            {
                Transform3DGroup studTransforms = new Transform3DGroup();
                studTransforms.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0,1,0),brick.RotationY)));
                studTransforms.Children.Add(new TranslateTransform3D(brick.Position.X,brick.Position.Y + brick.Size.Y / 2 + .006,brick.Position.Z));
                brick.StudModel.Transform = studTransforms;
            }
            if (brick.InletModel != null)
            {
                Transform3DGroup inletTransforms = new Transform3DGroup();
                inletTransforms.Children.Add(new RotateTransform3D(new AxisAngleRotation3D(new Vector3D(0,1,0),brick.RotationY)));
                inletTransforms.Children.Add(new TranslateTransform3D(brick.Position.X,brick.Position.Y - brick.Size.Y / 2 - .006,brick.Position.Z));
                brick.InletModel.Transform = inletTransforms;
            }
        }

        /// <summary>
        /// Steps each moving debris brick under gravity 30, with a simple landing and bounce. A
        /// brick below Y -20 is removed. Removal waits until after the loop because RemoveBrick
        /// edits characterDebris, which must not change during the foreach.
        /// </summary>
        private void UpdateDynamicParts(double dt)
        {
            const double gravity = 30;
            const double floorY = -20;
            List<Brick> toRemove = null;
            foreach (Brick part in characterDebris)
            {
                if (!part.Dynamic) continue;
                if (part.Position.Y < floorY)
                {
                    if (toRemove == null) toRemove = new List<Brick>();
                    toRemove.Add(part);
                    continue;
                }
                part.Velocity = new Vector3D(part.Velocity.X,part.Velocity.Y - gravity * dt,part.Velocity.Z);
                Point3D before = part.Position;
                Point3D proposed = before + part.Velocity * dt;
                // Support comes only from still bricks. With none beneath, support is negative
                // infinity, the landing test never passes, and the brick falls until it crosses
                // -20.
                double support = FindSupportHeight(part, proposed);
                double proposedBottom = proposed.Y - part.Size.Y/2;
                double currentBottom = before.Y - part.Size.Y/2;
                // Lands only when moving down, crossing the support this step, and starting no
                // more than 0.12 below it, so a brick already sunk into another one does not snap
                // up onto it.
                if (part.Velocity.Y <= 0 && proposedBottom <= support && currentBottom >= support - 0.12)
                {
                    proposed.Y = support + part.Size.Y/2;
                    double falling = -part.Velocity.Y;
                    // Fast impacts bounce at 16 percent of the fall speed and keep 78 percent of
                    // the sideways speed. Example: landing at 10 per second rebounds at 1.6, which
                    // comes back down slower than 2, so the brick then rests.
                    if (falling > 2)
                        part.Velocity = new Vector3D(part.Velocity.X * 0.78,falling * 0.16,part.Velocity.Z * 0.78);
                    else
                    {
                        part.Velocity = new Vector3D(0,0,0);
                        // Once at rest the brick is no longer Dynamic. The ApplyBrickTransform
                        // call below therefore marks the static shadow cache dirty, and the brick
                        // becomes support for other debris and for the player.
                        part.Dynamic = false;
                    }
                }
                part.Position = proposed;
                ApplyBrickTransform(part);
            }
            if (toRemove != null)
                foreach (Brick part in toRemove) RemoveBrick(part);
        }

        /// <summary>
        /// Returns the highest top among still bricks whose X/Z extents overlap the moving brick's
        /// at the proposed point, counting only tops no higher than the moving brick's own top. The
        /// overlap uses plain Size extents and ignores RotationY. Returns negative infinity when no
        /// brick qualifies.
        /// </summary>
        private double FindSupportHeight(Brick moving, Point3D position)
        {
            double best = double.NegativeInfinity;
            double halfX = moving.Size.X/2, halfZ = moving.Size.Z/2;
            foreach (Brick brick in bricks)
            {
                if (brick == moving || brick.Dynamic) continue;
                if (position.X + halfX <= brick.Position.X - brick.Size.X/2) continue;
                if (position.X - halfX >= brick.Position.X + brick.Size.X/2) continue;
                if (position.Z + halfZ <= brick.Position.Z - brick.Size.Z/2) continue;
                if (position.Z - halfZ >= brick.Position.Z + brick.Size.Z/2) continue;
                double top = brick.Position.Y + brick.Size.Y/2;
                if (top <= position.Y + moving.Size.Y/2 && top > best) best = top;
            }
            return best;
        }

        /// <summary>
        /// Restores the previous selection's normal material before highlighting the new one, and
        /// passing null just clears the highlight. Only the box model changes; the stud and inlet
        /// quads keep their materials.
        /// </summary>
        private void SelectBrick(Brick brick)
        {
            if (selected != null)
            {
                selected.Model.Material = BrickMaterial(selected.Color, selected.Size, selected.Locked);
                selected.Model.BackMaterial = selected.Model.Material;
            }
            selected = brick;
            if (selected != null)
            {
                selected.Model.Material = SelectedMaterial(selected.Color);
                selected.Model.BackMaterial = selected.Model.Material;
                SetStatus("Selected: " + selected.Name);
            }
        }

        /// <summary>
        /// Picking any tool also switches into edit mode, because the click tools act only in edit
        /// mode.
        /// </summary>
        private void SetTool(string tool)
        {
            activeTool = tool;
            editMode = true;
            modeLabel.Text = "EDIT MODE";
            modeLabel.Foreground = Brushes.DarkGreen;
            HighlightToolButton();
            SetStatus(tool + " tool selected");
            viewport.Focus();
        }

        /// <summary>
        /// Marks the active tool yellow with a dark goldenrod border and resets the rest to grey.
        /// </summary>
        private void HighlightToolButton()
        {
            foreach (var pair in toolButtons)
            {
                pair.Value.Background = pair.Key == activeTool ? new SolidColorBrush(Color.FromRgb(255,236,124)) : new SolidColorBrush(Color.FromRgb(212,208,200));
                pair.Value.BorderBrush = pair.Key == activeTool ? Brushes.DarkGoldenrod : Brushes.Gray;
            }
        }

        /// <summary>
        /// Avatar parts are checked before bricks. In edit mode, Delete knocks a part off or
        /// removes a brick (RemoveBrick keeps locked ones), and Select highlights a brick. Copy
        /// stacks a copy of an unlocked brick on its top, Brick adds a 4 by 1.2 by 2 brick on the
        /// top of the clicked one at the clicked point rounded to whole studs, Paint gives an
        /// unlocked brick the next paint colour, and Move lifts an unlocked brick by its height.
        /// Otherwise a click on a part only reports its name. The event is always marked handled.
        /// </summary>
        private void OnLeftMouseDown(object sender, MouseButtonEventArgs e)
        {
            viewport.Focus();
            RayMeshGeometry3DHitTestResult hit = HitWorld(e.GetPosition(viewport));
            GeometryModel3D model = hit != null ? hit.ModelHit as GeometryModel3D : null;
            AvatarPart part;
            if (model != null && avatarPartLookup.TryGetValue(model, out part))
            {
                if (activeTool == "Delete" && editMode) DetachAvatarPart(part);
                else SetStatus("Player part: " + part.Name);
                e.Handled = true;
                return;
            }
            Brick brick;
            if (model != null && brickLookup.TryGetValue(model, out brick))
            {
                if (activeTool == "Delete" && editMode) RemoveBrick(brick);
                else if (activeTool == "Select" && editMode) SelectBrick(brick);
                else if (activeTool == "Copy" && editMode && !brick.Locked)
                {
                    AddBrick(brick.Name, brick.Position + new Vector3D(0, brick.Size.Y, 0), brick.Size, brick.Color, false);
                    SetStatus("Copied: " + brick.Name);
                }
                else if (activeTool == "Brick" && editMode)
                {
                    string name = "Brick " + brickCounter.ToString(CultureInfo.InvariantCulture);
                    Vector3D size = new Vector3D(4, 1.2, 2);
                    Point3D at = new Point3D(Math.Round(hit.PointHit.X), brick.Position.Y + brick.Size.Y / 2 + size.Y / 2, Math.Round(hit.PointHit.Z));
                    AddBrick(name, at, size, paintColors[brickCounter % paintColors.Length], false);
                    SetStatus("Added: " + name);
                }
                else if (activeTool == "Paint" && editMode && !brick.Locked)
                {
                    // A colour not in the list gives -1 here, so it moves on to the first.
                    brick.Color = paintColors[(Array.IndexOf(paintColors, brick.Color) + 1) % paintColors.Length];
                    brick.Model.Material = brick == selected ? SelectedMaterial(brick.Color) : BrickMaterial(brick.Color, brick.Size, brick.Locked);
                    brick.Model.BackMaterial = brick.Model.Material;
                    if (brick.StudModel != null)
                    {
                        brick.StudModel.Material = StudSurfaceMaterial(brick.Color, brick.Size);
                        brick.StudModel.BackMaterial = brick.StudModel.Material;
                    }
                    if (brick.InletModel != null)
                    {
                        brick.InletModel.Material = InletSurfaceMaterial(brick.Color, brick.Size);
                        brick.InletModel.BackMaterial = brick.InletModel.Material;
                    }
                    SetStatus("Painted: " + brick.Name);
                }
                else if (activeTool == "Move" && editMode && !brick.Locked)
                {
                    brick.Position.Y += brick.Size.Y;
                    ApplyBrickTransform(brick);
                    SetStatus("Moved: " + brick.Name);
                }
            }
            e.Handled = true;
        }

        /// <summary>
        /// Walks the 3D hit results under the point front to back and stops at the first one whose
        /// model is a known brick or avatar model, passing over anything else. Returns null when
        /// nothing matches.
        /// </summary>
        private RayMeshGeometry3DHitTestResult HitWorld(Point point)
        {
            RayMeshGeometry3DHitTestResult found = null;
            VisualTreeHelper.HitTest(viewport, null, result =>
            {
                RayMeshGeometry3DHitTestResult hit = result as RayMeshGeometry3DHitTestResult;
                GeometryModel3D model = hit != null ? hit.ModelHit as GeometryModel3D : null;
                if (model != null && (brickLookup.ContainsKey(model) || avatarPartLookup.ContainsKey(model))) { found = hit; return HitTestResultBehavior.Stop; }
                return HitTestResultBehavior.Continue;
            }, new PointHitTestParameters(point));
            return found;
        }

        /// <summary>
        /// Capturing the mouse on the game grid keeps move and release events arriving while the
        /// drag leaves the grid.
        /// </summary>
        private void OnRightMouseDown(object sender, MouseButtonEventArgs e)
        {
            rightDragging = true;
            lastMouse = e.GetPosition(viewport);
            gameSurface.CaptureMouse();
            Mouse.OverrideCursor = Cursors.SizeAll;
            e.Handled = true;
        }

        private void OnRightMouseUp(object sender, MouseButtonEventArgs e)
        {
            rightDragging = false;
            gameSurface.ReleaseMouseCapture();
            Mouse.OverrideCursor = null;
            e.Handled = true;
        }

        /// <summary>
        /// Dragging right turns the view left. Yaw drops 0.32 degrees per pixel of X movement, and
        /// pitch rises 0.35 per pixel of Y, clamped to -89..89.
        /// </summary>
        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            if (!rightDragging) return;
            Point point = e.GetPosition(viewport);
            Vector delta = point - lastMouse;
            cameraYaw -= delta.X * .32;
            cameraPitch = Math.Max(-89, Math.Min(89, cameraPitch + delta.Y * .35));
            lastMouse = point;
            UpdateCamera();
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // One wheel notch reports 120, which gives 3 units of zoom, and rolling forward moves
            // closer. Distance stays within 9..80.
            cameraDistance = Math.Max(9, Math.Min(80, cameraDistance - e.Delta / 120.0 * 3));
            UpdateCamera();
        }

        /// <summary>
        /// Keys typed into the chat box are left to it. Otherwise held keys go into the set for the
        /// frame loop, Escape leaves fullscreen, 1 to 6 pick the tools in hotbar order, and / opens
        /// the chat box without typing the slash. Space jumps only when grounded, with an upward
        /// speed of 11.5. Under rising gravity of 30 that peaks about 2.2 units up after about
        /// 0.38 s. While the 3D view has keyboard focus, the arrow keys and Space are marked
        /// handled, so WPF does not move focus onto an overlay button or let one see them.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (chatInput.IsKeyboardFocused) return;
            keys.Add(e.Key);
            if (e.Key >= Key.D1 && e.Key <= Key.D6)
                ((Button)hotbar.Children[e.Key - Key.D1]).RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            if (e.Key == Key.OemQuestion)
            {
                chatInput.Visibility = Visibility.Visible; chatInput.Focus(); e.Handled = true;
            }
            if (e.Key == Key.Escape && fullscreen) ToggleFullscreen();
            if (e.Key == Key.Space && grounded)
            {
                verticalVelocity = 11.5; grounded = false;
            }
            if (viewport.IsKeyboardFocused && (e.Key == Key.Space || (e.Key >= Key.Left && e.Key <= Key.Down))) e.Handled = true;
        }

        private void OnKeyUp(object sender, KeyEventArgs e) { keys.Remove(e.Key); }

        /// <summary>
        /// The per-frame step. dt is clamped to 0.05 s so a long stall does not become one huge
        /// move, and zero or negative gaps are skipped. While dead, only the respawn timer, debris,
        /// avatar transform, camera and shadows advance. Otherwise input sets the horizontal
        /// velocity, movement is checked for collision, and vertical motion lands on support.
        /// Falling below -20 kills the character before the shared updates run.
        /// </summary>
        private void OnRendering(object sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            double dt = (now - lastFrame).TotalSeconds;
            lastFrame = now;
            if (dt > .05) dt = .05;
            if (dt <= 0) return;
            if (dead)
            {
                keys.Clear();
                respawnTimer -= dt;
                UpdateDynamicParts(dt);
                UpdateAvatarTransform();
                UpdateCamera(dt);
                // When the 1 s timer runs out, ResetCharacter rebuilds the figure at spawn and
                // clears the debris.
                if (respawnTimer <= 0) { ResetCharacter(); SetStatus("Player respawned"); }
                RenderShadowMap();
                return;
            }

            Vector3D move = new Vector3D();
            double yaw = cameraYaw * Math.PI / 180;
            Vector3D forward = new Vector3D(Math.Sin(yaw), 0, Math.Cos(yaw));
            // forward × up gives the screen-right direction for a camera looking along forward. At
            // yaw 0, forward is (0, 0, 1) and right is (-1, 0, 0).
            Vector3D right = Vector3D.CrossProduct(forward, new Vector3D(0,1,0));
            if (keys.Contains(Key.W) || keys.Contains(Key.Up)) move += forward;
            if (keys.Contains(Key.S) || keys.Contains(Key.Down)) move -= forward;
            if (keys.Contains(Key.D) || keys.Contains(Key.Right)) move += right;
            if (keys.Contains(Key.A) || keys.Contains(Key.Left)) move -= right;
            // Shift raises the wanted speed from 8.5 to 13 units per second.
            double wantedSpeed = keys.Contains(Key.LeftShift) || keys.Contains(Key.RightShift) ? 13.0 : 8.5;
            if (move.LengthSquared > .001)
            {
                move.Normalize();
                // The character accelerates toward the wanted walking speed
                // much more slowly in the air than on the ground.
                Vector3D wanted = move * wantedSpeed;
                double acceleration = grounded ? 65.0 : 16.0;
                Vector3D toward = wanted - horizontalVelocity;
                double gap = toward.Length;
                double step = acceleration * dt;
                // Velocity moves toward the wanted vector by at most acceleration × dt. Example at
                // 60 fps on the ground: 65/60 ≈ 1.08 per frame, so the figure reaches 8.5 from
                // rest in about 8 frames. In the air, 16/60 takes about 32 frames.
                horizontalVelocity += step >= gap ? toward : toward * (step / gap);
            }
            else
            {
                // Walking stops fast; falling keeps its momentum.
                double drag = (grounded ? 58.0 : 1.6) * dt;
                double speed = horizontalVelocity.Length;
                // Drag shrinks the speed by its amount each frame and zeroes it once drag covers
                // what is left. Example: grounded at 8.5 and 60 fps, the figure loses about 0.97
                // per frame and stops in 9 frames.
                horizontalVelocity = drag >= speed ? new Vector3D() : horizontalVelocity * ((speed - drag) / speed);
            }
            if (horizontalVelocity.LengthSquared > 1e-6)
            {
                Vector3D delta = horizontalVelocity * dt;
                Point3D proposed = playerPosition + delta;
                if (!Collides(proposed)) playerPosition = proposed;
                else
                {
                    // Slide along one axis of the wall when the other is
                    // blocked; stop when stuck inside a brick.
                    Point3D stepX = new Point3D(playerPosition.X + delta.X, playerPosition.Y, playerPosition.Z);
                    Point3D stepZ = new Point3D(playerPosition.X, playerPosition.Y, playerPosition.Z + delta.Z);
                    if (!Collides(stepX)) { playerPosition = stepX; horizontalVelocity.Z = 0; }
                    else if (!Collides(stepZ)) { playerPosition = stepZ; horizontalVelocity.X = 0; }
                    else if (Collides(playerPosition)) horizontalVelocity = new Vector3D();
                }
                // Facing follows velocity only above about 0.71 per second (a squared speed of
                // 0.5), so a near-stop leaves the facing as it is.
                if (horizontalVelocity.LengthSquared > .5)
                {
                    targetAvatarYaw = Math.Atan2(horizontalVelocity.X, horizontalVelocity.Z) * 180 / Math.PI;
                    // The difference is wrapped into -180..180 to turn the short way round.
                    // Example: from 170 to -170 the raw difference is -340, which wraps to +20. At
                    // 60 fps each frame covers 15 percent of it, 3 degrees.
                    double difference = targetAvatarYaw - avatarRotation.Angle;
                    while (difference > 180) difference -= 360;
                    while (difference < -180) difference += 360;
                    // The rig turns to face its direction of travel smoothly
                    // instead of snapping on the first frame of a turn.
                    avatarRotation.Angle += difference * Math.Min(1, dt * 9);
                }
            }

            double previousY = playerPosition.Y;
            // Falling is pulled down harder than rising.
            verticalVelocity -= (verticalVelocity > 0 ? 30 : 42) * dt;
            if (verticalVelocity < -55) verticalVelocity = -55;
            // Falling from rest reaches the bounce threshold of 22 after about 0.52 s, which is
            // roughly 5.8 units down at 42 per second squared.
            playerPosition.Y += verticalVelocity * dt;
            double support;
            bool foundSupport = TryFindPlayerSupport(playerPosition, previousY, out support);
            // A landing needs a support found no higher than 0.45 above the previous height (the
            // step Collides lets the figure walk into), downward motion, feet reaching the top this
            // frame, and a previous height at most 0.45 below that top. This way the figure steps
            // up onto low bricks but cannot snap up onto a higher top it is passing beneath.
            if (foundSupport && verticalVelocity <= 0 && playerPosition.Y <= support && previousY >= support - .45)
            {
                double impact = Math.Max(0, -verticalVelocity);
                playerPosition.Y = support;
                // A hard landing keeps a little bounce; a real fall also
                // spends some walking speed arresting the drop.
                if (impact > 22) { verticalVelocity = impact * 0.16; grounded = false; }
                else
                {
                    verticalVelocity = 0; grounded = true;
                    // Landing faster than 9, about a 1-unit drop from rest, costs 28 percent of
                    // the horizontal speed.
                    if (impact > 9) horizontalVelocity *= 0.72;
                }
            }
            else grounded = false;
            // A fall below -20 kills the character without scattering its parts, and debris is not
            // stepped on that frame.
            if (playerPosition.Y < -20)
            {
                KillCharacter(false);
                UpdateAvatarTransform();
                UpdateCamera(dt);
                RenderShadowMap();
            }
            else
            {
                UpdateDynamicParts(dt);
                UpdateAvatarTransform();
                UpdateCamera(dt);
                RenderShadowMap();
            }
        }

        /// <summary>
        /// Finds the highest top of a still brick under the rotated footprint that is no more than
        /// 0.45 above the previous height, the step height that Collides walks onto. When no brick
        /// qualifies, the out value is negative infinity and the result is false.
        /// </summary>
        private bool TryFindPlayerSupport(Point3D position, double previousY, out double support)
        {
            support = double.NegativeInfinity;
            foreach (Brick brick in bricks)
            {
                if (brick.Dynamic) continue;
                if (!FootprintOverlaps(position, brick)) continue;
                double top = brick.Position.Y + brick.Size.Y / 2;
                if (top <= previousY + .45 && top > support) support = top;
            }
            return !double.IsNegativeInfinity(support);
        }

        // The character's footprint is a 2-wide, 1-deep box turning with the body.
        private bool FootprintOverlaps(Point3D position, Brick brick)
        {
            const double halfX = 1.0, halfZ = 0.5;
            double radians = avatarRotation.Angle * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));
            // The first test compares the footprint's axis-aligned half extents with the brick's.
            // Example: at 180 degrees those half extents are 1 and 0.5, at 90 degrees they are 0.5
            // and 1, and at 45 degrees about 1.06 each.
            double bodyHalfX = halfX * cos + halfZ * sin;
            double bodyHalfZ = halfX * sin + halfZ * cos;
            double brickHalfX = brick.Size.X / 2, brickHalfZ = brick.Size.Z / 2;
            double dx = Math.Abs(brick.Position.X - position.X);
            double dz = Math.Abs(brick.Position.Z - position.Z);
            if (dx > brickHalfX + bodyHalfX || dz > brickHalfZ + bodyHalfZ) return false;
            // Next, the centre distance is projected onto the body's own axes using absolute cos
            // and sin. It is compared with the brick's projected half size plus the body's half
            // size, and passing all three tests counts as an overlap.
            if (dx * cos + dz * sin > brickHalfX * cos + brickHalfZ * sin + halfX) return false;
            if (dx * sin + dz * cos > brickHalfX * sin + brickHalfZ * cos + halfZ) return false;
            return true;
        }

        /// <summary>
        /// Runs only once per life. With scatterParts, every attached part becomes debris;
        /// otherwise the parts are only taken out of view, which is how a fall is handled. It also
        /// clears motion and held keys, starts the 1 s respawn timer and turns the meter red.
        /// </summary>
        private void KillCharacter(bool scatterParts)
        {
            if (dead) return;
            dead = true;
            respawnTimer = 1.0;
            grounded = false;
            horizontalVelocity = new Vector3D();
            keys.Clear();
            List<AvatarPart> attached = new List<AvatarPart>();
            foreach (AvatarPart part in avatarParts) if (part.Attached) attached.Add(part);
            foreach (AvatarPart part in attached)
            {
                if (scatterParts) DetachAvatarPartCore(part);
                else HideAvatarPart(part);
            }
            if (healthMeter != null) healthMeter.Background = new SolidColorBrush(Color.FromRgb(190,20,20));
            SetStatus("Player died");
        }

        /// <summary>
        /// Like DetachAvatarPartCore but leaves no debris: the part's models simply leave the
        /// avatar group and its lookup.
        /// </summary>
        private void HideAvatarPart(AvatarPart part)
        {
            if (part == null || !part.Attached) return;
            part.Attached = false;
            avatar.Children.Remove(part.Model);
            avatarPartLookup.Remove(part.Model);
            if (part.StudModel != null) { avatar.Children.Remove(part.StudModel); avatarPartLookup.Remove(part.StudModel); }
            if (part.InletModel != null) { avatar.Children.Remove(part.InletModel); avatarPartLookup.Remove(part.InletModel); }
        }

        /// <summary>
        /// Checks a 7.2-high box starting at the feet against every unlocked brick, debris
        /// included. It reports a hit only when the rotated footprint overlaps the brick. Locked
        /// bricks such as the baseplate never act as walls.
        /// </summary>
        private bool Collides(Point3D proposed)
        {
            // The standing collision box is 7.2 studs tall.
            double min = proposed.Y;
            double max = proposed.Y + 7.2;
            foreach (Brick brick in bricks)
            {
                if (brick.Locked) continue;
                double brickMin = brick.Position.Y - brick.Size.Y / 2;
                double brickMax = brick.Position.Y + brick.Size.Y / 2;
                // Bricks lying wholly above the head or below the feet are skipped.
                if (max <= brickMin || min >= brickMax) continue;
                // Steps up to 0.45 above the feet are walked onto rather
                // than blocking.
                if (brickMax <= min + .45) continue;
                if (FootprintOverlaps(proposed,brick)) return true;
            }
            return false;
        }

        /// <summary>
        /// Only the translation is set here. Facing lives in avatarRotation, which the movement
        /// code eases directly.
        /// </summary>
        private void UpdateAvatarTransform()
        {
            avatarTranslation.OffsetX = playerPosition.X;
            avatarTranslation.OffsetY = playerPosition.Y;
            avatarTranslation.OffsetZ = playerPosition.Z;
        }

        private void InvalidateShadowStatic()
        {
            shadowStaticDirty = true;
        }

        private void BuildShadowTriangles()
        {
            // The ordinary bricks only change as the player edits the
            // place, so their triangles are gathered once per change
            // instead of once a frame; the debris and the character do
            // still move every frame and are gathered fresh each time.
            if (shadowStaticDirty)
            {
                shadowStatic.Clear();
                foreach (Brick brick in bricks)
                {
                    if (!brick.Dynamic && brick.Model != null)
                        AddShadowMesh(shadowStatic, brick.Model, null, brick.CastsShadow);
                }
                shadowStaticDirty = false;
            }
            shadowTriangles.Clear();
            shadowTriangles.AddRange(shadowStatic);
            foreach (Brick brick in bricks)
            {
                if (brick.Dynamic && brick.Model != null)
                    AddShadowMesh(shadowTriangles, brick.Model, null, brick.CastsShadow);
            }
            // Attached parts are modeled in avatar space, so avatarTransform is passed as their
            // parent. Detached parts already carry world transforms and are gathered with the
            // bricks.
            foreach (AvatarPart part in avatarParts)
            {
                if (part.Attached && part.Model != null)
                    AddShadowMesh(shadowTriangles, part.Model, avatarTransform, true);
            }
        }

        /// <summary>
        /// Expands a mesh into world-space triangles. Each triangle gets one normal, taken from its
        /// first vertex's normal when the mesh has one per position, otherwise from the winding
        /// cross product. The model's own transform is applied before the parent's, and triangles
        /// with a near-zero normal are dropped.
        /// </summary>
        private void AddShadowMesh(List<ShadowTriangle> triangles, GeometryModel3D model, Transform3D parentTransform, bool casts)
        {
            MeshGeometry3D mesh = model.Geometry as MeshGeometry3D;
            // Only a MeshGeometry3D with positions and indices is gathered; any other geometry
            // adds no triangles.
            if (mesh == null || mesh.Positions == null || mesh.TriangleIndices == null) return;
            bool hasNormals = mesh.Normals != null && mesh.Normals.Count == mesh.Positions.Count;
            for (int i = 0; i + 2 < mesh.TriangleIndices.Count; i += 3)
            {
                int a = mesh.TriangleIndices[i], b = mesh.TriangleIndices[i + 1], c = mesh.TriangleIndices[i + 2];
                Point3D p0 = mesh.Positions[a], p1 = mesh.Positions[b], p2 = mesh.Positions[c];
                Vector3D n = hasNormals ? mesh.Normals[a] : Vector3D.CrossProduct(p1 - p0, p2 - p0);
                if (model.Transform != null)
                {
                    p0 = model.Transform.Transform(p0); p1 = model.Transform.Transform(p1);
                    p2 = model.Transform.Transform(p2); n = model.Transform.Transform(n);
                }
                if (parentTransform != null)
                {
                    p0 = parentTransform.Transform(p0); p1 = parentTransform.Transform(p1);
                    p2 = parentTransform.Transform(p2); n = parentTransform.Transform(n);
                }
                if (n.LengthSquared < 1e-6) continue;
                n.Normalize();
                triangles.Add(new ShadowTriangle(p0, p1, p2, n, casts));
            }
        }

        /// <summary>
        /// Sizes the overlay bitmap to the viewport times the current scale, at least 2 by 2, and
        /// recreates it only when that size changes. Example: a 1000 by 600 view at scale 0.75 gets
        /// 750 by 450 pixels. The timed span covers both triangle gathering and rendering. The
        /// result must be exactly 4 bytes per Pbgra32 pixel, or the frame is skipped without
        /// updating the cost.
        /// </summary>
        private void RenderShadowMap()
        {
            double width = viewport.ActualWidth, height = viewport.ActualHeight;
            // Before layout, or when the view is collapsed to nothing, there is no usable size, so
            // nothing is drawn.
            if (width < 2 || height < 2) return;
            int w = Math.Max(2, (int)Math.Round(width * shadowScale));
            int h = Math.Max(2, (int)Math.Round(height * shadowScale));
            if (shadowBitmap == null || shadowBitmap.PixelWidth != w || shadowBitmap.PixelHeight != h)
            {
                shadowBitmap = new WriteableBitmap(w, h, 96, 96, PixelFormats.Pbgra32, null);
                shadowOverlay.Source = shadowBitmap;
            }
            shadowClock.Restart();
            BuildShadowTriangles();
            byte[] pixels = shadowMapRenderer.Render(shadowTriangles, camera, SunDirection, w, h);
            double elapsed = shadowClock.Elapsed.TotalMilliseconds;
            if (pixels.Length != w * h * 4) return;
            shadowBitmap.WritePixels(new Int32Rect(0, 0, w, h), pixels, w * 4, 0);
            AdjustShadowScale(elapsed);
        }

        /// <summary>
        /// Smooths the cost with an 80/20 moving average and moves at most one rung per frame.
        /// Example: with a steady 6 ms the average passes 5 and the scale drops from 1 to 0.75.
        /// Once the average falls below 3 ms, it climbs back one rung.
        /// </summary>
        private void AdjustShadowScale(double elapsed)
        {
            // A zero average takes the first sample as it is.
            shadowCostMs = shadowCostMs <= 0 ? elapsed : shadowCostMs * 0.8 + elapsed * 0.2;
            int next = shadowScaleStep;
            if (shadowCostMs > ShadowBudgetMs && next < ShadowScaleLadder.Length - 1) next = next + 1;
            else if (shadowCostMs < ShadowBudgetMs * 0.6 && next > 0) next = next - 1;
            if (next == shadowScaleStep) return;
            shadowScaleStep = next;
            shadowScale = ShadowScaleLadder[next];
            // Re-measure a fresh buffer at the new scale instead of
            // reacting to the first frame after the resize.
            shadowCostMs = 0;
        }

        /// <summary>
        /// Calls made without a frame time ease as if one 60 fps frame had passed.
        /// </summary>
        private void UpdateCamera() { UpdateCamera(1.0 / 60.0); }

        /// <summary>
        /// Orbits the camera around a point 3 above the feet. Example: pitch 18 and distance 23 put
        /// it about 21.9 back horizontally and 7.1 up. The desired point is pulled in front of
        /// bricks, then the target and position are eased, and the eased position is checked
        /// against bricks again.
        /// </summary>
        private void UpdateCamera(double dt)
        {
            double yaw = cameraYaw * Math.PI / 180;
            double pitch = cameraPitch * Math.PI / 180;
            Point3D target = new Point3D(playerPosition.X, playerPosition.Y + 3, playerPosition.Z);
            double horizontal = Math.Cos(pitch) * cameraDistance;
            Point3D desired = new Point3D(target.X - Math.Sin(yaw) * horizontal, target.Y + Math.Sin(pitch) * cameraDistance, target.Z - Math.Cos(yaw) * horizontal);
            desired = ResolveCameraCollision(target, desired);

            if (!cameraReady)
            {
                smoothedCameraTarget = target; smoothedCameraPosition = desired; cameraReady = true;
            }
            else
            {
                // The factor 1 − e^(−k·dt) gives the same easing per second at any frame rate. At
                // 60 fps the target moves about 13 percent and the position about 17 percent of
                // the remaining gap per frame.
                double targetAmount = 1 - Math.Exp(-8.5 * Math.Max(0, dt));
                double positionAmount = 1 - Math.Exp(-11.0 * Math.Max(0, dt));
                smoothedCameraTarget = LerpPoint(smoothedCameraTarget, target, targetAmount);
                smoothedCameraPosition = LerpPoint(smoothedCameraPosition, desired, positionAmount);
                smoothedCameraPosition = ResolveCameraCollision(smoothedCameraTarget, smoothedCameraPosition);
            }
            camera.Position = smoothedCameraPosition;
            camera.LookDirection = smoothedCameraTarget - smoothedCameraPosition;
            camera.UpDirection = new Vector3D(0,1,0);
            camera.NearPlaneDistance = .2;
            camera.FarPlaneDistance = 500;
        }

        private Point3D LerpPoint(Point3D from, Point3D to, double amount)
        {
            return new Point3D(from.X + (to.X - from.X) * amount, from.Y + (to.Y - from.Y) * amount, from.Z + (to.Z - from.Z) * amount);
        }

        /// <summary>
        /// Casts the segment from target to desired against every brick grown by 0.55 and keeps the
        /// nearest entry fraction. The camera is then pulled 0.55 units in front of that entry,
        /// keeping at least 2 percent of the way. Example: a length of 23 hitting at 0.5 gives 0.5
        /// − 0.55/23 ≈ 0.476, about 10.9 units from the target.
        /// </summary>
        private Point3D ResolveCameraCollision(Point3D target, Point3D desired)
        {
            Vector3D direction = desired - target;
            double length = direction.Length;
            if (length < .001) return desired;
            const double cameraRadius = .55;
            double nearest = 1;
            foreach (Brick brick in bricks)
            {
                double hit;
                if (SegmentHitsBrick(target,direction,brick,cameraRadius,out hit) && hit < nearest) nearest = hit;
            }
            if (nearest >= 1) return desired;
            double clamped = Math.Max(.02,nearest - cameraRadius / length);
            return target + direction * clamped;
        }

        /// <summary>
        /// A slab test on the padded box. A box that already contains the start is ignored, because
        /// its entry of 0 would pull the camera onto the target.
        /// </summary>
        private bool SegmentHitsBrick(Point3D start, Vector3D delta, Brick brick, double padding, out double entry)
        {
            double minX = brick.Position.X - brick.Size.X/2 - padding, maxX = brick.Position.X + brick.Size.X/2 + padding;
            double minY = brick.Position.Y - brick.Size.Y/2 - padding, maxY = brick.Position.Y + brick.Size.Y/2 + padding;
            double minZ = brick.Position.Z - brick.Size.Z/2 - padding, maxZ = brick.Position.Z + brick.Size.Z/2 + padding;
            if (start.X > minX && start.X < maxX && start.Y > minY && start.Y < maxY && start.Z > minZ && start.Z < maxZ) { entry = 1; return false; }
            double enter = 0, exit = 1;
            if (!ClipSegmentAxis(start.X,delta.X,minX,maxX,ref enter,ref exit) ||
                !ClipSegmentAxis(start.Y,delta.Y,minY,maxY,ref enter,ref exit) ||
                !ClipSegmentAxis(start.Z,delta.Z,minZ,maxZ,ref enter,ref exit)) { entry = 1; return false; }
            entry = enter;
            return enter >= 0 && enter <= 1;
        }

        /// <summary>
        /// Narrows [enter, exit] to the part of the segment inside one axis's slab. With no
        /// movement on that axis, the start must lie within the slab. An empty interval means no
        /// hit.
        /// </summary>
        private bool ClipSegmentAxis(double start, double delta, double minimum, double maximum, ref double enter, ref double exit)
        {
            if (Math.Abs(delta) < 1e-6) return start >= minimum && start <= maximum;
            double first = (minimum - start) / delta;
            double second = (maximum - start) / delta;
            if (first > second) { double old = first; first = second; second = old; }
            enter = Math.Max(enter, first);
            exit = Math.Min(exit, second);
            return enter <= exit;
        }

        /// <summary>
        /// Shows or hides the toolbox and reports which on the status line.
        /// </summary>
        private void ToggleToolbox()
        {
            toolboxPanel.Visibility = toolboxPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
            SetStatus(toolboxPanel.Visibility == Visibility.Visible ? "Toolbox opened" : "Toolbox closed");
        }

        private void TogglePlayers()
        {
            playerPanel.Visibility = playerPanel.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Flips edit mode. In play mode, OnLeftMouseDown ignores the click tools.
        /// </summary>
        private void ToggleEditMode()
        {
            editMode = !editMode;
            modeLabel.Text = editMode ? "EDIT MODE" : "PLAY MODE";
            modeLabel.Foreground = editMode ? Brushes.DarkGreen : Brushes.DarkRed;
            SetStatus(editMode ? "Editing is enabled" : "Playing - building tools are disabled");
            viewport.Focus();
        }

        /// <summary>
        /// Entering fullscreen saves style, state, resize mode, restore bounds and topmost, then
        /// covers the monitor with a borderless topmost window. The state must be Normal before
        /// Left, Top, Width and Height are set, so that they size the window itself. Leaving
        /// restores the saved bounds while Normal and reapplies the old state last, so a maximized
        /// window comes back maximized with its old restore size.
        /// </summary>
        private void ToggleFullscreen()
        {
            if (!fullscreen)
            {
                oldWindowStyle = WindowStyle; oldWindowState = WindowState; oldResizeMode = ResizeMode;
                oldWindowBounds = RestoreBounds; oldTopmost = Topmost;
                Rect monitor = GetCurrentMonitorBounds();
                WindowState = WindowState.Normal;
                WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
                Topmost = true; WindowStartupLocation = WindowStartupLocation.Manual;
                Left = monitor.Left; Top = monitor.Top;
                Width = monitor.Width; Height = monitor.Height;
                fullscreen = true;
            }
            else
            {
                WindowState = WindowState.Normal;
                Topmost = oldTopmost;
                WindowStyle = oldWindowStyle; ResizeMode = oldResizeMode;
                Left = oldWindowBounds.Left; Top = oldWindowBounds.Top;
                Width = oldWindowBounds.Width; Height = oldWindowBounds.Height;
                WindowState = oldWindowState;
                fullscreen = false;
            }
            viewport.Focus();
        }

        /// <summary>
        /// Gets the bounds of the monitor holding the window in device pixels and converts them to
        /// device-independent units. Example: at 150 percent scaling, a 1920 by 1080 monitor
        /// becomes 1280 by 720. If the monitor lookup fails, the whole virtual screen is used.
        /// </summary>
        private Rect GetCurrentMonitorBounds()
        {
            IntPtr handle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            IntPtr monitor = MonitorFromWindow(handle, 2);
            MonitorInfo info = new MonitorInfo();
            // Win32 needs the structure size filled in before GetMonitorInfo is called.
            info.Size = Marshal.SizeOf(typeof(MonitorInfo));
            if (monitor != IntPtr.Zero && GetMonitorInfo(monitor, ref info))
            {
                Point topLeft = new Point(info.Monitor.Left, info.Monitor.Top);
                Point bottomRight = new Point(info.Monitor.Right, info.Monitor.Bottom);
                PresentationSource source = PresentationSource.FromVisual(this);
                if (source != null && source.CompositionTarget != null)
                {
                    Matrix transform = source.CompositionTarget.TransformFromDevice;
                    topLeft = transform.Transform(topLeft);
                    bottomRight = transform.Transform(bottomRight);
                }
                return new Rect(topLeft, bottomRight);
            }
            return new Rect(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        }

        /// <summary>
        /// Sequential layout keeps the fields in the native structure's order for marshaling.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct NativeRect { public int Left; public int Top; public int Right; public int Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MonitorInfo { public int Size; public NativeRect Monitor; public NativeRect Work; public int Flags; }

        [DllImport("user32.dll")]
        private static extern IntPtr MonitorFromWindow(IntPtr window, int flags);

        [DllImport("user32.dll")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

        /// <summary>
        /// Restores the starting orbit and makes the next update snap instead of ease.
        /// </summary>
        private void ResetCamera()
        {
            cameraYaw = 0; cameraPitch = 18; cameraDistance = 23;
            cameraReady = false;
            UpdateCamera(); viewport.Focus();
        }

        /// <summary>
        /// Removes any debris still in the world; some may already be gone through Delete or by
        /// falling. It then rebuilds the figure from scratch and places it at the place's spawn, or
        /// the origin, facing 180 and at rest. cameraReady is cleared so the camera jumps straight
        /// to the new position.
        /// </summary>
        private void ResetCharacter()
        {
            List<Brick> debris = new List<Brick>(characterDebris);
            foreach (Brick brick in debris) if (bricks.Contains(brick)) RemoveBrick(brick);
            avatar.Children.Clear(); avatarParts.Clear(); avatarPartLookup.Clear();
            PopulateAvatar(avatar);
            playerPosition = currentPlace != null ? currentPlace.Spawn : new Point3D(0,0,0);
            verticalVelocity = 0;
            horizontalVelocity = new Vector3D();
            grounded = true;
            avatarRotation.Angle = 180;
            targetAvatarYaw = 180;
            dead = false;
            respawnTimer = 0;
            cameraReady = false;
            if (healthMeter != null) healthMeter.Background = new SolidColorBrush(Color.FromArgb(215,53,218,12));
            UpdateAvatarTransform();
            UpdateCamera();
            SetStatus("Character reset");
        }

        /// <summary>
        /// Asks first. On Yes it rebuilds the baseplate, forgets the current place so the notice
        /// reappears, and respawns the character.
        /// </summary>
        private void NewPlace()
        {
            MessageBoxResult answer = MessageBox.Show(this,
                "Start a new place? Unsaved changes will be lost.", "Rublocks",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (answer != MessageBoxResult.Yes) return;
            BuildDefaultPlace();
            currentPlace = null;
            Title = "Rublocks - [Baseplate.rbl]";
            UpdatePlaceholderNotice();
            ResetCharacter();
            SetStatus("New baseplate created");
        }

        /// <summary>
        /// Writes every unlocked brick, character debris included, with its name, position, size
        /// and colour; the locked baseplate is not written. Id, author and spawn carry over from
        /// the current place or default to empty and the origin. The title is the chosen file name
        /// without its extension. A failed write leaves the current place and window title
        /// unchanged.
        /// </summary>
        private void SavePlace()
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Title = "Save Rublocks Place";
            dialog.Filter = "Rublocks Place (*.rbl)|*.rbl|Text file (*.txt)|*.txt";
            dialog.DefaultExt = ".rbl";
            dialog.FileName = "Baseplate.rbl";
            if (dialog.ShowDialog(this) != true) return;
            PlaceData data = new PlaceData();
            data.Id = currentPlace != null ? currentPlace.Id : "";
            data.Author = currentPlace != null ? currentPlace.Author : "";
            data.Title = Path.GetFileNameWithoutExtension(dialog.FileName);
            data.Spawn = currentPlace != null ? currentPlace.Spawn : new Point3D(0,0,0);
            foreach (Brick brick in bricks)
            {
                if (brick.Locked) continue;
                PlaceBrick item = new PlaceBrick();
                item.Name = brick.Name;
                item.Position = brick.Position;
                item.Size = brick.Size;
                item.Color = brick.Color;
                data.Bricks.Add(item);
            }
            try
            {
                File.WriteAllText(dialog.FileName, PlaceFormat.Write(data), Encoding.UTF8);
            }
            catch (Exception failure)
            {
                MessageBox.Show(this, "Could not save the place: " + failure.Message, "Save failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            currentPlace = data;
            UpdatePlaceholderNotice();
            Title = "Rublocks - [" + Path.GetFileName(dialog.FileName) + "]";
            SetStatus("Place saved: " + dialog.FileName);
        }

        /// <summary>
        /// Reads the chosen file as UTF-8. A read failure is reported and nothing else changes.
        /// </summary>
        private void OpenPlace()
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Title = "Open Rublocks Place";
            dialog.Filter = "Rublocks Place (*.rbl)|*.rbl|All files (*.*)|*.*";
            if (dialog.ShowDialog(this) != true) return;
            string text;
            try { text = File.ReadAllText(dialog.FileName, Encoding.UTF8); }
            catch (Exception failure)
            {
                MessageBox.Show(this, "Could not read the file: " + failure.Message, "Open failed",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            LoadPlaceFromText(text, Path.GetFileName(dialog.FileName));
        }

        /// <summary>
        /// Parses first, so a bad file changes nothing. On success every unlocked brick is removed,
        /// copied into a list first because RemoveBrick edits bricks. The place's bricks are then
        /// added as unlocked, while a ground entry resizes and recolours the existing baseplate.
        /// The window title prefers the place's own title over the file label, and the character
        /// respawns at the place's spawn.
        /// </summary>
        private bool LoadPlaceFromText(string text, string label)
        {
            PlaceData data;
            string failure;
            if (!PlaceFormat.TryParse(text, out data, out failure))
            {
                MessageBox.Show(this, failure, "Open failed", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
            List<Brick> buildings = new List<Brick>();
            foreach (Brick brick in bricks) if (!brick.Locked) buildings.Add(brick);
            foreach (Brick brick in buildings) RemoveBrick(brick);
            foreach (PlaceBrick item in data.Bricks)
            {
                // A saved baseplate takes over the built-in one instead of
                // stacking a second grass plate on top of it.
                if (PlaceFormat.IsGround(item)) ReplaceGround(item.Size, item.Color);
                else AddBrick(item.Name, item.Position, item.Size, item.Color, false);
            }
            currentPlace = data;
            Title = "Rublocks - [" + (string.IsNullOrEmpty(data.Title) ? label : data.Title) + "]";
            UpdatePlaceholderNotice();
            ResetCharacter();
            SetStatus("Loaded " + data.Bricks.Count.ToString(CultureInfo.InvariantCulture) + " parts");
            return true;
        }

        private void SetStatus(string text)
        {
            status.Text = text;
        }
    }
}
