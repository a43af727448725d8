// Stand-in for the camera hardware and its driver: it delivers the pixels of image files as
// 24 bpp frames, raw or as HBITMAPs, one at a time or about 25 a second on a thread of its own.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;

namespace Stubs
{
    public class FileCamera
    {
        public delegate void DelegateOnFrame(IntPtr pBuffer, UInt64 aBufferSize, bool aIsHBITMAP);

        private List<IntPtr> m_Frames = new List<IntPtr>();
        private List<Bitmap> m_Bitmaps = new List<Bitmap>();
        private bool m_IsHBITMAP;
        private int m_Next = -1;
        private Thread m_Thread = null;
        private volatile bool m_IsRunning = false;

        public FileCamera(string[] aFileNames, bool aIsHBITMAP)
        {
            m_IsHBITMAP = aIsHBITMAP;
            foreach (string aFileName in aFileNames)
                using (Image aImage = Image.FromFile(aFileName))
                {
                    if (0 == m_Frames.Count)
                    {
                        Width = aImage.Width; Height = aImage.Height;
                        RowPitch = (Width * 3 + 3) / 4 * 4;
                    }
                    Bitmap aBitmap = new Bitmap(Width, Height, PixelFormat.Format24bppRgb);
                    using (Graphics g = Graphics.FromImage(aBitmap))
                        g.DrawImage(aImage, 0, 0, Width, Height);
                    // A raw frame stays locked, and so in place, for the camera's life.
                    m_Bitmaps.Add(aBitmap);
                    m_Frames.Add(aIsHBITMAP ? aBitmap.GetHbitmap() : aBitmap.LockBits(new Rectangle(0, 0, Width, Height),
                        ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb).Scan0);
                }
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public int BitsPerPixel { get { return 24; } }
        public int RowPitch { get; private set; }
        public DelegateOnFrame OnFrame { get; set; }

        /// <summary>Delivers the frames in turn on a background thread until Stop.</summary>
        public void Start()
        {
            m_IsRunning = true;
            m_Thread = new Thread(() => { while (m_IsRunning) { Grab(); Thread.Sleep(40); } });
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }

        /// <summary>Stops the thread and waits for it, so no frame arrives after this returns.</summary>
        public void Stop()
        {
            m_IsRunning = false;
            if (null != m_Thread) m_Thread.Join();
            m_Thread = null;
        }

        /// <summary>Delivers the next frame once, on the caller's thread.</summary>
        public void Grab()
        {
            int aIndex = Interlocked.Increment(ref m_Next) % m_Frames.Count;
            DelegateOnFrame aOnFrame = OnFrame;
            if (null != aOnFrame) aOnFrame(m_Frames[aIndex], (UInt64)(RowPitch * Height), m_IsHBITMAP);
        }
    }
}
