using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace DRAVALIN.CommonUtility
{
    /// <summary>
    /// Render type
    /// </summary>
    public enum RENDERTYPE { NORMAL, STRETCH }

    /// <summary>
    /// One image of the pipeline
    /// </summary>
    public class UTImageFrame
    {
        #region private member
        private Bitmap m_Bitmap = null;
        private int m_RowPitch;
        #endregion
        #region public function
        /// <summary>
        /// (Re)make the bitmap for this geometry
        /// </summary>
        /// <param name="aRowPitch">Bytes per row of the source</param>
        public void Initialize(int aWidth, int aHeight, int aBitsPerPixel, int aRowPitch)
        {
            PixelFormat aFormat;
            switch (aBitsPerPixel)
            {
                case 8: aFormat = PixelFormat.Format8bppIndexed; break;
                case 24: aFormat = PixelFormat.Format24bppRgb; break;
                case 32: aFormat = PixelFormat.Format32bppRgb; break;
                default: throw new ArgumentException("Unsupported bits per pixel: " + aBitsPerPixel);
            }
            Bitmap aBitmap = new Bitmap(aWidth, aHeight, aFormat);
            if (8 == aBitsPerPixel)
            {
                ColorPalette aPalette = aBitmap.Palette;
                for (int i = 0; i < 256; i++)
                    aPalette.Entries[i] = Color.FromArgb(i, i, i);
                aBitmap.Palette = aPalette;
            }
            if (null != m_Bitmap) m_Bitmap.Dispose();
            m_Bitmap = aBitmap;
            m_RowPitch = aRowPitch;
        }

        /// <summary>
        /// Copy raw pixels, aRowPitch bytes a row
        /// </summary>
        /// <returns>False when aDataSize is too small</returns>
        public bool FillBuffer(IntPtr aRawData, UInt64 aDataSize)
        {
            if (aDataSize < (UInt64)m_RowPitch * (UInt64)m_Bitmap.Height)
                return false;
            CopyRows(aRawData, m_RowPitch);
            return true;
        }

        /// <summary>
        /// Copy the pixels of an HBITMAP
        /// </summary>
        /// <returns>False when its size differs from the frame's</returns>
        public bool FillBufferFromHBITMAP(IntPtr hBitmap, UInt64 aDataSize)
        {
            using (Bitmap aSource = Image.FromHbitmap(hBitmap))
            {
                if (aSource.Size != m_Bitmap.Size)
                    return false;
                BitmapData aData = aSource.LockBits(new Rectangle(Point.Empty, aSource.Size),
                    ImageLockMode.ReadOnly, m_Bitmap.PixelFormat);
                CopyRows(aData.Scan0, aData.Stride);
                aSource.UnlockBits(aData);
            }
            return true;
        }

        /// <summary>
        /// Draw into a device context
        /// </summary>
        public void Paint(IntPtr hDC, RENDERTYPE aRenderType)
        {
            using (Graphics g = Graphics.FromHdc(hDC))
            {
                if (RENDERTYPE.STRETCH == aRenderType)
                    g.DrawImage(m_Bitmap, g.VisibleClipBounds);
                else
                    g.DrawImage(m_Bitmap, 0, 0, m_Bitmap.Width, m_Bitmap.Height);
            }
        }
        #endregion
        #region private function
        /// <summary>
        /// Copy the rows of a source aSourcePitch bytes apart into the bitmap
        /// </summary>
        private void CopyRows(IntPtr aSource, int aSourcePitch)
        {
            BitmapData aData = m_Bitmap.LockBits(new Rectangle(Point.Empty, m_Bitmap.Size),
                ImageLockMode.WriteOnly, m_Bitmap.PixelFormat);
            byte[] aRow = new byte[Math.Min(aSourcePitch, aData.Stride)];
            for (int y = 0; y < aData.Height; y++)
            {
                Marshal.Copy(aSource + y * aSourcePitch, aRow, 0, aRow.Length);
                Marshal.Copy(aRow, 0, aData.Scan0 + y * aData.Stride, aRow.Length);
            }
            m_Bitmap.UnlockBits(aData);
        }
        #endregion
        #region Property
        /// <summary>
        /// The frame's bitmap
        /// </summary>
        public Bitmap GetBitmap
        {
            get { return m_Bitmap; }
        }
        #endregion
    }
}
