/*
 * Keeps a fixed pool of frames that cycle between a free queue and a work queue. AddBuffer takes a
 * free frame, fills it through OnAddBuffer, queues it and releases one semaphore permit.
 * ProcessThread workers wait on that semaphore, dequeue a frame and call ProcessFrame.
 * ProcessFrame runs OnProcess, paints through OnPaint, reports the time and returns the frame to
 * the free queue. OnCreateFrame must be set before Initialize, and OnAddBuffer and OnPaint before
 * buffers arrive. m_Lock serialises Initialize and Dispose against AddBuffer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using DRAVALIN.CommonUtility;

namespace DRAVALIN.ThreadManage
{
    /// <summary>
    /// Fills frames from buffers and runs them through process and paint on worker threads
    /// </summary>
    public class ThreadManager
    {
        #region delegate
        /// <summary>
        /// Called once per slot of m_Frames, with that slot by ref. A slot kept from an earlier
        /// Initialize still holds its old frame, which the callback may reuse or replace.
        /// </summary>
        public delegate void DelegateOnCreateFrame(int aWidth, int aHeight, int aBitsPerPixel, int aRowPitch, ref UTImageFrame aFrame);
        /// <summary>
        /// aIsProcess is true when OnProcess is set. Returning false puts the frame back as free.
        /// </summary>
        public delegate bool DelegateOnAddBuffer(IntPtr aRawData, UInt64 aDataSize, bool aIsProcess, object aTag, UTImageFrame aFrame);
        public delegate void DelegateOnProcess(UTImageFrame aFrame);
        /// <summary>
        /// hDC is IntPtr.Zero when no window control is set.
        /// </summary>
        public delegate void DelegateOnPaint(UTImageFrame aFrame, IntPtr hDC);
        public delegate void DelegateOnShowMessage(string aMessage);
        #endregion
        #region private member
        private DelegateOnCreateFrame m_DelegateOnCreateFrame = null;
        private DelegateOnAddBuffer m_DelegateOnAddBuffer = null;
        private DelegateOnProcess m_DelegateOnProcess = null;
        private DelegateOnPaint m_DelegateOnPaint = null;
        private DelegateOnShowMessage m_DelegateShowInfo = null;
        private DelegateOnShowMessage m_DelegateShowMessage = null;
        private System.Windows.Forms.Control m_WindowControl = null;
        /// <summary>
        /// Every frame made, kept across Initialize calls so Array.Resize can hand existing ones
        /// back.
        /// </summary>
        private UTImageFrame[] m_Frames = new UTImageFrame[0];
        private ConcurrentQueue<UTImageFrame> m_FreeFrames = new ConcurrentQueue<UTImageFrame>();
        /// <summary>
        /// Filled frames waiting for a worker. Each enqueue is matched by one semaphore permit.
        /// </summary>
        private ConcurrentQueue<UTImageFrame> m_Queue = new ConcurrentQueue<UTImageFrame>();
        private SemaphoreSlim m_Semaphore = new SemaphoreSlim(0);
        private List<ProcessThread> m_Threads = new List<ProcessThread>();
        private readonly object m_Lock = new object();
        #endregion
        #region public function
        /// <summary>
        /// Make aQueueSize frames and start aThreadCount workers
        /// </summary>
        /// <returns>True if success,false otherwise.</returns>
        public bool Initialize(int aWidth, int aHeight, int aBitsPerPixel, int aRowPitch, int aQueueSize, int aThreadCount)
        {
            // Dispose below takes this same lock again, which a Monitor allows on the owning
            // thread.
            lock (m_Lock)
            {
                // Stops the old workers and replaces the queues and semaphore first, so no stale
                // frame or permit outlives the re-initialisation. This also happens when the
                // arguments are then rejected, which leaves no workers running.
                Dispose();
                if (aQueueSize < 1 || aThreadCount < 1)
                    return false;
                // Resize keeps existing frames. For example, shrinking from 5 to 3 keeps the first
                // three for reuse.
                Array.Resize(ref m_Frames, aQueueSize);
                try
                {
                    // A throw from any call is reported and returns false. In that case no frame
                    // is made free and no worker is started.
                    for (int i = 0; i < aQueueSize; i++)
                        m_DelegateOnCreateFrame(aWidth, aHeight, aBitsPerPixel, aRowPitch, ref m_Frames[i]);
                }
                catch (Exception ex)
                {
                    ShowMessage(ex.Message);
                    return false;
                }
                // Frames become free only once all of them are made.
                foreach (UTImageFrame aFrame in m_Frames)
                    m_FreeFrames.Enqueue(aFrame);
                // All workers share the new semaphore and queue created by Dispose.
                for (int i = 0; i < aThreadCount; i++)
                    m_Threads.Add(new ProcessThread(m_Semaphore, m_Queue, ProcessFrame));
                return true;
            }
        }

        /// <summary>
        /// Fill a free frame and queue it; the buffer is dropped when none is free
        /// </summary>
        /// <returns>True if queued,false otherwise.</returns>
        public bool AddBuffer(IntPtr aRawData, UInt64 aDataSize, object aTag)
        {
            // Never blocks the grabber: while a re-initialisation holds the lock, the buffer is dropped.
            if (!Monitor.TryEnter(m_Lock))
                return false;
            try
            {
                UTImageFrame aFrame;
                // With no free frame, every frame is queued or being processed, so the buffer is
                // dropped.
                if (!m_FreeFrames.TryDequeue(out aFrame))
                    return false;
                if (!m_DelegateOnAddBuffer(aRawData, aDataSize, null != m_DelegateOnProcess, aTag, aFrame))
                {
                    // The fill failed, so the frame goes back and the pool keeps its size.
                    m_FreeFrames.Enqueue(aFrame);
                    return false;
                }
                // The enqueue comes before Release. A worker woken by the permit would otherwise
                // find the queue empty, spend the permit, and leave the frame unprocessed.
                m_Queue.Enqueue(aFrame);
                m_Semaphore.Release();
                return true;
            }
            finally
            {
                // Released in finally, so a throwing fill callback still frees the lock.
                Monitor.Exit(m_Lock);
            }
        }

        /// <summary>
        /// Stop the workers and wait for them
        /// </summary>
        public void Dispose()
        {
            lock (m_Lock)
            {
                // Stop joins each worker. A worker inside ProcessFrame finishes that frame first,
                // and an idle worker notices within its 50 ms wait.
                foreach (ProcessThread aThread in m_Threads)
                    aThread.Stop();
                m_Threads.Clear();
                // Frames still queued are dropped with the old queues and permits. m_Frames keeps
                // them for the next Initialize.
                m_FreeFrames = new ConcurrentQueue<UTImageFrame>();
                m_Queue = new ConcurrentQueue<UTImageFrame>();
                m_Semaphore = new SemaphoreSlim(0);
            }
        }
        #endregion
        #region private function
        /// <summary>
        /// Worker stage: process, paint, report the time, free the frame
        /// </summary>
        private void ProcessFrame(UTImageFrame aFrame)
        {
            // The timing covers both processing and painting.
            Stopwatch aWatch = Stopwatch.StartNew();
            try
            {
                if (null != m_DelegateOnProcess) m_DelegateOnProcess(aFrame);
                // A local copy keeps one frame on one control, even if WindowControl is set
                // meanwhile.
                System.Windows.Forms.Control aControl = m_WindowControl;
                if (null == aControl)
                    m_DelegateOnPaint(aFrame, IntPtr.Zero);
                else
                {
                    // Painted into a buffer of the client size first: its device context has bounds.
                    using (Bitmap aBuffer = new Bitmap(aControl.ClientSize.Width, aControl.ClientSize.Height))
                    {
                        using (Graphics g = Graphics.FromImage(aBuffer))
                        {
                            // The device context is released in finally, before the Graphics is
                            // disposed, even when OnPaint throws.
                            IntPtr hDC = g.GetHdc();
                            try { m_DelegateOnPaint(aFrame, hDC); }
                            finally { g.ReleaseHdc(hDC); }
                        }
                        // Drawn unscaled at the origin, since the buffer already has the client
                        // size.
                        using (Graphics g = aControl.CreateGraphics())
                            g.DrawImageUnscaled(aBuffer, 0, 0);
                    }
                }
                // Reported only when processing and painting both succeed.
                if (null != m_DelegateShowInfo)
                    m_DelegateShowInfo(string.Format("Process and paint: {0} ms", aWatch.ElapsedMilliseconds));
            }
            catch (Exception ex)
            {
                // Exceptions are reported, not rethrown, so the worker thread keeps running.
                ShowMessage(ex.Message);
            }
            // Runs after the catch, so the frame returns to the pool even after an exception.
            m_FreeFrames.Enqueue(aFrame);
        }

        private void ShowMessage(string aMessage)
        {
            if (null != m_DelegateShowMessage) m_DelegateShowMessage(aMessage);
        }
        #endregion
        #region Property
        /// <summary>
        /// The callbacks are write-only. Invoking an unset OnCreateFrame or OnAddBuffer throws.
        /// </summary>
        public DelegateOnCreateFrame OnCreateFrame
        {
            set { m_DelegateOnCreateFrame = value; }
        }

        public DelegateOnAddBuffer OnAddBuffer
        {
            set { m_DelegateOnAddBuffer = value; }
        }

        public DelegateOnProcess OnProcess
        {
            set { m_DelegateOnProcess = value; }
        }

        public DelegateOnPaint OnPaint
        {
            set { m_DelegateOnPaint = value; }
        }

        public DelegateOnShowMessage OnShowInfo
        {
            set { m_DelegateShowInfo = value; }
        }

        public DelegateOnShowMessage OnShowMessage
        {
            set { m_DelegateShowMessage = value; }
        }

        public System.Windows.Forms.Control WindowControl
        {
            set { m_WindowControl = value; }
        }

        /// <summary>
        /// Filled frames not yet taken by a worker.
        /// </summary>
        public int SemaphoreCount
        {
            get { return m_Semaphore.CurrentCount; }
        }
        #endregion
    }
}
