using System.ComponentModel;

namespace DM
{
    /// <summary>
    /// The completeness of an object; raises PropertyChanged when it changes.
    /// </summary>
    public interface ICompletenessState : INotifyPropertyChanged
    {
        CompletenessStateType CompletenessState { get; }
    }
}
