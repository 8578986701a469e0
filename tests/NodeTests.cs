/*
 * Checks six nodes frame by frame. Each Frames call loads a fresh host, feeds one input string per
 * frame and returns one output line per frame. Input strings use the same "Name=slices" form that
 * Pin reads back from the output, with slices split by commas and vector components by spaces. The
 * classes carry no test attributes. Run.Main finds them because their names end in "Tests" and
 * their methods are public and static, so a new test must keep both.
 */
using Xunit;
using static VVVV.Nodes.Tests.Run;

namespace VVVV.Nodes.Tests
{
    public static class GroupShTests
    {
        const string Dll = "001_VVVVNodes.dll", Node = "Group_SH (2d)";

        /// <summary>
        /// Two pairs of close points form two clusters. Three empty frames then age them out under
        /// Time=2, one pair comes back, and Reset clears everything.
        /// </summary>
        public static void ClustersFollowsAgesOutAndResets()
        {
            var f = Frames(Dll, Node,
                "X=0.1,0.12,0.5,0.52; Y=0.1,0.1,0.5,0.5; Time=2",
                "X=0.11,0.13,0.5,0.52; Y=0.1,0.1,0.5,0.51",
                "X=; Y=", "X=; Y=", "X=; Y=",
                "X=0.1,0.12; Y=0.1,0.1",
                "Reset=1");
            Assert.Equal("2", Pin(f[0], "BinSize"));
            // The expected centres are the means of each pair: (0.1 + 0.12) / 2 = 0.11 and (0.5 +
            // 0.52) / 2 = 0.51.
            Assert.Equal("0.11,0.51", Pin(f[0], "X"));
            // The first pair's mean is now (0.11 + 0.13) / 2 = 0.12. The expected 0.115 lies
            // halfway between that and last frame's 0.11, while the second centre stays at 0.51.
            Assert.Equal("0.115,0.51", Pin(f[1], "X"));
            Assert.Equal("1,1", Pin(f[1], "Life"));
            // Life is expected to rise from 1 to 2 over the first frame without points.
            Assert.Equal("2,2", Pin(f[2], "Life"));
            // After the third empty frame, with Time=2, no cluster is expected to remain.
            Assert.Equal("0", Pin(f[4], "BinSize"));
            Assert.Equal("1", Pin(f[5], "BinSize"));
            // Reset leaves the X output with no slices at all.
            Assert.Equal("", Pin(f[6], "X"));
        }

        public static void SmallClustersAndFarMovesMakeNoTrackOrANewOne()
        {
            var f = Frames(Dll, Node,
                "X=0.1; Y=0.1",
                "X=0.1,0.5; Y=0.1,0.5; minPTS=3",
                "X=0.1,0.12,0.9,0.92; Y=0.1,0.1,0.9,0.9; minPTS=2",
                "X=0.5,0.52; Y=0.1,0.1");
            Assert.Equal("0", Pin(f[0], "BinSize"));
            // The points 0.1 and 0.5 are single points, fewer than minPTS=3, so no bin is
            // expected.
            Assert.Equal("0", Pin(f[1], "BinSize"));
            Assert.Equal("2", Pin(f[2], "BinSize"));
            // The new pair's mean of 0.51 is far from both earlier centres, 0.11 and 0.91. A third
            // entry is expected after them, and the old two are still listed.
            Assert.Equal("0.11,0.91,0.51", Pin(f[3], "X"));
        }
    }

    public static class DragSlideTests
    {
        const string Dll = "002_VVVVNodes.dll", Node = "Drag&Slide2D (animation)";

        public static void DragsGlidesWithFrictionAndResets()
        {
            var f = Frames(Dll, Node, "Input=0 0; Set=1", "Input=0.2 0", "Input=0.5 0", "Set=0", "Friction=0",
                "Reset=1; Default=0.1 0.2");
            // While Set is 1, the output follows the input.
            Assert.Equal("0.5 0", Pin(f[2], "Output"));
            // The difference is the previous input minus the current one: 0.2 − 0.5 = −0.3.
            Assert.Equal("-0.3 0", Pin(f[2], "LastFrameDifference"));
            // After release, the expected numbers fit a velocity of −0.3 × 0.9 = −0.27 and an
            // output of 0.5 − (−0.27) = 0.77.
            Assert.Equal("0.77 0", Pin(f[3], "Output"));
            Assert.Equal("-0.27 0", Pin(f[3], "VelocityOut"));
            // Friction=0 leaves the output where it was.
            Assert.Equal("0.77 0", Pin(f[4], "Output"));
            // Reset puts the output at the Default vector.
            Assert.Equal("0.1 0.2", Pin(f[5], "Output"));
        }

        public static void MirrorKeepsItInsideAndBounces()
        {
            var f = Frames(Dll, Node, "Input=0 0; Set=1; Friction=1; Mirror=1; Maximum=0.5", "Input=0.4 0", "Set=0", "", "");
            // Friction=1 keeps the whole step, so the output goes from 0.4 to 0.4 + 0.4 = 0.8.
            Assert.Equal("0.8 0", Pin(f[2], "Output"));
            Assert.Equal("0.1 0", Pin(f[3], "Output"));
            // Going from 0.1 to −0.3 is a step of 0.4 again, now downward, after passing the
            // Maximum of 0.5.
            Assert.Equal("-0.3 0", Pin(f[4], "Output"));
        }

        public static void EachSliceKeepsItsOwnState()
        {
            var f = Frames(Dll, Node, "Input=0 0,0 0; Set=1,0", "Input=0.3 0,0.3 0", "Set=0,0");
            // Only slice 0 has Set=1, so only it follows the input to 0.3.
            Assert.Equal("0.3 0,0 0", Pin(f[1], "Output"));
            // Slice 0 glides on by 0.3 × 0.9 = 0.27 to 0.57, the same ratio as above, and slice 1
            // stays at 0 0.
            Assert.Equal("0.57 0,0 0", Pin(f[2], "Output"));
        }
    }

    public static class PointFillTests
    {
        public static void KeepsVectorsWhoseColourIsNotOpaqueBlack()
        {
            var f = Frames("004_VVVVNodes.dll", "PointFill (Value)",
                "Vectors=1 2 3,4 5 6,7 8 9; texture=0 0 0 1,1 0 0 1,0 0 0 0.5", "texture=0 0 0 1");
            // The colours are RGBA from 0 to 1. The first vector's colour is opaque black and is
            // dropped, while opaque red and half-transparent black are kept.
            Assert.Equal("4 5 6,7 8 9", Pin(f[0], "Output"));
            // One colour slice is expected to apply to all three vectors, so all three are
            // dropped.
            Assert.Equal("", Pin(f[1], "Output"));
        }
    }

    public static class DelaunayFixTests
    {
        public static void KeepsTrianglesWithAllEdgesUnderThreshold()
        {
            var f = Frames("006_VVVVNodes.dll", "DelaunayFix (Value)",
                "Indices=0 1 2,0 2 3,0 1 2.9; Vertices=0 0 0,0.3 0 0,0 0.3 0,2 2 0,9 9 9",
                "Threshold=0.3");
            // Vertices 0, 1 and 2 are 0.3 apart along the axes, and the third edge is √0.18 ≈
            // 0.424. Triangle 0 2 3 reaches (2,2,0) and is dropped. The index 2.9 comes out
            // unchanged.
            Assert.Equal("0 1 2,0 1 2.9", Pin(f[0], "Output"));
            // With Threshold=0.3, the 0.424 edge is over the limit, so both triangles go.
            Assert.Equal("", Pin(f[1], "Output"));
        }
    }

    public static class TrackerIdTests
    {
        const string Dll = "005_VVVVNodes.dll", Node = "Tracker (Animation ID)";

        public static void FollowsByIdCountsDownAndResets()
        {
            var f = Frames(Dll, Node,
                "Pos=0 0,1 1; Rotation=0,0.5; ID=1,2; initial Timer=1; Max Lifetime=3",
                "Pos=0.1 0,1 1; ID=1,2",
                "Pos=0.2 0; Rotation=0; ID=1", "", "", "",
                "Reset Counter=1");
            // Trackers are numbered from 1. In the next test, ID=2,1 still gives 1,2.
            Assert.Equal("1,2", Pin(f[0], "id"));
            // The move of 0.1 shows as 0.01, a tenth of it.
            Assert.Equal("0.01 0,1 1", Pin(f[1], "Pos"));
            // Both timers rise by one from initial Timer=1 while their objects are seen.
            Assert.Equal("2,2", Pin(f[1], "Timer"));
            // ID 2 is missing here, so its timer falls to 1, while ID 1's timer stops at Max
            // Lifetime=3.
            Assert.Equal("3,1", Pin(f[2], "Timer"));
            Assert.Equal("3,0", Pin(f[3], "Timer"));
            Assert.Equal("1", Pin(f[5], "id"));
            Assert.Equal("3", Pin(f[5], "Timer"));
            // Only tracker 1 is left, yet FaceCounter still counts the two trackers made.
            Assert.Equal("2", Pin(f[5], "FaceCounter"));
            Assert.Equal("1", Pin(f[6], "FaceCounter"));
        }

        public static void OtherIdOrFarObjectGetsANewTracker()
        {
            var f = Frames(Dll, Node, "Pos=0 0; ID=1", "Pos=0 0,0.1 0; ID=2,1", "Pos=0 0,3 0; ID=2,1");
            // ID 2 at the old spot gets a new tracker, while ID 1, 0.1 away, keeps tracker 1.
            Assert.Equal("1,2", Pin(f[1], "id"));
            Assert.Equal("2", Pin(f[1], "FaceCounter"));
            // ID 1 jumping 3 units is expected to start a third tracker.
            Assert.Equal("3", Pin(f[2], "FaceCounter"));
        }
    }

    public static class TrackerSizeTests
    {
        const string Dll = "007_VVVVNodes.dll", Node = "Tracker (Animation Size)";

        public static void FollowsRectanglesCountsDownAndResets()
        {
            var f = Frames(Dll, Node,
                "Pos=0 0,1 1; Size=0.2 0.6,0.2 0.6; initial Timer=0; Smoothing=0",
                "Pos=0.5 0,1 1",
                "Pos=0.9 0; Size=0.2 0.6", "",
                "Reset Counter=1");
            // With default settings, the radius equals 0.6, the larger side of the 0.2 × 0.6 size.
            Assert.Equal("0.6,0.6", Pin(f[0], "Search Radius"));
            // Smoothing=0 takes the 0.5 move whole. Ids here start at 0, not 1.
            Assert.Equal("0.5 0,1 1", Pin(f[1], "Pos"));
            Assert.Equal("0,1", Pin(f[1], "id"));
            Assert.Equal("0,0", Pin(f[1], "Available"));
            Assert.Equal("0.9 0,1 1", Pin(f[2], "Pos"));
            // Tracker 0 has been matched every frame and reads 2. Tracker 1, missing this frame,
            // reads 0.
            Assert.Equal("2,0", Pin(f[2], "Timer"));
            Assert.Equal("0", Pin(f[3], "id"));
            Assert.Equal("2", Pin(f[3], "FaceCounter"));
            Assert.Equal("1", Pin(f[4], "FaceCounter"));
            var g = Frames(Dll, Node, "Pos=0 0; Size=0.2 0.6; initial Timer=0", "Pos=5 5");
            // A jump to 5 5 lies outside the 0.6 radius, so the expected id 1 is a new tracker.
            Assert.Equal("1", Pin(g[1], "id"));
        }

        public static void RadiusAndFitnessDecideTheMatch()
        {
            var f = Frames(Dll, Node,
                "Pos=0 0; Size=0.2 0.6; Smoothing=0",
                "Size=0.2 1.0",
                "Pos=0.7 0",
                "Pos=1.5 0; Search Radius=0.5; Search Radius in Percent=0",
                "Pos=2.1 0");
            // Only the size changes, yet a second tracker is expected.
            Assert.Equal("0,1", Pin(f[1], "id"));
            Assert.Equal("0 0,0.7 0", Pin(f[2], "Pos"));
            // The move to 0.7 is expected to be taken up without a third tracker, and tracker 0
            // stays at 0 0.
            Assert.Equal("2", Pin(f[2], "FaceCounter"));
            // Search Radius in Percent=0 makes the fixed 0.5 the radius of both trackers.
            Assert.Equal("0.5,0.5", Pin(f[3], "Search Radius"));
            // 2.1 is 0.6 from 1.5, beyond the radius of 0.5, and a third tracker is expected.
            Assert.Equal("3", Pin(f[4], "FaceCounter"));
        }
    }
}
