/*
 * Drives UTInspector through a FileCamera reading small generated PNG files. The tests cover
 * device choice, the pixels that reach OnProcess, paint order, window painting, Initialize rules,
 * device reselection, queue overflow, error handling, snapshots and Dispose. The last test checks
 * UTImageFrame's fill size check and its two render types directly. Capture delivers a frame on
 * the caller's thread, and CaptureAndWait then waits for the worker's timing report.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows.Forms;
using DRAVALIN.CommonUtility;
using DRAVALIN.Control;
using DRAVALIN.Device;
using Stubs;
using Xunit;

public class UTInspectorTests
{
    /// <summary>
    /// A device that is not a frame grabber, used to check that the inspector skips it.
    /// </summary>
    class OtherDevice : UTBaseDevice { public override void Dispose() { } }

    /// <summary>
    /// Pixel (3, 2) of the seed-10 image: 40*3+10 = 130, 50*2 = 100, 10.
    /// </summary>
    static readonly int Pixel32 = Color.FromArgb(130, 100, 10).ToArgb();

    /// <summary>
    /// A unique file name, so tests don't share files.
    /// </summary>
    static string TempFile() { return Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png"); }

    // Pixel (x, y) of the image is (40 x + aSeed, 50 y, aSeed).
    static string WriteImage(int aWidth, int aHeight, int aSeed)
    {
        string aName = TempFile();
        using (var aBitmap = new Bitmap(aWidth, aHeight))
        {
            for (int x = 0; x < aWidth; x++)
                for (int y = 0; y < aHeight; y++)
                    aBitmap.SetPixel(x, y, Color.FromArgb(40 * x + aSeed, 50 * y, aSeed));
            aBitmap.Save(aName, ImageFormat.Png);
        }
        return aName;
    }

    static UTFrameGrabber MakeGrabber(bool aIsHBITMAP = false)
    {
        // Two 4 x 3 images with seeds 10 and 20, so successive captures alternate between them.
        return new UTFrameGrabber(new FileCamera(new[] { WriteImage(4, 3, 10), WriteImage(4, 3, 20) }, aIsHBITMAP));
    }

    static UTInspector MakeInspector(int aQueueSize, bool aIsHBITMAP = false)
    {
        var aManager = new UTDeviceManager();
        aManager.AddDevice(MakeGrabber(aIsHBITMAP));
        var aInspector = new UTInspector(ref aManager);
        // One worker, so frames are processed in capture order.
        aInspector.Initialize(aQueueSize, 1);
        return aInspector;
    }

    static void CaptureAndWait(UTInspector aInspector)
    {
        var aDone = new ManualResetEventSlim();
        // The timing report is raised only after processing and painting, so it marks the frame as
        // done.
        aInspector.OnShowInfo = aMessage => aDone.Set();
        aInspector.Capture();
        Assert.True(aDone.Wait(5000));
    }

    [Fact]
    public void TakesTheManagersFirstGrabberAndNeedsOne()
    {
        var aManager = new UTDeviceManager();
        aManager.AddDevice(new OtherDevice());
        // A manager holding no frame grabber is refused.
        Assert.Throws<ArgumentNullException>(() => new UTInspector(ref aManager));
        var aFirst = MakeGrabber();
        aManager.AddDevice(aFirst);
        aManager.AddDevice(MakeGrabber());
        // Of two grabbers, the first added is taken.
        Assert.Same(aFirst, new UTInspector(ref aManager).FrameGrabber);
        Assert.Throws<ArgumentNullException>(() => new UTInspector((UTFrameGrabber)null));
        // What the finalizer disposes once a constructor has thrown
        ((UTInspector)FormatterServices.GetUninitializedObject(typeof(UTInspector))).Dispose();
    }

    [Theory, InlineData(false), InlineData(true)]
    public void FramesReachOnProcessWithTheFilesPixels(bool aIsHBITMAP)
    {
        var aInspector = MakeInspector(5, aIsHBITMAP);
        var aPixels = new List<int>();
        aInspector.OnProcess = aFrame => aPixels.Add(aFrame.GetBitmap.GetPixel(3, 2).ToArgb());
        CaptureAndWait(aInspector);
        CaptureAndWait(aInspector);
        // The second capture is the seed-20 image: (40*3+20, 100, 20) = (140, 100, 20).
        Assert.Equal(new[] { Pixel32, Color.FromArgb(140, 100, 20).ToArgb() }, aPixels);
    }

    [Fact]
    public void WithoutWindowSharpDxIsPaintedBeforeUTLibrary()
    {
        var aInspector = MakeInspector(5);
        Bitmap aBitmap = null;
        UTImageFrame aPainted = null;
        // While the SharpDx handler is set, the UTLibrary handler is not called.
        aInspector.OnPaintToSharpDx = aFrameBitmap => aBitmap = aFrameBitmap;
        aInspector.OnPaintToUTLibrary = aFrame => aPainted = aFrame;
        CaptureAndWait(aInspector);
        Assert.Equal(4, aBitmap.Width);
        Assert.Null(aPainted);
        aInspector.OnPaintToSharpDx = null;
        CaptureAndWait(aInspector);
        Assert.NotNull(aPainted);
    }

    [Fact]
    public void PaintsStretchedIntoTheWindowControl()
    {
        var aInspector = MakeInspector(5);
        var aForm = new Form() { ClientSize = new Size(400, 300) };
        aForm.Show();
        // Lets the form reach the screen before painting.
        Application.DoEvents();
        aInspector.AddWindowControl(aForm);
        aInspector.RenderType = RENDERTYPE.STRETCH;
        CaptureAndWait(aInspector);
        using (var aScreen = new Bitmap(400, 300))
        {
            using (var g = Graphics.FromImage(aScreen))
                g.CopyFromScreen(aForm.PointToScreen(Point.Empty), Point.Empty, aScreen.Size);
            // 4 x 3 stretched over 400 x 300 gives 100 x 100 blocks, so (350, 250) shows source
            // pixel (3, 2).
            Assert.Equal(Pixel32, aScreen.GetPixel(350, 250).ToArgb());
        }
        aForm.Close();
    }

    [Fact]
    public void InitializeRejectsAnEmptyQueueExceptInLineMode()
    {
        var aInspector = MakeInspector(5);
        // A queue of zero frames is refused in AREA mode but accepted in LINE mode.
        Assert.False(aInspector.Initialize(0, 2));
        aInspector.FrameGrabber.Mode = DISPLAYMODE.LINE;
        Assert.True(aInspector.Initialize(0, 2));
    }

    [Fact]
    public void SelectDeviceReinitialisesForTheNewGeometry()
    {
        var aInspector = MakeInspector(5);
        var aMessages = new List<string>();
        aInspector.OnShowMessage = aMessages.Add;
        aInspector.OnDeviceSelected = () => aMessages.Add("selected");
        // A 6 x 5 camera. The re-init message is expected before the selection callback.
        aInspector.FrameGrabber.SelectDevice(new FileCamera(new[] { WriteImage(6, 5, 30) }, false));
        Assert.Equal(new[] { "Inspector re-initial OK.", "selected" }, aMessages);
        Size aSize = Size.Empty;
        aInspector.OnProcess = aFrame => aSize = aFrame.GetBitmap.Size;
        CaptureAndWait(aInspector);
        Assert.Equal(new Size(6, 5), aSize);
        // With no image, the camera's geometry stays 0 x 0, and the error message is expected.
        aInspector.FrameGrabber.SelectDevice(new FileCamera(new string[0], false));
        Assert.Contains("Inspector re-initial error.", aMessages);
    }

    [Fact]
    public void FullQueueDropsBuffersWhileSemaphoreCountsTheWaitingFrames()
    {
        // Three frames. The first capture is held at the gate by the only worker. Of the five
        // further captures, two fill the free frames and three are dropped, leaving two permits.
        var aInspector = MakeInspector(3);
        ManualResetEventSlim aTaken = new ManualResetEventSlim(), aGate = new ManualResetEventSlim();
        aInspector.OnProcess = aFrame => { aTaken.Set(); aGate.Wait(); };
        aInspector.Capture();
        Assert.True(aTaken.Wait(5000));
        for (int i = 0; i < 5; i++)
            aInspector.Capture();
        Assert.Equal(2, aInspector.SemaphoreCount);
        // Lets the blocked worker finish.
        aGate.Set();
    }

    [Fact]
    public void ExceptionInOnProcessReachesOnShowMessageAndFreesTheFrame()
    {
        // One frame only: if the exception did not free it, the next capture would be dropped and
        // the wait would time out.
        var aInspector = MakeInspector(1);
        var aDone = new ManualResetEventSlim();
        aInspector.OnShowMessage = aMessage => { if ("broken" == aMessage) aDone.Set(); };
        aInspector.OnProcess = aFrame => { throw new InvalidOperationException("broken"); };
        aInspector.Capture();
        Assert.True(aDone.Wait(5000));
        aInspector.OnProcess = null;
        CaptureAndWait(aInspector);
    }

    [Fact]
    public void SnapToFileWritesTheLastFrameScaledWhenAsked()
    {
        var aInspector = MakeInspector(5);
        string aName = TempFile(), aScaled = TempFile();
        aInspector.SnapToFile(aName, ImageFormat.Png);
        // No capture yet, so no file is written.
        Assert.False(File.Exists(aName));
        // Capture runs on this thread, so the last frame is set before the snapshot.
        aInspector.Capture();
        aInspector.SnapToFile(aName, ImageFormat.Png);
        aInspector.SnapToFile(aScaled, ImageFormat.Png, 8, 6);
        using (var aBitmap = new Bitmap(aName))
            Assert.Equal(Pixel32, aBitmap.GetPixel(3, 2).ToArgb());
        using (var aBitmap = new Bitmap(aScaled))
            Assert.Equal(new Size(8, 6), aBitmap.Size);
    }

    [Fact]
    public void DisposeStopsCapture()
    {
        var aInspector = MakeInspector(5);
        int aCount = 0;
        aInspector.OnProcess = aFrame => Interlocked.Increment(ref aCount);
        aInspector.StartCapture();
        Assert.True(SpinWait.SpinUntil(() => aCount >= 2, 5000));
        aInspector.Dispose();
        int aSeen = aCount;
        // 200 ms is five camera periods of 40 ms, so a running capture would have raised the
        // count.
        Thread.Sleep(200);
        Assert.Equal(aSeen, aCount);
        // A second Dispose must not throw.
        aInspector.Dispose();
    }

    [Fact]
    public void FrameFillAndPaintRules()
    {
        var aFrame = new UTImageFrame();
        // 2 x 2 at 24 bpp with an 8-byte row pitch needs 8*2 = 16 bytes, so 15 is refused and 16
        // accepted.
        aFrame.Initialize(2, 2, 24, 8);
        GCHandle aPixels = GCHandle.Alloc(Enumerable.Repeat((byte)255, 16).ToArray(), GCHandleType.Pinned);
        Assert.False(aFrame.FillBuffer(aPixels.AddrOfPinnedObject(), 15));
        Assert.True(aFrame.FillBuffer(aPixels.AddrOfPinnedObject(), 16));
        aPixels.Free();
        foreach (RENDERTYPE aType in new[] { RENDERTYPE.NORMAL, RENDERTYPE.STRETCH })
            using (var aTarget = new Bitmap(8, 8))
            {
                using (var g = Graphics.FromImage(aTarget))
                {
                    IntPtr hDC = g.GetHdc();
                    aFrame.Paint(hDC, aType);
                    g.ReleaseHdc(hDC);
                }
                Assert.NotEqual(0, aTarget.GetPixel(0, 0).A);
                // Stretched, the white 2 x 2 frame covers all of 8 x 8. Otherwise (5, 5) stays
                // transparent black.
                Assert.Equal(RENDERTYPE.STRETCH == aType ? Color.White.ToArgb() : 0, aTarget.GetPixel(5, 5).ToArgb());
            }
    }
}
