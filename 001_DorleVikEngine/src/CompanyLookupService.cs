using System.Collections.Generic;
using Microsoft.Data.SqlClient;

namespace DorleVik.Engine
{
    /// <summary>
    /// Every collection starts empty rather than null, so callers can enumerate without checks.
    /// </summary>
    public class CompanyDetails
    {
        public CompanySummary Company { get; set; } = new();
        public List<LocationSummary> Locations { get; set; } = new();
        public List<ReturnSummary> Returns { get; set; } = new();
        public List<DivisionSummary> Divisions { get; set; } = new();
        public List<DepartmentSummary> Departments { get; set; } = new();
    }

    /// <summary>
    /// One filing return of a company; DueDay holds a day number within the filing period.
    /// </summary>
    public class ReturnSummary
    {
        public int RetID { get; set; }
        public string ReturnName { get; set; } = "";
        public short GeoState { get; set; }
        public short FilingFreq { get; set; }
        public int DueDay { get; set; }
    }
}
