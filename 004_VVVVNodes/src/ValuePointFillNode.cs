/*
 * Filters a spread of 3D vectors by a matching spread of colors, passing on only the vectors whose
 * color is not opaque black.
 */
#region usings
using System;
using System.Collections.Generic;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.Utils.VColor;
using VVVV.Utils.VMath;
#endregion usings

namespace VVVV.Nodes
{
	#region PluginInfo
	[PluginInfo(Name = "PointFill", Category = "Value", Help = "Basic template with one value in/out", Tags = "")]
	#endregion PluginInfo
	public class ValuePointFillNode : IPluginEvaluate
	{
		[Input("Vectors",DefaultValue = 1.0)]
		public ISpread<Vector3D> vectors;
		
		[Input("texture")]
        public ISpread<RGBAColor> checker;
		
		[Output("Output")]
		public ISpread<Vector3D> pointsfill;
		
		public void Evaluate(int SpreadMax)
		{
		List<Vector3D> list = new List<Vector3D>();
		for(int i=0; i < SpreadMax; i++){
			// Exact equality, so a near-black or transparent black color still keeps its vector.
			if(!checker[i].Equals(new RGBAColor(0.0, 0.0, 0.0, 1.0))){
				list.Add(vectors[i]);
			}
		}
		// Output length follows the kept count, so it can be shorter than SpreadMax, or zero.
		pointsfill.SliceCount = list.Count;
		pointsfill.AssignFrom(list);
		
		}
	}
}
