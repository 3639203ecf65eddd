/*
 * Flattens a shared report into five plain properties copied one to one by a factory, so only
 * those fields are exposed.
 */
using Oblatix.ManicTime.Server.SharedReports;

namespace Oblatix.ManicTime.Server.UserDataMoving.Target
{
  /// <summary>
  /// Shared report resource representing JSON sent to the client.
  /// </summary>
  public class SharedReportResource
  {
    public int Id { get; set; }

    public string? Hash { get; set; }

    public string? Name { get; set; }

    public string[]? TagCombinations { get; set; }

    public int BillableFilterType { get; set; }

    /// <summary>
    /// Reads each member straight off the report with no null check, so a null report throws
    /// NullReferenceException.
    /// </summary>
    public static SharedReportResource Create(SharedReport sharedReport)
    {
      return new SharedReportResource
        {
          Id = sharedReport.Id,
          Hash = sharedReport.Hash,
          Name = sharedReport.Name,
          TagCombinations = sharedReport.TagCombinations,
          BillableFilterType = sharedReport.BillableFilterType
        };
    }
  }
}
