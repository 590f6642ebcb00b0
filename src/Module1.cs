/*
 * Wraps the native DevIL image library to turn an image file into a 32-bit ARGB
 * System.Drawing.Bitmap, optionally scaled and flipped upright, and to write a Bitmap back to a
 * file. Each public call binds a fresh native image under the shared static s_iImageID, works on
 * it, and deletes it in a finally block. The ILU functions for scaling and flipping are resolved
 * at run time by LoadIlu and cached in static function pointers, which are called only after
 * LoadIlu has returned true. Strings reach native code through StringAutoMarshal, which is
 * constructed before and destructed after each single native call. Errors raised by the wrapper
 * itself are kept in s_eErrCode and take priority over the native error in GetErrorCode.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

/// <summary>
/// Native entry points, plus the helpers that own the unmanaged ANSI buffer held in a
/// StringAutoMarshal.
/// </summary>
internal static class Module1
{
  [DllImport("libIL.so.1", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe byte ilTexImage(uint i_iWidth, uint i_iHeight, uint i_iDepth, byte i_bNumChannels, uint i_iFormat, uint i_iType, void* i_pData);

  [DllImport("libIL.so.1", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern int ilGetInteger(uint i_iMode);

  [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe HINSTANCE__* LoadLibraryA(sbyte* i_szLibFileName);

  [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe void* GetProcAddress(HINSTANCE__* i_hModule, sbyte* i_szProcName);

  [DllImport("libIL.so.1", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe uint ilCopyPixels(uint i_iXOff, uint i_iYOff, uint i_iZOff, uint i_iWidth, uint i_iHeight, uint i_iDepth, uint i_iFormat, uint i_iType, void* i_pData);

  [DllImport("libIL.so.1", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern void ilInit();

  [DllImport("libIL.so.1", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe void ilDeleteImages(int i_iNum, uint* i_pImages);

  [DllImport("libIL.so.1", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe byte ilLoadImage(sbyte* i_szFileName);

  [DllImport("libIL.so.1", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern uint ilGetError();

  [DllImport("libIL.so.1", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern byte ilConvertImage(uint i_iDestFormat, uint i_iDestType);

  [DllImport("libIL.so.1", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern void ilBindImage(uint i_iImage);

  [DllImport("libIL.so.1", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe void ilGenImages(int i_iNum, uint* i_pImages);

  [DllImport("libIL.so.1", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe byte ilSaveImage(sbyte* i_szFileName);

  /// <summary>
  /// The copy gets a zero handle rather than the source's, so destructing both copies frees the
  /// buffer only once, because FreeHGlobal ignores a zero pointer.
  /// </summary>
  [SpecialName]
  internal static unsafe DevIL.StringAutoMarshal* StringAutoMarshalConstruct(DevIL.StringAutoMarshal* t, DevIL.StringAutoMarshal* i_Source)
  {
    *(IntPtr*)t = IntPtr.Zero;
    return t;
  }

  /// <summary>
  /// Allocates an unmanaged ANSI copy of the string; every caller here pairs it with
  /// StringAutoMarshalDestruct as soon as the native call returns.
  /// </summary>
  internal static unsafe DevIL.StringAutoMarshal* StringAutoMarshalConstruct(DevIL.StringAutoMarshal* t, string i_strString)
  {
    *(IntPtr*)t = Marshal.StringToHGlobalAnsi(i_strString);
    return t;
  }

  internal static unsafe void StringAutoMarshalDestruct(DevIL.StringAutoMarshal* t)
  {
    Marshal.FreeHGlobal(*(IntPtr*)t);
  }

  internal static unsafe sbyte* StringAutoMarshalToPointer(DevIL.StringAutoMarshal* t)
  {
    // The handle is stored at pointer width, and a non-zero value is the only thing Destruct frees.
    return (sbyte*)(*(IntPtr*)t);
  }
}

/// <summary>
/// Module handle type used only as a pointer target between LoadLibraryA and GetProcAddress; its
/// field is never read here.
/// </summary>
internal struct HINSTANCE__
{
  public int unused;
}

namespace DevIL
{
  /// <summary>
  /// Holds the ANSI copy of a string handed to native code; see Module1.StringAutoMarshal*.
  /// </summary>
  internal struct StringAutoMarshal
  {
    private IntPtr m_pString;
  }

  public partial class DevIL
  {
    /// <summary>
    /// Name of the native image for the current call; BindImage overwrites it and DeleteImage frees
    /// whatever it holds, so the two must pair within one call.
    /// </summary>
    protected static uint s_iImageID = 0;
    /// <summary>
    /// Set once ilInit has run, so native initialization happens once per process.
    /// </summary>
    protected static bool s_bInitDone = false;
    protected static bool s_bIluLoaded = false;
    /// <summary>
    /// Wrapper-level error, set by LoadIlu and cleared when GetErrorCode reports it.
    /// </summary>
    protected static DevILErrorCode s_eErrCode = DevILErrorCode.OK;
    protected static unsafe delegate* unmanaged[Stdcall]<uint, uint, uint, byte> pfnIluScale;
    protected static unsafe delegate* unmanaged[Stdcall]<uint, uint, void> pfnIluImageParameter;
    protected static unsafe delegate* unmanaged[Stdcall]<byte> pfnIluFlipImage;

    /// <summary>
    /// The ILU pointers stay null until LoadIlu fills them, and each call site is reached only
    /// after LoadIlu has succeeded.
    /// </summary>
    static unsafe DevIL()
    {
      pfnIluScale = default;
      pfnIluImageParameter = default;
      pfnIluFlipImage = default;
    }

    public static Bitmap LoadBitmap(string i_szFileName)
    {
      return DevIL.LoadBitmapAndScale(i_szFileName, 0, 0, DevILScaleFilter.NEAREST, DevILScaleKind.DO_NOT_SCALE);
    }

    /// <summary>
    /// Returns null when the file can't be loaded or when ILU is needed but can't be loaded;
    /// GetErrorCode then reports the cause.
    /// </summary>
    public static unsafe Bitmap LoadBitmapAndScale(string i_szFileName, int i_iWidth, int i_iHeight, DevILScaleFilter i_eFilter, DevILScaleKind i_eKind)
    {
      DevIL.BindImage();
      try
      {
        StringAutoMarshal sFileName;
        Module1.StringAutoMarshalConstruct(&sFileName, i_szFileName);
        byte bLoaded = Module1.ilLoadImage(Module1.StringAutoMarshalToPointer(&sFileName));
        Module1.StringAutoMarshalDestruct(&sFileName);
        if (bLoaded == 0)
        {
          return null;
        }
        // IL_IMAGE_ORIGIN is IL_ORIGIN_LOWER_LEFT for images whose rows DevIL keeps bottom-up.
        bool bFlip = Module1.ilGetInteger(0x0DFE) == 0x0601;
        // ILU is needed only to flip or to scale, so a top-down image loaded with DO_NOT_SCALE
        // works without it.
        if ((bFlip || i_eKind != DevILScaleKind.DO_NOT_SCALE) && !DevIL.LoadIlu())
        {
          return null;
        }
        // Starts from the loaded image's size; the switch then replaces one or both values with
        // the requested size.
        int iWidth = Module1.ilGetInteger(0x0DE4);
        int iHeight = Module1.ilGetInteger(0x0DE5);
        switch (i_eKind)
        {
          case DevILScaleKind.WIDTH_AND_HEIGHT:
            iWidth = i_iWidth;
            iHeight = i_iHeight;
            break;
          case DevILScaleKind.WIDTH_ONLY:
            iWidth = i_iWidth;
            break;
          case DevILScaleKind.HEIGHT_ONLY:
            iHeight = i_iHeight;
            break;
          // Height follows the width ratio, multiplied before dividing: for 800x600 and width 400,
          // height becomes 600*400/800 = 300; for width 333 it truncates 249.6875 to 249.
          case DevILScaleKind.KEEPRATIO_USING_WIDTH:
            iHeight = iHeight * i_iWidth / iWidth;
            iWidth = i_iWidth;
            break;
          // Width follows the height ratio: for 800x600 and height 300, width becomes 800*300/600
          // = 400.
          case DevILScaleKind.KEEPRATIO_USING_HEIGHT:
            iWidth = iWidth * i_iHeight / iHeight;
            iHeight = i_iHeight;
            break;
        }
        // Any kind other than DO_NOT_SCALE scales, including a value missing from the switch,
        // which scales to the loaded size.
        if (i_eKind != DevILScaleKind.DO_NOT_SCALE)
        {
          DevIL.pfnIluImageParameter(0x2600, (uint)i_eFilter);
          DevIL.pfnIluScale((uint)iWidth, (uint)iHeight, 1);
        }
        // Flipping comes after scaling, so the Bitmap receives rows top-down at the final size.
        if (bFlip)
        {
          DevIL.pfnIluFlipImage();
        }
        // IL_BGRA and IL_UNSIGNED_BYTE are the byte order of Format32bppArgb.
        Module1.ilConvertImage(0x80E1, 0x1401);
        // Format32bppArgb rows are exactly width*4 bytes with no padding, so ilCopyPixels can
        // write tightly packed BGRA rows straight into Scan0.
        Bitmap bitmap = new Bitmap(iWidth, iHeight, PixelFormat.Format32bppArgb);
        BitmapData bits = bitmap.LockBits(new Rectangle(0, 0, iWidth, iHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        Module1.ilCopyPixels(0, 0, 0, (uint)iWidth, (uint)iHeight, 1, 0x80E1, 0x1401, (void*)bits.Scan0);
        bitmap.UnlockBits(bits);
        return bitmap;
      }
      finally
      {
        // Runs on every exit after BindImage, including both null returns and exceptions, so the
        // image generated for this call is freed.
        DevIL.DeleteImage();
      }
    }

    /// <summary>
    /// Returns false before creating any native image when ILU is missing, since the flip needs it;
    /// otherwise returns whether ilSaveImage succeeded.
    /// </summary>
    public static unsafe bool SaveBitmap(string i_szFileName, Bitmap i_Bitmap)
    {
      if (!DevIL.LoadIlu())
      {
        return false;
      }
      DevIL.BindImage();
      // LockBits converts any source pixel format to Format32bppArgb, so native code receives
      // 4-byte BGRA pixels whatever the Bitmap holds.
      BitmapData bits = i_Bitmap.LockBits(new Rectangle(0, 0, i_Bitmap.Width, i_Bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
      try
      {
        // ilTexImage copies the pixels and marks them bottom-up, so the copy is flipped, not the Bitmap.
        Module1.ilTexImage((uint)bits.Width, (uint)bits.Height, 1, 4, 0x80E1, 0x1401, (void*)bits.Scan0);
        DevIL.pfnIluFlipImage();
        StringAutoMarshal sFileName;
        Module1.StringAutoMarshalConstruct(&sFileName, i_szFileName);
        byte bSaved = Module1.ilSaveImage(Module1.StringAutoMarshalToPointer(&sFileName));
        Module1.StringAutoMarshalDestruct(&sFileName);
        return bSaved != 0;
      }
      finally
      {
        i_Bitmap.UnlockBits(bits);
        DevIL.DeleteImage();
      }
    }

    /// <summary>
    /// Generates a new image name on each call and binds it, so later DevIL calls act on that image
    /// until DeleteImage.
    /// </summary>
    protected static unsafe void BindImage()
    {
      if (!DevIL.s_bInitDone)
      {
        Module1.ilInit();
        DevIL.s_bInitDone = true;
      }
      // Pins the static field so ilGenImages can write the new name into it.
      fixed (uint* pImageID = &DevIL.s_iImageID)
      {
        Module1.ilGenImages(1, pImageID);
      }
      Module1.ilBindImage(DevIL.s_iImageID);
    }

    protected static unsafe void DeleteImage()
    {
      fixed (uint* pImageID = &DevIL.s_iImageID)
      {
        Module1.ilDeleteImages(1, pImageID);
      }
    }

    /// <summary>
    /// Loads ILU on first need; when it can't be loaded, ILU_DLL_NOT_FOUND is stored and false returned.
    /// </summary>
    protected static unsafe bool LoadIlu()
    {
      // Once loading succeeds, the pointers stay cached and later calls return at once; after a
      // failure, every call retries and stores the error again.
      if (!DevIL.s_bIluLoaded)
      {
        StringAutoMarshal sLibName;
        Module1.StringAutoMarshalConstruct(&sLibName, "ILU.dll");
        HINSTANCE__* hIlu = Module1.LoadLibraryA(Module1.StringAutoMarshalToPointer(&sLibName));
        Module1.StringAutoMarshalDestruct(&sLibName);
        if (hIlu != null)
        {
          DevIL.pfnIluScale = (delegate* unmanaged[Stdcall]<uint, uint, uint, byte>)DevIL.GetIluProc(hIlu, "iluScale");
          DevIL.pfnIluImageParameter = (delegate* unmanaged[Stdcall]<uint, uint, void>)DevIL.GetIluProc(hIlu, "iluImageParameter");
          DevIL.pfnIluFlipImage = (delegate* unmanaged[Stdcall]<byte>)DevIL.GetIluProc(hIlu, "iluFlipImage");
          // Counts as loaded only when all three functions resolved, because the load and save
          // paths may call any of them.
          DevIL.s_bIluLoaded = DevIL.pfnIluScale != null && DevIL.pfnIluImageParameter != null && DevIL.pfnIluFlipImage != null;
        }
        if (!DevIL.s_bIluLoaded)
        {
          DevIL.s_eErrCode = DevILErrorCode.ILU_DLL_NOT_FOUND;
        }
      }
      return DevIL.s_bIluLoaded;
    }

    /// <summary>
    /// Returns null when the module does not export the name, as GetProcAddress does; the
    /// marshalled name is freed before returning.
    /// </summary>
    private static unsafe void* GetIluProc(HINSTANCE__* i_hIlu, string i_szProcName)
    {
      StringAutoMarshal sProcName;
      Module1.StringAutoMarshalConstruct(&sProcName, i_szProcName);
      void* pfnProc = Module1.GetProcAddress(i_hIlu, Module1.StringAutoMarshalToPointer(&sProcName));
      Module1.StringAutoMarshalDestruct(&sProcName);
      return pfnProc;
    }

    public static DevILErrorCode GetErrorCode()
    {
      // A stored wrapper error is reported once and cleared, so the next call falls through to the
      // native error.
      if (DevIL.s_eErrCode != DevILErrorCode.OK)
      {
        DevILErrorCode eErrCode = DevIL.s_eErrCode;
        DevIL.s_eErrCode = DevILErrorCode.OK;
        return eErrCode;
      }
      return (DevILErrorCode)Module1.ilGetError();
    }
  }

  /// <summary>
  /// GetErrorCode casts native codes straight to this enum, so an unlisted native code comes back
  /// as an unnamed value; ILU_DLL_NOT_FOUND is set only by LoadIlu.
  /// </summary>
  public enum DevILErrorCode
  {
    UNKNOWN_ERROR = 1535,
    LIB_MNG_ERROR = 1509,
    LIB_TIFF_ERROR = 1508,
    LIB_PNG_ERROR = 1507,
    LIB_JPEG_ERROR = 1506,
    LIB_GIF_ERROR = 1505,
    FILE_WRITE_ERROR = 1298,
    FILE_READ_ERROR = 1298,
    BAD_DIMENSIONS = 1297,
    INVALID_CONVERSION = 1296,
    STACK_UNDERFLOW = 1295,
    STACK_OVERFLOW = 1294,
    OUT_FORMAT_SAME = 1293,
    FILE_ALREADY_EXISTS = 1292,
    INVALID_EXTENSION = 1291,
    COULD_NOT_OPEN_FILE = 1290,
    INVALID_PARAM = 1289,
    INVALID_FILE_HEADER = 1288,
    ILLEGAL_FILE_VALUE = 1287,
    ILLEGAL_OPERATION = 1286,
    INVALID_VALUE = 1285,
    INTERNAL_ERROR = 1284,
    FORMAT_NOT_SUPPORTED = 1283,
    OUT_OF_MEMORY = 1282,
    INVALID_ENUM = 1281,
    ILU_DLL_NOT_FOUND = 1,
    OK = 0
  }

  /// <summary>
  /// Passed unchanged as the filter value to iluImageParameter before scaling.
  /// </summary>
  public enum DevILScaleFilter
  {
    MITCHELL = 9737,
    LANCZOS3 = 9736,
    BSPLINE = 9735,
    BELL = 9734,
    TRIANGLE = 9733,
    BOX = 9732,
    BILINEAR = 9731,
    LINEAR = 9730,
    NEAREST = 9729
  }

  /// <summary>
  /// Only selects the size computation in LoadBitmapAndScale's switch; it is never passed to native
  /// code.
  /// </summary>
  public enum DevILScaleKind
  {
    KEEPRATIO_USING_HEIGHT = 5,
    KEEPRATIO_USING_WIDTH = 4,
    HEIGHT_ONLY = 3,
    WIDTH_ONLY = 2,
    WIDTH_AND_HEIGHT = 1,
    DO_NOT_SCALE = 0
  }
}
