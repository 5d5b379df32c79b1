using System.ComponentModel;

namespace DM
{
    /// <summary>
    /// The completeness of an object; raises PropertyChanged("CompletenessState") when it changes.
    /// </summary>
    public class CompletenessState : ICompletenessState
    {
        /// <summary>
        /// Starts as NotLoaded.
        /// </summary>
        public CompletenessState()
        {
        }

        public event PropertyChangedEventHandler PropertyChanged;

        CompletenessStateType ICompletenessState.CompletenessState
        {
            get
            {
                return State;
            }
        }

        /// <summary>
        /// The state; setting another value raises PropertyChanged.
        /// </summary>
        public CompletenessStateType State
        {
            get
            {
                return mState;
            }
            set
            {
                if (mState == value)
                {
                    return;
                }
                mState = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ICompletenessState.CompletenessState)));
            }
        }

        private volatile CompletenessStateType mState = CompletenessStateType.NotLoaded;
    }
}
