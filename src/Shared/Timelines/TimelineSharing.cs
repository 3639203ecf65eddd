namespace Oblatix.ManicTime.Shared.Timelines
{
  /// <summary>
  /// A user's share of a timeline.
  /// </summary>
  public class TimelineSharingInfo
  {
    public int Id { get; set; }
    public int UserId { get; set; }
  }

  /// <summary>
  /// An invitation that belongs to one sharing info.
  /// </summary>
  public class SharedTimelineInvite
  {
    public int Id { get; set; }
    public int TimelineSharingInfoId { get; set; }
  }
}
