using System;
using System.Collections.Generic;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.Utils.VMath;


namespace VVVV.Nodes
{
 
	//this is the Rectangle Class
	public class Rectangle {
		 
	 
	  public int  id;  
	  private double FX;
	  private double FY;
	  private double FAngle;
	  //some getter/setters
	   public double x {
    get { return this.FX; }
    set { this.FX = value; }
	   }
	   public double y {
	     get { return this.FY; }
	     set { this.FY = value; } 
	    }
	    public double angle {
	       get { return this.FAngle; }
	       set { this.FAngle = value; } 
	    }
	     public Vector2D  pos {
	       get { return new Vector2D (x,y); } 
	    }

	    public Rectangle(double _x, double _y, double _angle, int _id){
	    x = _x;
	    y = _y;
	    angle = _angle;
	    id = _id;
	  } 
	    public Rectangle( Vector2D v, double _angle, int _id){
	    x = v.x;
	    y = v.y;
	    angle = _angle;
	    id = _id;
	  } 
	}

	public class Tracker {
	public Rectangle r ;
	public bool available ;
        public bool delete;
        public int timer = 127;
	public int maxLifetime = 127 ;
	public int id;
	private Rectangle FTarget;
	private double FSearchRadius;
	//here also some getter/setters
	public Rectangle target {
		get { return this.FTarget; }
		set { this.FTarget = value; }
	}
	public double searchRadius {
		get { return this.FSearchRadius; }
		set { this.FSearchRadius = value; }
	}
        

	

	  public Tracker(double x, double y, double angle, int _id, int _timer, int _maxLifetime) {
	  r = new Rectangle(x, y, angle, _id);
	  target = r;
	  available = true;
	  delete = false;
	  id = _id;
	  timer = _timer;
	  maxLifetime = _maxLifetime;
	 }

	  public Tracker(Rectangle _r, int _timer, int _maxLifetime ) {
	  r = _r;
	  // r and target are the same object at first, so the first run leaves the position unchanged.
	  target = _r;
	  available = true;
	  delete = false;
	  id = _r.id;
	  timer = _timer;
	  maxLifetime = _maxLifetime;
	 }

	   public void update(Rectangle newTarget) {
	   target = newTarget;
	   // Capped, so an often-matched tracker holds at most maxLifetime frames of grace.
	   if (timer < maxLifetime) timer++;
	 }   

	  public void countDown() {
	   timer--;
	 }   

	  public bool dead() {
	    if (timer < 0) return true;
	    return false;
	  }   

	  public void run(double smoothing, double _searchRadius) {
	   searchRadius = _searchRadius;
	   // This is exponential easing toward the target. With smoothing 0.9, r.x 0 and target.x 10,
	   // the new r.x is 1.0. Smoothing 1 freezes the tracker and 0 snaps it to the target.
	   r.x = smoothing * r.x + (1 - smoothing) * target.x;
	   r.y = smoothing * r.y + (1 - smoothing) * target.y;
	   r.angle = smoothing * r.angle + (1 - smoothing) * target.angle;
	      
	 }
	}



   
	#region PluginInfo
	[PluginInfo(Name = "Tracker",
	            Category = "Animation",
	            Version = "ID",
				Author = "jdoe", 
				Credits= "John Example",
				Help = "Tracks 'objects' (with given IDs)", 
				Tags = "detect, ID, blob, tracking")]
	#endregion PluginInfo
	public class AnimationIDTrackerNode : IPluginEvaluate
	{
		#region fields and pins
		
		/// <summary>
		/// Positions, rotations and IDs are read per slice up to SpreadMax, so one object is one
		/// slice index across all three pins.
		/// </summary>
		[Input("Pos", DefaultValues = new double[] { 0.0, 0.0 })]
		public ISpread<Vector2D> FInPos;
		
		[Input("Rotation")]
		public ISpread<double> FInRotation;
		
		[Input("ID", DefaultValues = new double[] { 0.2, 0.6 })]
		public ISpread<int> FInID;
		
		[Input("initial Timer", DefaultValue = 50)]
		public ISpread<int> FInTimer;
		
		[Input("Max Lifetime", DefaultValue = 200)]
		public ISpread<int> FInMaxLifetime;
		
		[Input("Smoothing", IsSingle = true, MinValue = 0.0, MaxValue = 1.0, DefaultValue = 0.90)]
		public ISpread<double> FInSMoothing;
		
		[Input("Search Radius", IsSingle = true, MinValue = 0.01, DefaultValue = 1.0)]
		public ISpread<double> FInSearchRadius;
		
		[Input("Reset Counter", IsSingle = true, IsBang = true)]
		public ISpread<bool> FInResetCounter;
		
		[Output("Pos")]
		public ISpread<Vector2D> FOutPos;
		
		[Output("Rotation")]
		public ISpread<double> FOutRotation;
		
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
		
		/// <summary>
		/// Persists across Evaluate calls; this is the only state carried from frame to frame
		/// besides trackCount.
		/// </summary>
		public List<Tracker> trackerList = new List<Tracker>();
		
		public List<Rectangle> rects;
		
		/// <summary>
		/// Counts every tracker ever created, not the live ones. Only Reset Counter sets it back to
		/// zero.
		/// </summary>
		public int trackCount = 0;
		
		#endregion fields and pins



    	public void Evaluate(int SpreadMax)
		{
	
			//let user reset id-counter
			if (FInResetCounter[0])
			{
				// Clearing before the rects are built means every object this frame gets a fresh
				// tracker.
				trackCount = 0;
				trackerList.Clear();
			}
			
			rects = new List<Rectangle>(SpreadMax); 
            
			for (int i = 0; i < SpreadMax; i++)
			{	
				rects.Add(new Rectangle(FInPos[i], FInRotation[i], FInID[i]));
		   
		    }
		    // Timers and lifetimes are indexed by rect index, so each new tracker takes the values
		    // from its own object's slice.
		    track(rects, FInTimer as Spread<int>, FInMaxLifetime as Spread<int>);
		   
		   // run executes after track, so matching in track uses the search radius stored by the
		   // previous frame's run.
		   foreach (Tracker t in trackerList) {
			   t.run(FInSMoothing[0], FInSearchRadius[0]);

			}
		   
		    //scan
		    int n = trackerList.Count;
		    // Slice counts are set before writing so the outputs always match the live tracker
		    // count.
		    FOutPos.SliceCount = n;
		    FOutRotation.SliceCount = n;
		    FOutSearchRadius.SliceCount = n;
		    FOutId.SliceCount = n;
		    FOutTimer.SliceCount = n;
		    FOutAvailable.SliceCount = n;
		    for (int i=0; i<n; i++)
		    {
		    	FOutPos[i] = trackerList[i].r.pos;
		    	FOutRotation[i] = trackerList[i].r.angle;
		    	FOutSearchRadius[i] = trackerList[i].searchRadius;
		   		FOutId[i] = trackerList[i].id;
		     	FOutTimer[i] = trackerList[i].timer;
		     	FOutAvailable[i] = trackerList[i].available;
		    }
			FOutFaceCount.SliceCount = 1;
			FOutFaceCount[0] = trackCount;
		    
                
		}
		
		public static double CalculateDistance(Vector2D location1, Vector2D location2)
        {
          return (location1-location2).Length;
        }
		

		// A method that uses the new recs and the existing Trackers to determine what is going on!
		// This is the central part of this node. This book-keeping can get quite complex.
	
		void track(List<Rectangle> rects, Spread<int> timers, Spread<int> maxLifetimes){
		
		 // With nothing tracked, every rect becomes a tracker and no matching is needed.
		 if (trackerList.Count == 0) { // If there is nothing being tracked
			
		    // Then just go and track what we've found!
		    for (int i = 0; i < rects.Count; i++) {
		      trackerList.Add(new Tracker(rects[i], timers[i], maxLifetimes[i]));
		      trackCount += 1;
		    }

		   } else { // otherwise, we need to test!

		    // First, how many Trackers and rects do we have?

		    if (trackerList.Count <= rects.Count) { // no more Trackers than rects?

		      // bookkeeping: did we assign any rec to each Tracker?
		      bool[] recUsed = new bool[rects.Count];

		      // go trough each tracker and see which rect with its ID is within its search radius
		      foreach (Tracker t in trackerList) {
			// A value of -1 means no match. If several rects qualify, the last index found wins.
			int ind = -1;

			// begin the search!
			for (int i = 0; i < rects.Count; i++) {

			  // Does the rect carry the ID of this tracker?
			  bool sameID = false;
			  if (t.id == rects[i].id) {
			    sameID = true;
			  }

			  double distance = CalculateDistance(rects[i].pos, t.r.pos);

			  // if it's the same ID
			  // AND if it hasn't already been snatched by another Tracker
			  // AND if it's within the search radius
			  // THEN it might be the fella to be matched to this Tracker!
			  if (sameID && !recUsed[i] && distance < t.searchRadius) {
			    ind = i;
			  }
			}

			// Map the found Rectangle to this Tracker!
			// if we found a match, mark it
			if (ind != -1) {
			  // Marking the rect stops a later tracker from claiming the same rect this frame.
			  recUsed[ind] = true; // now it's being used
			  t.update(rects[ind]);
			}
		      }

		 
		      // Are there any new Rectangles left over?
		      // Then they deserve their own tracker!
		      for (int i = 0; i < rects.Count; i++) {
				if (!(recUsed[i])) {
			  trackerList.Add(new Tracker(rects[i], timers[i], maxLifetimes[i]));
			  trackCount += 1;
				}
			      
		      }
		    

		    } else { // if there are more Trackers than rects

		      // set all available to true!
		      foreach (Tracker t in trackerList) {
			// Every tracker starts the pass as claimable. Those still available at the end count
			// as unmatched.
			t.available = true;
		      }

		      // bookkeeping: did we find a rect close to each Tracker?
		      bool[] recUsed2 = new bool[rects.Count];


		      for (int i = 0; i < rects.Count; i++) {
			int ind = -1;

			for (int j = 0; j < trackerList.Count; j++) {
			  Tracker t = trackerList[j];

			  // same ID, close and not spoken for?
			  bool sameID2 = false;
			  if (t.r.id == rects[i].id) {
			    sameID2 = true;
			  }

			  double distance = CalculateDistance(rects[i].pos, t.r.pos);

			  // Availability stops two rects from claiming one tracker.
			  if (sameID2 && t.available && distance < t.searchRadius) {
			    ind = j;
			  }
			}

			if (ind == -1) {
			  recUsed2[i] = false;

			} else {
			  // mark Tracker as used
			  Tracker t = trackerList[ind];
			  t.available = false;

			  // update the Tracker with the new rec position
			  t.update(rects[i]);

			  // mark rec as used
			  recUsed2[i] = true;
			}
		      }

		      // if any leftover recs, 	//create new Tracker
		      for (int i = 0; i < rects.Count; i++) {
				if (!(recUsed2[i])) {
			  trackerList.Add(new Tracker(rects[i], timers[i], maxLifetimes[i]));
			  trackCount += 1;
				}	      
		      }

		      // every Tracker that is still available is subject to death!
		      foreach (Tracker t in trackerList) {
			// Only unmatched trackers age. Matched ones were instead raised toward maxLifetime by
			// update.
			if (t.available) {
			  t.countDown();
			  // A tracker dies once timer goes below zero. A timer of 50 survives 50 unmatched
			  // frames and is deleted on the 51st.
			  if (t.dead()) {
			    t.delete = true;
			  }
			}
		      }

		      // Iterating backwards keeps the remaining indices valid while RemoveAt shifts later
		      // items.
		      for (int i = trackerList.Count - 1; i >= 0; i--) {
			Tracker t = trackerList[i];
			if (t.delete) {
			  trackerList.RemoveAt(i);
			}

		      }



		    }
			
		   }
		   
		}

    }
}
