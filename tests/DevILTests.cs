/*
 * Tests for the DevIL wrapper. Each test has WriteImage build a fresh image with System.Drawing
 * under a unique temporary name, then loads, scales or saves it through DevIL and checks the size,
 * pixel colours or error codes. GetErrorCode is read straight after the failing call, because
 * reading it resets the code.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Xunit;

namespace DevIL.Tests
{
  public class DevILTests
  {
    /// <summary>
    /// Colours are compared as ARGB integers, since a Color read back from a pixel does not compare
    /// equal to the named Color.Red.
    /// </summary>
    private static readonly int s_iRed = Color.Red.ToArgb();

    /// <summary>
    /// A new file with a red top row and a blue bottom half, written by System.Drawing.
    /// </summary>
    private static string WriteImage(int i_iWidth, int i_iHeight, ImageFormat i_Format)
    {
      // A GUID name keeps tests from colliding; the extension comes from the format's name, for
      // example "png".
      string szFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + i_Format.ToString().ToLower());
      using (Bitmap bitmap = new Bitmap(i_iWidth, i_iHeight))
      {
        for (int iX = 0; iX < i_iWidth; iX++)
        {
          for (int iY = 0; iY < i_iHeight; iY++)
          {
            // Only row 0 is red, so an image loaded upside down would show blue at (0, 0).
            bitmap.SetPixel(iX, iY, iY == 0 ? Color.Red : Color.Blue);
          }
        }
        bitmap.Save(szFileName, i_Format);
      }
      return szFileName;
    }

    [Fact]
    public void LoadBitmapKeepsSizeAndRows()
    {
      Bitmap bitmap = DevIL.LoadBitmap(WriteImage(4, 2, ImageFormat.Png));
      Assert.Equal(new Size(4, 2), bitmap.Size);
      Assert.Equal(s_iRed, bitmap.GetPixel(0, 0).ToArgb());
      Assert.Equal(Color.Blue.ToArgb(), bitmap.GetPixel(0, 1).ToArgb());
    }

    [Fact]
    public void MissingFileGivesNullThenErrorCodeOnce()
    {
      Assert.Null(DevIL.LoadBitmap(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png")));
      Assert.Equal(DevILErrorCode.COULD_NOT_OPEN_FILE, DevIL.GetErrorCode());
      // A second read returns OK, so reading the error clears it.
      Assert.Equal(DevILErrorCode.OK, DevIL.GetErrorCode());
    }

    /// <summary>
    /// The source is 8×4. For example, KEEPRATIO_USING_WIDTH with width 4 expects a height of 4·4/8
    /// = 2, WIDTH_ONLY with width 2 keeps the height of 4, and HEIGHT_ONLY with height 2 keeps the
    /// width of 8.
    /// </summary>
    [Theory]
    [InlineData(DevILScaleKind.KEEPRATIO_USING_WIDTH, DevILScaleFilter.NEAREST, 4, 0, 4, 2)]
    [InlineData(DevILScaleKind.KEEPRATIO_USING_HEIGHT, DevILScaleFilter.BILINEAR, 0, 2, 4, 2)]
    [InlineData(DevILScaleKind.WIDTH_ONLY, DevILScaleFilter.NEAREST, 2, 0, 2, 4)]
    [InlineData(DevILScaleKind.HEIGHT_ONLY, DevILScaleFilter.BILINEAR, 0, 2, 8, 2)]
    [InlineData(DevILScaleKind.WIDTH_AND_HEIGHT, DevILScaleFilter.MITCHELL, 16, 16, 16, 16)]
    public void ScaleKindGivesSize(DevILScaleKind i_eKind, DevILScaleFilter i_eFilter, int i_iWidth, int i_iHeight, int i_iNewWidth, int i_iNewHeight)
    {
      Bitmap bitmap = DevIL.LoadBitmapAndScale(WriteImage(8, 4, ImageFormat.Png), i_iWidth, i_iHeight, i_eFilter, i_eKind);
      Assert.Equal(new Size(i_iNewWidth, i_iNewHeight), bitmap.Size);
    }

    [Fact]
    public void BottomUpBmpLoadsUpright()
    {
      // BMP stores its rows bottom-up, so this checks that both plain and scaled loads put the red
      // row on top.
      string szFileName = WriteImage(4, 2, ImageFormat.Bmp);
      Assert.Equal(s_iRed, DevIL.LoadBitmap(szFileName).GetPixel(0, 0).ToArgb());
      Bitmap scaled = DevIL.LoadBitmapAndScale(szFileName, 8, 0, DevILScaleFilter.NEAREST, DevILScaleKind.KEEPRATIO_USING_WIDTH);
      Assert.Equal(s_iRed, scaled.GetPixel(0, 0).ToArgb());
    }

    [Theory]
    [InlineData("png")]
    [InlineData("bmp")]
    public void SaveBitmapWritesUprightAndDoesNotOverwrite(string i_szExtension)
    {
      string szFileName = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + "." + i_szExtension);
      Bitmap bitmap = DevIL.LoadBitmap(WriteImage(4, 2, ImageFormat.Png));
      Assert.True(DevIL.SaveBitmap(szFileName, bitmap));
      using (Bitmap saved = new Bitmap(szFileName))
      {
        Assert.Equal(s_iRed, saved.GetPixel(0, 0).ToArgb());
      }
      // Saving to an existing path must fail rather than replace the file.
      Assert.False(DevIL.SaveBitmap(szFileName, bitmap));
      Assert.Equal(DevILErrorCode.FILE_ALREADY_EXISTS, DevIL.GetErrorCode());
    }
  }
}
