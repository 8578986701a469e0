// Stand-in for OpenNI's .NET wrapper (namespace xn) and the depth camera behind it: only the members
// that folder 003 calls. The camera is a recording played in a loop at the configuration's FPS.
//
// Configuration: OpenNI's XML, <Node type="Depth"> and <Node type="Image"> each with
// <MapOutputMode xRes="" yRes="" FPS=""/>, and <Recording file=""/> (relative to the XML's folder).
// Recording, this stand-in's own plain text format, one item a line, '#' starts a comment:
//   frame                      starts a frame
//   depth d d d ...            xRes*yRes depths in millimetres, row after row, 0 = no reading
//   labels l l l ...           xRes*yRes user ids, 0 = no user
//   rgb r g b r g b ...        xRes*yRes colours of the image node, 0-255
//   user ID OC x y z c ...     a user's orientation confidence OC, then the 15 joints' real-world
//                              positions (millimetres) and confidences, Head to RightFoot
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;

namespace xn
{
    public enum NodeType { Depth, Image, User }
    public enum PixelFormat { RGB24 }
    public enum SkeletonProfile { All }
    public enum SkeletonJoint { Head, Neck, LeftShoulder, LeftElbow, LeftHand, RightShoulder, RightElbow, RightHand, Torso, LeftHip, LeftKnee, LeftFoot, RightHip, RightKnee, RightFoot }

    public delegate void UserHandler(ProductionNode node, uint id);
    public delegate void PoseHandler(ProductionNode node, string pose, uint id);
    public delegate void CalibrationEndHandler(ProductionNode node, uint id, bool success);

    public struct Point3D
    {
        public float X, Y, Z;
        public Point3D(float x, float y, float z) { X = x; Y = y; Z = z; }
    }

    public struct MapOutputMode { public uint nXRes, nYRes, nFPS; }

    public struct SkeletonJointPosition
    {
        public Point3D position;
        public float fConfidence;
    }

    public class Matrix3X3 { public float[] elements = new float[9]; }

    public class SkeletonJointOrientation
    {
        public Matrix3X3 Orientation = new Matrix3X3();
        public float Confidence;
    }

    public class DepthMetaData { public int XRes, YRes; public IntPtr DepthMapPtr; }
    public class SceneMetaData { public int XRes, YRes; public IntPtr LabelMapPtr; }

    class RecordedFrame
    {
        public ushort[] Depth, Labels;
        public byte[] Rgb;
        public Dictionary<uint, float[]> Users = new Dictionary<uint, float[]>();
    }

    public class ProductionNode
    {
        internal Context Context;
        internal MapOutputMode Mode;
    }

    /// <summary>Opens the configuration and plays its recording; updates block until the next frame.</summary>
    public class Context : IDisposable
    {
        readonly List<ProductionNode> FNodes = new List<ProductionNode>();
        readonly List<RecordedFrame> FFrames = new List<RecordedFrame>();
        internal RecordedFrame Current;
        internal UserGenerator Users;
        internal IntPtr DepthMap, LabelMap, ImageMap;
        int FIndex = -1;
        DateTime FNext = DateTime.Now;
        uint FFps = 30;

        public Context(string configPath)
        {
            var xml = XDocument.Load(configPath);
            foreach (var node in xml.Descendants("Node"))
            {
                var mode = node.Descendants("MapOutputMode").FirstOrDefault();
                string type = (string)node.Attribute("type");
                ProductionNode p = type == "Depth" ? new DepthGenerator() : type == "Image" ? (ProductionNode)new ImageGenerator() : null;
                if (p == null || mode == null) continue;
                p.Context = this;
                p.Mode = new MapOutputMode { nXRes = (uint)mode.Attribute("xRes"), nYRes = (uint)mode.Attribute("yRes"), nFPS = (uint)mode.Attribute("FPS") };
                FFps = p.Mode.nFPS;
                FNodes.Add(p);
            }
            var recording = xml.Descendants("Recording").FirstOrDefault();
            if (recording != null) Load(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(configPath)), (string)recording.Attribute("file")));
            var depth = FNodes.OfType<DepthGenerator>().FirstOrDefault();
            int pixels = depth == null ? 0 : (int)(depth.Mode.nXRes * depth.Mode.nYRes);
            DepthMap = Marshal.AllocHGlobal(pixels * 2 + 1);
            LabelMap = Marshal.AllocHGlobal(pixels * 2 + 1);
            ImageMap = Marshal.AllocHGlobal(pixels * 3 + 1);
        }

        void Load(string path)
        {
            RecordedFrame frame = null;
            foreach (var raw in File.ReadAllLines(path))
            {
                var words = raw.Split('#')[0].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                var numbers = words.Skip(1).Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray();
                switch (words[0])
                {
                    case "frame": frame = new RecordedFrame(); FFrames.Add(frame); break;
                    case "depth": frame.Depth = numbers.Select(n => (ushort)n).ToArray(); break;
                    case "labels": frame.Labels = numbers.Select(n => (ushort)n).ToArray(); break;
                    case "rgb": frame.Rgb = numbers.Select(n => (byte)n).ToArray(); break;
                    case "user": frame.Users[(uint)numbers[0]] = numbers.Skip(1).ToArray(); break;
                    default: throw new FormatException("Unknown recording line: " + raw);
                }
            }
        }

        public ProductionNode FindExistingNode(NodeType type)
        {
            return FNodes.FirstOrDefault(n => type == NodeType.Depth ? n is DepthGenerator : n is ImageGenerator);
        }

        /// <summary>Waits for the recording's next frame, then raises the driver's events for it.</summary>
        public void WaitAndUpdateAll()
        {
            var wait = FNext - DateTime.Now;
            if (wait > TimeSpan.Zero) Thread.Sleep(wait);
            FNext = DateTime.Now.AddSeconds(1.0 / FFps);
            if (FFrames.Count == 0) return;
            FIndex = (FIndex + 1) % FFrames.Count;
            Current = FFrames[FIndex];
            Copy(Current.Depth.Select(d => (short)d).ToArray(), DepthMap);
            Copy(Current.Labels.Select(d => (short)d).ToArray(), LabelMap);
            if (Current.Rgb != null) Marshal.Copy(Current.Rgb, 0, ImageMap, Current.Rgb.Length);
            if (Users != null) Users.Update(Current);
        }

        static void Copy(short[] values, IntPtr to) { Marshal.Copy(values, 0, to, values.Length); }

        public void Dispose()
        {
            Marshal.FreeHGlobal(DepthMap);
            Marshal.FreeHGlobal(LabelMap);
            Marshal.FreeHGlobal(ImageMap);
        }
    }

    public class DepthGenerator : ProductionNode
    {
        readonly AlternativeViewPointCapability FViewPoint = new AlternativeViewPointCapability();

        /// <summary>
        /// Fixed at 10000 in this stub, whereas OpenNI's depth generator reports the connected
        /// device's own maximum depth.
        /// </summary>
        public int GetDeviceMaxDepth() { return 10000; }
        public MapOutputMode GetMapOutputMode() { return Mode; }
        public AlternativeViewPointCapability GetAlternativeViewPointCap() { return FViewPoint; }

        public void GetMetaData(DepthMetaData md)
        {
            md.XRes = (int)Mode.nXRes;
            md.YRes = (int)Mode.nYRes;
            md.DepthMapPtr = Context.DepthMap;
        }

        /// <summary>A pinhole projection with a 60 degree horizontal field of view onto the depth map's pixels.</summary>
        public Point3D ConvertRealWorldToProjective(Point3D p)
        {
            double f = Mode.nXRes / (2 * Math.Tan(Math.PI / 6));
            return new Point3D((float)(Mode.nXRes / 2.0 + p.X * f / p.Z), (float)(Mode.nYRes / 2.0 - p.Y * f / p.Z), p.Z);
        }
    }

    public class ImageGenerator : ProductionNode
    {
        public PixelFormat PixelFormat { get; private set; }
        public void SetPixelFormat(PixelFormat format) { PixelFormat = format; }
        public IntPtr GetImageMapPtr() { return Context.ImageMap; }
    }

    /// <summary>The depth map seen from another node's viewpoint, or from its own.</summary>
    public class AlternativeViewPointCapability
    {
        public ProductionNode ViewPoint { get; private set; }
        /// <summary>
        /// Only stores the node here, and the depth map is not changed. In OpenNI, setting a
        /// viewpoint makes the depth generator's map appear as seen from the other node.
        /// </summary>
        public void SetViewPoint(ProductionNode other) { ViewPoint = other; }
        public void ResetViewPoint() { ViewPoint = null; }
    }

    public class UserGenerator : ProductionNode
    {
        uint[] FUsers = new uint[0];
        internal readonly HashSet<uint> Posing = new HashSet<uint>(), Calibrating = new HashSet<uint>(), Tracking = new HashSet<uint>();
        internal SkeletonCapability Skeleton;
        internal PoseDetectionCapability Pose;

        public event UserHandler NewUser;
        public event UserHandler LostUser;

        public UserGenerator(Context context)
        {
            Context = context;
            context.Users = this;
        }

        /// <summary>
        /// Does nothing here, because this stub's maps advance with WaitAndUpdateAll. In OpenNI, a
        /// generator produces no data until generation has started.
        /// </summary>
        public void StartGenerating() { }
        public int GetNumberOfUsers() { return FUsers.Length; }
        public uint[] GetUsers() { return (uint[])FUsers.Clone(); }

        /// <summary>
        /// The user argument is ignored and the whole label map is always given. In OpenNI, only
        /// user 0 gives all users, and a nonzero id gives just that user's pixels.
        /// </summary>
        public void GetUserPixels(uint user, SceneMetaData md)
        {
            var depth = (DepthGenerator)Context.FindExistingNode(NodeType.Depth);
            md.XRes = (int)depth.Mode.nXRes;
            md.YRes = (int)depth.Mode.nYRes;
            md.LabelMapPtr = Context.LabelMap;
        }

        /// <summary>Requests made during the last frame are answered on this one.</summary>
        internal void Update(RecordedFrame frame)
        {
            var posing = Posing.ToList();
            var calibrating = Calibrating.ToList();
            Posing.Clear();
            Calibrating.Clear();
            var users = frame.Labels.Where(l => l != 0).Select(l => (uint)l).Distinct().OrderBy(u => u).ToArray();
            var old = FUsers;
            FUsers = users;
            foreach (var id in users.Except(old)) if (NewUser != null) NewUser(this, id);
            foreach (var id in old.Except(users))
            {
                Tracking.Remove(id);
                if (LostUser != null) LostUser(this, id);
            }
            foreach (var id in posing.Intersect(users)) Pose.Raise(id, Skeleton.GetCalibrationPose());
            foreach (var id in calibrating.Intersect(users)) Skeleton.Raise(id, frame.Users.ContainsKey(id));
        }

        internal float[] Joints(uint user)
        {
            float[] values;
            return Context.Current != null && Context.Current.Users.TryGetValue(user, out values) ? values : null;
        }
    }

    public class PoseDetectionCapability
    {
        readonly UserGenerator FUsers;
        public event PoseHandler PoseDetected;

        public PoseDetectionCapability(UserGenerator users) { FUsers = users; users.Pose = this; }

        public void StartPoseDetection(string pose, uint user) { if (FUsers.GetUsers().Contains(user)) FUsers.Posing.Add(user); }
        public void StopPoseDetection(uint user) { FUsers.Posing.Remove(user); }
        internal void Raise(uint user, string pose) { if (PoseDetected != null) PoseDetected(FUsers, pose, user); }
    }

    public class SkeletonCapability
    {
        readonly UserGenerator FUsers;
        public event CalibrationEndHandler CalibrationEnd;

        public SkeletonCapability(UserGenerator users) { FUsers = users; users.Skeleton = this; }

        public string GetCalibrationPose() { return "Psi"; }
        /// <summary>
        /// Ignored in this stub, where every joint comes from the recording. OpenNI tracks only the
        /// joints that the chosen profile includes.
        /// </summary>
        public void SetSkeletonProfile(SkeletonProfile profile) { }
        /// <summary>
        /// The force argument is ignored here, whereas OpenNI uses it to discard a stored
        /// calibration and calibrate again.
        /// </summary>
        public void RequestCalibration(uint user, bool force) { FUsers.Calibrating.Add(user); }
        public void StartTracking(uint user) { FUsers.Tracking.Add(user); }
        public void StopTracking(uint user) { FUsers.Tracking.Remove(user); }
        public bool IsTracking(uint user) { return FUsers.Tracking.Contains(user); }
        internal void Raise(uint user, bool success) { if (CalibrationEnd != null) CalibrationEnd(FUsers, user, success); }

        /// <summary>A tracked user's joint from the recording; zero with no confidence otherwise.</summary>
        public void GetSkeletonJointPosition(uint user, SkeletonJoint joint, ref SkeletonJointPosition pos)
        {
            var values = IsTracking(user) ? FUsers.Joints(user) : null;
            int i = 1 + 4 * (int)joint;
            pos = values == null ? new SkeletonJointPosition()
                : new SkeletonJointPosition { position = new Point3D(values[i], values[i + 1], values[i + 2]), fConfidence = values[i + 3] };
        }

        /// <summary>The recording holds no rotations: a tracked joint faces the camera (identity) with the user's orientation confidence.</summary>
        public void GetSkeletonJointOrientation(uint user, SkeletonJoint joint, SkeletonJointOrientation orientation)
        {
            var values = IsTracking(user) ? FUsers.Joints(user) : null;
            orientation.Confidence = values == null ? 0 : values[0];
            orientation.Orientation.elements = new float[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        }
    }
}
