using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

internal static class Module1
{
  [DllImport("{836A108E-76CD-307E-85FB-59637BCACED1}", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe byte ilTexImage(uint p0, uint p1, uint p2, byte p3, uint p4, uint p5, void* p6);

  [DllImport("{836A108E-76CD-307E-85FB-59637BCACED1}", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern int ilGetInteger(uint p0);

  [DllImport("{836A108E-76CD-307E-85FB-59637BCACED1}", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe HINSTANCE__* LoadLibraryA(sbyte* p0);

  [DllImport("{836A108E-76CD-307E-85FB-59637BCACED1}", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe uint ilCopyPixels(uint p0, uint p1, uint p2, uint p3, uint p4, uint p5, uint p6, uint p7, void* p8);

  [DllImport("{836A108E-76CD-307E-85FB-59637BCACED1}", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern void ilInit();

  [DllImport("{836A108E-76CD-307E-85FB-59637BCACED1}", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe void ilDeleteImages(int p0, uint* p1);

  [DllImport("{836A108E-76CD-307E-85FB-59637BCACED1}", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe byte ilLoadImage(sbyte* p0);

  [DllImport("{836A108E-76CD-307E-85FB-59637BCACED1}", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern uint ilGetError();

  [DllImport("{836A108E-76CD-307E-85FB-59637BCACED1}", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern byte ilConvertImage(uint p0, uint p1);

  [DllImport("{836A108E-76CD-307E-85FB-59637BCACED1}", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern void ilBindImage(uint p0);

  [DllImport("{836A108E-76CD-307E-85FB-59637BCACED1}", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe void ilGenImages(int p0, uint* p1);

  [DllImport("{836A108E-76CD-307E-85FB-59637BCACED1}", SetLastError = true, CallingConvention = CallingConvention.StdCall), MethodImpl(MethodImplOptions.Unmanaged), SuppressUnmanagedCodeSecurity()]
  public static extern unsafe byte ilSaveImage(sbyte* p0);

  [SpecialName]
  internal static unsafe DevIL.StringAutoMarshal* StringAutoMarshalConstruct(DevIL.StringAutoMarshal* t, DevIL.StringAutoMarshal* i_Source)
  {
    *(int*)t = 0;
    return t;
  }

  internal static unsafe DevIL.StringAutoMarshal* StringAutoMarshalConstruct(DevIL.StringAutoMarshal* t, string i_strString)
  {
    *(int*)t = 0;
    IntPtr id = Marshal.StringToHGlobalAnsi(i_strString);
    *(int*)t = (int)id;
    return t;
  }

  internal static unsafe void StringAutoMarshalDestruct(DevIL.StringAutoMarshal* t)
  {
    // Every instance must be destructed exactly once after construction, or the ANSI copy leaks.
    IntPtr id = new IntPtr(*(int*)t);
    Marshal.FreeHGlobal(id);
  }

  internal static unsafe sbyte* StringAutoMarshalToPointer(DevIL.StringAutoMarshal* t)
  {
    // The handle is stored as an int, and a non-zero value is the only thing Destruct frees.
    return (sbyte*)(*(int*)t);
  }
}

namespace DevIL
{
  public partial class DevIL
  {
    protected static uint s_iImageID = 0;
    protected static bool s_bInitDone = false;
    protected static bool s_bIluLoaded = false;
    /// <summary>
    /// This holds codes the wrapper raises itself, checked before the native error state.
    /// </summary>
    protected static DevILErrorCode s_eErrCode = DevILErrorCode.OK;

    /// <summary>
    /// The ILU entry points start unset and stay that way until that library is loaded.
    /// </summary>
    static unsafe DevIL()
    {
      pfnIluScale = default;
      pfnIluImageParameter = default;
      pfnIluFlipImage = default;
    }

    public static Bitmap LoadBitmap(string i_szFileName)
    {
      // A size of 0×0 with DO_NOT_SCALE keeps the file's own dimensions.
      return DevIL.LoadBitmapAndScale(i_szFileName, 0, 0, DevILScaleFilter.NEAREST, DevILScaleKind.DO_NOT_SCALE);
    }

    /// <summary>
    /// A locally stored code wins over the native one and is cleared on read. For example, after
    /// ILU_DLL_NOT_FOUND is stored, the first call returns 1 and the next call goes to ilGetError.
    /// </summary>
    public static DevILErrorCode GetErrorCode()
    {
      if (DevIL.s_eErrCode != DevILErrorCode.OK)
      {
        DevILErrorCode eErrCode = DevIL.s_eErrCode;
        DevIL.s_eErrCode = DevILErrorCode.OK;
        return eErrCode;
      }
      // The native code is cast straight to the enum, so the enum values must keep matching the
      // library's numbers; a code not listed still comes back as its raw number.
      int iError = (int)Module1.ilGetError();
      return (DevILErrorCode)iError;
    }
  }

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
    /// <summary>
    /// This code is below the native range and is raised by the wrapper, never by ilGetError.
    /// </summary>
    ILU_DLL_NOT_FOUND = 1,
    /// <summary>
    /// Zero means no error, from both the stored slot and the native call.
    /// </summary>
    OK = 0
  }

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

  public enum DevILScaleKind
  {
    KEEPRATIO_USING_HEIGHT = 5,
    KEEPRATIO_USING_WIDTH = 4,
    HEIGHT_ONLY = 3,
    WIDTH_ONLY = 2,
    WIDTH_AND_HEIGHT = 1,
    /// <summary>
    /// The requested width and height are ignored when this is used.
    /// </summary>
    DO_NOT_SCALE = 0
  }
}
