/*
 * Groups the incoming 2D points into clusters on every frame. It also keeps a list of tracked
 * cluster positions that lasts across frames, in the manner of a sample-and-hold. Evaluate first
 * rebuilds the cluster lists from the X/Y inputs, then matches each large enough cluster to a
 * nearby track, either refreshing that track or starting a new one. The Pre lists share indices,
 * and every add, removal or clear touches all five of them together. Tracks that are not refreshed
 * age by one per call and are dropped once their life exceeds Time.
 */
#region usings
using System;
using System.ComponentModel.Composition;
using System.Collections.Generic;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.Utils.VColor;
using VVVV.Utils.VMath;
using VVVV.Core.Logging;
#endregion usings

namespace VVVV.Nodes
{
    #region PluginInfo
    [PluginInfo(Name = "Group_SH",
                Category = "2d",
                Help = "Plugin for Clustering+S&H ContourPoints",
                Tags = "")]
    #endregion PluginInfo
    public class Group_SH : IPluginEvaluate
    {
        #region fields & pins
        [Input("X", Order = 1, DefaultValue = 1)]
        ISpread<double> FX;

        [Input("Y", Order = 2, DefaultValue = 1)]
        ISpread<double> FY;

        [Input("Distance", Order = 3, IsSingle = true, DefaultValue = 0.1)]
        ISpread<double> FDist;

        [Input("minPTS", Order = 4, IsSingle = true, DefaultValue = 2)]
        ISpread<double> MinPTS;

        [Input("FollowDistance", Order = 5, DefaultValue = 0.2, IsSingle = true)]
		ISpread<double> FFollowDist;

        [Input("Time", Order = 6, DefaultValue = 100, IsSingle = true)]
        ISpread<double> FMaxTime;

        [Input("Reset", Order = 7, DefaultValue = 0, IsSingle = true)]
        ISpread<double> FReset; 

        [Output("X", Order = 1)]
        ISpread<double> FOutX;

        [Output("Y", Order = 2)]
        ISpread<double> FOutY;

        [Output("Count", Order = 3)]
        ISpread<double> FOutC; 

        [Output("Life", Order = 4)]
        ISpread<double> FOutT;

        [Output("BinSize", Order = 5)]
        ISpread<double> FBinSize;

        [Import()]
        ILogger Flogger;
        #endregion fields & pins
        /// <summary>
        /// Clusters for the current frame only, holding centre and member count; they are cleared
        /// at the start of each Evaluate.
        /// </summary>
        List<double> ClusterX = new List<double>();
        List<double> ClusterY = new List<double>();
        List<int> ClusterC = new List<int>();
        
        /// <summary>
        /// Tracks kept between frames. PreC holds the member count of the last matching cluster and
        /// PreT the life in frames. PreW is an aging flag: 1 makes the life counter increment and 0
        /// resets it to 1.
        /// </summary>
        List<double> PreX = new List<double>();
        List<double> PreY = new List<double>();
        List<double> PreC = new List<double>();
        List<double> PreT = new List<double>();
        List<int> PreW = new List<int>();
        int Timered;

        //called when data for any output pin is requested
        public void Evaluate(int SpreadMax)
        {
            int i;
            int j;
            int k;
            int l;
            int m;
            int o;
            double Diffx;
            double Diffy;
            double Diff;
            int NoUpdateMem;
            int NoUpdateNow;

            ClusterX.Clear();
            ClusterY.Clear();
            ClusterC.Clear();

            if (SpreadMax > 0)
            {
                ClusterX.Add(FX[0]);
                ClusterY.Add(FY[0]);
                ClusterC.Add(1);
                
                // Each later point is compared only with clusters that existed before it. If
                // several clusters lie within Distance, the highest index wins because NoUpdateMem
                // is overwritten on each match.
                for (i = 1; i < SpreadMax; i++)
                {
                    NoUpdateNow = ClusterX.Count;
                    NoUpdateMem = -1;

                    for (o = 0; o < NoUpdateNow; o++)
                    {
                        Diffx = FX[i] - ClusterX[o];
                        Diffy = FY[i] - ClusterY[o];
                        Diff = Math.Sqrt(Diffx * Diffx + Diffy * Diffy);
                        if (Diff <= FDist[0])
                        {
                            NoUpdateMem = o;
                        }
                    }
                    if (NoUpdateMem == -1)
                    {
                        ClusterX.Add(FX[i]);
                        ClusterY.Add(FY[i]);
                        ClusterC.Add(1);
                    }
                    else
                    {
                        // The centre moves halfway toward the new point, so it is weighted toward
                        // recent points rather than being a true mean. Starting at (0,0), a point
                        // at (0.1,0) gives (0.05,0), and a third point at (0.1,0) gives (0.075,0).
                        ClusterX[NoUpdateMem] = (ClusterX[NoUpdateMem] + FX[i]) / 2;
                        ClusterY[NoUpdateMem] = (ClusterY[NoUpdateMem] + FY[i]) / 2;
                        ClusterC[NoUpdateMem] = ClusterC[NoUpdateMem] + 1;
                    }

                }

                i = 0;
				for (j = 0; j < ClusterX.Count; j++)
				{
                    // Only tracks held before this cluster are searched, so a track added earlier
                    // in this same frame can still be matched by later clusters.
                    k = PreX.Count;
                    l = -1;

                    for (m = 0; m < k; m++)
                    {
                        Diffx = PreX[m] - ClusterX[j];
                        Diffy = PreY[m] - ClusterY[j];
                        Diff = Math.Sqrt(Diffx * Diffx + Diffy * Diffy);
                        // A track inside FollowDistance is marked 0, but inside a quarter of it
                        // the flag is set back to 1. When several tracks match, l keeps the last
                        // one.
                        if (Diff < FFollowDist[0])
                        {
                            l = m;
                            PreW[m] = 0;
                            if (Diff < FFollowDist[0] / 4)
                            {
                                PreW[m] = 1;
                            }
                        }
                        else if (j == 0)
                        {
                            // Tracks outside FollowDistance of the first cluster are flagged to
                            // age. A later cluster in the same frame can reset the flag to 0.
                            PreW[m] = 1;
                        }
                        
                    }
                    //if new pt
                    
                    if (MinPTS[0] <= ClusterC[j])
                    {
                        // Clusters with fewer than minPTS members neither create nor refresh a
                        // track.
                        if (l == -1)
                        {
                            i = i + 1;
                            PreX.Add(ClusterX[j]);
                            PreY.Add(ClusterY[j]);
                            PreC.Add(ClusterC[j]);
                            PreT.Add(1);
                            PreW.Add(0);

                        }
                        else
                        {
                            //already followed, upd the pt

                            PreX[l] = (PreX[l] + ClusterX[j]) / 2;
                            PreY[l] = (PreY[l] + ClusterY[j]) / 2;
                            PreC[l] = ClusterC[j];
                            // The 0 written to PreT is replaced by 1 in the aging pass below,
                            // because PreW is 0.
                            PreT[l] = 0;
                            PreW[l] = 0;
                        }
                    }
                    


				}
            }
            int o2 = PreX.Count;
            for (o = 0; o < o2; o++)
            {
                // With no input points at all, every track ages.
                if (SpreadMax == 0)
                {
                    PreW[o] = 1;
                }
                if (PreW[o] == 1)
                {
                    PreT[o]++;

                }
                if (PreW[o] == 0)
                {
                    PreT[o] = 1;
                }
                // An unmatched track with Time 100 counts up from 1 and is removed on the frame it
                // reaches 101.
                if (PreT[o] > FMaxTime[0])
                {
                    Flogger.Log(LogType.Debug, "REMOVE " + Convert.ToString(o));
                    PreX.RemoveAt(o);
                    PreY.RemoveAt(o);
                    PreC.RemoveAt(o);
                    PreT.RemoveAt(o);
                    PreW.RemoveAt(o);
                    // Stepping back makes the element that shifted into index o get checked, and
                    // shrinking o2 keeps the loop inside the shortened lists.
                    o--;
                    o2--;
                }
                
            }
            
            // Reset runs after aging, so the outputs for that frame are empty.
            if (FReset[0] == 1)
            {
                PreX.Clear();
                PreY.Clear();
                PreC.Clear();
                PreT.Clear();
                PreW.Clear();
                ClusterX.Clear();
                ClusterY.Clear();
                ClusterC.Clear();
            }
            // BinSize reports how many tracks are currently held.
            FBinSize[0] = PreX.Count;
            FOutX.AssignFrom(PreX);
            FOutY.AssignFrom(PreY);
            FOutC.AssignFrom(PreC);
            FOutT.AssignFrom(PreT);
            }
        }
    }
