/*
 * Provides drag-to-reorder for a RecyclerView backed by an ObservableCollection; swiping is turned
 * off. While a row is dragged, OnMove walks the item through the collection one step at a time and
 * remembers the target position. When the drag ends, ClearView raises Reorder once with the last
 * recorded position and resets the marker.
 */
using System;
using System.Collections.ObjectModel;
using AndroidX.RecyclerView.Widget;
using Android.Graphics.Drawables;
using Android.Graphics;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class RecyclerTouchHelper<T> : ItemTouchHelper.Callback
    {
        #region Properties

        /// <summary>
        /// When false, GetMovementFlags grants no drag directions, so rows cannot be picked up.
        /// </summary>
        public bool EnableMove { get; set; } = true;

        public ObservableCollection<T> ViewModel { get; set; }

        #endregion
        #region Events

        public event EventHandler<int> Reorder;

        #endregion

        /// <summary>
        /// Last target position of the current drag, or -1 when nothing has moved since the last
        /// ClearView.
        /// </summary>
        int Reordered = -1;

        #region Constructor

        public RecyclerTouchHelper(ObservableCollection<T> viewModel)
        {
            ViewModel = viewModel;
        }

        #endregion

        #region ItemTouchHelper.Callback Members

        public override int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
        {
            int drag = EnableMove ? ItemTouchHelper.Up | ItemTouchHelper.Down : 0;
            int swipe = 0;

            return MakeMovementFlags(drag, swipe);
        }

        public override void ClearView(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
        {
            base.ClearView(recyclerView, viewHolder);

            if (Reordered >= 0)
            {
                RaiseReorderEvent(Reordered);
                Reordered = -1;
            }
        }

        public override bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target)
        {
            int src = viewHolder.AbsoluteAdapterPosition;
            int dst = target.AbsoluteAdapterPosition;

            if (src != dst)
                Reordered = dst;

            // Example: with src 2 and dst 5 the loop runs Move(2,3), Move(3,4) and Move(4,5),
            // which carries the item to 5 and shifts the three items between up by one.
            if (src < dst)
            {
                for (int i = src; i < dst; i++)
                {
                    // On each iteration we swap 2 items.

                    ViewModel.Move(i, i + 1);
                }
            }
            else
            {
                for (int i = src; i > dst; i--)
                {
                    // On each iteration we swap 2 items.

                    ViewModel.Move(i, i - 1);
                }
            }

            // Returning true tells ItemTouchHelper the move has been applied.
            return true;
        }

        public override void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction)
        {
        }

        #endregion

        private void RaiseReorderEvent(int index)
        {
            Reorder?.Invoke(this, index);
        }
    } 
}
