/*
 * Opens an OpenNI context from the XML configuration path on the Config pin, finds its depth and
 * image generators, creates a user generator and sizes the inherited textures and pixel buffers to
 * the depth resolution. Skeleton tracking runs as a chain of events: a new user starts pose
 * detection, a detected pose requests calibration, and a successful calibration starts tracking
 * and creates that user's joint dictionaries, while a failed one restarts pose detection. Evaluate
 * copies changed pins into fields and handles Config before Skeleton, so the user generator exists
 * by the time skeleton detection is switched on. Joint reads fill per-user position and
 * orientation spreads, filtered by the confidence pins, and addMessage writes status text to the
 * Message pin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel.Composition;
using VVVV.Core.Logging;
using VVVV.PluginInterfaces.V2;
using VVVV.PluginInterfaces.V1;
using System.Threading;
using System.Drawing.Imaging;
using System.Drawing;
using VVVV.Utils.VColor;
using VVVV.Utils.VMath;
using System.Runtime.InteropServices;
//openNI  stuff
using xn;


namespace VVVV.Nodes
{
    [PluginInfo(Name = "OpenNIGenericNode", Category = "OpenNI", Help = "OpenNI MultiPurpose Node", Tags = "plugin, OpenNI, Kinect")]
    public partial class OpenNi_Generic : MultitextureTemplateNode, IPluginEvaluate
    {
        #region fields 7 pins
        #region INPUTS Pins
        #region connection
        [Input("Config", DefaultString = "")]
        private IDiffSpread<string> FPinInConfig;
        #endregion
        #region init functions
        [Input("Texturing")]
        private IDiffSpread<bool> FIsRenderingIn;
        [Input("RenderBackground")]
        private IDiffSpread<bool> FRenderBackgroundIn;
        [Input("RenderRGB")]
        private IDiffSpread<bool> FRenderRGBIn;
        [Input("AlignTextures")]
        private IDiffSpread<bool> FAlignTexturesIn;
        #endregion
        #region skeleton
        [Input("Skeleton")]
        private IDiffSpread<bool> FSkeletonIn;
        #endregion
        #region others
        [Input("RenderLabels")]
        private IDiffSpread<bool> FRenderLabelsIn;
        [Input("PrintId")]
        private IDiffSpread<bool> FPrintIdIn;
        [Input("CustomColors")]
        private IDiffSpread<bool> FCustomColorsIn;
        /// <summary>
        /// Joint positions whose confidence is below this value are not written, so those slices
        /// keep whatever they held before.
        /// </summary>
        [Input("PositionConfidence", DefaultValue=0.2)]
        private ISpread<double> FPositionConfidenceIn;
        /// <summary>
        /// Orientations below this confidence are not stored, so the previous orientation for that
        /// joint stays in use.
        /// </summary>
        [Input("OrientationConfidence", DefaultValue = 0.2)]
        private ISpread<double> FOrientationConfidenceIn;

        [Input("MinMask",DefaultValue=255)]
        private ISpread<int> FMinMaskIn;
        [Input("MaxMask", DefaultValue = 0)]
        private ISpread<int> FMaxMaskIn;
        #endregion
        #region colors to config
        [Input("BaseColor")]
        private IDiffSpread<RGBAColor> FBaseColorIn;
        [Input("TrackingColor")]
        private IDiffSpread<RGBAColor> FTrackingColorIn;
        #endregion

        /// <summary>
        /// When true, messages accumulate on the Message pin one per line; when false, each message
        /// replaces the last.
        /// </summary>
        [Input("MessageAppend",DefaultValue=1)]
        private IDiffSpread<bool> FMessageAppendIn;
        #endregion
        #region OUTPUT PINS
        [Output("TrackedUsersId")]
        private ISpread<int> FTrackedUsersId;
        [Output("JointsPosition")]
        private ISpread<ISpread<Vector3D>> FJointsPosition;
        [Output("JointsOrientations")]
        private ISpread<ISpread<Vector3D>> FJointsOrientations;
        [Output("Message")]
        private ISpread<string> FMessage;
        #endregion
        
      
        [Import()]
        private ILogger FLogger;
        private int FCurrentSlice;

        public string SAMPLE_XML_FILE;

        private Context context;
        private DepthGenerator depth;
        private UserGenerator userGenerator;
        private ImageGenerator RGB_image;

        private SkeletonCapability skeletonCapbility;
        private PoseDetectionCapability poseDetectionCapability;
        private string calibPose;

        private Thread readerThread;
        private Bitmap bitmap;
        private bool shouldDrawPixels = true;
        private bool shouldDrawBackground = true;
        private int[] histogram;

        /// <summary>
        /// Per-user joint data keyed by user id; a user's inner dictionaries exist only after that
        /// user's calibration succeeds.
        /// </summary>
        private Dictionary<uint, Dictionary<SkeletonJoint, SkeletonJointPosition>> joints;
        private Dictionary<uint, Dictionary<SkeletonJoint, SkeletonJointOrientation>> orientations;

        private bool shouldRun;
        private bool shouldPrintID;
        private bool shouldPrintState;
        private bool shouldDrawRGB = false;
        private bool shouldDetectSkeleton;
        private bool drawLabels = true;

        /// <summary>
        /// Ids checked by setUserColor to choose the tracking colour; stopSkeletonDetection
        /// replaces it with an empty list.
        /// </summary>
        private List<uint> trackedUsers;
        /// <summary>
        /// Set only after a depth node is found; Evaluate uses it to stop the context from being
        /// opened a second time.
        /// </summary>
        private bool kinectStarted;

        //COLORS
        
        private Color baseColor = Color.Turquoise;
        private Color trackingColor = Color.OrangeRed;
        private Color calibratingColor = Color.PaleGreen;
        private Color[] colors = { Color.Blue, Color.Orange, Color.ForestGreen, Color.Yellow, Color.BlueViolet, Color.Purple, Color.White };
        private Color[] anticolors = { Color.Red, Color.White, Color.Yellow, Color.Purple, Color.Blue, Color.Red, Color.Black };
        private int ncolors = 6;

        //HEIGHT AND WIDTH OF TEXTURES
        private int texW;
        private int texH;
        private bool setCustomColors = false;
        #endregion

        #region constructor
        [ImportingConstructor()]
        public OpenNi_Generic(IPluginHost host)
            : base(host)
        {
        }
        #endregion constructor

        #region Movable Functions
        /// <summary>
        /// Must run before anything else that uses userGenerator or depth, because those fields
        /// stay null until this method sets them.
        /// </summary>
        public void initKinect()
        {
            addMessage("Init OpenNI Node");
            

            // The context is built from the configuration file on the pin, and every generator
            // below comes from the nodes that file declares.
            context = new Context(FPinInConfig[0]);
            depth = context.FindExistingNode(NodeType.Depth) as DepthGenerator;
            RGB_image = context.FindExistingNode(xn.NodeType.Image) as ImageGenerator;
            if (RGB_image != null)
                RGB_image.SetPixelFormat(xn.PixelFormat.RGB24);
            

            if (depth == null)
            {
                addMessage("Viewer must have a depth node!");
                return;
            }
            else
            {
                // Reaching this point marks the device as started, so later Config changes no
                // longer trigger initialisation.
                kinectStarted = true;
                addMessage("OpenNI device started....:P");
            }

            userGenerator = new UserGenerator(context);

            // On the first Evaluate this is normally still false, because the Skeleton pin is
            // handled only after initialisation; detection then starts through detectSkeleton.
            if (shouldDetectSkeleton)
            {
                initSkeletonDetection();
            }

            userGenerator.StartGenerating();
            addMessage("UserGenerator started");
            // One bucket per possible depth value up to the device maximum, used by CalcHist.
            histogram = new int[depth.GetDeviceMaxDepth()];

            MapOutputMode mapMode = depth.GetMapOutputMode();
            
            
            //User Pixels texture
            w = texW = (int)mapMode.nXRes;
            // Overwrites the base class texture size, so the textures and the buffers below match
            // the depth map; at 640x480 that is 307,200 pixels.
            h = texH = (int)mapMode.nYRes;

            

            bitmap = new Bitmap((int)mapMode.nXRes, (int)mapMode.nYRes, System.Drawing.Imaging.PixelFormat.Format32bppArgb);


            
            //data of the dx9 bi dimensional textures
            
            RgbPointer = Marshal.AllocCoTaskMem(texW * texH * 4);
            // Four bytes per pixel for the A8R8G8B8 colour texture and one byte for the L8 mask,
            // matching the amounts UpdateResource copies.
            MaskPointer = Marshal.AllocCoTaskMem(texW * texH);

            // Set before the thread starts so that its loop sees the run flag already true.
            shouldRun = true;
            readerThread = new Thread(ReaderThread);
            readerThread.Start();
            addMessage("OpenNI Thread Started ");
        }

       

        private void detectSkeleton(bool b)
        {
            if (b)
            {
                initSkeletonDetection();
            }
            else
            {
                stopSkeletonDetection();
            }
        }
        /// <summary>
        /// The three capability objects and the calibration pose are created once and reused on
        /// later calls, but the joint dictionaries are replaced each time, which drops joint data
        /// already collected.
        /// </summary>
        private void initSkeletonDetection()
        {
            // Without a user generator yet, detection is only flagged; initKinect starts it.
            if (userGenerator == null)
            {
                shouldDetectSkeleton = true;
                return;
            }

            if (skeletonCapbility == null)
            {
                skeletonCapbility = new SkeletonCapability(userGenerator);
            }
            if (poseDetectionCapability == null)
            {
                poseDetectionCapability = new PoseDetectionCapability(userGenerator);
            }
            if (calibPose == null)
            {
                calibPose = skeletonCapbility.GetCalibrationPose();
            }

            userGenerator.NewUser -= userGenerator_NewUser;
            userGenerator.LostUser -= userGenerator_LostUser;
            userGenerator.NewUser += userGenerator_NewUser;
            userGenerator.LostUser += userGenerator_LostUser;
            poseDetectionCapability.PoseDetected += poseDetectionCapability_PoseDetected;
            skeletonCapbility.CalibrationEnd += skeletonCapbility_CalibrationEnd;

            skeletonCapbility.SetSkeletonProfile(SkeletonProfile.All);

            joints = new Dictionary<uint, Dictionary<SkeletonJoint, SkeletonJointPosition>>();
            orientations = new Dictionary<uint, Dictionary<SkeletonJoint, SkeletonJointOrientation>>();



            shouldDetectSkeleton = true;


            // Users present before detection was turned on raised no NewUser event under
            // detection, so pose detection is started for them here.
            checkForUsersToTrack();
        }
        /// <summary>
        /// Clearing the flag first makes any calibration or pose event that still arrives skip its
        /// tracking steps.
        /// </summary>
        private void stopSkeletonDetection()
        {
            shouldDetectSkeleton = false;
            trackedUsers = new List<uint>();
            // Detection that was never started has nothing to detach or stop.
            if (poseDetectionCapability == null)
                return;

            // Only the pose and calibration handlers are detached here; the user events stay
            // attached.
            poseDetectionCapability.PoseDetected -= poseDetectionCapability_PoseDetected;
            skeletonCapbility.CalibrationEnd -= skeletonCapbility_CalibrationEnd;



            removeTrackedUsers();
        }
        /// <summary>
        /// Fetches the user list again for each index; the count and list come from the generator
        /// at the time of the call.
        /// </summary>
        private void checkForUsersToTrack()
        {
            for (int i = 0; i < userGenerator.GetNumberOfUsers(); i++)
            {
                uint userID = userGenerator.GetUsers()[i];
                poseDetectionCapability.StartPoseDetection(calibPose, userID);
            }
        }
        private void removeTrackedUsers()
        {
            for (int i = 0; i < userGenerator.GetNumberOfUsers(); i++)
            {
                uint userID = userGenerator.GetUsers()[i];
                if (skeletonCapbility.IsTracking(userID))
                {
                    skeletonCapbility.StopTracking(userID);
                }

            }
        }
        /// <summary>
        /// userIndex selects the output slice, and the user must already have joint dictionaries,
        /// because joints[user] and orientations[user] throw a KeyNotFoundException otherwise.
        /// </summary>
        private void getSkeleton(uint user, int userIndex)
        {
            GetJoints(user);
            Dictionary<SkeletonJoint, SkeletonJointPosition> p = joints[user];
            // The slice count follows the number of stored joints, so a joint that fails the
            // confidence test still holds a slice with its earlier value.
            FJointsPosition[userIndex].SliceCount = p.Count;

            int counter = 0;
            foreach (KeyValuePair<SkeletonJoint, SkeletonJointPosition> joint in p)
            {
                SkeletonJointPosition pos = joint.Value;
                if (pos.fConfidence >= FPositionConfidenceIn[0])
                {
				
                    FJointsPosition[userIndex][counter] =
                        new Vector3D(pos.position.X, pos.position.Y, pos.position.Z);

                }
                counter++;
            }


            // This can be shorter than the position list, because an orientation is stored only
            // once it passes its own confidence threshold.
            Dictionary<SkeletonJoint, SkeletonJointOrientation> t = orientations[user];
            FJointsOrientations[userIndex].SliceCount = t.Count;

            int contador = 0;
            foreach (KeyValuePair<SkeletonJoint, SkeletonJointOrientation> joint in t)
            {
                SkeletonJointOrientation ori = joint.Value;
                // Each output vector takes the first, fourth and seventh of the nine orientation
                // matrix elements.
                FJointsOrientations[userIndex][contador] = new Vector3D(ori.Orientation.elements[0], ori.Orientation.elements[3], ori.Orientation.elements[6]);
                contador++;
            }
            
        }
        private void GetJoint(uint user, SkeletonJoint joint)
        {
            SkeletonJointPosition pos = new SkeletonJointPosition();
            skeletonCapbility.GetSkeletonJointPosition(user, joint, ref pos);
            // A depth of exactly zero is treated as no reading, and its confidence is forced to 0
            // so getSkeleton skips it; any other position is converted from real-world to
            // projective coordinates by the depth generator.
            if (pos.position.Z == 0F)
            {
                pos.fConfidence = 0F;
            }
            else
            {
                pos.position = depth.ConvertRealWorldToProjective(pos.position);
            }
            // The indexer adds the joint on its first read and overwrites it afterwards.
            joints[user][joint] = pos;



            SkeletonJointOrientation q = new SkeletonJointOrientation();
            skeletonCapbility.GetSkeletonJointOrientation(user, joint, q);
            if (q.Confidence >= FOrientationConfidenceIn[0])
            {
                orientations[user][joint] = q;
            }
        }

        /// <summary>
        /// Fills all fifteen listed joints for one user, which is the number of position slices
        /// getSkeleton writes.
        /// </summary>
        private void GetJoints(uint user)
        {
            GetJoint(user, SkeletonJoint.Head);
            GetJoint(user, SkeletonJoint.Neck);
            GetJoint(user, SkeletonJoint.LeftShoulder);
            GetJoint(user, SkeletonJoint.LeftElbow);
            GetJoint(user, SkeletonJoint.LeftHand);
            GetJoint(user, SkeletonJoint.RightShoulder);
            GetJoint(user, SkeletonJoint.RightElbow);
            GetJoint(user, SkeletonJoint.RightHand);
            GetJoint(user, SkeletonJoint.Torso);
            GetJoint(user, SkeletonJoint.LeftHip);
            GetJoint(user, SkeletonJoint.LeftKnee);
            GetJoint(user, SkeletonJoint.LeftFoot);
            GetJoint(user, SkeletonJoint.RightHip);
            GetJoint(user, SkeletonJoint.RightKnee);
            GetJoint(user, SkeletonJoint.RightFoot);
        }

        /// <summary>
        /// A successful calibration adds the user's dictionaries with Dictionary.Add, which throws
        /// if the id already has an entry; a failure sends the user back to pose detection, so
        /// calibration is retried until it succeeds or detection is switched off.
        /// </summary>
        private void skeletonCapbility_CalibrationEnd(ProductionNode node, uint id, bool success)
        {
            if (success && shouldDetectSkeleton)
            {
                skeletonCapbility.StartTracking(id);
                joints.Add(id, new Dictionary<SkeletonJoint, SkeletonJointPosition>());
                orientations.Add(id, new Dictionary<SkeletonJoint, SkeletonJointOrientation>());
                addMessage("Calibration ended for user " + id);
                
            }
            else
            {
                if (shouldDetectSkeleton)
                {
                    poseDetectionCapability.StartPoseDetection(calibPose, id);
                }
                addMessage("Start Pose detection for user  " + id);
            }
        }
        /// <summary>
        /// Pose detection is stopped before calibration is requested, so a user has only one of the
        /// two running at a time.
        /// </summary>
        private void poseDetectionCapability_PoseDetected(ProductionNode node, string pose, uint id)
        {
            if (shouldDetectSkeleton)
            {
                poseDetectionCapability.StopPoseDetection(id);
                skeletonCapbility.RequestCalibration(id, true);
            }
            addMessage("Pose detected for user: " + id);
        }

        private void userGenerator_NewUser(ProductionNode node, uint id)
        {
            if (shouldDetectSkeleton)
            {
                poseDetectionCapability.StartPoseDetection(calibPose, id);
            }
            addMessage("New user: " + id);
        }
        /// <summary>
        /// Dropping the entries means a later getSkeleton for this id fails until the user
        /// calibrates again.
        /// </summary>
        private void userGenerator_LostUser(ProductionNode node, uint id)
        {
            joints.Remove(id);
            orientations.Remove(id);
            addMessage("Lost user: " + id);
        }


        /// <summary>
        /// Builds a brightness table per depth value: counts are accumulated, then each becomes 256
        /// * (1 - fraction of valid pixels at that depth or closer). For example, with 100 valid
        /// pixels and 25 at or nearer depth i, histogram[i] = 256 * 0.75 = 192, so nearer surfaces
        /// come out brighter.
        /// </summary>
        private unsafe void CalcHist(DepthMetaData depthMD)
        {
            // reset

            for (int i = 0; i < histogram.Length; ++i)
                histogram[i] = 0;

            // Reads the depth map in place, one 16-bit value per pixel, row after row; each
            // non-zero value must be below histogram.Length to index the table.
            ushort* pDepth = (ushort*)depthMD.DepthMapPtr.ToPointer();

            int points = 0;
            for (int y = 0; y < depthMD.YRes; ++y)
            {
                for (int x = 0; x < depthMD.XRes; ++x, ++pDepth)
                {
                    ushort depthVal = *pDepth;
                    // Zero depth means no reading and is left out of both the counts and the
                    // total, so histogram[0] stays 0.
                    if (depthVal != 0)
                    {
                        histogram[depthVal]++;
                        points++;
                    }
                }
            }

            for (int i = 1; i < histogram.Length; i++)
            {
                histogram[i] += histogram[i - 1];
            }

            // Without any valid pixel the division would be by zero, so the table is left as raw
            // cumulative counts, which are all zero.
            if (points > 0)
            {
                for (int i = 1; i < histogram.Length; i++)
                {
                    histogram[i] = (int)(256 * (1.0f - (((float)histogram[i]) / (float)points)));
                }
            }
        }
        /// <summary>
        /// The label is a user id from the label map; tracked users get the tracking colour and
        /// everyone else the base colour, and the first assignment is always overwritten.
        /// </summary>
        private System.Drawing.Color setUserColor(ushort label)
        {
            System.Drawing.Color c = trackingColor;
            if (trackedUsers.Contains(label))
            {
                c = trackingColor;
            }
            else
            {
                c = baseColor;
            }
            return c;
        }
        #endregion

        #region Pipeline

        #region mainloop
        /// <summary>
        /// Config is checked before Skeleton so that, when both change in the same frame,
        /// detectSkeleton finds the user generator already created.
        /// </summary>
        public void Evaluate(int SpreadMax)
        {
            if (FPinInConfig.IsChanged & !kinectStarted)
            {
                SAMPLE_XML_FILE = FPinInConfig[0];
                // An empty or null path leaves the node waiting until a later change supplies one.
                if (SAMPLE_XML_FILE != null && SAMPLE_XML_FILE.Length > 0)
                {
                    initKinect();
                }
            }
            
            
           
            if (FSkeletonIn.IsChanged)
            {
                detectSkeleton(FSkeletonIn[0]);
            }
            if (FIsRenderingIn.IsChanged)
            {
                shouldDrawPixels = FIsRenderingIn[0];
            }

            if (FRenderRGBIn.IsChanged)
            {
                shouldDrawRGB = FRenderRGBIn[0];
            }

            if (FRenderBackgroundIn.IsChanged)
            {
                shouldDrawBackground = FRenderBackgroundIn[0];
            }
            if (FRenderLabelsIn.IsChanged)
            {
                drawLabels = FRenderLabelsIn[0];
            }
            if (FPrintIdIn.IsChanged)
            {
                shouldPrintID = FPrintIdIn[0];
            }
            if (FCustomColorsIn.IsChanged)
            {
                setCustomColors = FCustomColorsIn[0];
            }
            if (FBaseColorIn.IsChanged)
            {
                // The pin colour is converted to a System.Drawing colour for use by setUserColor.
                baseColor = FBaseColorIn[0].Color;
            }
            if (FTrackingColorIn.IsChanged)
            {
                trackingColor = FTrackingColorIn[0].Color;
            }
            if (FAlignTexturesIn.IsChanged && depth != null)
            {
                if (FAlignTexturesIn[0])
                {
                    // Moves the depth viewpoint onto the colour camera so both images line up
                    // pixel for pixel; the else branch returns depth to its own viewpoint.
                    depth.GetAlternativeViewPointCap().SetViewPoint(RGB_image);
                }
                else{
                    depth.GetAlternativeViewPointCap().ResetViewPoint();
                }
            }
            
          
            
           
        }
        #endregion
        #region render
       
        #endregion

        
        
        
		#region dxtexture out
		#endregion 

        #region misc functions
        /// <summary>
        /// In append mode the pin keeps growing for the lifetime of the node; concatenation treats
        /// a null starting value as empty.
        /// </summary>
        private void addMessage(string message)
        {
            if (FMessageAppendIn[0])
            {
                FMessage[0] = FMessage[0] + message + "\n";
            }
            else
            {
                FMessage[0] = message;
            }
        }
        #endregion
        #endregion pipeline
    }
}
