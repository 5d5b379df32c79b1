/*
 * Runs an action repeatedly on a System.Timers.Timer every WaitTimeout milliseconds, starting at
 * construction unless _start is false. Start replaces any earlier timer, and Stop detaches, stops
 * and disposes the current one. The action runs on whatever thread raises Elapsed.
 */
using System;
using System.Timers;

namespace BL
{
  public class TaskSheduler:ISheduler
  {
    #region Constructors
    public TaskSheduler(Action _task_to_run, int _wait_timeout, bool _start = true)
    {
      WaitTimeout = _wait_timeout;
      Run = _task_to_run;
      if(_start)
        Start();
    }
    #endregion
    #region Methods
    public void Start()
    {
      // Each Start makes a new timer; the timer of an earlier Start is stopped first.
      if (Timer != null)
        Stop();
      // The interval is in milliseconds; the Timer constructor rejects zero or negative values.
      Timer = new Timer(WaitTimeout);
      Timer.Elapsed += OnTimedEvent;
      Timer.AutoReset = true;
      Timer.Enabled = true;
    }

    public void Stop()
    {
      // Timer is null until Start has run, so Stop needs a prior Start.
      Timer.Elapsed -= OnTimedEvent;
      Timer.Stop();
      Timer.Dispose();
    }
    #endregion
    #region Properties
    private int WaitTimeout
    {
      get;
      set;
    }

    private Action Run
    {
      get;
    }

    private System.Timers.Timer Timer
    {
      get;
      set;
    }
    #endregion
    #region Members
    private void OnTimedEvent(Object source, ElapsedEventArgs e)
    {
      Run();
    }
    #endregion
  }
}
