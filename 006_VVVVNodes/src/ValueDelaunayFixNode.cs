/*
 * Filters triangles, each given as three vertex indices packed into a Vector3D, keeping only those
 * whose three edge lengths are all below one threshold. Evaluate rebuilds the output from scratch
 * on every call.
 */
#region usings
using System.ComponentModel.Composition;
using System.Collections.Generic;
using VVVV.Utils.VMath;

using VVVV.PluginInterfaces.V2;
#endregion usings

namespace VVVV.Nodes
{
	#region PluginInfo
	[PluginInfo(Name = "DelaunayFix", Category = "Value", Help = "Basic template with one value in/out", Tags = "")]
	#endregion PluginInfo
	public class ValueDelaunayFixNode : IPluginEvaluate
	{
		#region fields & pins
		[Input("Indices", Visibility = PinVisibility.True)]
		public ISpread<Vector3D> Indices;

		[Input("Vertices", Visibility = PinVisibility.True)]
		public ISpread<Vector3D> Vertices;

		[Input("Threshold", DefaultValue = 0.5, IsSingle = true, Visibility = PinVisibility.True)]
		public ISpread<double> Threshold;

		[Output("Output")]
		public ISpread<Vector3D> FixedIndices;
		#endregion fields & pins

		public void Evaluate(int SpreadMax)
		{
			var FixedIndicesList = new List<Vector3D>();
		
			for (int i = 0; i < Indices.SliceCount; i++)
			{
				// Each component is cast to int, which truncates any fraction, to pick the
				// triangle's corner vertices.
				var Line1 = VMath.Dist(Vertices[(int)Indices[i].x], Vertices[(int)Indices[i].y]);
				var Line2 = VMath.Dist(Vertices[(int)Indices[i].y], Vertices[(int)Indices[i].z]);
				var Line3 = VMath.Dist(Vertices[(int)Indices[i].z], Vertices[(int)Indices[i].x]);

				// The comparisons are strict, so with threshold 0.5 a triangle with edges 0.3, 0.4
				// and 0.5 is dropped.
				if(Line1 < Threshold[0]
				&& Line2 < Threshold[0]
				&& Line3 < Threshold[0]){
					FixedIndicesList.Add(Indices[i]);
				}

			}

			// The output is resized to the kept count, which is zero when no triangle passes.
			FixedIndices.SliceCount = FixedIndicesList.Count;
			FixedIndices.AssignFrom(FixedIndicesList);

		}
	}
}
