/*
 * Supports desktop step recording: it turns recorded key presses into text, draws a short-lived
 * highlight that clicks pass through, caches the element last inspected under the pointer, and
 * saves cropped screenshots of targets as preview evidence. Translate builds a 256-entry keyboard
 * state, NormalizeModifiers replaces its modifier bits with the recorded ones, and ToUnicodeEx
 * then maps the key through the foreground window's layout. PreviewCaptureCache uses
 * PreviewCropGeometry to choose the region and writes PNGs into a per-session folder. One lock
 * guards that folder, the file queue and the byte total. RecordedClickCapture swaps large
 * container targets for coordinate selectors.
 */
using System.Text;
using System.Text.Json;

namespace EvdeTix.Desktop.Recorder;
public static class KeyboardTextTranslator
{[System.Runtime.InteropServices.DllImport("user32.dll")]private static extern bool GetKeyboardState(byte[] state);[System.Runtime.InteropServices.DllImport("user32.dll")]private static extern short GetKeyState(int key);[System.Runtime.InteropServices.DllImport("user32.dll")]private static extern nint GetForegroundWindow();[System.Runtime.InteropServices.DllImport("user32.dll")]private static extern uint GetWindowThreadProcessId(nint window, nint process);[System.Runtime.InteropServices.DllImport("user32.dll")]private static extern nint GetKeyboardLayout(uint thread);[System.Runtime.InteropServices.DllImport("user32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]private static extern int ToUnicodeEx(uint key, uint scan, byte[] state, StringBuilder buffer, int size, uint flags, nint layout);
 /// <summary>
 /// True only for non-empty text with no control characters and no Ctrl, Alt or Windows key
 /// (generic, left or right codes) among the modifiers. Shift alone still counts as text input.
 /// </summary>
 public static bool IsTextInput(string text, IReadOnlyList<uint> modifiers) => text.Length>0 && !text.Any(char.IsControl) && !modifiers.Any(key=>key is>=17 and<=18 or>=91 and<=92 or>=162 and<=165);
 /// <summary>
 /// VK_PACKET (0xE7) carries its character in the scan code, so that character is returned
 /// directly. Otherwise the live state is taken, its modifiers are overridden, the key itself is
 /// marked down, and Caps Lock keeps only its toggle bit from GetKeyState.
 /// </summary>
 public static string Translate(uint virtualKey, uint scanCode, IReadOnlyList<uint> modifiers)
 {if(virtualKey==0xE7)return((char)scanCode).ToString();var state=new byte[256];GetKeyboardState(state);NormalizeModifiers(state,modifiers);state[virtualKey&0xFF]|=0x80;state[0x14]=(byte)(GetKeyState(0x14)&1);
  // Flag 0x4 asks ToUnicodeEx not to alter keyboard state. A dead key (negative count) or no
  // character (zero) gives "". A count beyond the buffer is clamped to its length.
  var thread=GetWindowThreadProcessId(GetForegroundWindow(),nint.Zero);var buffer=new StringBuilder(8);var count=ToUnicodeEx(virtualKey,scanCode,state,buffer,buffer.Capacity,0x4,GetKeyboardLayout(thread));return count<=0?"":buffer.ToString(0,Math.Min(count,buffer.Length));}
 /// <summary>
 /// Requires exactly 256 entries. Masking with 1 clears the down bit of every Shift, Ctrl, Alt and
 /// Windows entry but keeps the toggle bit, so keys held right now don't leak into the translation.
 /// </summary>
 public static void NormalizeModifiers(byte[] state,IReadOnlyList<uint> modifiers)
 {if(state.Length!=256)throw new ArgumentException("Keyboard state needs 256 entries.",nameof(state));foreach(var key in new[]{0x10,0x11,0x12,0xA0,0xA1,0xA2,0xA3,0xA4,0xA5,0x5B,0x5C})state[key]&=1;
  // Each recorded modifier is marked down, and a left or right code also sets its generic key. For
  // example, recorded 0xA1 (right Shift) sets 0x10 as well.
  foreach(var key in modifiers)state[key&0xFF]|=0x80;if(modifiers.Any(key=>key is 0x10 or 0xA0 or 0xA1))state[0x10]|=0x80;if(modifiers.Any(key=>key is 0x11 or 0xA2 or 0xA3))state[0x11]|=0x80;if(modifiers.Any(key=>key is 0x12 or 0xA4 or 0xA5))state[0x12]|=0x80;}
}

/// <summary>
/// ShowAsync runs the overlay on its own background STA thread with its own message loop. The task
/// completes when the form closes, or faults if the form throws. Asynchronous continuations keep
/// awaiting code off that thread.
/// </summary>
public sealed class OverlayHighlightService:IHighlightService
{public Task ShowAsync(HighlightPresentation presentation,CancellationToken cancellationToken=default)
 {cancellationToken.ThrowIfCancellationRequested();TaskCompletionSource completion=new(TaskCreationOptions.RunContinuationsAsynchronously);var thread=new Thread(()=>{try{using var form=new OverlayForm(presentation);System.Windows.Forms.Application.Run(form);completion.TrySetResult();}catch(Exception exception){completion.TrySetException(exception);}});thread.SetApartmentState(ApartmentState.STA);thread.IsBackground=true;thread.Start();return completion.Task;}
 /// <summary>
 /// The extended styles keep the overlay from taking focus or appearing as a normal window, and let
 /// mouse input pass through to what lies beneath.
 /// </summary>
 private sealed class OverlayForm:System.Windows.Forms.Form{private const int WsExTransparent=0x20;private const int WsExToolWindow=0x80;private const int WsExNoActivate=0x08000000;private readonly HighlightPresentation _presentation;private readonly System.Windows.Forms.Timer _timer;
  /// <summary>
  /// Covers the whole virtual screen across all monitors, and magenta is keyed out so only the
  /// drawn shapes show. The timer closes the form after DurationMs, with a floor of 250 ms, and
  /// starts on Load. Closing ends Application.Run.
  /// </summary>
  public OverlayForm(HighlightPresentation presentation){_presentation=presentation;FormBorderStyle=System.Windows.Forms.FormBorderStyle.None;ShowInTaskbar=false;StartPosition=System.Windows.Forms.FormStartPosition.Manual;Bounds=System.Windows.Forms.SystemInformation.VirtualScreen;TopMost=true;BackColor=System.Drawing.Color.Magenta;TransparencyKey=System.Drawing.Color.Magenta;Opacity=1;DoubleBuffered=true;_timer=new(){Interval=Math.Max(250,presentation.DurationMs)};_timer.Tick+=(_,_)=>Close();Load+=(_,_)=>_timer.Start();}
  protected override bool ShowWithoutActivation=>true;protected override System.Windows.Forms.CreateParams CreateParams{get{var value=base.CreateParams;value.ExStyle|=WsExNoActivate|WsExToolWindow|WsExTransparent;return value;}}
  /// <summary>
  /// Presentation coordinates are screen coordinates. Shifting by the negative form origin maps
  /// them onto the client area, which matters when the virtual screen begins at a negative X.
  /// </summary>
  protected override void OnPaint(System.Windows.Forms.PaintEventArgs e){base.OnPaint(e);using var pen=new System.Drawing.Pen(System.Drawing.ColorTranslator.FromHtml(_presentation.Color),3);using var brush=new System.Drawing.SolidBrush(System.Drawing.ColorTranslator.FromHtml(_presentation.Color));var origin=PointToScreen(System.Drawing.Point.Empty);e.Graphics.TranslateTransform(-origin.X,-origin.Y);
   // With bounds, the element is outlined and an optional 8 px dot marks the point. The return
   // skips the point-only drawing.
   if(_presentation.Bounds is{} bounds){e.Graphics.DrawRectangle(pen,bounds.Left,bounds.Top,bounds.Right-bounds.Left,bounds.Bottom-bounds.Top);if(_presentation.ShowPoint&&_presentation.X is{} px&&_presentation.Y is{} py)e.Graphics.FillEllipse(brush,px-4,py-4,8,8);return;}
   // Without bounds, a 60×60 box is centred on the point, with an optional crosshair and a centre
   // dot.
   if(_presentation.X is{} x&&_presentation.Y is{} y){e.Graphics.DrawRectangle(pen,x-30,y-30,60,60);if(_presentation.ShowPoint){e.Graphics.DrawLine(pen,x-12,y,x+12,y);e.Graphics.DrawLine(pen,x,y-12,x,y+12);e.Graphics.FillEllipse(brush,x-2,y-2,4,4);}}}
  protected override void Dispose(bool disposing){if(disposing)_timer.Dispose();base.Dispose(disposing);}}
}
/// <summary>
/// Holds one inspected element and its capture time, in whatever units callers pass. Store and Get
/// share one lock.
/// </summary>
public sealed class PointerTargetCache
{private readonly object _sync=new();private ElementInspectionResult? _target;private long _capturedAt;
 public void Store(ElementInspectionResult target,long capturedAt){lock(_sync){_target=target;_capturedAt=capturedAt;}}
 /// <summary>
 /// A miss occurs when the cache is empty, the entry is more than 750 old, or now is before the
 /// capture. A hit needs the point within 3 px on both axes, or within 250 and inside the bounds
 /// (right and bottom excluded). For example, a capture at 1000 of (100,100) returns the target for
 /// Get(102,98,1500) and null at 1800.
 /// </summary>
 public ElementInspectionResult? Get(int x,int y,long now){lock(_sync){if(_target is null||now-_capturedAt>750||now<_capturedAt)return null;var nearby=Math.Abs(_target.X-x)<=3&&Math.Abs(_target.Y-y)<=3;var contains=now-_capturedAt<=250&&_target.Bounds is{IsEmpty:false} bounds&&x>=bounds.Left&&x<bounds.Right&&y>=bounds.Top&&y<bounds.Bottom;return nearby||contains?_target:null;}}
 public void Clear(){lock(_sync)_target=null;}
}


public sealed record PreviewCaptureResult(string? Path,EvdeTix.Desktop.Contracts.StepPreviewEvidenceContract Evidence);
public static class PreviewCropGeometry
{public static System.Drawing.Rectangle Compute(System.Drawing.Rectangle screen,EvdeTix.Desktop.Selectors.ElementBounds? target,System.Drawing.Point cursor,int maxWidth=520,int maxHeight=300)
 {var crop=target is{IsEmpty:false}?System.Drawing.Rectangle.FromLTRB(target.Left-72,target.Top-56,target.Right+72,target.Bottom+56):new System.Drawing.Rectangle(cursor.X-maxWidth/2,cursor.Y-maxHeight/2,maxWidth,maxHeight);
  // An oversized crop becomes a maxWidth window centred on the cursor but kept inside the padded
  // box. For a target spanning 0..1000, the crop runs -72..1072; with the cursor at 900, X =
  // Clamp(640, -72, 552) = 552.
  if(crop.Width>maxWidth){crop.X=Math.Clamp(cursor.X-maxWidth/2,crop.Left,crop.Right-maxWidth);crop.Width=maxWidth;}
  if(crop.Height>maxHeight){crop.Y=Math.Clamp(cursor.Y-maxHeight/2,crop.Top,crop.Bottom-maxHeight);crop.Height=maxHeight;}
  // Size is forced into 160..max by 100..max, and the crop is moved onto the screen. The final
  // intersection can be smaller, or empty, when the crop still overruns the screen.
  crop.Width=Math.Min(Math.Max(crop.Width,160),maxWidth);crop.Height=Math.Min(Math.Max(crop.Height,100),maxHeight);crop.X=Math.Clamp(crop.X,screen.Left,Math.Max(screen.Left,screen.Right-crop.Width));crop.Y=Math.Clamp(crop.Y,screen.Top,Math.Max(screen.Top,screen.Bottom-crop.Height));return System.Drawing.Rectangle.Intersect(crop,screen);} }
/// <summary>
/// Keeps at most 160 files and 24 MiB per session, evicting the oldest first.
/// </summary>
public sealed class PreviewCaptureCache:IDisposable
{private const int MaxFiles=160;private const long MaxBytes=24L*1024*1024;private readonly object _sync=new();private readonly string? _rootOverride;private readonly Queue<string> _files=new();private string _sessionDirectory=string.Empty;private long _bytes;
 public PreviewCaptureCache(string? rootOverride=null){_rootOverride=rootOverride;BeginSession();}
 public string SessionDirectory{get{lock(_sync)return _sessionDirectory;}}
 /// <summary>
 /// Deletes the previous session folder, creates a new folder with a random name under the override
 /// or LocalAppData, and resets the queue and byte count.
 /// </summary>
 public void BeginSession(){lock(_sync){DeleteSessionDirectory();var root=_rootOverride??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"ZenbeLia","PreviewCache");_sessionDirectory=Path.Combine(root,Guid.NewGuid().ToString("N"));Directory.CreateDirectory(_sessionDirectory);_files.Clear();_bytes=0;}}
 /// <summary>
 /// Metadata flagged is_password or station_owned yields redacted evidence without touching the
 /// screen.
 /// </summary>
 public PreviewCaptureResult Capture(ElementInspectionResult inspection,string captureKind,Func<System.Drawing.Rectangle,bool>? overlayOverlaps=null)
 {var metadata=inspection.Metadata;if(ReadBool(metadata,"is_password")||ReadBool(metadata,"station_owned"))return new(null,Evidence(inspection,captureKind,"redacted","Preview hidden for sensitive input",null,null));
  // The monitor is chosen from the inspection point. Toolbar overlap is checked both before and
  // after the screen copy, so overlap at either moment discards the capture. Any exception falls
  // through to an "unavailable" result.
  try{var point=new System.Drawing.Point(inspection.X,inspection.Y);var monitor=System.Windows.Forms.Screen.FromPoint(point);var crop=PreviewCropGeometry.Compute(monitor.Bounds,inspection.Bounds,point);if(crop.Width<=0||crop.Height<=0)return new(null,Evidence(inspection,captureKind,"unavailable","Preview unavailable",null,null));if(overlayOverlaps?.Invoke(crop)==true)return Unavailable(inspection,captureKind,"Preview skipped because the recording toolbar overlaps the target.");using var bitmap=new System.Drawing.Bitmap(crop.Width,crop.Height,System.Drawing.Imaging.PixelFormat.Format24bppRgb);float dpiX,dpiY;using(var graphics=System.Drawing.Graphics.FromImage(bitmap)){dpiX=graphics.DpiX;dpiY=graphics.DpiY;graphics.CopyFromScreen(crop.Left,crop.Top,0,0,crop.Size,System.Drawing.CopyPixelOperation.SourceCopy);}if(overlayOverlaps?.Invoke(crop)==true)return Unavailable(inspection,captureKind,"Preview skipped because the recording toolbar overlaps the target.");
   // The name combines UTC time with a GUID, so names are unique. Saving, counting bytes and
   // trimming all happen under the lock.
   lock(_sync){var path=Path.Combine(_sessionDirectory,$"{DateTime.UtcNow:HHmmssfff}-{Guid.NewGuid():N}.png");bitmap.Save(path,System.Drawing.Imaging.ImageFormat.Png);var size=new FileInfo(path).Length;_files.Enqueue(path);_bytes+=size;Trim();return new(path,Evidence(inspection,captureKind,"safe","Available",monitor,crop,dpiX,dpiY));}}
  catch{return new(null,Evidence(inspection,captureKind,"unavailable","Preview unavailable",null,null));}}
 public PreviewCaptureResult Unavailable(ElementInspectionResult inspection,string captureKind,string status)=>new(null,Evidence(inspection,captureKind,"unavailable",status,null,null));
 /// <summary>
 /// Reads only existing files under the current session folder. The trailing separator stops a
 /// sibling folder sharing the prefix from matching. Any error returns false.
 /// </summary>
 public bool TryReadDataUrl(string path,out string? dataUrl)
 {dataUrl=null;try{var full=Path.GetFullPath(path);lock(_sync){var root=Path.GetFullPath(_sessionDirectory)+Path.DirectorySeparatorChar;if(!full.StartsWith(root,StringComparison.OrdinalIgnoreCase)||!File.Exists(full))return false;dataUrl="data:image/png;base64,"+Convert.ToBase64String(File.ReadAllBytes(full));return true;}}catch{return false;}}
 /// <summary>
 /// The timestamp is round-trip ISO 8601. Rectangles are sent as left, top, right, bottom. Screen,
 /// crop size and DPI stay null when nothing was captured.
 /// </summary>
 private static EvdeTix.Desktop.Contracts.StepPreviewEvidenceContract Evidence(ElementInspectionResult inspection,string kind,string privacy,string status,System.Windows.Forms.Screen? screen,System.Drawing.Rectangle? crop,float? dpiX=null,float? dpiY=null)
  =>new(DateTimeOffset.UtcNow.ToString("O"),"desktop_windows_uia",privacy,kind,screen?.DeviceName,screen is null?null:Rect(screen.Bounds),crop is null?null:Rect(crop.Value),inspection.Bounds is null?null:new(inspection.Bounds.Left,inspection.Bounds.Top,inspection.Bounds.Right,inspection.Bounds.Bottom),new(inspection.X,inspection.Y),crop?.Width,crop?.Height,dpiX,dpiY,status);
 private static EvdeTix.Desktop.Contracts.PreviewRectangleContract Rect(System.Drawing.Rectangle value)=>new(value.Left,value.Top,value.Right,value.Bottom);
 /// <summary>
 /// Only a boxed boolean true counts. A string "true" reads as false.
 /// </summary>
 private static bool ReadBool(IReadOnlyDictionary<string,object> metadata,string key)=>metadata.TryGetValue(key,out var value)&&value is true;
 /// <summary>
 /// Dequeues the oldest paths until both limits hold, subtracting the size of each deleted file.
 /// Deletion errors are swallowed.
 /// </summary>
 private void Trim(){while((_files.Count>MaxFiles||_bytes>MaxBytes)&&_files.TryDequeue(out var path)){try{var file=new FileInfo(path);if(file.Exists){_bytes-=file.Length;file.Delete();}}catch{}}}
 private void DeleteSessionDirectory(){if(string.IsNullOrWhiteSpace(_sessionDirectory)||!Directory.Exists(_sessionDirectory))return;try{Directory.Delete(_sessionDirectory,true);}catch{}}
 /// <summary>
 /// Removes the session folder and every preview in it.
 /// </summary>
 public void Dispose(){lock(_sync)DeleteSessionDirectory();}
}


public static class MouseWheelCapture
{public static int DecodeDelta(uint mouseData)=>unchecked((short)((mouseData>>16)&0xFFFF));}

public static class RecordedClickCapture
{public static ElementInspectionResult RejectLateContainer(ElementInspectionResult target,int x,int y,bool prefetched)
 {if(target.Bounds is not{IsEmpty:false} bounds)return target;var controlType=target.Metadata.GetValueOrDefault("control_type")?.ToString();if((controlType is not("Pane"or"Window"or"Group"))||(long)(bounds.Right-bounds.Left)*(bounds.Bottom-bounds.Top)<320_000)return target;
  // Copies the existing metadata, then overrides the selector fields. The warning text depends on
  // whether the target was prefetched.
  var selector=$"coordinates:{x},{y}";var metadata=new Dictionary<string,object?>(target.Metadata){["type"]="coordinates",["selector"]=selector,["selector_parts"]=Array.Empty<object>(),["window_title"]="",["capture_warning"]=prefetched?"The provider exposed only a large container. This step uses the recorded click position; Choose target can replace it with a precise selector.":"The transient control disappeared before capture. This step uses the recorded click position; Choose target can replace it with a selector."};
  // The with-expression keeps the other properties and moves the target to the click point with
  // zero selector confidence.
  return target with{X=x,Y=y,Selector=selector,SelectorEngine="coordinates",WindowTitle="",SelectorParts=Array.Empty<EvdeTix.Desktop.Selectors.SelectorPart>(),SelectorConfidence=0,SelectorQuality="coordinates",Metadata=metadata};}
}
