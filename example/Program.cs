using System;
using System.Drawing;

/// <summary>
/// Example IN OUT [WIDTH]: loads IN, scaled to WIDTH keeping its ratio when given, and saves it to OUT.
/// </summary>
internal static class Program
{
  private static int Main(string[] i_args)
  {
    Bitmap bitmap = i_args.Length > 2
      ? DevIL.DevIL.LoadBitmapAndScale(i_args[0], int.Parse(i_args[2]), 0, DevIL.DevILScaleFilter.NEAREST, DevIL.DevILScaleKind.KEEPRATIO_USING_WIDTH)
      : DevIL.DevIL.LoadBitmap(i_args[0]);
    if (bitmap == null || !DevIL.DevIL.SaveBitmap(i_args[1], bitmap))
    {
      Console.WriteLine(DevIL.DevIL.GetErrorCode());
      return 1;
    }
    Console.OutputEncoding = new System.Text.UTF8Encoding();
    Console.WriteLine(bitmap.Width + "×" + bitmap.Height);
    return 0;
  }
}
