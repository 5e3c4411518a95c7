/*
 * Captures a unit's registration record: its hardware identifiers, the unit and company ids given
 * at registration, asset details and a hash. The ids and timestamps are nullable, so a record that
 * is not yet registered can leave them empty.
 */
using System;

namespace Telririx.Unit.Shell.Interfaces
{
  public class Registration
  {
    public string Version { get; set; }
    public DateTimeOffset? WhenChanged { get; set; }

    public string HardwareSerialNumber { get; set; }
    public string MacAddress { get; set; }
    public string VarsSerialNumber { get; set; }
    public string BbmSerialNumber { get; set; }

    public string UnitGuid { get; set; }
    public int? UnitID { get; set; }
    public int? CompanyID { get; set; }
    public string CompanyName { get; set; }
    public DateTimeOffset? WhenRegistered { get; set; }

    public int? AssetID { get; set; }
    public string AssetNo { get; set; }

    public string Hash { get; set; }
  }
}
