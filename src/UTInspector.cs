using System;
using System.Threading;
using System.Drawing;
using System.Windows.Forms;
using DRAVALIN.CommonUtility;
using DRAVALIN.Device;
using DRAVALIN.ThreadManage;

namespace DRAVALIN.Control
{
    /// <summary>
    /// UTInspector
    /// </summary>
    public class UTInspector
    {
        #region delegate
        /// <summary>
        /// Handle on Device selected
        /// </summary>
        public delegate void DelegateOnDeviceSelected();

        /// <summary>
        /// Handle on paint to sharp dx
        /// </summary>
        public delegate void DelegateOnPaintToSharpDX(Bitmap aBitmap);

        /// <summary>
        /// Handle on paint to UTLibrary
        /// </summary>
        public delegate void DelegateOnPaintToUTLibrary(UTImageFrame aFrame);

        /// <summary>
        /// Show message handle
        /// </summary>
        public delegate void DelegateShowMessage(string aMessage);
        #endregion
        #region private member

        private DelegateShowMessage m_DelegateShowMessage = null;
        private DelegateShowMessage m_DelegateShowInfo = null;
        private DelegateOnDeviceSelected m_DelegateOnDeviceSelected = null;
        private DelegateOnPaintToSharpDX m_DelegateOnPaintToSharpDX = null;
        private DelegateOnPaintToUTLibrary m_DelegateOnPaintToUTLibrary = null;
        private ProcessThread.DelegateOnProcess m_DelegateOnProcess = null;
        private UTFrameGrabber m_FrameGrabber = null;
        private ThreadManager m_ThreadManager = null;
        private int m_QueueSize;
        private int m_ThreadCount;
        private RENDERTYPE m_RenderType;
        #endregion
        #region contructor
        /// <summary>
        /// Initialize with UTDeviceManager
        /// </summary>
        /// <param name="aManager">UTDeviceManager</param>
        public UTInspector(ref UTDeviceManager aManager)
        {
            m_FrameGrabber = null;
            if (null == aManager)
                throw new ArgumentNullException("DeviceManager is not be null");
            // The first device that is a UTFrameGrabber is used and any later ones are ignored. If
            // the manager holds none, the constructor throws.
            for (int i = 0; i < aManager.DeviceCount; i++)
            {
                m_FrameGrabber = aManager.GetDevice(i) as UTFrameGrabber;
                if (null != m_FrameGrabber)
                    break;
            }
            if (null == m_FrameGrabber)
                throw new ArgumentNullException("FrameGrabber is not be null");
            // The callbacks are assigned, not added. The grabber reports only to the most recently
            // constructed inspector.
            m_FrameGrabber.OnAcquisition = new UTFrameGrabber.DelegateOnAcquisition(HandleOnAcquisition);
            m_FrameGrabber.OnDeviceSelected = new UTFrameGrabber.DelegateOnDeviceSelected(HandleOnDeviceSelected);
            // Every stage of the pipeline routes back into this instance: frame creation, buffer
            // filling, processing, painting and messages.
            m_ThreadManager = new ThreadManager()
            {
                OnCreateFrame = new ThreadManager.DelegateOnCreateFrame(HandleOnCreateFrame),
                OnAddBuffer = new ThreadManager.DelegateOnAddBuffer(HandleOnAddBuffer),
                OnProcess = new ThreadManager.DelegateOnProcess(HandleOnProcess),
                OnPaint = new ThreadManager.DelegateOnPaint(HandleOnPaint),
                OnShowInfo = new ThreadManager.DelegateOnShowMessage(HandleOnShowInfo),
                OnShowMessage = new ThreadManager.DelegateOnShowMessage(HandleOnShowMessage)
            };
            // All outward callbacks start unset. Each handler checks for null, so frames still
            // flow when nothing is subscribed.
            m_DelegateShowMessage = null;
            m_DelegateShowInfo = null;m_DelegateOnDeviceSelected = null;
            m_DelegateOnProcess = null;m_DelegateOnPaintToSharpDX = null;
            m_DelegateOnPaintToUTLibrary = null;
        }

        /// <summary>
        /// Initialize with UTFrameGrabber
        /// </summary>
        /// <param name="aFrameGrabber">UTFrameGrabber</param>
        public UTInspector(UTFrameGrabber aFrameGrabber)
        {
            m_FrameGrabber = null;
            if (null == aFrameGrabber)
                throw new ArgumentNullException("FrameGrabber is not be null");
            // Same wiring as the device-manager constructor, but the caller picks the grabber
            // directly.
            m_FrameGrabber = aFrameGrabber;
            m_FrameGrabber.OnAcquisition = new UTFrameGrabber.DelegateOnAcquisition(HandleOnAcquisition);
            m_FrameGrabber.OnDeviceSelected = new UTFrameGrabber.DelegateOnDeviceSelected(HandleOnDeviceSelected);

            m_ThreadManager = new ThreadManager()
            {
                OnCreateFrame = new ThreadManager.DelegateOnCreateFrame(HandleOnCreateFrame),
                OnAddBuffer = new ThreadManager.DelegateOnAddBuffer(HandleOnAddBuffer),
                OnProcess = new ThreadManager.DelegateOnProcess(HandleOnProcess),
                OnPaint = new ThreadManager.DelegateOnPaint(HandleOnPaint),
                OnShowInfo = new ThreadManager.DelegateOnShowMessage(HandleOnShowInfo),
                OnShowMessage = new ThreadManager.DelegateOnShowMessage(HandleOnShowMessage)
            };
            m_DelegateShowMessage = null;
            m_DelegateShowInfo = null; m_DelegateOnDeviceSelected = null;
            m_DelegateOnProcess = null; m_DelegateOnPaintToSharpDX = null;
            m_DelegateOnPaintToUTLibrary = null;
        }

        /// <summary>
        /// Destructor
        /// </summary>
        ~UTInspector()
        {
            Dispose();
        }
        #endregion
        #region public function
        /// <summary>
        /// Release Handle,Thread
        /// </summary>
        public void Dispose()
        {
            if (null != m_FrameGrabber)
            {
                // Capture stops before the callbacks are detached and the grabber is disposed.
                // That way no acquisition arrives while teardown is under way.
                m_FrameGrabber.StopCapture();
                m_FrameGrabber.OnAcquisition = null;//Remove callback
                m_FrameGrabber.OnDeviceSelected = null;
                m_FrameGrabber.Dispose();
            }
            // The thread manager is released after the grabber, so the acquisition callback no
            // longer feeds buffers into it.
            if (null != m_ThreadManager)
            {
                m_ThreadManager.Dispose();
            }
            m_DelegateShowMessage = null;
            m_DelegateShowInfo = null; m_DelegateOnDeviceSelected = null;
            m_DelegateOnProcess = null;
        }

        /// <summary>
        /// Thread, queue  initial
        /// </summary>
        /// <param name="aQueueSize">Queue size</param>
        /// <param name="aThreadCount">Thread count</param>
        /// <returns>True if success,false otherwise.</returns>
        public virtual bool Initialize(int aQueueSize, int aThreadCount) 
        {
            // The sizes are stored before the mode check, so they are kept even when line mode
            // skips the thread manager.
            m_QueueSize = aQueueSize; m_ThreadCount = aThreadCount;
            bool aRet = false;
            //special for Line scan camera.
            if (m_FrameGrabber.Mode == DISPLAYMODE.LINE)
                aRet = true;
            else
                aRet = (null != m_ThreadManager) ? m_ThreadManager.Initialize(m_FrameGrabber.Width,
                    m_FrameGrabber.Height, m_FrameGrabber.BitsPerPixel, m_FrameGrabber.RowPitch, 
                    aQueueSize, aThreadCount) : false;
            return aRet;
        }

        /// <summary>
        /// Windows control
        /// </summary>
        /// <param name="aControl">Control</param>
        public void AddWindowControl(System.Windows.Forms.Control aControl) 
        {
            // The control is handed to the thread manager as the painting target.
            if(null != m_ThreadManager) m_ThreadManager.WindowControl = aControl;
        }

        /// <summary>
        /// Start capture
        /// </summary>
        public void StartCapture()
        {
            if (null != m_FrameGrabber)
            {
                m_FrameGrabber.StartCapture();
            }
        }

        /// <summary>
        /// Stop capture
        /// </summary>
        public void StopCapture()
        {
            if (null != m_FrameGrabber)
            {
                m_FrameGrabber.StopCapture();
            }
        }

        /// <summary>
        /// Capture
        /// </summary>
        public void Capture()
        {
            if (null != m_FrameGrabber)
            {
                m_FrameGrabber.Capture();
            }
        }
        
        /// <summary>
        /// Snap to file
        /// </summary>
        public void SnapToFile()
        {
            // The name carries the time to the second, 14 digits in the form yyyyMMddHHmmss. Two
            // snapshots within the same second use the same name.
            string aFilename = string.Format(@"D:\{0}.jpg", 
                DateTime.Now.ToString("yyyyMMddHHmmss"));
            SnapToFile(aFilename, System.Drawing.Imaging.ImageFormat.Jpeg);
        }

        /// <summary>
        /// Snap image to file
        /// </summary>
        /// <param name="aFileName">Filename</param>
        public void SnapToFile(string aFileName, System.Drawing.Imaging.ImageFormat aFormat) 
        {
            if (null != m_FrameGrabber)
                m_FrameGrabber.SnapToFile(aFileName,aFormat);
        }

        /// <summary>
        /// Snap image to file
        /// </summary>
        /// <param name="aFileName">Filename</param>
        public void SnapToFile(string aFileName, System.Drawing.Imaging.ImageFormat aFormat,
            int iXSize, int iYSize) {
            if (null != m_FrameGrabber)
                m_FrameGrabber.SnapToFile(aFileName, aFormat, iXSize, iYSize);
        }
        #endregion
        #region callback function
        /// <summary>
        /// Handle OnAcquisition event
        /// </summary>
        /// <param name="pBuffer">Buffer pointer</param>
        /// <param name="aBufferSize">Buffer size</param>
        /// <param name="aTag">Tag</param>
        private void HandleOnAcquisition(IntPtr pBuffer, UInt64 aBufferSize, object aTag)
        {
            // This runs on the grabber's acquisition callback. It only hands the buffer to the
            // thread manager, so copying and processing happen on the worker threads.
            if (null != m_ThreadManager) m_ThreadManager.AddBuffer(pBuffer, aBufferSize, aTag);
        }

        /// <summary>
        /// Handle device selected event
        /// </summary>
        private void HandleOnDeviceSelected()
        {
            // After a device is selected, its width, height, bit depth and row pitch may differ.
            // Initialize reads them from the grabber again, with the queue size and thread count
            // last given. The result is reported through the message callback, so it is silent when
            // none is set.
            if(Initialize(m_QueueSize, m_ThreadCount)) 
                HandleOnShowMessage("Inspector re-initial OK.");
            else
                HandleOnShowMessage("Inspector re-initial error.");
            if (null != m_DelegateOnDeviceSelected) m_DelegateOnDeviceSelected();
        }

        /// <summary>
        /// Handle on create frame
        /// </summary>
        /// <param name="aWidth">Width</param>
        /// <param name="aHeight">Height</param>
        /// <param name="aBitsPerPixel">Bits per pixel</param>
        /// <param name="aRowPitch">Row pitch</param>
        /// <param name="aFrame">Output frame</param>
        private void HandleOnCreateFrame(int aWidth,int aHeight,int aBitsPerPixel, int aRowPitch, ref UTImageFrame aFrame)
        {
            // An existing frame is reused rather than replaced. It is always re-initialised, so a
            // change in geometry or bit depth is applied to the same object.
            if (null == aFrame)
                aFrame = new UTImageFrame();
            aFrame.Initialize(aWidth, aHeight, aBitsPerPixel, aRowPitch);
        }

        /// <summary>
        /// Handle on add buffer
        /// </summary>
        /// <param name="aRawData">Raw data</param>
        /// <param name="aDataSize">Data size</param>
        /// <param name="aIsProcess">Process or not</param>
        /// <param name="aTag">Tag</param>
        /// <param name="aFrame">Frame</param>
        private bool HandleOnAddBuffer(IntPtr aRawData, UInt64 aDataSize,
            bool aIsProcess, object aTag, UTImageFrame aFrame)
        {
            bool aRet = false;
            // A missing frame or a zero pointer returns false without touching the frame. The
            // thread manager then sees the buffer as not added.
            if (null != aFrame && IntPtr.Zero != aRawData)
            {
                // The tag chooses how the raw buffer is read. A true tag copies it as an HBITMAP
                // and a false tag copies raw pixel data. A null tag or a non-bool tag leaves the
                // frame unfilled and returns false.
                bool? aTagBool = aTag as bool?;
                if (aTagBool.HasValue)
                {
                    if (aTagBool.Value)
                        aRet = aFrame.FillBufferFromHBITMAP(aRawData, aDataSize);
                    else
                        aRet = aFrame.FillBuffer(aRawData, aDataSize);
                }
            }
            return aRet;
        }

        /// <summary>
        /// Handle on process
        /// </summary>
        /// <param name="aFrame">Image Frame</param>
        private void HandleOnProcess(UTImageFrame aFrame) 
        {
            // Called from the thread manager's processing stage with the filled frame. Nothing
            // happens when no process callback is set.
            if(null != m_DelegateOnProcess) m_DelegateOnProcess(aFrame);
        }

        /// <summary>
        /// Handle Paint
        /// </summary>
        /// <param name="aFrame">Image Frame</param>
        /// <param name="hDC">Windows control hdc</param>
        private void HandleOnPaint(UTImageFrame aFrame, IntPtr hDC) 
        {
            if(null != aFrame) 
            {
                // A real device context is painted directly with the current render type. With no
                // context the frame goes to a callback.
                if(hDC != IntPtr.Zero)
                    aFrame.Paint(hDC, m_RenderType);
                else
                {
                    // SharpDX takes precedence. When its callback is set, the UTLibrary callback
                    // is never called for that frame, so only one of the two ever receives it.
                    if (null != m_DelegateOnPaintToSharpDX)
                        m_DelegateOnPaintToSharpDX(aFrame.GetBitmap);
                    else {
                        if (null != m_DelegateOnPaintToUTLibrary) 
                            m_DelegateOnPaintToUTLibrary(aFrame);
                    }
                }
            }
        }

        /// <summary>
        /// Handle on show info
        /// </summary>
        /// <param name="aMessage">Information message</param>
        private void HandleOnShowInfo(string aMessage)
        {
            if (null != m_DelegateShowInfo) m_DelegateShowInfo(aMessage);
        }

        /// <summary>
        /// Handle on show message
        /// </summary>
        /// <param name="aMessage">message</param>
        private void HandleOnShowMessage(string aMessage) 
        {
            if (null != m_DelegateShowMessage) m_DelegateShowMessage(aMessage);
        }
        #endregion
        #region Property
        public DelegateShowMessage OnShowInfo 
        {
            set { m_DelegateShowInfo = value; }
        }

        public DelegateShowMessage OnShowMessage 
        {
            set { m_DelegateShowMessage = value; }
        }

        public DelegateOnDeviceSelected OnDeviceSelected 
        {
            set { m_DelegateOnDeviceSelected = value; }
        }

        /// <summary>
        /// When set, this callback receives every frame painted without a device context, and the
        /// UTLibrary callback is skipped.
        /// </summary>
        public DelegateOnPaintToSharpDX OnPaintToSharpDx 
        {
            set { m_DelegateOnPaintToSharpDX = value; }
        }

        public DelegateOnPaintToUTLibrary OnPaintToUTLibrary 
        {
            set { m_DelegateOnPaintToUTLibrary = value; }
        }

        public ProcessThread.DelegateOnProcess OnProcess
        {
            set { m_DelegateOnProcess = value; }
        }

        /// <summary>
        /// Get frame grabber
        /// </summary>
        public UTFrameGrabber FrameGrabber 
        {
            get { return m_FrameGrabber; }
        }

        /// <summary>
        /// Set rendertype
        /// </summary>
        public RENDERTYPE RenderType
        {
            // Read on every direct paint, so a change applies to the next painted frame.
            set { m_RenderType = value; }
        }

        /// <summary>
        /// Get semaphore count
        /// </summary>
        public int SemaphoreCount
        {
            get { return m_ThreadManager.SemaphoreCount; }
        }
        #endregion

        
    }
}
