/*
 * Builds the main window's whole control tree in code and handles resizing the elliptical wood
 * region by dragging four handles on the image canvas. A mouse press on a handle reads its
 * direction from the handle's Tag and captures the mouse on ImageCanvas. ResizeWoodRegion then
 * turns the pointer position into a new radius on one axis and calls Reanalyze.
 * UpdateWoodRegionResizeHandles keeps the handles at the ellipse's four extremes and writes the
 * Tag that the press handler reads. Smaller helpers convert bitmaps to raw Bgra32 frames, clamp
 * and measure points, and restore a saved window placement.
 */
using TreeSong.Core;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace TreeSong;

/// <summary>
/// MainWindow.xaml クラスに対するクラス。
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Acts only when a wood region exists and the sender carries a WoodRegionResizeDirection Tag.
    /// Capturing on ImageCanvas sends later move and release events to the canvas handlers even
    /// when the pointer leaves the small handle. Marking the event handled stops it bubbling up to
    /// ImageCanvas's own MouseLeftButtonDown handler, since each handle is a child of that canvas.
    /// </summary>
    private void WoodRegionResizeHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (woodRegion is null
            || sender is not FrameworkElement { Tag: WoodRegionResizeDirection direction })
        {
            return;
        }

        woodRegionResizeDirection = direction;
        ImageCanvas.CaptureMouse();
        e.Handled = true;
    }

    private void ResizeWoodRegion(Point point)
    {
        // Does nothing unless a handle drag is in progress and both an image and a wood region
        // exist.
        if (woodRegionResizeDirection is not { } direction || image is null || woodRegion is null)
        {
            return;
        }

        var center = woodRegion.Centre;
        // The largest allowed radius is the smallest of half the image size and the distance from
        // the centre to the nearer edge. For example, width 800 with centre X 100 gives min(400,
        // 100, 700) = 100. Flooring it at MinimumWoodRegionRadius keeps Math.Clamp's maximum from
        // falling below its minimum, which would make Clamp throw.
        var maximumRadiusX = Math.Max(
            MinimumWoodRegionRadius,
            Math.Min(image.Width / 2d, Math.Min(center.X, image.Width - center.X)));
        var maximumRadiusY = Math.Max(
            MinimumWoodRegionRadius,
            Math.Min(image.Height / 2d, Math.Min(center.Y, image.Height - center.Y)));
        // Left and Right change only RadiusX, and Top and Bottom change only RadiusY. The centre
        // never moves. The absolute distance keeps the radius positive when the pointer crosses
        // the centre: with centre X 300 and pointer X 180, RadiusX becomes 120 before clamping.
        woodRegion = direction is WoodRegionResizeDirection.Left or WoodRegionResizeDirection.Right
            ? woodRegion with
            {
                RadiusX = Math.Clamp(
                    Math.Abs(point.X - center.X),
                    MinimumWoodRegionRadius,
                    maximumRadiusX),
            }
            : woodRegion with
            {
                RadiusY = Math.Clamp(
                    Math.Abs(point.Y - center.Y),
                    MinimumWoodRegionRadius,
                    maximumRadiusY),
            };
        // Runs on every resize call, so the analysis follows the boundary while it is dragged.
        Reanalyze("Updated the wood-region boundary.");
    }

    private void UpdateWoodRegionResizeHandles(double inverseScale)
    {
        if (woodRegion is null)
        {
            return;
        }

        // The lengths are in canvas units multiplied by inverseScale. With inverseScale 0.5, a
        // 28-unit length becomes 14. Top and bottom handles are 18 wide by 28 tall, and left and
        // right handles are 28 wide by 18 tall, so each handle is longer across the boundary than
        // along it.
        var visualLength = 28d * inverseScale;
        var edgeVisualLength = 18d * inverseScale;
        var crossVisualLength = 28d * inverseScale;
        var visualThickness = 2d * inverseScale;

        PositionResizeHandle(
            WoodRegionTopResizeHandle,
            woodRegion.Centre.X,
            woodRegion.Centre.Y - woodRegion.RadiusY,
            edgeVisualLength,
            crossVisualLength,
            visualThickness,
            WoodRegionResizeDirection.Top);
        PositionResizeHandle(
            WoodRegionLeftResizeHandle,
            woodRegion.Centre.X - woodRegion.RadiusX,
            woodRegion.Centre.Y,
            visualLength,
            edgeVisualLength,
            visualThickness,
            WoodRegionResizeDirection.Left);
        PositionResizeHandle(
            WoodRegionBottomResizeHandle,
            woodRegion.Centre.X,
            woodRegion.Centre.Y + woodRegion.RadiusY,
            edgeVisualLength,
            crossVisualLength,
            visualThickness,
            WoodRegionResizeDirection.Bottom);
        PositionResizeHandle(
            WoodRegionRightResizeHandle,
            woodRegion.Centre.X + woodRegion.RadiusX,
            woodRegion.Centre.Y,
            visualLength,
            edgeVisualLength,
            visualThickness,
            WoodRegionResizeDirection.Right);
    }

    /// <summary>
    /// Subtracting half the width and height centres the handle on (x, y). The Tag set here is the
    /// value WoodRegionResizeHandle_MouseLeftButtonDown matches.
    /// </summary>
    private static void PositionResizeHandle(
        Shape handle,
        double x,
        double y,
        double width,
        double height,
        double strokeThickness,
        WoodRegionResizeDirection direction)
    {
        handle.Width = width;
        handle.Height = height;
        handle.StrokeThickness = strokeThickness;
        handle.Tag = direction;
        Canvas.SetLeft(handle, x - width / 2d);
        Canvas.SetTop(handle, y - height / 2d);
    }

    /// <summary>
    /// Keeps coordinates within pixel indices: for a 640-wide image, X lies in [0, 639]. An image
    /// must be loaded before calling.
    /// </summary>
    private PixelPoint ClampToImage(Point point) =>
        new(
            Math.Clamp(point.X, 0d, image!.Width - 1d),
            Math.Clamp(point.Y, 0d, image!.Height - 1d));

    /// <summary>
    /// Euclidean distance between a canvas point and a pixel point.
    /// </summary>
    private static double Distance(
        Point point,
        PixelPoint other) =>
        Math.Sqrt(Math.Pow(point.X - other.X, 2d) + Math.Pow(point.Y - other.Y, 2d));

    /// <summary>
    /// Converts any source format to Bgra32 at 4 bytes per pixel. Rows are packed with stride
    /// PixelWidth * 4, so a 3×2 bitmap yields 24 bytes.
    /// </summary>
    private static ImageFrame CreateImageFrame(BitmapSource bitmap)
    {
        var converted = new FormatConvertedBitmap(
            bitmap,
            PixelFormats.Bgra32,
            null,
            0);
        var bytes = new byte[
            converted.PixelWidth * converted.PixelHeight * 4];
        converted.CopyPixels(bytes, converted.PixelWidth * 4, 0);
        return new ImageFrame(converted.PixelWidth, converted.PixelHeight, bytes);
    }

    /// <summary>
    /// The saved placement is ignored when it is absent or smaller than the window's minimum size.
    /// It is also ignored when it lies wholly outside the virtual screen. Each bound test rejects a
    /// window lying entirely past one side, such as a Left at or beyond the virtual screen's right
    /// edge.
    /// </summary>
    private void RestoreWindowPlacement()
    {
        var placement = windowPlacementStore.Load();
        if (placement is null
            || placement.Width < MinWidth
            || placement.Height < MinHeight
            || placement.Left >= SystemParameters.VirtualScreenLeft
                + SystemParameters.VirtualScreenWidth
            || placement.Top >= SystemParameters.VirtualScreenTop
                + SystemParameters.VirtualScreenHeight
            || placement.Left + placement.Width <= SystemParameters.VirtualScreenLeft
            || placement.Top + placement.Height <= SystemParameters.VirtualScreenTop)
        {
            return;
        }

        Width = placement.Width;
        Height = placement.Height;
        Left = placement.Left;
        Top = placement.Top;
    }

#nullable disable
    // The controls that InitializeComponent creates.
    private Button PlayTreeMusicButton, ExportSongButton, ExportVideoButton, RandomizeSonificationButton;
    private Button MelodyPreviewButton, PulsePreviewButton, DronePreviewButton, CircularTexturePreviewButton,
        CompassGrowthPreviewButton, CircularTimeLoopPreviewButton, RingSpectrogramPreviewButton;
    private ProgressBar PlaybackProgressBar;
    private Border PlaybackProgressPanel;
    private Image SourceImage;
    private Ellipse GrowthDronePlaybackGlow, WoodBoundary, RadialEndpointMarker, PithMarker, PlaybackMarker, CircularTimeLoopPlaybackMarker;
    private System.Windows.Shapes.Path WoodRegionTopResizeHandle, WoodRegionLeftResizeHandle, WoodRegionBottomResizeHandle, WoodRegionRightResizeHandle;
    private Line RadialLine;
    private Canvas ImageCanvas, RingBoundaryCanvas, TextureAccentCanvas, CompassPlaybackCanvas, SpectrogramPlaybackCanvas;
    private ScrollViewer ImageScrollViewer;
    private TextBlock PlaybackPositionText, EmptyImageMessage, AngleText, BoundaryText, StatusText, TempoText;
    private TextBlock MelodyLevelText, PulseLevelText, PulseLengthText, DroneLevelText, CircularTextureLevelText,
        CircularTextureLengthText, CompassGrowthLevelText, CircularTimeLoopLevelText, CircularTimeLoopLengthText,
        RingSpectrogramLevelText, RingSpectrogramLengthText;
    private Slider AngleSlider, TempoSlider, MelodyVolumeSlider, PulseVolumeSlider, PulseLengthSlider, DroneVolumeSlider,
        CircularTextureVolumeSlider, CircularTextureLengthSlider, CompassGrowthVolumeSlider, CircularTimeLoopVolumeSlider,
        CircularTimeLoopLengthSlider, RingSpectrogramVolumeSlider, RingSpectrogramLengthSlider;
    private CheckBox MelodyCheckBox, PulseCheckBox, DroneCheckBox, CircularTextureCheckBox, CircularTextureLoopCheckBox,
        CompassGrowthCheckBox, CircularTimeLoopCheckBox, CircularTimeLoopRepeatCheckBox, RingSpectrogramCheckBox,
        RingSpectrogramLoopCheckBox;
    private ComboBox MelodyPresetComboBox, PulsePresetComboBox, DronePresetComboBox, CircularTexturePresetComboBox,
        CompassGrowthPresetComboBox, CircularTimeLoopPresetComboBox, RingSpectrogramPresetComboBox;
#nullable restore

    /// <summary>
    /// Layout runs top to bottom as menu, toolbar, then image area beside a 340-wide side panel,
    /// then the status line. ImageCanvas draws its children in insertion order, so the photo is at
    /// the bottom and the playback markers are on top. Overlay canvases, the radial line and the
    /// glow ignore hit tests, so clicks reach the canvas or the draggable markers beneath them.
    /// TempoSlider shares SoundSettingSlider_ValueChanged but has no Tag. RestoreMixSettings runs
    /// last because it needs every control created.
    /// </summary>
    public void InitializeComponent()
    {
        Loaded += Window_Loaded;
        Closing += Window_Closing;

        var openProjectMenuItem = new MenuItem { Header = "_Open project..." };
        openProjectMenuItem.Click += OpenProject_Click;
        var saveProjectMenuItem = new MenuItem { Header = "_Save project..." };
        saveProjectMenuItem.Click += SaveProject_Click;
        var nashvilleSampleMenuItem = new MenuItem { Header = "Nashville sample" };
        nashvilleSampleMenuItem.Click += NashvilleSample_Click;
        var stockcakeSampleMenuItem = new MenuItem { Header = "Stockcake sample" };
        stockcakeSampleMenuItem.Click += StockcakeSample_Click;
        var openHelpMenuItem = new MenuItem { Header = "View _help" };
        openHelpMenuItem.Click += OpenHelp_Click;
        var aboutMenuItem = new MenuItem { Header = "_About" };
        aboutMenuItem.Click += About_Click;

        var fileMenu = new MenuItem { Header = "_File" };
        fileMenu.Items.Add(openProjectMenuItem);
        fileMenu.Items.Add(saveProjectMenuItem);
        fileMenu.Items.Add(new Separator());
        fileMenu.Items.Add(nashvilleSampleMenuItem);
        fileMenu.Items.Add(stockcakeSampleMenuItem);
        var helpMenu = new MenuItem { Header = "_Help" };
        helpMenu.Items.Add(openHelpMenuItem);
        helpMenu.Items.Add(aboutMenuItem);
        var menu = new Menu();
        menu.Items.Add(fileMenu);
        menu.Items.Add(helpMenu);

        PlayTreeMusicButton = new Button { Content = "Play tree music", Margin = new Thickness(0, 0, 6, 0) };
        PlayTreeMusicButton.Click += ToggleTreeMusic_Click;
        ExportSongButton = new Button { Content = "Export song...", Margin = new Thickness(0, 0, 6, 0) };
        ExportSongButton.Click += ExportSong_Click;
        ExportVideoButton = new Button { Content = "Export video...", Margin = new Thickness(0, 0, 6, 0) };
        ExportVideoButton.Click += ExportVideo_Click;
        PlaybackProgressBar = new ProgressBar { Maximum = 1, Width = 200d, Height = 12d, VerticalAlignment = VerticalAlignment.Center };
        PlaybackPositionText = new TextBlock { Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        var playbackProgressContent = new StackPanel { Orientation = Orientation.Horizontal };
        playbackProgressContent.Children.Add(PlaybackProgressBar);
        playbackProgressContent.Children.Add(PlaybackPositionText);
        PlaybackProgressPanel = new Border { Child = playbackProgressContent, VerticalAlignment = VerticalAlignment.Center };
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(6) };
        toolbar.Children.Add(PlayTreeMusicButton);
        toolbar.Children.Add(ExportSongButton);
        toolbar.Children.Add(ExportVideoButton);
        toolbar.Children.Add(PlaybackProgressPanel);

        SourceImage = new Image { Stretch = Stretch.Fill };
        GrowthDronePlaybackGlow = new Ellipse { Stroke = Brushes.Orange, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        WoodBoundary = new Ellipse { Stroke = Brushes.Gold };
        WoodBoundary.MouseLeftButtonDown += WoodBoundary_MouseLeftButtonDown;
        WoodRegionTopResizeHandle = CreateWoodRegionResizeHandle();
        WoodRegionTopResizeHandle.MouseLeftButtonDown += WoodRegionResizeHandle_MouseLeftButtonDown;
        WoodRegionLeftResizeHandle = CreateWoodRegionResizeHandle();
        WoodRegionLeftResizeHandle.MouseLeftButtonDown += WoodRegionResizeHandle_MouseLeftButtonDown;
        WoodRegionBottomResizeHandle = CreateWoodRegionResizeHandle();
        WoodRegionBottomResizeHandle.MouseLeftButtonDown += WoodRegionResizeHandle_MouseLeftButtonDown;
        WoodRegionRightResizeHandle = CreateWoodRegionResizeHandle();
        WoodRegionRightResizeHandle.MouseLeftButtonDown += WoodRegionResizeHandle_MouseLeftButtonDown;
        RadialLine = new Line { Stroke = Brushes.OrangeRed, IsHitTestVisible = false };
        RadialEndpointMarker = new Ellipse { Fill = Brushes.OrangeRed };
        RingBoundaryCanvas = new Canvas { IsHitTestVisible = false };
        TextureAccentCanvas = new Canvas { IsHitTestVisible = false };
        CompassPlaybackCanvas = new Canvas { IsHitTestVisible = false };
        SpectrogramPlaybackCanvas = new Canvas { IsHitTestVisible = false };
        PithMarker = new Ellipse { Fill = Brushes.OrangeRed };
        PlaybackMarker = new Ellipse { Fill = Brushes.White, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
        CircularTimeLoopPlaybackMarker = new Ellipse { Fill = Brushes.White, IsHitTestVisible = false, Visibility = Visibility.Collapsed };

        ImageCanvas = new Canvas { Background = Brushes.Transparent, ClipToBounds = true };
        ImageCanvas.MouseLeftButtonDown += ImageCanvas_MouseLeftButtonDown;
        ImageCanvas.MouseMove += ImageCanvas_MouseMove;
        ImageCanvas.MouseLeftButtonUp += ImageCanvas_MouseLeftButtonUp;
        ImageCanvas.PreviewMouseWheel += ImageCanvas_PreviewMouseWheel;
        ImageCanvas.MouseRightButtonDown += ImageCanvas_MouseRightButtonDown;
        ImageCanvas.Children.Add(SourceImage);
        ImageCanvas.Children.Add(GrowthDronePlaybackGlow);
        ImageCanvas.Children.Add(WoodBoundary);
        ImageCanvas.Children.Add(WoodRegionTopResizeHandle);
        ImageCanvas.Children.Add(WoodRegionLeftResizeHandle);
        ImageCanvas.Children.Add(WoodRegionBottomResizeHandle);
        ImageCanvas.Children.Add(WoodRegionRightResizeHandle);
        ImageCanvas.Children.Add(RadialLine);
        ImageCanvas.Children.Add(RadialEndpointMarker);
        ImageCanvas.Children.Add(RingBoundaryCanvas);
        ImageCanvas.Children.Add(TextureAccentCanvas);
        ImageCanvas.Children.Add(CompassPlaybackCanvas);
        ImageCanvas.Children.Add(SpectrogramPlaybackCanvas);
        ImageCanvas.Children.Add(PithMarker);
        ImageCanvas.Children.Add(PlaybackMarker);
        ImageCanvas.Children.Add(CircularTimeLoopPlaybackMarker);

        ImageScrollViewer = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = ImageCanvas,
        };
        ImageScrollViewer.SizeChanged += ImageScrollViewer_SizeChanged;
        EmptyImageMessage = new TextBlock
        {
            Text = "Open a photo of a tree cross-section to begin.",
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            IsHitTestVisible = false,
        };
        var imageArea = new Grid();
        imageArea.Children.Add(ImageScrollViewer);
        imageArea.Children.Add(EmptyImageMessage);

        var sidePanel = new StackPanel { Margin = new Thickness(6) };

        var openPhotoButton = new Button { Content = "Open photo...", Margin = new Thickness(0, 0, 0, 4) };
        openPhotoButton.Click += OpenPhoto_Click;
        var resetEstimateButton = new Button { Content = "Reset estimate", Margin = new Thickness(0, 0, 0, 4) };
        resetEstimateButton.Click += ResetEstimate_Click;
        AngleText = new TextBlock();
        AngleSlider = new Slider { Minimum = 0, Maximum = 360 };
        AngleSlider.ValueChanged += AngleSlider_ValueChanged;
        AngleSlider.PreviewMouseLeftButtonDown += AngleSlider_PreviewMouseLeftButtonDown;
        AngleSlider.PreviewMouseLeftButtonUp += AngleSlider_PreviewMouseLeftButtonUp;
        BoundaryText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        RandomizeSonificationButton = new Button { Content = "Randomize sound", Margin = new Thickness(0, 4, 0, 0) };
        RandomizeSonificationButton.Click += RandomizeSonification_Click;
        sidePanel.Children.Add(openPhotoButton);
        sidePanel.Children.Add(resetEstimateButton);
        sidePanel.Children.Add(AngleText);
        sidePanel.Children.Add(AngleSlider);
        sidePanel.Children.Add(BoundaryText);
        sidePanel.Children.Add(RandomizeSonificationButton);

        MelodyCheckBox = new CheckBox { Content = "Melody" };
        var melodyAdvancedButton = CreateAdvancedSoundButton("Growth melody");
        MelodyPreviewButton = CreatePreviewStrategyButton("Growth melody");
        MelodyPresetComboBox = CreateSoundPresetComboBox("Growth melody");
        MelodyLevelText = new TextBlock();
        MelodyVolumeSlider = CreateSoundSettingSlider("Growth melody", 0, 100);
        sidePanel.Children.Add(CreateStrategyGroup(
            MelodyCheckBox,
            CreateButtonRow(melodyAdvancedButton, MelodyPreviewButton),
            MelodyPresetComboBox,
            MelodyLevelText,
            MelodyVolumeSlider));

        PulseCheckBox = new CheckBox { Content = "Pulse" };
        var pulseAdvancedButton = CreateAdvancedSoundButton("Growth pulse");
        PulsePreviewButton = CreatePreviewStrategyButton("Growth pulse");
        PulsePresetComboBox = CreateSoundPresetComboBox("Growth pulse");
        PulseLevelText = new TextBlock();
        PulseVolumeSlider = CreateSoundSettingSlider("Growth pulse", 0, 100);
        PulseLengthText = new TextBlock();
        PulseLengthSlider = CreateSoundSettingSlider("Growth pulse", 80, 350);
        sidePanel.Children.Add(CreateStrategyGroup(
            PulseCheckBox,
            CreateButtonRow(pulseAdvancedButton, PulsePreviewButton),
            PulsePresetComboBox,
            PulseLevelText,
            PulseVolumeSlider,
            PulseLengthText,
            PulseLengthSlider));

        DroneCheckBox = new CheckBox { Content = "Drone" };
        var droneAdvancedButton = CreateAdvancedSoundButton("Growth drone");
        DronePreviewButton = CreatePreviewStrategyButton("Growth drone");
        DronePresetComboBox = CreateSoundPresetComboBox("Growth drone");
        DroneLevelText = new TextBlock();
        DroneVolumeSlider = CreateSoundSettingSlider("Growth drone", 0, 100);
        sidePanel.Children.Add(CreateStrategyGroup(
            DroneCheckBox,
            CreateButtonRow(droneAdvancedButton, DronePreviewButton),
            DronePresetComboBox,
            DroneLevelText,
            DroneVolumeSlider));

        CircularTextureCheckBox = new CheckBox { Content = "Circular texture" };
        var circularTextureAdvancedButton = CreateAdvancedSoundButton("Circular texture");
        CircularTexturePreviewButton = CreatePreviewStrategyButton("Circular texture");
        CircularTexturePresetComboBox = CreateSoundPresetComboBox("Circular texture");
        CircularTextureLevelText = new TextBlock();
        CircularTextureVolumeSlider = CreateSoundSettingSlider("Circular texture", 0, 100);
        CircularTextureLengthText = new TextBlock();
        CircularTextureLengthSlider = CreateSoundSettingSlider("Circular texture", 50, 400);
        CircularTextureLoopCheckBox = new CheckBox { Content = "Loop" };
        sidePanel.Children.Add(CreateStrategyGroup(
            CircularTextureCheckBox,
            CreateButtonRow(circularTextureAdvancedButton, CircularTexturePreviewButton),
            CircularTexturePresetComboBox,
            CircularTextureLevelText,
            CircularTextureVolumeSlider,
            CircularTextureLengthText,
            CircularTextureLengthSlider,
            CircularTextureLoopCheckBox));

        CompassGrowthCheckBox = new CheckBox { Content = "Compass growth" };
        var compassGrowthAdvancedButton = CreateAdvancedSoundButton("Compass growth");
        CompassGrowthPreviewButton = CreatePreviewStrategyButton("Compass growth");
        CompassGrowthPresetComboBox = CreateSoundPresetComboBox("Compass growth");
        CompassGrowthLevelText = new TextBlock();
        CompassGrowthVolumeSlider = CreateSoundSettingSlider("Compass growth", 0, 100);
        sidePanel.Children.Add(CreateStrategyGroup(
            CompassGrowthCheckBox,
            CreateButtonRow(compassGrowthAdvancedButton, CompassGrowthPreviewButton),
            CompassGrowthPresetComboBox,
            CompassGrowthLevelText,
            CompassGrowthVolumeSlider));

        CircularTimeLoopCheckBox = new CheckBox { Content = "Circular time loop" };
        var circularTimeLoopAdvancedButton = CreateAdvancedSoundButton("Circular time loop");
        CircularTimeLoopPreviewButton = CreatePreviewStrategyButton("Circular time loop");
        CircularTimeLoopPresetComboBox = CreateSoundPresetComboBox("Circular time loop");
        CircularTimeLoopLevelText = new TextBlock();
        CircularTimeLoopVolumeSlider = CreateSoundSettingSlider("Circular time loop", 0, 100);
        CircularTimeLoopLengthText = new TextBlock();
        CircularTimeLoopLengthSlider = CreateSoundSettingSlider("Circular time loop", 50, 500);
        CircularTimeLoopRepeatCheckBox = new CheckBox { Content = "Repeat" };
        sidePanel.Children.Add(CreateStrategyGroup(
            CircularTimeLoopCheckBox,
            CreateButtonRow(circularTimeLoopAdvancedButton, CircularTimeLoopPreviewButton),
            CircularTimeLoopPresetComboBox,
            CircularTimeLoopLevelText,
            CircularTimeLoopVolumeSlider,
            CircularTimeLoopLengthText,
            CircularTimeLoopLengthSlider,
            CircularTimeLoopRepeatCheckBox));

        RingSpectrogramCheckBox = new CheckBox { Content = "Ring spectrogram" };
        var ringSpectrogramAdvancedButton = CreateAdvancedSoundButton("Ring spectrogram");
        RingSpectrogramPreviewButton = CreatePreviewStrategyButton("Ring spectrogram");
        RingSpectrogramPresetComboBox = CreateSoundPresetComboBox("Ring spectrogram");
        RingSpectrogramLevelText = new TextBlock();
        RingSpectrogramVolumeSlider = CreateSoundSettingSlider("Ring spectrogram", 0, 100);
        RingSpectrogramLengthText = new TextBlock();
        RingSpectrogramLengthSlider = CreateSoundSettingSlider("Ring spectrogram", 150, 800);
        RingSpectrogramLoopCheckBox = new CheckBox { Content = "Loop" };
        sidePanel.Children.Add(CreateStrategyGroup(
            RingSpectrogramCheckBox,
            CreateButtonRow(ringSpectrogramAdvancedButton, RingSpectrogramPreviewButton),
            RingSpectrogramPresetComboBox,
            RingSpectrogramLevelText,
            RingSpectrogramVolumeSlider,
            RingSpectrogramLengthText,
            RingSpectrogramLengthSlider,
            RingSpectrogramLoopCheckBox));

        TempoText = new TextBlock { Margin = new Thickness(0, 6, 0, 0) };
        TempoSlider = new Slider { Minimum = 40, Maximum = 200 };
        TempoSlider.ValueChanged += SoundSettingSlider_ValueChanged;
        sidePanel.Children.Add(TempoText);
        sidePanel.Children.Add(TempoSlider);

        var sideScrollViewer = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = sidePanel,
        };

        var contentGrid = new Grid();
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star) });
        contentGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340d) });
        Grid.SetColumn(imageArea, 0);
        Grid.SetColumn(sideScrollViewer, 1);
        contentGrid.Children.Add(imageArea);
        contentGrid.Children.Add(sideScrollViewer);

        StatusText = new TextBlock { Margin = new Thickness(6, 3, 6, 3) };

        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1d, GridUnitType.Star) });
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetRow(menu, 0);
        Grid.SetRow(toolbar, 1);
        Grid.SetRow(contentGrid, 2);
        Grid.SetRow(StatusText, 3);
        root.Children.Add(menu);
        root.Children.Add(toolbar);
        root.Children.Add(contentGrid);
        root.Children.Add(StatusText);

        Content = root;
        RestoreMixSettings(SonificationMixSettings.Default);
    }

    /// <summary>
    /// Uses a unit square with Stretch.Fill, so the shape takes whatever Width and Height
    /// PositionResizeHandle assigns.
    /// </summary>
    private static System.Windows.Shapes.Path CreateWoodRegionResizeHandle()
    {
        return new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M0,0 L1,0 L1,1 L0,1 Z"),
            Stretch = Stretch.Fill,
            Fill = Brushes.White,
            Stroke = Brushes.Black,
        };
    }

    /// <summary>
    /// The handlers find a control's strategy by the name in its Tag.
    /// </summary>
    private Button CreateAdvancedSoundButton(string strategyName)
    {
        var button = new Button { Content = "Advanced...", Margin = new Thickness(0, 0, 6, 0), Tag = strategyName };
        button.Click += AdvancedSound_Click;
        return button;
    }

    private Button CreatePreviewStrategyButton(string strategyName)
    {
        var button = new Button { Content = "Preview", Tag = strategyName };
        button.Click += PreviewStrategy_Click;
        return button;
    }

    private ComboBox CreateSoundPresetComboBox(string strategyName)
    {
        // Shows each item's SoundPreset.Name as its text.
        var comboBox = new ComboBox { Margin = new Thickness(0, 4, 0, 0), Tag = strategyName, DisplayMemberPath = nameof(SoundPreset.Name) };
        comboBox.SelectionChanged += SoundPreset_SelectionChanged;
        return comboBox;
    }

    private Slider CreateSoundSettingSlider(string strategyName, double minimum, double maximum)
    {
        // Each strategy slider reports value changes and also the end of a mouse or key
        // adjustment.
        var slider = new Slider { Tag = strategyName, Minimum = minimum, Maximum = maximum };
        slider.ValueChanged += SoundSettingSlider_ValueChanged;
        slider.PreviewMouseLeftButtonUp += SoundSettingSlider_PreviewMouseLeftButtonUp;
        slider.KeyUp += SoundSettingSlider_KeyUp;
        return slider;
    }

    private static StackPanel CreateButtonRow(params UIElement[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        foreach (var button in buttons)
        {
            row.Children.Add(button);
        }

        return row;
    }

    /// <summary>
    /// The enable checkbox is used as the GroupBox header, so the toggle sits in the frame's title.
    /// The remaining controls stack vertically in the order given.
    /// </summary>
    private static GroupBox CreateStrategyGroup(CheckBox enabledCheckBox, params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children)
        {
            panel.Children.Add(child);
        }

        return new GroupBox
        {
            Header = enabledCheckBox,
            Content = panel,
            Margin = new Thickness(0, 6, 0, 0),
        };
    }
}
