using System;
using System.Drawing;
using System.Drawing.Imaging;
using DRAVALIN.CommonUtility;
using Stubs;

namespace DRAVALIN.Device
{
    /// <summary>
    /// Display mode
    /// </summary>
    public enum DISPLAYMODE { AREA, LINE }

    /// <summary>
    /// Frame grabber wrapping one camera
    /// </summary>
    public class UTFrameGrabber : UTBaseDevice
    {
        #region delegate
        /// <summary>
        /// Handle on acquisition, aTag is true when pBuffer is an HBITMAP
        /// </summary>
        public delegate void DelegateOnAcquisition(IntPtr pBuffer, UInt64 aBufferSize, object aTag);

        /// <summary>
        /// Handle on device selected
        /// </summary>
        public delegate void DelegateOnDeviceSelected();
        #endregion
        #region private member
        private DelegateOnAcquisition m_DelegateOnAcquisition = null;
        private DelegateOnDeviceSelected m_DelegateOnDeviceSelected = null;
        private FileCamera m_Camera = null;
        private UTImageFrame m_LastFrame = null;
        private DISPLAYMODE m_Mode = DISPLAYMODE.AREA;
        private readonly object m_Lock = new object();
        #endregion
        #region contructor
        /// <summary>
        /// Initialize with camera
        /// </summary>
        public UTFrameGrabber(FileCamera aCamera)
        {
            SelectDevice(aCamera);
        }
        #endregion
        #region public function
        /// <summary>
        /// Stop capture and detach from the camera
        /// </summary>
        public override void Dispose()
        {
            StopCapture();
            if (null != m_Camera) m_Camera.OnFrame = null;
            m_Camera = null;
        }

        /// <summary>
        /// Select camera; the last frame is forgotten, as the geometry may differ
        /// </summary>
        public void SelectDevice(FileCamera aCamera)
        {
            Dispose();
            m_Camera = aCamera;
            m_Camera.OnFrame = new FileCamera.DelegateOnFrame(HandleOnFrame);
            lock (m_Lock) m_LastFrame = null;
            if (null != m_DelegateOnDeviceSelected) m_DelegateOnDeviceSelected();
        }

        /// <summary>
        /// Start capture
        /// </summary>
        public void StartCapture()
        {
            m_Camera.Start();
        }

        /// <summary>
        /// Stop capture
        /// </summary>
        public void StopCapture()
        {
            if (null != m_Camera) m_Camera.Stop();
        }

        /// <summary>
        /// Capture one frame
        /// </summary>
        public void Capture()
        {
            m_Camera.Grab();
        }

        /// <summary>
        /// Save the last frame
        /// </summary>
        public void SnapToFile(string aFileName, ImageFormat aFormat)
        {
            lock (m_Lock)
                if (null != m_LastFrame) m_LastFrame.GetBitmap.Save(aFileName, aFormat);
        }

        /// <summary>
        /// Save the last frame scaled to iXSize x iYSize
        /// </summary>
        public void SnapToFile(string aFileName, ImageFormat aFormat, int iXSize, int iYSize)
        {
            lock (m_Lock)
                if (null != m_LastFrame)
                    using (Bitmap aBitmap = new Bitmap(m_LastFrame.GetBitmap, iXSize, iYSize))
                        aBitmap.Save(aFileName, aFormat);
        }
        #endregion
        #region callback function
        // Keep the buffer as the last frame, then pass it on
        private void HandleOnFrame(IntPtr pBuffer, UInt64 aBufferSize, bool aIsHBITMAP)
        {
            lock (m_Lock)
            {
                if (null == m_LastFrame)
                {
                    m_LastFrame = new UTImageFrame();
                    m_LastFrame.Initialize(Width, Height, BitsPerPixel, RowPitch);
                }
                if (aIsHBITMAP)
                    m_LastFrame.FillBufferFromHBITMAP(pBuffer, aBufferSize);
                else
                    m_LastFrame.FillBuffer(pBuffer, aBufferSize);
            }
            if (null != m_DelegateOnAcquisition) m_DelegateOnAcquisition(pBuffer, aBufferSize, aIsHBITMAP);
        }
        #endregion
        #region Property
        public DelegateOnAcquisition OnAcquisition
        {
            get { return m_DelegateOnAcquisition; }
            set { m_DelegateOnAcquisition = value; }
        }

        public DelegateOnDeviceSelected OnDeviceSelected
        {
            get { return m_DelegateOnDeviceSelected; }
            set { m_DelegateOnDeviceSelected = value; }
        }

        public DISPLAYMODE Mode
        {
            get { return m_Mode; }
            set { m_Mode = value; }
        }

        public int Width
        {
            get { return m_Camera.Width; }
        }

        public int Height
        {
            get { return m_Camera.Height; }
        }

        public int BitsPerPixel
        {
            get { return m_Camera.BitsPerPixel; }
        }

        public int RowPitch
        {
            get { return m_Camera.RowPitch; }
        }
        #endregion
    }
}
