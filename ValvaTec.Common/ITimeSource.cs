using System;

namespace ValvaTec.Common
{
  /// <summary>
  /// The clock that MixPanelClient uses to pace timed sends. It can be swapped through
  /// ConfigSet.TimeSource.
  /// </summary>
  public interface ITimeSource
  {
    DateTime Now();
  }

  public class UtcTimeSource : ITimeSource
  {
    public DateTime Now()
    {
      return DateTime.UtcNow;
    }
  }
}
