/*
 * Per spread slice, turns a 2D input into a position that follows the input's movement while Set
 * is on and keeps sliding afterwards with speed that decays by Friction. Mirror keeps the position
 * inside Minimum and Maximum and reverses its motion there. Reset restores Default. Position,
 * velocity and previous input persist between frames.
 */
#region usings
using System;
using System.ComponentModel.Composition;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.Utils.VColor;
using VVVV.Utils.VMath;

using VVVV.Core.Logging;
#endregion usings

namespace VVVV.Nodes
{
#region PluginInfo
	[PluginInfo(Name="Drag&Slide2D", Category = "animation", Help = "Basic template with one value in/out", Tags = "")]
#endregion PluginInfo
	public class animationDrag_Slide2DNode : IPluginEvaluate
	{
#region fields & pins
		[Input("Input", DefaultValues = new double[] { 0, 0 }, Order = 0)]
		ISpread<Vector2D> FInput;
		
		[Input("Set", DefaultValue = 0, Order=1)]
		ISpread<bool> FSet;
		
		[Input("Friction", MinValue=0, MaxValue=1, DefaultValue=0.9, Order=2)]
		ISpread<double> FFriction;
		
		[Input("Minimum", DefaultValue=-1, Order = 3)]
		ISpread<double> FMini;
		
		[Input("Maximum", DefaultValue=1, Order = 4)]
		ISpread<double> FMaxi;
		
		[Input("Mirror", DefaultValue=0, Order=5)]
		ISpread<bool> FMirror;
		
		[Input("Default", DefaultValues = new double[] { 0, 0 }, Order = 6)]
		ISpread<Vector2D> FDefault;
		
		[Input("Reset", DefaultValue=0, Order=7)]
		ISpread<bool> FReset;
		
		[Output("Output")]
		ISpread<Vector2D> FOutput;
		
		[Output("LastFrameDifference")]
		ISpread<Vector2D> FFrameDif;
		
		[Output("VelocityOut")]
		ISpread<Vector2D> FvelocityOut;
		
		/// <summary>
		/// Kept per slice across frames; grown to twice SpreadMax when too small and never shrunk,
		/// so existing slices keep their state.
		/// </summary>
		private Vector2D[] FLastvalue = new Vector2D[0];
		private Vector2D[] FVelocity = new Vector2D[0];
		private Vector2D[] FPositions = new Vector2D[0];
		
		[Import()]
		ILogger Flogger;
#endregion fields & pins

		//called when data for any output pin is requested
		public void Evaluate(int SpreadMax)
		{
			FOutput.SliceCount = SpreadMax; 
			
			FvelocityOut.SliceCount=SpreadMax;
			FFrameDif.SliceCount=SpreadMax;
			
			if (SpreadMax > FLastvalue.Length)
			{
				System.Array.Resize<Vector2D>(ref FLastvalue, SpreadMax*2);
			}
			if (SpreadMax > FVelocity.Length)
			{
				System.Array.Resize<Vector2D>(ref FVelocity, SpreadMax*2);
			}
			if (SpreadMax > FPositions.Length)
			{
				System.Array.Resize<Vector2D>(ref FPositions, SpreadMax*2);
			}
			for (int i = 0; i < SpreadMax; i++)
			{
				if (FSet[i])
				{
					// Clamping happens before the move, so a slice can overshoot for one frame and
					// is pulled back on the next.
					if (FMirror[i]) {
						FPositions[i].x = Math.Min(FPositions[i].x, FMaxi[i]);
						FPositions[i].y = Math.Min(FPositions[i].y, FMaxi[i]);
						FPositions[i].x = Math.Max(FPositions[i].x, FMini[i]);
						FPositions[i].y = Math.Max(FPositions[i].y, FMini[i]);
					}
					
					// Adds the input's change since last frame: input going 0.2 to 0.5 adds 0.3.
					FPositions[i] += FInput[i]-FLastvalue[i];
					// Stored as last minus current, the negated step, which is why the sliding
					// branch subtracts it.
					FVelocity[i]=FLastvalue[i]-FInput[i];
					
					FFrameDif[i]=FVelocity[i];
				}
				else {
					if (FMirror[i]) {
						FPositions[i].x = Math.Min(FPositions[i].x, FMaxi[i]);
						FPositions[i].y = Math.Min(FPositions[i].y, FMaxi[i]);
						FPositions[i].x = Math.Max(FPositions[i].x, FMini[i]);
						FPositions[i].y = Math.Max(FPositions[i].y, FMini[i]);
					}
					
					// With Friction 0.9 a speed of 0.1 becomes 0.09, then 0.081.
					FVelocity[i].x *=FFriction[i];
					FVelocity[i].y *=FFriction[i];
					
					FvelocityOut[i]=FVelocity[i];
					
					// Equality arises when the Mirror clamp has pinned the coordinate to a bound;
					// flipping the sign sends it back inside.
					if (FPositions[i].x == FMaxi[i] || FPositions[i].x == FMini[i])  {
						FVelocity[i].x *=-1;
					}
					if (FPositions[i].y == FMaxi[i] || FPositions[i].y == FMini[i])  {
						FVelocity[i].y *=-1;
					}
					FPositions[i] -= FVelocity[i];
				}
				
				// Runs after the move, overriding this frame's result.
				if (FReset[i])
				{
					FPositions[i] = FDefault[i];
					FVelocity[i] = new Vector2D(0.0,0.0);
					FLastvalue[i] = new Vector2D(0.0,0.0);
				}
				
				FOutput[i]=FPositions[i];
				// The next frame's step is measured against this input.
				FLastvalue[i]=FInput[i];
			}
		}
	}
}
