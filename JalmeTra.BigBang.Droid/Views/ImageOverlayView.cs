/*
 * Lets the user place copies of one bitmap on a red view by touching it. Each touch-down adds a
 * point, dragging moves that newest point once it shifts at least 4 pixels on either axis, and
 * lifting leaves it at the last accepted position. Draw paints BitmapToDraw centred on every
 * stored point, so the touch handlers, Clear, UndoLatest and Draw all share the locations list.
 * Each change invalidates the view so that it is redrawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace JalmeTra.BigBang.Droid.Views
{
    public class ImageOverlayView : View
    {
        public static readonly int TAKING_PICTURE = 99;

        private Bitmap _bitmapToDraw;
        public Bitmap BitmapToDraw 
        {
            get
            {
                return this._bitmapToDraw;
            }
            set
            {                
                this._bitmapToDraw = value;                
            }
        }

        /// <summary>
        /// Centres of the placed copies, in touch order. The last entry is the one the current
        /// gesture edits.
        /// </summary>
        List<PointF> locations;

		public ImageOverlayView (Context context, IAttributeSet attrs) 
            : base (context, attrs)
		{
            this.Initialize ();
		}

		public ImageOverlayView (Context context) 
            : base (context)
		{
            this.Initialize ();
		}	

        private Paint cPaint;
        Bitmap mBitmap;
        Canvas mCanvas;

        void Initialize()
        {
            cPaint = new Paint();
            this.SetBackgroundColor (Color.Red);
            this.locations = new List<PointF>();
        }
        public void Clear()
        {
            this.locations.Clear ();
            this.Invalidate();
        }
        public void UndoLatest()
		{
			// The Any check makes undo do nothing when no point has been placed.
			if (this.locations.Any ()) {
				this.locations.RemoveAt (this.locations.Count - 1);
				Invalidate ();
			}
		}

        protected override void OnSizeChanged(int w, int h, int oldw, int oldh)
        {
            base.OnSizeChanged(w, h, oldw, oldh);

            // Zero sizes are skipped because a bitmap cannot be created with a zero dimension. The
            // previous bitmap is disposed before it is replaced.
            if (w > 0 && h > 0)
            {
                mBitmap?.Dispose();
                mBitmap = Bitmap.CreateBitmap(w, h, Bitmap.Config.Argb8888);
            }
        }

        public override void Draw (Canvas canvas)
        {
            base.Draw(canvas);
		
		    // Subtracting half the width and half the height centres the image on the point. For
		    // example, a 100x60 bitmap at (200, 150) is drawn with its top-left at (150, 120).
		    // Draw reads BitmapToDraw whenever a point exists, so BitmapToDraw must be set before
		    // the first touch.
		    this.locations
                .ToList()
                .ForEach(p => canvas.DrawBitmap(this._bitmapToDraw, 
                                p.X - (_bitmapToDraw.Width / 2f), 
                                p.Y - (_bitmapToDraw.Height / 2f), 
                                cPaint));
        }

		float mX, mY;
		private const float TOUCH_TOLERANCE = 4;

		void touch_start (float x, float y)
		{
            // PointF is a class, so setting X and Y on the last entry changes the stored point in
            // place.
            this.locations.Add(new PointF());
            this.locations.Last().X = x;
            this.locations.Last().Y = y;
			mX = x;
			mY = y;
		}

		void touch_move (float x, float y)
		{
			float dx = Math.Abs (x - mX);
			float dy = Math.Abs (y - mY);

			// Moves under 4 pixels on both axes are ignored. From (10,10), a move to (12,13) is
			// dropped, while a move to (10,15) is accepted and becomes the new reference.
			if (dx >= TOUCH_TOLERANCE || dy >= TOUCH_TOLERANCE) {
                this.locations.Last().X = x;
                this.locations.Last().Y = y;
				mX = x;
				mY = y;
			}
		}

		void touch_up ()
		{
            // Uses the last accepted position rather than the coordinates of the up event, so
            // small movement before release is discarded.
            this.locations.Last().X = mX;
            this.locations.Last().Y = mY;
		}

		public override bool OnTouchEvent (MotionEvent e)
		{
            float x = e.GetX();
		    float y = e.GetY();

		    switch (e.ActionMasked)
		    {
		        case MotionEventActions.Down:
                    this.touch_start (x, y);
		            Invalidate();
		            break;
		        case MotionEventActions.Move:
                    this.touch_move (x, y);
		            Invalidate();
		            break;
		        case MotionEventActions.Up:
                    this.touch_up ();
		            Invalidate();
		            break;
		    }

			// Returning true for every action claims the gesture, so the later Move and Up events
			// keep arriving at this view.
			return true;
		}

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (this.cPaint != null)
                {
                    this.cPaint.Dispose();
                    this.cPaint = null;
                }
                if (this.mBitmap != null)
                {
                    this.mBitmap.Dispose();
                    this.mBitmap = null;
                }
                if (this.mCanvas != null)
                {
                    this.mCanvas.Dispose();
                    this.mCanvas = null;
                }
            }

            base.Dispose(disposing);
        }
	}
}
