/*
 * Runs texture-producing nodes through the stub host and reads their Direct3D textures back
 * through the handles their texture pins print. A pin value of "0" is expected where the node made
 * no texture. MultitextureTests fills the node's unmanaged source buffers itself. OpenNITests
 * drives an OpenNI node with the config and recording under examples/openni, polling with Until
 * until tracking shows. Finish saves the textures as PNGs and destroys them, so handles must be
 * read before it.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using SlimDX.Direct3D9;
using VVVV.Hosting;
using Xunit;
using static VVVV.Nodes.Tests.Run;

namespace VVVV.Nodes.Tests
{
    public static class MultitextureTests
    {
        /// <summary>
        /// Allocates unmanaged memory of the given size and fills every byte with value. It then
        /// stores the pointer in the node's public field of that name by reflection. The memory is
        /// returned for later writes and is not freed here.
        /// </summary>
        static IntPtr Buffer(NodeHost host, string field, int bytes, byte value)
        {
            var buffer = Marshal.AllocCoTaskMem(bytes);
            Marshal.Copy(Enumerable.Repeat(value, bytes).ToArray(), 0, buffer, bytes);
            host.Node.GetType().GetField(field).SetValue(host.Node, buffer);
            return buffer;
        }

        public static void CreatesRefillsHandsOnAndRecreatesTextures()
        {
            var host = NodeHost.Load(AppDomain.CurrentDomain.BaseDirectory + "003_VVVVNodes.dll", "Template (Multitexture)");
            // Both buffers are 640×480: RGB takes 4 bytes per pixel, the mask 1.
            Buffer(host, "RgbPointer", 640 * 480 * 4, 7);
            Buffer(host, "MaskPointer", 640 * 480, 9);
            var first = host.Frame("");
            // No bitmapPointer is set yet, so no users texture is expected.
            Assert.Equal("0", Pin(first, "UsersTexture"));
            var users = Buffer(host, "bitmapPointer", 640 * 480 * 4, 5);
            var second = host.Frame("");
            // The handle is the same in both frames, so the texture is kept rather than remade
            // each frame.
            Assert.Equal(Pin(first, "RgbTexture"), Pin(second, "RgbTexture"));
            var texture = Texture.FromComPointer(int.Parse(Pin(second, "UsersTexture")));
            Assert.True(texture.Pixels.All(b => b == 5));
            // A byte changed in the buffer shows up in the same texture object after the next
            // frame, so the texture is refilled in place.
            Marshal.WriteByte(users, 0, 200);
            host.Frame("");
            Assert.Equal(200, texture.Pixels[0]);
            // The mask's one byte per pixel gives the L8 format, which ToBitmap expands to grey.
            Assert.Equal(Format.L8, Texture.FromComPointer(int.Parse(Pin(second, "MaskTexture"))).Format);
            // Finish runs BeforeDispose: the PNG is written first, then DestroyResource disposes
            // the texture.
            host.Finish();
            Assert.True(texture.Disposed);
            Assert.True(File.Exists("UsersTexture.png"));
            var third = host.Frame("");
            // After destruction, a new frame is expected to make a new texture with another
            // handle.
            Assert.NotEqual(Pin(second, "UsersTexture"), Pin(third, "UsersTexture"));
        }
    }

    public static class OpenNITests
    {
        /// <summary>
        /// GetFullPath resolves ".." to the folder one level above the build output.
        /// </summary>
        static readonly string Examples = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory + "../examples/openni/");

        static NodeHost Load() { return NodeHost.Load(AppDomain.CurrentDomain.BaseDirectory + "003_VVVVNodes.dll", "OpenNIGenericNode (OpenNI)"); }

        /// <summary>Evaluates frames at vvvv's pace until the frame's output passes the check.</summary>
        static string Until(NodeHost host, Func<string, bool> check)
        {
            // Allows at most 120 frames with 16 ms sleeps between them, about 2 seconds of
            // waiting, before throwing.
            for (int i = 0; i < 120; i++)
            {
                var frame = host.Frame("");
                if (check(frame)) return frame;
                Thread.Sleep(16);
            }
            throw new TimeoutException("No frame passed the check");
        }

        public static void TracksAUserAndShowsTheScene()
        {
            var host = Load();
            host.Frame("Config=" + Examples + "config.xml; Skeleton=1; RenderRGB=1; Texturing=1; RenderBackground=1; AlignTextures=1");
            // Waits until user 1 is tracked with 15 joint positions.
            var tracked = Until(host, f => Pin(f, "TrackedUsersId") == "1" && Pin(f, "JointsPosition").Split(',').Length == 15);
            Assert.Contains("OpenNI device started", Pin(tracked, "Message"));
            Assert.Contains("Calibration ended for user 1", Pin(tracked, "Message"));
            Assert.StartsWith("2 1.5 2000,", Pin(tracked, "JointsPosition"));
            Assert.Equal(15, Pin(tracked, "JointsOrientations").Split(',').Length);

            var mask = Texture.FromComPointer(int.Parse(Pin(tracked, "MaskTexture")));
            // The mask has one byte per pixel, so these are four pixels. The four RGB bytes are
            // one pixel.
            Assert.Equal(new byte[] { 0, 255, 255, 0 }, mask.Pixels.Take(4).ToArray());
            var rgb = Texture.FromComPointer(int.Parse(Pin(tracked, "RgbTexture")));
            Assert.Equal(new byte[] { 0, 128, 255, 255 }, rgb.Pixels.Take(4).ToArray());
            var users = Texture.FromComPointer(int.Parse(Pin(tracked, "UsersTexture"))).Pixels;
            // 4 × 3 × 4 = 48 bytes, that is 12 pixels of 4 bytes each.
            Assert.Equal(4 * 3 * 4, users.Length);
            // For the second pixel, byte 2 must be lit and byte 3 must be 255.
            Assert.True(users[1 * 4 + 2] > 0 && users[1 * 4 + 3] == 255);

            Until(host, f => Pin(f, "Message").Contains("Lost user: 1"));
            host.Frame("Skeleton=0");
            // The "\\n" matches a backslash followed by n in the message text, not a line break.
            Until(host, f => Pin(f, "TrackedUsersId") == "" && Pin(f, "Message").EndsWith("New user: 1\\n"));
            host.Finish();
        }

        public static void EmptyConfigWaitsAndNoDepthNodeIsReported()
        {
            var host = Load();
            // Standard error is captured only around the first frame, where Render prints any
            // exception a texture call throws, and is restored right after it.
            var stderr = Console.Error;
            var error = new StringWriter();
            Console.SetError(error);
            var waiting = host.Frame("Skeleton=1; AlignTextures=1");
            Console.SetError(stderr);
            Assert.DoesNotContain("Exception", error.ToString());
            // With no Config, none of the three textures is expected to be made.
            Assert.Equal("0", Pin(waiting, "UsersTexture"));
            Assert.Equal("0", Pin(waiting, "RgbTexture"));
            Assert.Equal("0", Pin(waiting, "MaskTexture"));
            // With MessageAppend=0, the Message pin is expected to equal just this error.
            var missing = host.Frame("Config=" + Examples + "nodepth.xml; MessageAppend=0");
            Assert.Equal("Viewer must have a depth node!", Pin(missing, "Message"));
            host.Frame("Config=" + Examples + "config.xml");
            Until(host, f => Pin(f, "TrackedUsersId") == "1");
            host.Finish();
        }

        public static void DepthOnlyConfigWithSkeletonOffDrawsUsersWithoutBackground()
        {
            // The recording path is made absolute because the new config is written to the build
            // folder, not next to scene.rec.
            var config = File.ReadAllText(Examples + "config.xml").Replace("scene.rec", Examples + "scene.rec");
            var path = AppDomain.CurrentDomain.BaseDirectory + "depthonly.xml";
            // Everything from the Image node's line on is cut and the closing tags are added back.
            // The match needs that exact four-space indent, or IndexOf gives -1 and Substring
            // throws.
            File.WriteAllText(path, config.Substring(0, config.IndexOf("    <Node type=\"Image\">")) + "  </ProductionNodes>\n</OpenNI>");
            var host = Load();
            host.Frame("Config=" + path + "; Texturing=1; RenderLabels=1");
            // Waits for a users texture whose second pixel has byte 3 at 255, so a user has been
            // drawn.
            var frame = Until(host, f => Pin(f, "UsersTexture") != "0" && Texture.FromComPointer(int.Parse(Pin(f, "UsersTexture"))).Pixels[7] == 255);
            // The first pixel's byte 3 is 0, with RenderBackground left unset.
            Assert.Equal(0, Texture.FromComPointer(int.Parse(Pin(frame, "UsersTexture"))).Pixels[3]);
            host.Finish();
        }
    }
}
