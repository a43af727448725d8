/*
 * Reads the image files named on the command line into a camera, wraps it in a frame grabber held
 * by a device manager, and hands that manager to an inspector. The inspector paints frames
 * stretched into a window. The window's Shown event starts capture, and its closing event saves a
 * snapshot and then disposes the inspector.
 */
using System;
using System.Drawing.Imaging;
using System.Windows.Forms;
using DRAVALIN.CommonUtility;
using DRAVALIN.Control;
using DRAVALIN.Device;
using Stubs;

namespace Example
{
    // Shows the frames of image files in a window and snaps the last one on closing
    public static class Program
    {
        [STAThread]
        public static void Main(string[] aArgs)
        {
            // With no file named, print the usage and stop before any camera or device is built.
            if (0 == aArgs.Length)
            {
                Console.WriteLine("usage: Example.exe IMAGE [IMAGE ...]");
                return;
            }
            UTDeviceManager aManager = new UTDeviceManager();
            aManager.AddDevice(new UTFrameGrabber(new FileCamera(aArgs, false)));
            UTInspector aInspector = new UTInspector(ref aManager);
            aInspector.OnShowMessage = Console.WriteLine;
            aInspector.OnShowInfo = Console.WriteLine;
            aInspector.Initialize(5, 2);
            Form aForm = new Form() { Text = "UTInspector", Width = 640, Height = 480 };
            aInspector.AddWindowControl(aForm);
            aInspector.RenderType = RENDERTYPE.STRETCH;
            // Capture waits for Shown, so frames are painted into a form that is already on
            // screen.
            aForm.Shown += (s, e) => aInspector.StartCapture();
            aForm.FormClosing += (s, e) =>
            {
                // The snapshot is taken before Dispose. If no frame has arrived yet, no file is
                // written, as the snapshot test shows.
                aInspector.SnapToFile("snapshot.jpg", ImageFormat.Jpeg);
                aInspector.Dispose();
            };
            // Blocks until the form closes.
            Application.Run(aForm);
        }
    }
}
