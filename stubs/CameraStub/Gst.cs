// Stand-in for an IP camera's video: GStreamer's RTSP server library (libgstrtspserver-1.0) serves
// a live H.264 test picture. Part of CameraStub, which is not a real camera.
using System.Runtime.InteropServices;

namespace CameraStub;

internal static class Gst
{
    public const int Width = 640, Height = 360, Fps = 10;

    /// <summary>
    /// A red ball moving over a dark blue background. The detection model's stand-in relies on this
    /// picture, so the colours and size stay as they are.
    /// </summary>
    public static readonly string Launch =
        "( videotestsrc is-live=true pattern=ball foreground-color=0xFFC80010 background-color=0xFF000010 ! " +
        $"video/x-raw,width={Width},height={Height},framerate={Fps}/1 ! " +
        "x264enc tune=zerolatency speed-preset=ultrafast key-int-max=10 ! rtph264pay name=pay0 pt=96 )";

    private const string Core = "libgstreamer-1.0.so.0", Rtsp = "libgstrtspserver-1.0.so.0";
    private const string GLib = "libglib-2.0.so.0", GObject = "libgobject-2.0.so.0";

    [DllImport(Core)] private static extern void gst_init(IntPtr argc, IntPtr argv);
    [DllImport(Rtsp)] private static extern IntPtr gst_rtsp_server_new();
    [DllImport(Rtsp)] private static extern void gst_rtsp_server_set_address(IntPtr server, string address);
    [DllImport(Rtsp)] private static extern void gst_rtsp_server_set_service(IntPtr server, string service);
    [DllImport(Rtsp)] private static extern IntPtr gst_rtsp_server_get_mount_points(IntPtr server);
    [DllImport(Rtsp)] private static extern uint gst_rtsp_server_attach(IntPtr server, IntPtr context);
    [DllImport(Rtsp)] private static extern int gst_rtsp_server_get_bound_port(IntPtr server);
    [DllImport(Rtsp)] private static extern IntPtr gst_rtsp_media_factory_new();
    [DllImport(Rtsp)] private static extern void gst_rtsp_media_factory_set_launch(IntPtr factory, string launch);
    [DllImport(Rtsp)] private static extern void gst_rtsp_media_factory_set_shared(IntPtr factory, int shared);
    [DllImport(Rtsp)] private static extern void gst_rtsp_mount_points_add_factory(IntPtr mounts, string path, IntPtr factory);
    [DllImport(GObject)] private static extern void g_object_unref(IntPtr obj);
    [DllImport(GLib)] private static extern IntPtr g_main_loop_new(IntPtr context, int isRunning);
    [DllImport(GLib)] private static extern void g_main_loop_run(IntPtr loop);

    /// <summary>Listens on 127.0.0.1:port (0 picks a free one) with the picture at /stream; returns the bound port.</summary>
    public static int StartRtsp(int port)
    {
        gst_init(IntPtr.Zero, IntPtr.Zero);
        var server = gst_rtsp_server_new();
        gst_rtsp_server_set_address(server, "127.0.0.1");
        gst_rtsp_server_set_service(server, port.ToString());
        var factory = gst_rtsp_media_factory_new();
        gst_rtsp_media_factory_set_launch(factory, Launch);
        // One pipeline for each client: with a shared one, a client that joins stalls the clients
        // already connected while the pipeline is set up again, and a real camera doesn't.
        gst_rtsp_media_factory_set_shared(factory, 0);
        var mounts = gst_rtsp_server_get_mount_points(server);
        gst_rtsp_mount_points_add_factory(mounts, "/stream", factory);
        g_object_unref(mounts);
        if (gst_rtsp_server_attach(server, IntPtr.Zero) == 0) throw new InvalidOperationException($"RTSP port {port} is not free");
        return gst_rtsp_server_get_bound_port(server);
    }

    /// <summary>Runs GLib's default main loop, which serves RTSP, until the process ends.</summary>
    public static void Run() => g_main_loop_run(g_main_loop_new(IntPtr.Zero, 0));
}
