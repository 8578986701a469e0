using System;
using System.Collections.Generic;

using System.ComponentModel.Composition;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.Utils.VColor;
using VVVV.Utils.VMath;

// grab all used rectangles

namespace VVVV.Nodes {
    public class Rectangle {

        // The x,y location of the rectangle
        public double x { get; set; }
        public double y { get; set; }

        // Rectangle width and height
        public double width { get; set; }
        public double height { get; set; }

        public Vector2D pos {
            get { return new Vector2D(x, y); }
        }

        public Vector2D size {
            get { return new Vector2D(width, height); }
        }

        public double area {
            get { return width * height; }
        }

        public double max {
            get { return Math.Max(width, height); }
        }

        // Constructor
        public Rectangle(double _x, double _y, double _w, double _h) {
            x = _x;
            y = _y;
            width = _w;
            height = _h;
        }

        public Rectangle(Vector2D pos,Vector2D size) {
            x = pos.x;
            y = pos.y;
            width = size.x;
            height = size.y;
        }
    }

    // Tracking Animation
    // List all rectangles.
    // For each already made tracker, find the closest matching rectangle.
    // Rectangles that were not matched become new trackers.
    public class Tracker {

        public double searchRadius {
            get;
            set;
        }

        // How long should objects should stay recorded

        public int timer = 127;
        public int maxLifetime = 127;

        // Is the tracked track still there?
        public bool available;

        public bool delete;

        public int id;

        public Rectangle r {
            get;
            set;
        }

        public Rectangle target {
            get;
            set;
        }

        public Tracker(double x, double y, double w, double h, int _id, int _timer, int _maxLifetime) {
            r = new Rectangle(x, y, w, h);
            // target starts as the same object as r, so run() leaves r unchanged until update()
            // assigns a different rectangle.
            target = r;
            available = true;
            delete = false;
            id = _id;
            timer = _timer;
            maxLifetime = _maxLifetime;
        }

        public Tracker(Rectangle _r, int _id, int _timer, int _maxLifetime) {
            r = _r;
            // r and target share one Rectangle here, and run() writes into r, so the caller's
            // rectangle is changed in place.
            target = _r;
            available = true;
            delete = false;
            id = _id;
            timer = _timer;
            maxLifetime = _maxLifetime;
        }

        // If we find a record that matches this trackers position then update our position and set the record to not available
        public void update(Rectangle newTarget) {
            target = newTarget;

            // Matches raise the timer by one per frame, but never past maxLifetime, so a tracker's
            // remaining life is bounded.
            if (timer < maxLifetime) {

                timer++;
            }
        }

        // If it's not been found, count down timer until it is gone
        public void countDown() {
            timer--;
        }

        // Has the record timed out?
        public bool dead() {
            // A timer of exactly 0 is still alive. A tracker created with timer 50 survives 50
            // countdowns and is dead on the 51st.
            if (timer < 0) {
                return true;
            }
            return false;
        }

        // smooth rect
        public void run(double smoothing,double _searchRadius, bool searchPercent) {
            // In percent mode the radius scales with the larger side. With radius 1.0 and size
            // (0.2, 0.6), searchRadius is 0.6.
            if (searchPercent) {
                searchRadius = _searchRadius * r.max;
            } else {
                searchRadius = _searchRadius;
            }
            // Exponential smoothing toward the matched rectangle. With smoothing 0.9, r.x 0 and
            // target.x 10, r.x becomes 0.9*0 + 0.1*10 = 1.0. A smoothing of 1 freezes the
            // rectangle, and 0 jumps straight to the target.
            r.x = smoothing * r.x + (1.0 - smoothing) * target.x;
            r.y = smoothing * r.y + (1.0 - smoothing) * target.y;
            r.width = (smoothing * r.width + (1.0 - smoothing) * target.width);
            r.height = smoothing * r.height + (1.0 - smoothing) * target.height;
        }
    }

    [PluginInfo(Name = "Tracker", Category = "Animation", Version = "Size", Author = "jdoe", Credits = "John Roe", Help = "Tracks 'objects' (read Rectangles)", Tags = "detect, pedestrian, blob, face, tracking")]
    public class AnimationTrackerNode : IPluginEvaluate {

        public List<Tracker> trackerList = new List<Tracker>();

        public int trackCount = 0;

        [Input("Pos",DefaultValues = new double[] { 0,0 })]
        public ISpread<Vector2D> FInPos;

        [Input("Size", DefaultValues = new double[] { 0.2, 0.6 })]
        public ISpread<Vector2D> FInSize;

        [Input("initial Timer", DefaultValue = 50)]
        public ISpread<int> FInTimer;

        [Input("Max Lifetime", DefaultValue = 200)]
        public ISpread<int> FInMaxLifetime;

        [Input("Smoothing", IsSingle = true, MinValue = 0, MaxValue = 1, DefaultValue = 0.9)]
        public ISpread<double> FInSMoothing;

        [Input("Search Radius", IsSingle = true, MinValue = 0.01, DefaultValue = 1.0)]
        public ISpread<double> FInSearchRadius;

        [Input("Search Radius in Percent", IsSingle = true, IsToggle = true, DefaultBoolean = true)]
        public ISpread<bool> FInSearchRadiusPercent;

        [Input("Fitness Threshold", IsSingle = true, MinValue = 0.01, DefaultValue = 0.3)]
        public ISpread<double> FInFitnessThreshold;

        [Input("Reset Counter",IsSingle = true, IsBang = true)]
        public ISpread<bool> FInResetCounter;

        public List<Rectangle> rects;

        [Output("Pos")]
        public ISpread<Vector2D> FOutPos;

        [Output("Size")]
        public ISpread<Vector2D> FOutSize;

        [Output("Search Radius")]
        public ISpread<double> FOutSearchRadius;

        [Output("id")]
        public ISpread<int> FOutId;

        [Output("Timer")]
        public ISpread<int> FOutTimer;

        [Output("Available")]
        public ISpread<bool> FOutAvailable;

        [Output("FaceCounter")]
        public ISpread<int> FOutFaceCount;

        public void Evaluate(int SpreadMax) {
            // reset face counter
            if (FInResetCounter[0] == true) {
                // Reset clears all trackers and restarts IDs from 0. It is checked before
                // matching, so the current rectangles become fresh trackers in the same frame.
                trackCount = 0;
                trackerList.Clear();
            }
            // make rectangle list from pos and size inputs
            rects = new List<Rectangle>(SpreadMax);
            for (int i = 0; i < SpreadMax; i++) {
                rects.Add(new Rectangle(FInPos[i],FInSize[i]));
            }
            // track() runs before run(), so a tracker created this frame still has searchRadius 0
            // and cannot be matched until the next evaluation sets its radius.
            track(rects,(FInTimer as Spread<int>), (FInMaxLifetime as Spread<int>));
            // update test objects
            foreach (Tracker tracker in trackerList) {
                tracker.run(FInSMoothing[0],FInSearchRadius[0],FInSearchRadiusPercent[0]);
            }
            // The output count follows the number of trackers, not the number of input rectangles.
            // It includes trackers that were not matched this frame.
            int n = trackerList.Count;

            FOutPos.SliceCount = n;
            FOutSize.SliceCount = n;
            FOutSearchRadius.SliceCount = n;
            FOutId.SliceCount = n;
            FOutTimer.SliceCount = n;
            FOutAvailable.SliceCount = n;

            for (int i = 0; i < n; i++) {
                FOutPos[i] = trackerList[i].r.pos;
                FOutSize[i] = trackerList[i].r.size;
                FOutSearchRadius[i] = trackerList[i].searchRadius;
                FOutId[i] = trackerList[i].id;
                FOutTimer[i] = trackerList[i].timer;
                FOutAvailable[i] = trackerList[i].available;
            }
            FOutFaceCount.SliceCount = 1;
            // trackCount is the total number of IDs handed out since the last reset, not the
            // number of regions currently tracked.
            FOutFaceCount[0] = trackCount;
        }

        public static double CalculateDistance(Vector2D location1, Vector2D location2) {
            return (location1 - location2).Length;
        }

        public double CheckSimilar(Rectangle rect1,Rectangle rect2) {
            // Similarity is the length of the size difference only, and position is ignored here.
            // Sizes (0.2, 0.6) and (0.3, 0.6) give 0.1, which passes the default threshold of 0.3.
            Vector2D diff = rect1.size - rect2.size;
            return diff.Length;
        }

        // iterate through every Rect (from rectList) and compare with every Tracker (from trackerList)
        // match records
        private void track(List<Rectangle> rects,Spread<int> timers,Spread<int> maxLifetimes) {

            // if trackerList list is still empty so it will be created
            if (trackerList.Count == 0) {
                // With no trackers, every rectangle becomes a tracker and no matching is done this
                // frame.
                for (int i = 0; i < rects.Count; i++) {
                    // timers and maxLifetimes are indexed by rectangle, so each new tracker takes
                    // the slice at the same index as its rectangle.
                    trackerList.Add(new Tracker(rects[i],trackCount,timers[i], maxLifetimes[i]));
                    trackCount++;
                }
                return;
            }

            // Case 1
            // if current number of objects <= current number of rect;
            // first compare every known object with all rectangles
            // second, add missing trackers
            if (trackerList.Count <= rects.Count) {

                // make a checklist to remember if a rect has been used
                bool[] used = new bool[rects.Count];

                foreach(Tracker tracker in trackerList) {
                    // find closest rect = compare Object List with new rect list

                    double maxValue = 50000;
                    // -1 means no rectangle passed all the tests. The starting maxValue of 50000
                    // is only an upper bound for the size difference.
                    int rIndex = -1;

                    for (int j = 0; j < rects.Count; j++) {
                        double sim = CheckSimilar(rects[j],tracker.r);
                        double dist = CalculateDistance(rects[j].pos,tracker.r.pos);
                        // A candidate must be unused, inside this tracker's search radius, and
                        // under the fitness threshold. Among those, the smallest size difference
                        // wins. Trackers are visited in list order, so earlier trackers claim
                        // rectangles first.
                        if (sim < maxValue && !used[j] && dist < tracker.searchRadius && sim < FInFitnessThreshold[0]) {
                            maxValue = sim;
                            rIndex = j;
                        }
                    }

                    // if tracking.track is matched
                    if (rIndex != -1) {
                        used[rIndex] = true;
                        tracker.available = false;
                        tracker.update(rects[rIndex]);
                    } else {
                        // an unmatched tracker counts down as in case 2
                        tracker.available = true;
                        tracker.countDown();
                        if (tracker.dead()) {
                            tracker.delete = true;
                        }
                    }

                }

                // add tracks from rect list that have never been user
                for (int i = 0; i < rects.Count; i++) {
                    if (!used[i]) {
                        trackerList.Add(new Tracker(rects[i],trackCount,timers[i], maxLifetimes[i]));
                        trackCount++;
                    }

                }

                removeDeleted();

                return;
            }

            // Case 2 : 
            // if Case 1 is not possbile make every trackerList object available
            // every rectangel is compared to every trackerList. see for possible matches

            foreach (Tracker tracker in trackerList) {
                // tries to re-match tracked tracks
                tracker.available = true;
            }

            bool[] used1 = new bool[rects.Count];

            // iterate through every unique rect

            for (int i = 0; i < rects.Count; i++) {

                // iterate through every tracked track
                // initialise

                double maxValue = 50000;
                int maxIndex = -1;
                for (int j = 0; j < trackerList.Count; j++) {
                    Tracker focusedTracker = trackerList[j];

                    double sim = CheckSimilar(rects[i],focusedTracker.r);
                    double dist = CalculateDistance(rects[i].pos,focusedTracker.r.pos);
                    // A tracker can be claimed by only one rectangle, because a match sets
                    // available to false.
                    if (sim < maxValue && focusedTracker.available && dist < focusedTracker.searchRadius && sim<FInFitnessThreshold[0]) {
                        maxValue = sim;
                        maxIndex = j;
                    }
                }

                // if a proper tracked track hasn't been found
                if (maxIndex == -1) {
                    // A rectangle with no acceptable tracker is left unused so that it starts a
                    // new tracker below.
                    used1[i] = false;

                } else {
                    // If it has
                    Tracker focusedTracker = trackerList[maxIndex];
                    focusedTracker.available = false;
                    focusedTracker.update(rects[i]);
                    used1[i] = true;

                }
            }

            // Is there new objects appeared?
            for (int i = 0; i < rects.Count; i++) {
                if (!used1[i]) {
                    trackerList.Add(new Tracker(rects[i],trackCount,timers[i], maxLifetimes[i]));
                    trackCount++;
                }
            }

            // Start to kill each tracker available=true
            foreach (Tracker focusedTracker in trackerList) {
                if (focusedTracker.available) {
                    focusedTracker.countDown();
                    if (focusedTracker.dead()) {
                        focusedTracker.delete = true;
                    }
                }
            }

            removeDeleted();
        }

        // repeat for every focusedTracker, from the end so RemoveAt leaves the indices still to
        // visit in place
        private void removeDeleted() {
            for (int i = trackerList.Count - 1; i >= 0; i--) {
                Tracker focusedTracker = trackerList[i];
                if (focusedTracker.delete) {
                    trackerList.RemoveAt(i);
                }
            }
        }

    }
}
