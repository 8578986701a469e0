/*
 * The reading half of OpenNi_Generic: a thread that waits for each new frame of the OpenNI context,
 * draws the users texture into the bitmap, copies the colour image and the user mask into their
 * texture buffers, and writes the tracked users and their joints to the output pins.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using xn;

namespace VVVV.Nodes
{
    public partial class OpenNi_Generic : IDisposable
    {
        /// <summary>
        /// Runs while shouldRun is set; each pass handles one frame of the context.
        /// </summary>
        private unsafe void ReaderThread()
        {
            // Like the host's other work, a frame reader must not keep the program alive.
            System.Threading.Thread.CurrentThread.IsBackground = true;
            // The two metadata objects are reused on every pass. Each GetMetaData or GetUserPixels
            // call below refills them for the current frame.
            DepthMetaData depthMD = new DepthMetaData();
            SceneMetaData sceneMD = new SceneMetaData();
            // Holds one frame of 32-bit pixels with no row padding, texW*texH*4 bytes (640x480
            // gives 1,228,800). It is allocated once and reused for every frame.
            IntPtr pixels = Marshal.AllocCoTaskMem(texW * texH * 4);

            // shouldRun is checked only between passes, so a pass that has begun always runs to
            // its end.
            while (shouldRun)
            {
                // Blocks until the context has a new frame. The depth, label and image maps read
                // below all belong to that frame.
                context.WaitAndUpdateAll();
                depth.GetMetaData(depthMD);
                // User 0 asks for the labels of all users in one map, where 0 marks a pixel with
                // no user.
                userGenerator.GetUserPixels(0, sceneMD);
                CalcHist(depthMD);

                List<uint> tracked = new List<uint>();
                foreach (uint user in userGenerator.GetUsers())
                {
                    if (skeletonCapbility != null && skeletonCapbility.IsTracking(user))
                        tracked.Add(user);
                }
                // The list is filled first and then stored whole, so trackedUsers never holds a
                // half-built list.
                trackedUsers = tracked;

                // These five pointers advance together, one pixel per step: 2 bytes in the depth
                // and label maps, 3 in the RGB24 image, 4 in the RGB output and 1 in the mask.
                // Every map must therefore have texW*texH pixels in the same row order.
                ushort* pDepth = (ushort*)depthMD.DepthMapPtr.ToPointer();
                ushort* pLabels = (ushort*)sceneMD.LabelMapPtr.ToPointer();
                byte* pRgb = RGB_image != null ? (byte*)RGB_image.GetImageMapPtr().ToPointer() : null;
                byte* pRgbOut = (byte*)RgbPointer.ToPointer();
                byte* pMask = (byte*)MaskPointer.ToPointer();
                // For each label, these keep the sum of its pixels' coordinates and the pixel
                // count, divided later to place the ID text. Pixels (10,4) and (12,6) of label 2
                // give (22,10) and 2, so the 2 is drawn at (11,5).
                Dictionary<ushort, Point> centres = new Dictionary<ushort, Point>();
                Dictionary<ushort, int> counts = new Dictionary<ushort, int>();

                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, texW, texH), ImageLockMode.WriteOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                for (int y = 0; y < texH; y++)
                {
                    // Rows start Stride bytes apart, which can be more than texW*4, so each row's
                    // start is computed here rather than carried on from the previous row.
                    byte* pDest = (byte*)data.Scan0.ToPointer() + y * data.Stride;
                    for (int x = 0; x < texW; x++, pDepth++, pLabels++, pRgb += 3, pRgbOut += 4, pMask++, pDest += 4)
                    {
                        ushort label = *pLabels;
                        // The histogram value, capped at 255, scales the colour: user colour
                        // (200,100,0) with shade 128 gives (100,50,0).
                        int shade = Math.Min(255, histogram[*pDepth]);
                        Color c = Color.Transparent;
                        // A user pixel is coloured only when labels are drawn. Otherwise it is
                        // treated as background: grey if the background is drawn, and a pixel that
                        // takes neither branch stays transparent (alpha 0).
                        if (shouldDrawPixels && label != 0 && drawLabels)
                        {
                            // Custom colours cycle by label: with 4 colours, label 5 takes
                            // colors[1].
                            Color user = setCustomColors ? colors[label % ncolors] : setUserColor(label);
                            c = Color.FromArgb(255, user.R * shade / 255, user.G * shade / 255, user.B * shade / 255);
                        }
                        else if (shouldDrawPixels && shouldDrawBackground)
                        {
                            c = Color.FromArgb(255, shade, shade, shade);
                        }
                        // Format32bppArgb keeps each pixel in memory as B, G, R, A.
                        pDest[0] = c.B;
                        pDest[1] = c.G;
                        pDest[2] = c.R;
                        pDest[3] = c.A;

                        if (shouldDrawRGB && pRgb != null)
                        {
                            // RGB24 arrives as R, G, B and is written out as B, G, R with full
                            // alpha, the same layout as the bitmap. With RGB off or no image node,
                            // this output pixel is not written.
                            pRgbOut[0] = pRgb[2];
                            pRgbOut[1] = pRgb[1];
                            pRgbOut[2] = pRgb[0];
                            pRgbOut[3] = 255;
                        }
                        *pMask = (byte)(label != 0 ? FMinMaskIn[0] : FMaxMaskIn[0]);

                        if (label != 0)
                        {
                            Point p;
                            // A label's first pixel finds no entry and starts from Point's default
                            // of (0,0).
                            centres.TryGetValue(label, out p);
                            centres[label] = new Point(p.X + x, p.Y + y);
                            counts[label] = (counts.ContainsKey(label) ? counts[label] : 0) + 1;
                        }
                    }
                }
                // The bitmap is unlocked before Graphics draws the IDs into it, so the text lands
                // on this frame's pixels.
                bitmap.UnlockBits(data);

                if (shouldPrintID)
                {
                    using (Graphics g = Graphics.FromImage(bitmap))
                    using (Font font = new Font(FontFamily.GenericSansSerif, 10))
                    {
                        foreach (KeyValuePair<ushort, Point> centre in centres)
                        {
                            int n = counts[centre.Key];
                            // Integer division gives the mean pixel, where the text's top-left
                            // corner is placed.
                            g.DrawString(centre.Key.ToString(), font, Brushes.White, centre.Value.X / n, centre.Value.Y / n);
                        }
                    }
                }

                // The bitmap is read back after the IDs are drawn, so the published pixels include
                // them.
                data = bitmap.LockBits(new Rectangle(0, 0, texW, texH), ImageLockMode.ReadOnly, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                for (int y = 0; y < texH; y++)
                {
                    byte[] row = new byte[texW * 4];
                    // Copied row by row through a managed array because the bitmap's rows are
                    // Stride apart, while pixels packs them texW*4 apart.
                    Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                    Marshal.Copy(row, 0, pixels + y * texW * 4, row.Length);
                }
                bitmap.UnlockBits(data);
                // The same buffer is published every frame and overwritten in place on the next
                // pass.
                bitmapPointer = pixels;

                // All three output pins get one slice per tracked user, and none when nobody is
                // tracked.
                FTrackedUsersId.SliceCount = tracked.Count;
                FJointsPosition.SliceCount = tracked.Count;
                FJointsOrientations.SliceCount = tracked.Count;
                for (int i = 0; i < tracked.Count; i++)
                {
                    FTrackedUsersId[i] = (int)tracked[i];
                    // Only users with an entry in joints are passed to getSkeleton, together with
                    // their slice index i.
                    if (joints != null && joints.ContainsKey(tracked[i]))
                    {
                        getSkeleton(tracked[i], i);
                    }
                }
            }
        }

        /// <summary>
        /// Stops the reader thread and releases the context.
        /// </summary>
        public void Dispose()
        {
            // This ends the loop after the pass in progress. Join waits for that pass, which may
            // still be inside WaitAndUpdateAll, so the context is disposed only once the thread no
            // longer reads its maps, and only when a reader thread exists.
            shouldRun = false;
            if (readerThread != null)
            {
                readerThread.Join();
                context.Dispose();
            }
        }
    }
}
