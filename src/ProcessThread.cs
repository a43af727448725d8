using System.Collections.Concurrent;
using System.Threading;
using DRAVALIN.CommonUtility;

namespace DRAVALIN.ThreadManage
{
    /// <summary>
    /// Worker: one background thread running queued frames through a callback
    /// </summary>
    public class ProcessThread
    {
        #region delegate
        /// <summary>
        /// Handle on process
        /// </summary>
        public delegate void DelegateOnProcess(UTImageFrame aFrame);
        #endregion
        #region private member
        private SemaphoreSlim m_Semaphore;
        private ConcurrentQueue<UTImageFrame> m_Queue;
        private DelegateOnProcess m_DelegateOnProcess;
        private Thread m_Thread;
        private volatile bool m_IsRunning = true;
        #endregion
        #region contructor
        /// <summary>
        /// Start a worker that waits on aSemaphore and runs the oldest frame of aQueue
        /// </summary>
        public ProcessThread(SemaphoreSlim aSemaphore, ConcurrentQueue<UTImageFrame> aQueue,
            DelegateOnProcess aOnProcess)
        {
            m_Semaphore = aSemaphore;
            m_Queue = aQueue;
            m_DelegateOnProcess = aOnProcess;
            m_Thread = new Thread(Run);
            m_Thread.IsBackground = true;
            m_Thread.Start();
        }
        #endregion
        #region public function
        /// <summary>
        /// Stop the thread and wait for it
        /// </summary>
        public void Stop()
        {
            m_IsRunning = false;
            m_Thread.Join();
        }
        #endregion
        #region private function
        private void Run()
        {
            UTImageFrame aFrame;
            while (m_IsRunning)
            {
                if (m_Semaphore.Wait(50) && m_Queue.TryDequeue(out aFrame))
                    m_DelegateOnProcess(aFrame);
            }
        }
        #endregion
    }
}
