/*
 * Wraps a native preview library that opens an AviSynth script and serves its frames as packed YUV
 * buffers with Y4M-style headers, plus optional per-frame KFM properties. The constructor loads
 * the libraries, binds their exports to delegates, creates a context, opens the script and
 * validates the reported video format; on any failure it releases what was already acquired.
 * GetFrame and GetProperties check the position against the frame count, then call into the
 * preview handle. Every native call and Dispose run under one lock, and Dispose releases the
 * preview, the context and the libraries in that order.
 */
using System.Runtime.InteropServices;
namespace HWEncVppPreview.Core;
public sealed class AvisynthFrameSource:IFrameNumberSource
{
  private readonly nint _library,_avisynth;
  private readonly DeleteContext _delete;
  private readonly GetError _getError;
  private readonly GetFrameNative _getFrame;
  private readonly GetProps _getProps;
  private readonly Close _close;
  /// <summary>
  /// Zero means the handle is not held; construction cleanup and Dispose test for it before
  /// releasing.
  /// </summary>
  private nint _context,_preview;
  private bool _disposed;
  /// <summary>
  /// Serializes frame reads, property reads and disposal so native calls never overlap or run after
  /// release.
  /// </summary>
  private readonly object _gate=new();
  public FrameNumberInfo Info{get;}
  public AvisynthFrameSource(string directory,string avsPath){ArgumentException.ThrowIfNullOrWhiteSpace(directory);ArgumentException.ThrowIfNullOrWhiteSpace(avsPath);var libraryPath=Path.Combine(Path.GetFullPath(directory),OperatingSystem.IsWindows()?"Amatsukaze.dll":"libAmatsukaze.so");
    // On Windows AviSynth.dll is loaded before the library and freed after it; any failure here or
    // below closes, deletes and frees whatever was already acquired, then rethrows.
    try{if(OperatingSystem.IsWindows()){_avisynth=NativeLibrary.Load(Path.Combine(Path.GetFullPath(directory),"AviSynth.dll"));}
      _library=NativeLibrary.Load(libraryPath);
      // NativeLibrary.GetExport throws if a symbol is missing, so a missing export aborts
      // construction.
      var create=Export<CreateContext>("AMTContext_Create");_delete=Export<DeleteContext>("ATMContext_Delete");_getError=Export<GetError>("AMTContext_GetError");var open=Export<Open>("FilterPreview_Open");_getFrame=Export<GetFrameNative>("FilterPreview_GetFrame");_getProps=Export<GetProps>("FilterPreview_GetKFMProps");_close=Export<Close>("FilterPreview_Close");
      _context=create();if(_context==0)throw new InvalidOperationException("AMTContextの作成に失敗しました。");
      // The path is passed as UTF-16 on Windows and UTF-8 elsewhere; the finally block frees it
      // with the matching allocator.
      var path=Path.GetFullPath(avsPath);var p=OperatingSystem.IsWindows()?Marshal.StringToHGlobalUni(path):Marshal.StringToCoTaskMemUTF8(path);
      NativeInfo native;
      try{_preview=open(_context,p,out native);}finally{if(OperatingSystem.IsWindows())Marshal.FreeHGlobal(p);else Marshal.FreeCoTaskMem(p);}
      if(_preview==0)throw Error("avsを開けませんでした");
      // Bit depth must lie in 8..16, and frame count and dimensions must be positive.
      if(native.NumFrames<=0||native.Width<=0||native.Height<=0||native.BitDepth is<8 or>16)throw new InvalidDataException("AviSynthの映像情報が不正です。");
      Y4mChroma chroma=native.PixelType switch{1=>Y4mChroma.C420,2=>Y4mChroma.C422,3=>Y4mChroma.C444,_=>throw new InvalidDataException("未対応の画素形式です。")};
      // 8-bit formats get tags such as "420jpeg" or "444"; deeper formats append the depth, e.g.
      // 4:2:0 at 10 bits becomes "420p10".
      var header=new Y4mHeader{Width=native.Width,Height=native.Height,FpsNum=native.FpsNum,FpsDen=native.FpsDen,SarNum=native.SarW,SarDen=native.SarH,BitDepth=native.BitDepth,Chroma=chroma,ColorSpaceTag=native.BitDepth==8?(native.PixelType==1?"420jpeg":native.PixelType==2?"422":"444"):$"{(native.PixelType==1?"420":native.PixelType==2?"422":"444")}p{native.BitDepth}"};
      // FrameBytes is evaluated here, so the frame size is computed during construction.
      _=header.FrameBytes;Info=new(native.NumFrames,header);
    }catch{if(_preview!=0)_close?.Invoke(_preview);if(_context!=0)_delete?.Invoke(_context);if(_library!=0)NativeLibrary.Free(_library);if(_avisynth!=0)NativeLibrary.Free(_avisynth);throw;}}
  private Exception Error(string prefix){return new InvalidOperationException(prefix+": "+Marshal.PtrToStringUTF8(_getError(_context)));}
  private void Check(int position){ObjectDisposedException.ThrowIf(_disposed,this);ArgumentOutOfRangeException.ThrowIfNegative(position);if(position>=Info.NumFrames)throw new ArgumentOutOfRangeException(nameof(position));}
  /// <summary>
  /// A negative result is an error and zero means the frame has no properties (null); otherwise
  /// type and duration must each be 1..4.
  /// </summary>
  public KfmFrameProperties? GetProperties(int position){lock(_gate){Check(position);var r=_getProps(_preview,position,out int type,out int duration);if(r<0)throw Error("KFM属性を取得できませんでした");if(r==0)return null;if(type is<1 or>4||duration is<1 or>4)throw new InvalidDataException("KFM属性が不正です。");return new KfmFrameProperties(type,duration);}}
  public Y4mFrame GetFrame(int position){lock(_gate){Check(position);var planes=new nint[3];var pitches=new int[3];if(_getFrame(_preview,position,planes,pitches)==0)throw Error("フレームを取得できませんでした");
      var header=Info.Header;var (uw,uh)=header.ChromaPlaneSize;int pixel=header.BytesPerSample;var rowBytes=checked((int[])[header.Width*pixel,uw*pixel,uw*pixel]);var rows=(int[])[header.Height,uh,uh];var data=new byte[header.FrameBytes];int offset=0;
      // Rows are copied one at a time into a tightly packed buffer in Y, U, V order, dropping
      // pitch padding; the absolute pitch is checked, so a negative pitch walks the rows upward.
      for(int plane=0;plane<3;plane++){if(planes[plane]==0||Math.Abs((long)pitches[plane])<rowBytes[plane])throw new InvalidDataException("YUVプレーンが不正です。");for(int row=0;row<rows[plane];row++){Marshal.Copy(planes[plane]+checked(row*pitches[plane]),data,offset,rowBytes[plane]);offset+=rowBytes[plane];}}
      // The timestamp is position divided by fps, e.g. frame 60 at 30 fps gives 2.0 s; it is null
      // when fps is not positive.
      return new Y4mFrame(header,header.Fps>0?position/header.Fps:null,null,data);}}
  /// <summary>
  /// A second call returns at once; handles are zeroed after release.
  /// </summary>
  public void Dispose(){lock(_gate){if(_disposed)return;_disposed=true;if(_preview!=0){_close(_preview);_preview=0;}if(_context!=0){_delete(_context);_context=0;}NativeLibrary.Free(_library);if(_avisynth!=0)NativeLibrary.Free(_avisynth);}}
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate nint CreateContext();[UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate void DeleteContext(nint context);[UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate nint GetError(nint context);[UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate nint Open(nint context,nint path,out NativeInfo info);[UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int GetFrameNative(nint preview,int n,[Out]nint[] planes,[Out]int[] pitches);[UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate int GetProps(nint preview,int n,out int type,out int duration);[UnmanagedFunctionPointer(CallingConvention.Cdecl)]private delegate void Close(nint preview);
  [StructLayout(LayoutKind.Sequential)]private struct NativeInfo{public int NumFrames,FpsNum,FpsDen,Width,Height,SarW,SarH,BitDepth,PixelType;}
  private T Export<T>(string name)where T:Delegate{return Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(_library,name));}
}
