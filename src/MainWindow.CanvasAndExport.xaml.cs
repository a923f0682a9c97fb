/*
 * Handles mouse input on the image canvas and the commands that play or export the tree music.
 * Mouse input covers panning, dragging the pith, ray endpoint and wood region, right-click
 * boundary edits and wheel zoom. Move handlers act on drag flags set at button-down and release
 * mouse capture on button-up. Moves that change the analysis path only set a restart flag, and the
 * mix restarts after release. Video export renders audio in the background, trims it to the
 * playback-marker timeline, and captures 30 fps frames on the UI thread. Worker tasks save those
 * frames as PNGs through a bounded channel, then the frames and audio are encoded to MP4.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using TreeSong.Core;

namespace TreeSong;
public partial class MainWindow
{
/// <summary>
/// Only one gesture is handled per move, checked in this order: pending pan, wood-region drag,
/// wood-region resize, endpoint drag, then pith drag.
/// </summary>
private void ImageCanvas_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
{
if (this.isPendingImagePan)
{		var p = e.GetPosition(ImageScrollViewer);
		var dx = p.X - this.imageDragStart.X;
		var dy = p.Y - this.imageDragStart.Y;
		// The 4-pixel threshold separates a click from a pan. If the pointer never moves that far,
		// button-up treats the press as a click that sets the ray angle.
		if (!this.isPanningImage && (Math.Abs(dx) >= 4 || Math.Abs(dy) >= 4))
		{
			this.isPanningImage = true;
		}

		if (this.isPanningImage)
		{
			// Subtracting the drag distance from the starting offset makes the image follow the
			// pointer. Dragging 10 pixels right lowers the horizontal offset by 10.
			this.ImageScrollViewer.ScrollToHorizontalOffset(this.imageDragStartHorizontalOffset - dx);
			this.ImageScrollViewer.ScrollToVerticalOffset(this.imageDragStartVerticalOffset - dy);
			e.Handled = true;
		}

		return;
}

if (this.isDraggingWoodRegion && this.image is not null && this.woodRegion is not null)
{
var pointer = e.GetPosition(this.ImageCanvas);
// The centre is clamped so the whole ellipse stays inside the image. For an 800-pixel-wide image
// with RadiusX 100, the centre X stays within 100 to 700.
var centre = new PixelPoint(
Math.Clamp(pointer.X - this.woodRegionDragOffset.X, this.woodRegion.RadiusX, this.image.Width - this.woodRegion.RadiusX),
Math.Clamp(pointer.Y - this.woodRegionDragOffset.Y, this.woodRegion.RadiusY, this.image.Height - this.woodRegion.RadiusY));
this.woodRegion = this.woodRegion with { Centre = centre };
this.Reanalyze("Updated the wood-region position.");
return;
}

if (this.woodRegionResizeDirection is not null && this.image is not null && this.woodRegion is not null)
{
this.ResizeWoodRegion(e.GetPosition(this.ImageCanvas));
return;
}

if (this.isDraggingAnalysisEndpoint)
{
// The flag is OR-ed so it stays set for the rest of the drag. The mix restarts only once, on
// button-up.
this.restartCurrentMixAfterAnalysisPathMove |= this.isPlayingCurrentMix;
this.SetAnalysisEndpoint(e.GetPosition(this.ImageCanvas));
return;
}

if (!this.isDraggingPith || this.image is null)
{
return;
}

// The endpoint is fixed before the pith moves, so the ray's far end stays put and the angle is
// recomputed from the new pith toward it.
this.analysisEndpoint ??= this.GetAnalysisEndpoint();
this.restartCurrentMixAfterAnalysisPathMove |= this.isPlayingCurrentMix;
this.pith = this.ClampToImage(e.GetPosition(this.ImageCanvas));
this.UpdateAngleFromAnalysisEndpoint();
this.Reanalyze("Updated the pith location.");
}

private async void ImageCanvas_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
{
if (this.isPendingImagePan)
{		var didPan = this.isPanningImage;
		this.isPendingImagePan = false;
		this.isPanningImage = false;
		this.ImageCanvas.ReleaseMouseCapture();
		// No pan means the press was a click. The angle is set from the point recorded at
		// button-down, not from the release point.
		if (!didPan)
		{
			this.restartCurrentMixAfterAnalysisPathMove |= this.isPlayingCurrentMix;
			this.SetAngleFromPoint(this.imageClickPoint);
			await this.RestartCurrentMixAfterAnalysisPathMoveAsync();
		}

		e.Handled = true;
		return;
}

if (this.isDraggingPith || this.isDraggingAnalysisEndpoint || this.isDraggingWoodRegion || this.woodRegionResizeDirection is not null)
{
// All drag states end here, but only pith and endpoint drags change the analysis path. Moving or
// resizing the wood region never restarts the mix.
var restartMix = this.isDraggingPith || this.isDraggingAnalysisEndpoint;
this.isDraggingPith = false;
this.isDraggingAnalysisEndpoint = false;
this.isDraggingWoodRegion = false;
this.woodRegionResizeDirection = null;
this.ImageCanvas.ReleaseMouseCapture();
if (restartMix)
{
await this.RestartCurrentMixAfterAnalysisPathMoveAsync();
}
}
}

private void ImageCanvas_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
{
if (this.analysis is null)
{
return;
}

var point = e.GetPosition(this.ImageCanvas);
var angle = this.analysis.Sample.Path.AngleRadians;
var deltaX = point.X - this.pith.X;
var deltaY = point.Y - this.pith.Y;
// The click is projected onto the ray's unit direction (cos, sin). For example, with angle 0, pith
// (100,100) and click (150,105), the radial distance is 50 and the lateral distance is 5.
var radialDistance = deltaX * Math.Cos(angle) + deltaY * Math.Sin(angle);
var lateralDistance = Math.Abs(-Math.Sin(angle) * deltaX + Math.Cos(angle) * deltaY);
// The tolerances are in screen pixels, so they are divided by the zoom. At scale 2, the 14-pixel
// lateral limit becomes 7 image pixels.
var inverseScale = 1.0 / this.imageScaleTransform.ScaleX;
if (radialDistance < 2 || radialDistance >= this.analysis.Sample.Path.LengthPixels || lateralDistance > 14 * inverseScale)
{
this.StatusText.Text = "Right-click directly on the yellow ray to add or remove a ring boundary.";
return;
}

var boundaries = this.analysis.Boundaries.ToList();
// Any boundary within 8 screen pixels is toggled off, and only the first match is removed.
// Otherwise a new boundary is added with 0 as its second value.
var existingBoundary = boundaries.FirstOrDefault(boundary => Math.Abs(boundary.DistancePixels - radialDistance) <= 8 * inverseScale);
if (existingBoundary is not null)
{
boundaries.Remove(existingBoundary);
this.StatusText.Text = "Removed the nearby ring boundary. Changing the photo setup recalculates automatic boundaries.";
}
else
{
boundaries.Add(new RingBoundary(radialDistance, 0));
this.StatusText.Text = "Added a ring boundary. Changing the photo setup recalculates automatic boundaries.";
}

// The list is re-sorted by distance because an added boundary is appended at the end. This edited
// analysis lasts only until the next reanalysis.
this.analysis = new RingAnalysis(
this.analysis.Sample,
this.analysis.SmoothedLuminance,
boundaries.OrderBy(boundary => boundary.DistancePixels).ToArray());
this.RefreshOverlay();
e.Handled = true;
}

private void ImageCanvas_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
{
if (this.image is null || e.Delta == 0)
{
return;
}

var canvasPoint = e.GetPosition(this.ImageCanvas);
var viewportPoint = e.GetPosition(this.ImageScrollViewer);
// One standard wheel notch (Delta 120) zooms by 1.2, and one notch back divides by 1.2. The result
// never goes below the fit-to-viewport scale.
var zoom = Math.Pow(1.2, e.Delta / 120.0);
var previousScale = this.imageScaleTransform.ScaleX;
var newScale = Math.Max(this.GetMinimumImageScale(), previousScale * zoom);
// At the minimum scale, zooming out changes nothing. The event is still marked handled so the
// scroll viewer does not scroll instead.
if (Math.Abs(newScale - previousScale) < 0.0001)
{
e.Handled = true;
return;
}

this.SetImageScale(newScale);
// Layout is updated first so the scroll extent matches the new scale. The offset then keeps the
// same canvas point under the cursor, for example canvas x 200 at scale 1.5 under viewport x 100
// gives offset 200.
this.ImageScrollViewer.UpdateLayout();
this.ImageScrollViewer.ScrollToHorizontalOffset(canvasPoint.X * newScale - viewportPoint.X);
this.ImageScrollViewer.ScrollToVerticalOffset(canvasPoint.Y * newScale - viewportPoint.Y);
e.Handled = true;
}

private void ImageScrollViewer_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
{
if (this.image is not null)
{
// Reapplying the current scale re-clamps it to the new minimum when the viewport grows.
this.SetImageScale(this.imageScaleTransform.ScaleX);
}
}

private void FitImageToViewport()
{
if (this.image is null)
{
return;
}

this.SetImageScale(this.GetMinimumImageScale());
this.ImageScrollViewer.ScrollToHome();
}

private void SetImageScale(double scale)
{
var resolvedScale = Math.Max(this.GetMinimumImageScale(), scale);
this.imageScaleTransform.ScaleX = resolvedScale;
this.imageScaleTransform.ScaleY = resolvedScale;
this.UpdateOverlayScale();
}

private void UpdateOverlayScale()
{
// Overlay sizes are divided by the zoom so they keep a constant on-screen size. At scale 0.5, the
// wood boundary is 20 image pixels thick, which shows as 10.
var inverseScale = 1.0 / this.imageScaleTransform.ScaleX;
this.WoodBoundary.StrokeThickness = 10 * inverseScale;
this.RadialLine.StrokeThickness = 3 * inverseScale;
this.PithMarker.Width = 18 * inverseScale;
this.PithMarker.Height = 18 * inverseScale;
this.PithMarker.StrokeThickness = 3 * inverseScale;
this.RadialEndpointMarker.Width = 18 * inverseScale;
this.RadialEndpointMarker.Height = 18 * inverseScale;
this.RadialEndpointMarker.StrokeThickness = 3 * inverseScale;
this.PlaybackMarker.Width = 14 * inverseScale;
this.PlaybackMarker.Height = 14 * inverseScale;
this.PlaybackMarker.StrokeThickness = 2 * inverseScale;
this.CircularTimeLoopPlaybackMarker.Width = 14 * inverseScale;
this.CircularTimeLoopPlaybackMarker.Height = 14 * inverseScale;
this.CircularTimeLoopPlaybackMarker.StrokeThickness = 2 * inverseScale;
this.RefreshOverlay();
}

private double GetMinimumImageScale()
{
if (this.image is null || this.ImageScrollViewer.ViewportWidth <= 0 || this.ImageScrollViewer.ViewportHeight <= 0)
{
return 1;
}

// The smaller ratio is used so the whole image fits. A 1000x500 viewport with a 2000x2000 image
// gives 0.25. Before layout, or with no image, the scale is 1.
return Math.Min(
this.ImageScrollViewer.ViewportWidth / this.image.Width,
this.ImageScrollViewer.ViewportHeight / this.image.Height);
}

private async void ToggleTreeMusic_Click(object sender, System.Windows.RoutedEventArgs e)
{
if (this.isPreparingCurrentMix || this.isPlayingCurrentMix)
{
this.StopCurrentMix();
return;
}

await this.PlayCurrentMixAsync();
}

private void ExportSong_Click(object sender, System.Windows.RoutedEventArgs e)
{
// Audio export renders synchronously on the UI thread. Any render or write error is shown in the
// status bar rather than thrown.
if (!this.TryCreateSelectedLayers(out var layers))
{
return;
}

var fileName = string.IsNullOrWhiteSpace(this.loadedProjectName) ? "TreeSong.wav" : this.loadedProjectName + ".wav";
var dialog = new Microsoft.Win32.SaveFileDialog
{
Filter = "WAV audio|*.wav",
FileName = fileName,
InitialDirectory = GetDefaultExportDirectory(Environment.SpecialFolder.MyMusic)
};

if (dialog.ShowDialog(this) != true)
{
return;
}

try
{
var buffer = this.audioRenderer.Render(layers);
WavFileExporter.Export(dialog.FileName, buffer);
this.StatusText.Text = "Exported the current tree-music mix to " + System.IO.Path.GetFileName(dialog.FileName) + ".";
}
catch (Exception exception)
{
this.StatusText.Text = "Could not export the audio: " + exception.Message;
}
}

private async void ExportVideo_Click(object sender, System.Windows.RoutedEventArgs e)
{
if (!this.TryCreateSelectedLayers(out var layers))
{
return;
}

var fileName = string.IsNullOrWhiteSpace(this.loadedProjectName) ? "TreeSong.mp4" : this.loadedProjectName + ".mp4";
var dialog = new Microsoft.Win32.SaveFileDialog
{
Filter = "MP4 video|*.mp4",
FileName = fileName,
InitialDirectory = GetDefaultExportDirectory(Environment.SpecialFolder.MyVideos)
};

if (dialog.ShowDialog(this) != true)
{
return;
}

// Export stops live playback and cancels any earlier export, then takes ownership of the shared
// cancellation field.
this.StopCurrentMix();
var cancellation = new CancellationTokenSource();
this.videoExportCancellation?.Cancel();
this.videoExportCancellation = cancellation;
var progressWindow = new VideoExportProgressWindow { Owner = this };
this.videoExportProgressWindow = progressWindow;
progressWindow.CancellationRequested += (_, _) => cancellation.Cancel();
this.SetVideoExportState(true);
var exportTask = Task.CompletedTask;
// The export starts from Loaded because ShowDialog blocks while the window is open. The task is
// captured in the handler and awaited after the dialog closes. If Loaded never fires, the
// completed placeholder task is awaited.
progressWindow.Loaded += (_, _) => exportTask = this.ExportVideoWithProgressAsync(dialog.FileName, layers, cancellation, progressWindow);
progressWindow.ShowDialog();
await exportTask;
}
private async Task ExportVideoWithProgressAsync(string outputPath, IReadOnlyList<(SoundLayer Layer, double Gain)> layers, CancellationTokenSource cancellation, VideoExportProgressWindow progressWindow)
{
try
{
this.StatusText.Text = "Rendering the tree-music mix for video…";
this.SetVideoExportProgress("Rendering the tree-music mix for video…", 1, 0, true);
// The token only stops Task.Run from starting the render, so the token is checked again once the
// render finishes.
var audio = await Task.Run(() => this.audioRenderer.Render(layers), cancellation.Token);
cancellation.Token.ThrowIfCancellationRequested();
await this.ExportVideoAsync(outputPath, audio, layers, cancellation.Token);
this.StatusText.Text = "Exported the tree picture and music to " + System.IO.Path.GetFileName(outputPath) + ".";
}
catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
{
this.StatusText.Text = "Video export was cancelled.";
}
catch (Exception exception)
{
this.StatusText.Text = "Could not export the video: " + exception.Message;
}
finally
{
this.StopPlaybackMarker();
// Shared state is cleared only if no newer export has replaced this one's source. The progress
// window is always completed and the source always disposed.
if (ReferenceEquals(this.videoExportCancellation, cancellation))
{
this.videoExportCancellation = null;
this.videoExportProgressWindow = null;
this.SetVideoExportState(false);
}

progressWindow.Complete();
cancellation.Dispose();
}
}

private async Task ExportVideoAsync(
string outputPath,
AudioBuffer audio,
IReadOnlyList<(SoundLayer Layer, double Gain)> layers,
CancellationToken cancellationToken)
{
// Each export gets its own temporary directory, which is deleted in finally even on failure or
// cancellation.
var temporaryDirectory = Path.Combine(
Path.GetTempPath(),
"TreeSong",
$"video-export-{Guid.NewGuid():N}");
Directory.CreateDirectory(temporaryDirectory);
try
{
// The marker timeline is built before trimming because both the audio length and the frame visuals
// come from it.
this.PreparePlaybackMarkerTimeline(layers);
var exportedAudio = this.TrimAudioToPlaybackMarker(audio);
var audioPath = Path.Combine(temporaryDirectory, "tree-music.wav");
WavFileExporter.Export(audioPath, exportedAudio);
// Frames are counted at 30 per second and rounded up. For example, 441000 samples at 44100 Hz is
// 10 s, giving 300 frames, and any fraction of a second adds one more frame. There is always at
// least one frame.
var frameCount = Math.Max(1, (int)Math.Ceiling(exportedAudio.Samples.Length / (double)exportedAudio.SampleRate * 30));
var completedFrames = 0;
var progressTimer = new System.Windows.Threading.DispatcherTimer
{
Interval = TimeSpan.FromMilliseconds(250)
};
// The timer ticks on the UI thread and reads a counter written by worker threads, so both sides
// use Volatile.
progressTimer.Tick += (_, _) => this.UpdateVideoFrameProgress(Volatile.Read(ref completedFrames), frameCount);
progressTimer.Start();
try
{
await this.RenderVideoFramesAsync(
temporaryDirectory,
frameCount,
completed => Volatile.Write(ref completedFrames, completed),
cancellationToken);
this.UpdateVideoFrameProgress(frameCount, frameCount);
}
finally
{
progressTimer.Stop();
}

this.StatusText.Text = "Encoding the MP4 video…";
this.SetVideoExportProgress("Encoding the MP4 video…", 1, 0, false);
// The file pattern %06d matches the D6 frame names written by the workers, and the audio duration
// is passed alongside it.
await Mp4VideoEncoder.EncodeAsync(
outputPath,
Path.Combine(temporaryDirectory, "frame-%06d.png"),
audioPath,
exportedAudio.Samples.Length / (double)exportedAudio.SampleRate,
new Progress<double>(fraction => this.SetVideoExportProgress("Encoding the MP4 video…", 1, fraction, false)),
cancellationToken);
}
finally
{
if (Directory.Exists(temporaryDirectory))
{
Directory.Delete(temporaryDirectory, recursive: true);
}
}
}

private AudioBuffer TrimAudioToPlaybackMarker(AudioBuffer audio)
{
if (this.playbackMarkerTimeline.Count == 0)
{
return audio;
}

// The audio is cut at the end of the last timeline entry, rounded up to a whole sample and clamped
// to the buffer length. For example, 12.5 s at 48000 Hz keeps 600000 samples. An empty timeline
// leaves the audio unchanged.
var endSeconds = this.playbackMarkerTimeline[^1].EndSeconds;
var endSample = Math.Clamp((int)Math.Ceiling(endSeconds * audio.SampleRate), 0, audio.Samples.Length);
return new AudioBuffer(audio.SampleRate, audio.Samples[..endSample]);
}
private async Task RenderVideoFramesAsync(
string temporaryDirectory,
int frameCount,
Action<int> progress,
CancellationToken cancellationToken)
{
// The UI thread produces the frames while the workers encode PNGs. For example, 8 cores give 6
// workers and 2 cores give 1.
var workerCount = Math.Clamp(Environment.ProcessorCount - 1, 1, 6);
// The capacity is twice the worker count and uses Wait mode. The producer pauses when the workers
// fall behind, which bounds how many bitmaps are held in memory.
var frames = Channel.CreateBounded<VideoFrame>(new BoundedChannelOptions(workerCount * 2)
{
FullMode = BoundedChannelFullMode.Wait,
SingleWriter = true
});
var completedFrames = 0;
var workers = Enumerable.Range(0, workerCount)
.Select(_ => Task.Run(async () =>
{
try
{
await foreach (var frame in frames.Reader.ReadAllAsync(cancellationToken))
{
SaveVideoFrame(frame.Path, frame.Bitmap);
var completed = Interlocked.Increment(ref completedFrames);
progress(completed);
}
}
catch (Exception exception)
{
// Completing the writer with the failure makes the producer's next WriteAsync throw, which stops
// frame capture.
frames.Writer.TryComplete(exception);
throw;
}
}, cancellationToken))
.ToArray();

try
{
for (var frame = 0; frame < frameCount; frame++)
{
cancellationToken.ThrowIfCancellationRequested();
// Yielding at Render priority lets the updated marker lay out and draw before the canvas is
// captured.
this.UpdatePlaybackVisuals(frame / 30d);
await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
var bitmap = this.CaptureVideoFrame();
await frames.Writer.WriteAsync(
new VideoFrame(Path.Combine(temporaryDirectory, $"frame-{frame:D6}.png"), bitmap),
cancellationToken);
// The Background yield lets input and the progress window be processed between frames.
await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Background);
}

frames.Writer.TryComplete();
// Completing the writer lets the workers drain the remaining frames. WhenAll then surfaces any
// worker exception.
await Task.WhenAll(workers);
}
catch
{
// On failure or cancellation, the workers are awaited before rethrowing, so none is still writing
// into the temporary directory when it is deleted.
frames.Writer.TryComplete();
await Task.WhenAll(workers);
throw;
}
}
private System.Windows.Media.Imaging.RenderTargetBitmap CaptureVideoFrame()
{
var logicalWidth = Math.Max(1, this.ImageCanvas.ActualWidth);
var logicalHeight = Math.Max(1, this.ImageCanvas.ActualHeight);
// The canvas is scaled to fit 1280x720 while keeping its aspect ratio. A 1600x900 canvas gives
// 1280x720, and a 2000x1000 canvas gives scale 0.64 and 1280x640.
var scale = Math.Min(1280.0 / logicalWidth, 720.0 / logicalHeight);
var width = Math.Max(1, (int)Math.Ceiling(logicalWidth * scale));
var height = Math.Max(1, (int)Math.Ceiling(logicalHeight * scale));
var renderTarget = new System.Windows.Media.Imaging.RenderTargetBitmap(
width,
height,
96,
96,
System.Windows.Media.PixelFormats.Pbgra32);
var drawingVisual = new System.Windows.Media.DrawingVisual();
using (var drawingContext = drawingVisual.RenderOpen())
{
drawingContext.DrawRectangle(
new System.Windows.Media.VisualBrush(this.ImageCanvas),
null,
new System.Windows.Rect(0, 0, width, height));
}

renderTarget.Render(drawingVisual);
// Freezing the bitmap lets worker threads read it for PNG encoding.
renderTarget.Freeze();
return renderTarget;
}

private static void SaveVideoFrame(string path, System.Windows.Media.Imaging.BitmapSource bitmap)
{
var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
encoder.Save(stream);
}

private static string? GetDefaultExportDirectory(Environment.SpecialFolder folder)
{
var path = Environment.GetFolderPath(folder);
// A missing folder yields null, so the dialog falls back to its own starting directory.
return Directory.Exists(path) ? path : null;
}

private async Task PlayCurrentMixAsync(string? successfulStatus = null)
{
if (!this.TryCreateSelectedLayers(out var layers))
{
return;
}

// Starting a new preview cancels any render still in progress and takes ownership of the shared
// field.
var cancellation = new CancellationTokenSource();
this.mixRenderCancellation?.Cancel();
this.mixRenderCancellation = cancellation;
try
{
this.StopPlaybackMarker();
this.ResetStrategyPreviewButton();
this.SetMainPlaybackButton(false);
this.audioPlayer.Stop();
this.SetMixPreparationState(true);
this.StatusText.Text = "Preparing tree music…";
var buffer = await Task.Run(() => this.audioRenderer.Render(layers), cancellation.Token);
// The token is checked after the render, because a cancelled render returns normally and must not
// start playback.
if (cancellation.IsCancellationRequested)
{
return;
}

this.audioPlayer.Play(buffer);
// The duration and stopwatch are set just as playback begins so the marker tracks the audio
// position.
this.mainPlaybackDuration = TimeSpan.FromSeconds((double)buffer.Samples.Length / buffer.SampleRate);
this.mainPlaybackStopwatch.Restart();
this.StartPlaybackMarker(layers);
this.SetMainPlaybackButton(true);
this.StatusText.Text = successfulStatus ?? ("Playing " + string.Join(", ", layers.Select(layer => layer.Layer.Name.ToLowerInvariant())) + ".");
}
catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
{
}
catch (Exception exception)
{
this.SetMainPlaybackButton(false);
this.StatusText.Text = "Audio preview could not start: " + exception.Message;
}
finally
{
if (ReferenceEquals(this.mixRenderCancellation, cancellation))
{
this.mixRenderCancellation = null;
this.SetMixPreparationState(false);
}
cancellation.Dispose();
}
}

private void PlaySoundPresetPreview(string strategyName, SoundPreset preset, double gain = 1.0, System.Windows.Controls.Button? previewButton = null)
{
var previewLayer = this.CreateStrategyPreviewLayer(strategyName, preset.Voice);
try
{
this.StopPlaybackMarker();
this.ResetStrategyPreviewButton();
this.SetMainPlaybackButton(false);
var buffer = this.audioRenderer.Render([(previewLayer, gain)]);
this.audioPlayer.Play(buffer);
if (previewButton is not null)
{
this.activeStrategyPreviewButton = previewButton;
previewButton.Content = "■";
previewButton.ToolTip = "Stop the " + strategyName + " preview.";
// Only previews started from a button get a stop glyph and a duration timer. Other previews just
// play.
this.strategyPreviewDuration = TimeSpan.FromSeconds((double)buffer.Samples.Length / buffer.SampleRate);
this.strategyPreviewStopwatch.Restart();
this.strategyPreviewTimer.Start();
}

this.StatusText.Text = $"Previewing {preset.Name} for {strategyName.ToLowerInvariant()}.";
}
catch (Exception exception)
{
this.StatusText.Text = "Audio preview could not start: " + exception.Message;
}
}

private SoundLayer CreateStrategyPreviewLayer(string strategyName, SoundVoice voice)
{
// The preview uses the strategy's real events only when the analysis has at least two boundaries.
// Events are kept from the first 3 seconds after tempo is applied, and notes crossing that point
// are cut, so an event at 2.5 s lasting 1 s keeps 0.5 s.
if (this.image is not null && this.woodRegion is not null && this.analysis?.Boundaries is { Count: >= 2 } boundaries)
{
var settings = this.CreateSonificationSettings();
var mapper = this.GetStrategyMapper(strategyName);
var source = new SonificationSource(this.image, this.woodRegion, this.pith, this.analysis);
var events = SonificationTempo.Apply(mapper.CreateLayer(source, settings), settings).Events
.Where(soundEvent => soundEvent.StartSeconds < 3)
.Select(soundEvent => soundEvent with
{
DurationSeconds = Math.Min(soundEvent.DurationSeconds, 3 - soundEvent.StartSeconds)
})
.Where(soundEvent => soundEvent.DurationSeconds > 0)
.ToArray();
if (events.Length > 0)
{
return new SoundLayer("Sound preview", events, voice);
}
}

// Fallback events are used when there is no image, wood region or enough boundaries, or when no
// real event starts within 3 seconds.
return new SoundLayer("Sound preview", CreateFallbackPreviewEvents(strategyName, this.CreateSonificationSettings()), voice);
}
}
